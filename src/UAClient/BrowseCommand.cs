using System.Linq;
using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.CommandLine;
using OpcLabs.EasyOpc.UA.Extensions;
using OpcLabs.BaseLib.Identification;
using OpcLabs.BaseLib.Utilities.Internal;

namespace OpcCmd.Commands.UAClient
{
    //**********************
    // Class BrowseCommand
    //**********************

    /// <summary>
    /// Command to browse a node in a UA server's address space.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal class BrowseCommand : ArgumentsActionCommand<UABrowseArguments>
    {
        /// <summary>
        /// Basic usage example.
        /// </summary>
        public const string BasicUsageExample = "//uaserver.testbed.example:51210/UA/SampleServer";

        //--------------------------------------------------------------------------------
        // Construction
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Initializes a new instance of the <see cref="BrowseCommand"/> instance.
        /// </summary>
        /// <param name="application">Command line application.</param>
        /// <param name="parentCommand">Parent command.</param>
        public BrowseCommand(CommandLineApplication application, [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), parentCommand, -1, () => new UABrowseArguments
              {
                  NodeDescriptor = UAObjectIds.RootFolder,
                  BrowseParameters = UABrowseParameters.AllForwardReferences,
              })
        {
            application.Description = "Browse a node in server's address space";
        }

        //--------------------------------------------------------------------------------
        // Embedding
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Adds this command to the specified parent command.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Command
            parentCommand.AddCommand("browse|b", app => new BrowseCommand(app, parentCommand));
        }

        /// <summary>
        /// Gets or sets the tree command option.
        /// </summary>
        private CommandOption TreeCommandOption { get; set; }

        /// <summary>
        /// Browses the specified browse arguments.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="browseArguments">The browse arguments.</param>
        private void Browse([NotNull] IEasyUAClient client, [NotNull] UABrowseArguments browseArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(browseArguments, nameof(browseArguments));

            // The tree switch is read from the cached field set in Evaluate, not from the option,
            // so Evaluate has to run before ExecuteCommand for --tree to take effect.
            if (_tree)
            {
                // Tree requested
                GenericInteraction.Information(ServiceProvider, "Browsing OPC UA tree...");
                // The tree path is not wrapped in TryOperation, so a failure while browsing the
                // tree propagates out of this method instead of being reported and returning early
                // as in the flat path.
                var uaNodeTreePositions = client.BrowseTree(browseArguments);
                SetResultObject(uaNodeTreePositions);
            }
            else
            {
                // Flat
                UANodeElementCollection uaNodeElementCollection = null;
                // When TryOperation reports failure, no result object is set; the collection stays
                // null and is never published.
                if (!TryOperation("Browsing...", () =>
                {
                    uaNodeElementCollection = client.Browse(browseArguments);
                }))
                    return;
                SetResultObject(uaNodeElementCollection);
            }
        }

        private bool _tree;

