using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.AlarmsAndEvents;

namespace OpcCmd.Commands.AEClient
{
    /// <summary>A command that queries the client's capability with respect to OPC technologies.</summary>
    internal class SupportedTechnologiesQCommand : ArgumentsActionCommand<VoidObject>
    {
        /// <summary>Basic usage example.</summary>
        public const string BasicUsageExample = @"";

        /// <summary>
        /// Creates a new instance of this command.
        /// </summary>
        public SupportedTechnologiesQCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, () => VoidObject.Instance) { application.Description = "Display OPC technologies supported by the client"; }

        /// <summary>
        /// Adds an instance of this command to a parent command.
        /// </summary>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            // The question mark belongs to the command name, so the command is typed as
            // "supportedTechnologies?" or "st?".
            parentCommand.AddCommand("supportedTechnologies?|st?", app => { new SupportedTechnologiesQCommand(app, parentCommand); });
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            SupportedTechnologiesQuery(((TargetObjectCommand<EasyAEClient>)ParentCommand).Target);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            AddUsageExample(BasicUsageExample);
        }

        /// <summary>
        /// Performs the query.
        /// </summary>
        private void SupportedTechnologiesQuery(IEasyAEClient client)
        {
            Check.RequiresNotNull(client, nameof(client));

            // The result is the client's own capability value, so no server is contacted.
            SetResultObject(client.SupportedTechnologies);
        }
    }
}
