using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;

namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Query command with no arguments; the trailing "?" in its name marks it as a query.
    /// </summary>
    internal class SupportedTechnologiesQCommand : ArgumentsActionCommand<VoidObject>
    {
        public SupportedTechnologiesQCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                null, () => VoidObject.Instance)
        {
            application.Description = "Display OPC technologies supported by the client";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("supportedTechnologies?|st?",
                app => new SupportedTechnologiesQCommand(app, parentCommand));
        }

        #region Execution

        /// <summary>
        /// The parent must be a TargetObjectCommand of EasyDAClient, or the cast throws.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            SupportedTechnologiesQuery(((TargetObjectCommand<EasyDAClient>) ParentCommand).Target);
            return true;
        }

        #endregion

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            AddUsageExample(BasicUsageExample);
        }

        /// <summary>
        /// Empty, because the command takes no arguments.
        /// </summary>
        public const string BasicUsageExample = "";

        private void SupportedTechnologiesQuery(IEasyDAClient client)
        {
            Check.RequiresNotNull(client, nameof(client));

            // The client's reported technologies become the command result as they are.
            SetResultObject(client.SupportedTechnologies);
        }
    }
}
