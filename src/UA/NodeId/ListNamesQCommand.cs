using System.Collections.Generic;
using System.Linq;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Diagnostics;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.BaseLib.Internal;

namespace OpcCmd.Commands.UA.NodeId
{
    /// <summary>
    /// Command to display a list of names associated with a value.
    /// </summary>
    internal class ListNamesQCommand : ArgumentsActionCommand<VoidObject>
    {
        #region Static parts

        /// <summary>
        /// Usage example displayed in the basic help.
        /// </summary>
        public const string BasicUsageExample = "";

        /// <summary>
        /// Adds this command to the given <paramref name="parentCommand" />.
        /// </summary>
        /// <param name="parentCommand"></param>
        public static void AddToParent(CommandBase parentCommand)
        {
            // A null parent would have nowhere to register the command, so it is rejected before
            // any registration happens.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // The "?" in both names is part of the command name; under this parent "listNames?"
            // and "ln?" list node IDs.
            parentCommand.AddCommand(
                "listNames?|ln?",
                app => new ListNamesQCommand(app, parentCommand));
        }

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// The Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public ListNamesQCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                createArgumentsFunction: () => VoidObject.Instance)
        {
            // This text is what the help output shows for this list command.
            application.Description = "Display node IDs with their corresponding standard names";
        }

        #endregion

        #region Overridden Implementation
        
        /// <summary>
        /// Evaluates the command.
        /// </summary>
        protected override void Evaluate()
        {
            // The base evaluation runs first; the filter lists are taken anew on each run, so an
            // option that is not given leaves its list empty.
            base.Evaluate();
            //
            _containsList = ContainsCommandOption.ValuesNotNull();
            // Several patterns can be given; a name passes if it matches any one of them.
            _matchList = MatchCommandOption.ValuesNotNull();
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <returns>
        /// True if the command is to be considered successfully executed (whereupon exit code of '0'
        /// is returned).
        /// </returns>
        protected override bool ExecuteCommand()
        {
            // Get source
            IEnumerable<KeyValuePair<object, string>> valuePairs =
                UAUtilities.StandardNodeIdNamedValues.ToValueNamePairs();

            #region Filtering

            // Check whether to contain test
            if (_containsList.Count != 0)
                valuePairs = valuePairs.Where(pair => pair.Value.ContainsAny(
                    _containsList.ToArray(), ProgramOptions.StringComparison));

            // Check whether to pass the match test
            if (_matchList.Count != 0)
                valuePairs = valuePairs.Where(pair => _matchList.Any(s => pair.Value.MatchPattern(s, !ProgramOptions.CaseSensitive)));

            #endregion

            // Build the result
            IEnumerable<KeyValuePair<string, string>> result =
                valuePairs.OrderBy(pair => pair.Key)
                    .Select(pair => new KeyValuePair<string, string>(((UANodeId)pair.Key).Format(),
                        pair.Value));

            // Output the result object
            SetResultObject(result);
            // The command returns true even when the filters leave nothing, so an empty list still
            // counts as success.
            return true;
        }

        /// <summary>
        /// Resets the command to as it was at the construction.
        /// </summary>
        /// <param name="parentCommand"></param>
        protected override void Reset(CommandBase parentCommand)
        {
            // The base reset runs first, so the options below are registered on a freshly reset
            // command.
            base.Reset(parentCommand);

            // Options
            ContainsCommandOption = Application.OptionNotNull(
                "--contains|-c <string>", "Return only names that contain the given string (*)",
                CommandOptionType.MultipleValue);
            // Patterns are matched case-insensitively unless the program-wide case-sensitive
            // setting is on.
            MatchCommandOption = Application.OptionNotNull(
                "--match|-m <pattern>", "Filter names that match the specified pattern (*)",
                CommandOptionType.MultipleValue);

            // Help
            AddUsageExample(BasicUsageExample);
            // This example keeps only the names that contain "redundan".
            AddUsageExample("-c redundan");
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Both option properties are set in Reset and read in Evaluate.
        /// </summary>
        private CommandOption ContainsCommandOption { get; set; }
        private CommandOption MatchCommandOption { get; set; }

        #endregion

        #region Private Fields

        /// <summary>
        /// These lists start out empty, so no filtering happens unless an option supplied values.
        /// </summary>
        private List<string> _containsList = new List<string>();
        /// <summary>
        /// The contains filter and the match filter are applied one after the other, so a name must
        /// pass both when both are given.
        /// </summary>
        private List<string> _matchList = new List<string>();

        #endregion
    }
}
