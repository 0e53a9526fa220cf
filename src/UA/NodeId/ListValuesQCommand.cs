using System;
using System.Collections.Generic;
using System.Linq;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;

namespace OpcCmd.Commands.UA.NodeId
{
    /// ------------------------------------------------------------------------------------------------
    /// <summary>
    /// The display standard node ids command.
    /// </summary>
    /// ------------------------------------------------------------------------------------------------
    internal class ListValuesQCommand : ArgumentsActionCommand<VoidObject>
    {
        // ReSharper disable AssignNullToNotNullAttribute, AssignNullToNotNullAttribute, PossibleNullReferenceException
        public const string BasicUsageExample = "";

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        // ------------------------------------------------------------------------------------------------
        public ListValuesQCommand(CommandLineApplication application, CommandBase parentCommand) : base(
            Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, () => VoidObject.Instance)
        {
            application.Description = @"Display standard names with their corresponding node IDs";
        }

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Adds this command to a parent command.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        // ------------------------------------------------------------------------------------------------
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // The question mark is part of the command name and of its alias.
            parentCommand.AddCommand("listValues?|lv?", app => { new ListValuesQCommand(app, parentCommand); });
        }

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Evaluates the command line arguments and options (invoked by CommandLineApplication infrastructure).
        /// </summary>
        // ------------------------------------------------------------------------------------------------
        protected override void Evaluate()
        {
            base.Evaluate();

            // The lists are taken anew on each run; an absent option leaves its list empty, so
            // ExecuteCommand can test Count directly.
            _containsList = ContainsCommandOption.ValuesNotNull();
            _matchList = MatchCommandOption.ValuesNotNull();
        }

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Executes the command (invoked by CommandLineApplication infrastructure).
        /// </summary>
        // ------------------------------------------------------------------------------------------------
        protected override bool ExecuteCommand()
        {
            // The standard node ID table is converted to name/value pairs, and the filters below
            // are only chained onto the query. Nothing is evaluated until the result is
            // enumerated.
            IEnumerable<KeyValuePair<string, object>> pairs = UAUtilities.StandardNodeIdNamedValues.ToNameValuePairs();
            // An empty list means no --contains option was given and nothing is filtered. With
            // several values, a name is kept if it contains any one of them, using the configured
            // string comparison.
            if (_containsList.Count != 0)
                pairs = pairs.Where(pair => pair.Key.ContainsAny(_containsList.ToArray(), ProgramOptions.StringComparison));
            // This runs after the contains filter, so when both options are given a name must pass
            // both. Within --match, matching any one pattern is enough, and case sensitivity
            // follows ProgramOptions.CaseSensitive.
            if (_matchList.Count != 0)
                pairs = pairs.Where(pair => _matchList.Any(s => pair.Key.MatchPattern(s, !ProgramOptions.CaseSensitive)));

            // The output is sorted with the same comparer that the options select. Each value is
            // cast to UANodeId, so every entry in the standard table must hold one.
            IEnumerable<KeyValuePair<string, string>> result = pairs
                .OrderBy(pair => pair.Key, ProgramOptions.StringComparer)
                .Select(pair => new KeyValuePair<string, string>(pair.Key, ((UANodeId)pair.Value).Format()));

            SetResultObject(result);

            return true;
        }

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Resets this instance. This method is invoked by constructor and upon reparsing the command line.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        // ------------------------------------------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            ContainsCommandOption = Application.OptionNotNull("--contains|-c <string>", @"Return only names that contain the given string (*)", CommandOptionType.MultipleValue);
            MatchCommandOption = Application.OptionNotNull("--match|-m <pattern>", @"Filter names that match the specified pattern (*)", CommandOptionType.MultipleValue);

            AddUsageExample(BasicUsageExample);
            AddUsageExample(@"--contains SubscriptionCount");
        }

        private CommandOption ContainsCommandOption { get; set; }
        private CommandOption MatchCommandOption { get; set; }

        private List<string> _containsList = new List<string>();
        private List<string> _matchList = new List<string>();
    }
}
