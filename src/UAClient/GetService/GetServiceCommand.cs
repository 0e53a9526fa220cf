using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcCmd.Commands.UAClientServerApplication;
using OpcCmd.Commands.UAClient.GetService.UAClientConnectionControl;
using OpcCmd.Commands.UAClient.GetService.UAClientNodeRegistration;

namespace OpcCmd.Commands.UAClient.GetService
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// A command that gets a specified service for further ops.
    /// </summary>
    /// --------------------------------------------------------------------
    internal class GetServiceCommand : CommonCommand
    {
        /// ----------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        /// 
        /// <param name="application">
        /// Command-line application model.
        /// </param>
        /// <param name="parentCommand">
        /// Parent command.
        /// </param>
        /// ----------------------------------------------------------------
        public GetServiceCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider, null, 0)
        {
            // This command performs no action itself; it only groups the service subcommands
            // attached in Reset.
            application.Description = "Get specified service, for further operations";
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Adds this command object to the parent command.
        /// </summary>
        /// 
        /// <param name="parentCommand">
        /// The parent command to add the object to.
        /// </param>
        /// ----------------------------------------------------------------
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("getService|gs", app => { new GetServiceCommand(app, parentCommand); });
        }

        /// ----------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Each service subcommand is attached again on every Reset, after the base reset has
            // run, so a rebuilt command tree still has all of them.
            LicenseInfoProviderCommand.AddToParent(this);

            UAClientServerApplicationCommand.AddToParent(this);

            // The connection control and node registration subcommands fetch their service from
            // this command's parent (parentCommand.ParentCommand), so this command has to stay
            // directly under the client target command.
            UAClientConnectionControlCommand.AddToParent(this);

            UAClientNodeRegistrationCommand.AddToParent(this);
        }
    }
}
