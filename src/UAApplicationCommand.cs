using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;

using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands
{
    /// <summary>
    /// Groups application management commands under "uaApplication" and delegates them to a chained
    /// client/server application command.
    /// </summary>
    internal class UAApplicationCommand : CommandBase
    {
        #region Construction

        /// <summary>
        /// parentCommand must not be null because its service provider is passed to the base
        /// constructor.
        /// </summary>
        public UAApplicationCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider)
        {
            application.Description = "Manage the OPC UA application";
        }

        #endregion

        #region Public Methods

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Both "uaApplication" and "uaapp" select this command; the object is created only
            // when the subcommand is configured.
            parentCommand.AddCommand("uaApplication|uaapp",
                app => { new UAApplicationCommand(app, parentCommand); });
        }

        #endregion
        #region Protected and Private Methods

        /// <summary>
        /// The chained command always operates on the single EasyUAApplication instance, whatever
        /// argument the factory receives.
        /// </summary>
        protected override void Initialize()
        {
            // Base
            base.Initialize();

            // Create the subcommand
            ChainedCommand = new UAClientServerApplication.UAClientServerApplicationCommand(Application,
                _ => EasyUAApplication.Instance, this);
        }

        protected override void Reset(CommandBase parentCommand)
        {
            // Base
            base.Reset(parentCommand);
        }

        #endregion
    }
}
