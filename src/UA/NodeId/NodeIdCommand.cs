using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.AddressSpace;

namespace OpcCmd.Commands.UA.NodeId
{
    // ReSharper disable AssignNullToNotNullAttribute, AssignNullToNotNullAttribute, PossibleNullReferenceException

    // ------------------------------------------------------------------------------------------------
    /// <summary>
    /// The node ID command.
    /// </summary>
    // ------------------------------------------------------------------------------------------------
    internal class NodeIdCommand : CommonCommand
    {
        public const string BasicUsageExample = @"i=2253";

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        // ------------------------------------------------------------------------------------------------
        public NodeIdCommand(CommandLineApplication application, CommandBase parentCommand) : base(
            Check.PassThroughNonNull(application, nameof(application)), parentCommand,
            defaultServiceProvider: Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider)
        {
            application.Description = @"Decode and encode OPC UA node IDs";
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

            parentCommand.AddCommand("nodeId|ni", app => { new NodeIdCommand(app, parentCommand); });
        }

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Evaluates the command line arguments and options (invoked by CommandLineApplication infrastructure).
        /// </summary>
        // ------------------------------------------------------------------------------------------------
        protected override void Evaluate()
        {
            base.Evaluate();

            // This runs after base.Evaluate(), so the standard name is set on whatever node ID the
            // argument left in _nodeId.
            if (StandardNameCommandOption.HasValue())
                _nodeId.StandardName = StandardNameCommandOption.ValueNotNull();
        }

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Executes the command (invoked by CommandLineApplication infrastructure).
        /// </summary>
        // ------------------------------------------------------------------------------------------------
        protected override bool ExecuteCommand()
        {
            // The command prints both the standard name and the formatted text. Giving either the
            // text or the standard name therefore shows the other, so it works in both directions.
            GenericInteraction.Information(ServiceProvider, "Standard name: ", _nodeId.StandardName);
            string nodeIdFormatted = _nodeId.Format();
            GenericInteraction.Information(ServiceProvider, "Expanded text: ", nodeIdFormatted);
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

            // With no argument, the node ID is a new UANodeId. Otherwise the text is parsed, and
            // the OPC UA standard namespace URI is passed along to Parse.
            AddArgument("string", "Expanded text",
                (_, argument) => _nodeId = new UANodeId(),
                (_, argument) => _nodeId = UANodeId.Parse(argument.ValueNotNull(), UANodeId.StandardNamespaceUriString));

            StandardNameCommandOption = Application.OptionNotNull("--standardName|-sn <name>", @"Standard name", CommandOptionType.SingleValue);

            // This is also set here so that _nodeId is never null when no argument callback has
            // run.
            _nodeId = new UANodeId();

            // The two listing subcommands are registered on this command every time it is reset.
            ListNamesQCommand.AddToParent(this);
            ListValuesQCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
            AddUsageExample(@"-sn=Server_NamespaceArray");
            AddUsageExample(@"listNames?");
            AddUsageExample(@"listValues? -!vs=::N99999");
        }

        private CommandOption StandardNameCommandOption { get; set; }

        private UANodeId _nodeId;
    }
}
