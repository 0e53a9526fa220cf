using System.Collections.Generic;
using System.Linq;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.AddressSpace.Extensions;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Diagnostics;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.BaseLib.Internal;

namespace OpcCmd.Commands.UA.QualifiedName
{
    /// <summary>
    /// Command to display list of standard names and their associated values.
    /// </summary>
    internal class ListValuesQCommand : ArgumentsActionCommand<VoidObject>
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

            // The "?" in both names is part of the command name; "listValues?" and "lv?" select
            // this command.
            parentCommand.AddCommand(
                "listValues?|lv?",
                app => new ListValuesQCommand(app, parentCommand));
        }

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// The Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public ListValuesQCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                createArgumentsFunction: () => VoidObject.Instance)
        {
            // This text is what the help output shows for this list command.
            application.Description = "Display standard names with their corresponding qualified names";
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
            IEnumerable<KeyValuePair<string, object>> namePairs =
                UAUtilities.StandardQualifiedNameNamedValues.ToNameValuePairs();

            #region Filtering

            // Check whether to contain test
            if (_containsList.Count != 0)
                namePairs = namePairs.Where(pair => pair.Key.ContainsAny(
                    _containsList.ToArray(), ProgramOptions.StringComparison));

            // Check whether to pass the match test
            if (_matchList.Count != 0)
                namePairs = namePairs.Where(pair => _matchList.Any(s => pair.Key.MatchPattern(s, !ProgramOptions.CaseSensitive)));

            #endregion

            // Build the result
            IEnumerable<KeyValuePair<string, string>> result = namePairs
                .OrderBy(pair => pair.Key, ProgramOptions.StringComparer)
                .Select(pair => new KeyValuePair<string, string>(pair.Key, ((UAQualifiedName)pair.Value).
                    Format()));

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
                "--contains|-c <string>", "Filter names that contain the specified string (*)",
                CommandOptionType.MultipleValue);
            // Patterns are matched case-insensitively unless the program-wide case-sensitive
            // setting is on.
            MatchCommandOption = Application.OptionNotNull(
                "--match|-m <pattern>", "Filter names that match the specified pattern (*)",
                CommandOptionType.MultipleValue);

            // Help
            AddUsageExample(BasicUsageExample);
            // This example keeps only the standard names that contain "SubscriptionCount".
            AddUsageExample("--contains SubscriptionCount");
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
