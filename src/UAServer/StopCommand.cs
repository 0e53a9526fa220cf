using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using McMaster.Extensions.CommandLineUtils;

namespace OpcCmd.Commands.UAServer
{
    /// <summary>
    /// The "stop" command.
    /// </summary>
    public class StopCommand : ActionCommand
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public StopCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand)
        {
            application.Description = "Stop the OPC UA server";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("stop", app => new StopCommand(app, parentCommand));
        }

        /// <summary>
        /// The UA server.
        /// </summary>
        public IEasyUAServer Server => ((UAServerCommand)ParentCommand).Target;

        /// <inheritdoc />
        protected override bool ExecuteCommand()
        {
            ExecuteStop(Server);
            return true;
        }

        private void ExecuteStop(IEasyUAServer server)
        {
            Check.RequiresNotNull(server, nameof(server));

            // Stops the server owned by the parent UAServerCommand.
            server.Stop();
        }
    }
}