        /// <summary>
        /// Executes this command.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            // Browse
            Browse(((UAClientCommand)ParentCommand).Target, CurrentArguments);
            // Done
            return true;
        }

        /// <summary>
        /// Evaluates this instance.
        /// </summary>
        protected override void Evaluate()
        {
            base.Evaluate();
            // Evaluate runs after base.Evaluate so that the option has been parsed; the flag is
            // cached in a field because Browse reads it later and TreeCommandOption itself is only
            // assigned in Reset.
            _tree = TreeCommandOption.HasValue();
        }

        /// <summary>
        /// Resets the command.
        /// </summary>
        /// <param name="parentCommand">The default parent command.</param>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Node and endpoint arguments
            this.EndpointDescriptor(() => CurrentArguments.EndpointDescriptor, descriptor => CurrentArguments.EndpointDescriptor = descriptor);
            // The endpoint descriptor is registered before the node descriptor, and this order
            // fixes their positions as command-line arguments.
            this.NodeDescriptor(() => CurrentArguments.NodeDescriptor, descriptor => CurrentArguments.NodeDescriptor = descriptor);

            // Browse Directions
            var browseDirectionsCommandParameter = AddParameter("uaBrowseDirection", EnumUtilities.NameChoiceSyntaxString(typeof(UABrowseDirections)));
            // The multiple-choice syntax is built from the single-choice parameter's text, so the
            // single-choice parameter has to be added first.
            var browseDirectionsMultipleChoiceParameter = AddParameter("uaBrowseDirections", EnumUtilities.MultipleChoiceSyntaxString(browseDirectionsCommandParameter.ToString()));
            // The first handler runs when the option is absent and resets directions to Forward;
            // the default printed in the help text is taken from CurrentArguments at the time
            // Reset runs.
            AddOption(
                $"--BrowseDirections|-bd {browseDirectionsMultipleChoiceParameter}",
                $"Browse directions (default {CurrentArguments.BrowseParameters.BrowseDirections})",
                (_, option) =>
                    CurrentArguments.BrowseParameters.BrowseDirections = UABrowseDirections.Forward,
                (_, option) =>
                    CurrentArguments.BrowseParameters.BrowseDirections =
                        ParseEnum<UABrowseDirections>(option.ValueNotNull()));

            // Browse Parameters Standard Name
            var propertyOrFieldNamedValues = new PropertyOrFieldNamedValues(null, typeof(UABrowseParameters), typeof(UABrowseParameters));
            // The choice list is built by reflecting over the static members of
            // UABrowseParameters, so each accepted name matches one of its standard instances.
            var standardNamesCommandParameter = AddParameter("bpsn", propertyOrFieldNamedValues.NameChoiceString);
            // When given, the named standard parameters replace the browse directions set above.
            AddOption(
                $"--BrowseParametersStandardName|-bpsn {standardNamesCommandParameter}",
                $"Browse parameters standard name (default {CurrentArguments.BrowseParameters.StandardName})",
                (_, option) =>
                    CurrentArguments.BrowseParameters.StandardName = option.ValueNotNull());

            // Include subtypes
            AddOption(
                "--IncludeSubtypes|-is <bool>",
                $"Include Subtypes (default {CurrentArguments.BrowseParameters.IncludeSubtypes})",
                (_, option) =>
                    CurrentArguments.BrowseParameters.IncludeSubtypes = true,
                (_, option) =>
                    CurrentArguments.BrowseParameters.IncludeSubtypes = bool.Parse(option.ValueNotNull()));

            // Node Class
            var nodeClassCommandParameter = AddParameter("uaNodeClass", EnumUtilities.NameChoiceSyntaxString(typeof(UANodeClass)));
            var nodeClassMultipleChoiceParameter = AddParameter("uaNodeClasses", EnumUtilities.MultipleChoiceSyntaxString(nodeClassCommandParameter.ToString()));
            AddOption(
                $"--NodeClasses|-nc {nodeClassMultipleChoiceParameter}",
                $"Node classes (default {CurrentArguments.BrowseParameters.NodeClasses})",
                (_, option) =>
                    CurrentArguments.BrowseParameters.NodeClasses = UANodeClass.All,
                (_, option) =>
                    CurrentArguments.BrowseParameters.NodeClasses = ParseEnum<UANodeClass>(option.ValueNotNull()));

            // Reference Type Ids
            AddOption("--ReferenceTypeId|-rti", "Reference type IDs", CommandOptionType.MultipleValue,
                (_, option) =>
                    CurrentArguments.BrowseParameters.ReferenceTypeIds =
                        UABrowseParameters.DefaultReferenceTypeIds,
                (_, option) =>
                    CurrentArguments.BrowseParameters.ReferenceTypeIds =
                        new UANodeIdCollection(option.ValuesNotNull().Select(s => new UANodeId(s))));

            // Tree
            TreeCommandOption = this.Application.OptionNotNull("--tree|-t", "Browse as a tree", CommandOptionType.NoValue);

            // Repeat
            RepeatCommand.AddToParent(this);

            // Usage example
            AddUsageExample(BasicUsageExample);
            AddUsageExample("//uaserver.testbed.example:51210/UA/SampleServer --tree");
            AddUsageExample("//uaserver.testbed.example:51210/UA/SampleServer --BrowseDirections Forward --tree");
            AddUsageExample("//uaserver.testbed.example:51210/UA/SampleServer --NodeStandardName Objects");
            // Here "i=35" and "i=45" are given as two separate -rti values. Together they form one
            // reference type id collection that restricts the tree browse.
            AddUsageExample("//uaserver.testbed.example:51210/UA/SampleServer --NodeStandardName TypesFolder --BrowseDirections Forward --ReferenceTypeId i=35 --ReferenceTypeId i=45 --tree");
        }
    }
}
