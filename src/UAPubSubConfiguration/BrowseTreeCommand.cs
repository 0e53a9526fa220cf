using System;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Graphs;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Command that browses the PubSub configuration tree, returning a traversable tree filtered by
    /// node types.
    /// </summary>
    internal class BrowseTreeCommand : ArgumentsActionCommand<VoidObject>
    {
        /// <summary>
        /// Default mask is the sum of all enum values minus Comment, i.e. every node type except
        /// comments. This assumes the values are distinct single flags; e.g. flags 1, 2, 4 with
        /// Comment = 4 give 3.
        /// </summary>
        private UAPubSubConfigurationTreeNodeTypes _treeNodeTypes = (UAPubSubConfigurationTreeNodeTypes)Enum.GetValues(typeof(UAPubSubConfigurationTreeNodeTypes)).Cast<int>().Sum() - (int)UAPubSubConfigurationTreeNodeTypes.Comment;

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand(
                "browseTree|bt",
                app =>
                {
                    new BrowseTreeCommand(app, parentCommand);
                });
        }

        public BrowseTreeCommand(CommandLineApplication application, CommandBase parentCommand) : base(application: Check.PassThroughNonNull(application, nameof(application)), parentCommand: parentCommand, createArgumentsFunction: () => VoidObject.Instance)
        {
            application.Description = "Browse the tree of the PubSub configuration";
        }

        protected override bool ExecuteCommand()
        {
            BrowseTree(pubSubConfiguration: ((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // This parameter only supplies the name-choice syntax that the multiple-choice
            // parameter below is built from.
            var treeNodeParameter = AddParameter(name: "uaConfigurationTreeNodeType" , syntax: EnumUtilities.NameChoiceSyntaxString(typeof(UAPubSubConfigurationTreeNodeTypes)));
            var treeNodeTypesParameter = AddParameter(name: "uaConfigurationTreeNodeTypes" , syntax: EnumUtilities.MultipleChoiceSyntaxString(treeNodeParameter.ToString()));
            // Supplying the option replaces the default mask entirely, so comments are included
            // only if named explicitly.
            AddOption(
                $"--TreeNodeTypes|-tnt {treeNodeTypesParameter}",
                "Node types to return",
                (_, option) => _treeNodeTypes = ParseEnum<UAPubSubConfigurationTreeNodeTypes>(option.ValueNotNull()));
            RepeatCommand.AddToParent(this);
        }

        private void BrowseTree(IUAReadOnlyPubSubConfiguration pubSubConfiguration)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));

            ITreeTraversable<UAPubSubConfigurationNodeTreePosition>? treeTraversable = null;
            if (!TryOperation("Browsing OPC UA PubSub configuration tree...",
                () =>
                {
                    // The browse uses whatever mask is in effect when the command runs.
                    treeTraversable = pubSubConfiguration.BrowseTree(_treeNodeTypes);
                })) return;
            SetResultObject(treeTraversable!);
        }
    }
}
