// ReSharper disable All

using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using JetBrains.Annotations;
// ReSharper enable All

namespace OpcCmd.Commands.Application
{
    /// <summary>
    /// Command implemented by the application instance.
    /// </summary>
    [PublicAPI]
    internal class ApplicationCommand : CommonCommandBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application">Command line application object.</param>
        /// <param name="parentCommand">Parent command.</param>
        protected ApplicationCommand(CommandLineApplication application, CommonCommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)),
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)),
                parentCommand.ServiceProvider, null, 0)
        {
            // The description set here is the help text shown for this command.
            application.Description = @"Control and inspect the running application instance";
        }

        #endregion // Constructors and Destructors

        #region Public Class Methods

        /// <summary>
        /// Add an instance of the command to the parent command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommonCommandBase parentCommand)
        {
            // The constructor reads parentCommand.ServiceProvider, so a null parent must be
            // rejected before the factory runs.
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Add the command (note the help start character is to avoid collision with a command parameter)
            parentCommand.AddCommand(
                "!application|!a", app => new ApplicationCommand(app, parentCommand));
        }

        #endregion // Public Class Methods

        #region Protected Overrides

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Configuration and setup are registered as subcommands of this command.
            ConfigurationCommand.AddToParent(this);
            SetupCommand.AddToParent(this);
        }

        #endregion

    }
}
