using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Services;

namespace OpcCmd.Commands.UAClient.GetService.UAClientConnectionControl
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// A command that controls the client connections to the server.
    /// </summary>
    /// --------------------------------------------------------------------
    internal class UAClientConnectionControlCommand : TargetObjectCommand<IEasyUAClientConnectionControl>
    {
        public UAClientConnectionControlCommand(CommandLineApplication application,
            System.Func<CommandBase, IEasyUAClientConnectionControl> createTargetFunction, CommandBase parentCommand,
            int? interactiveUsage)
            : base(Check.PassThroughNonNull(application, nameof(application)), createTargetFunction, parentCommand, default,
                interactiveUsage)
        {
            application.Description = "Control the client connections to the server";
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

            parentCommand.AddCommand("uaClientConnectionControl|uaccc",
                app =>
                {
                    // The connection control service is taken from the grandparent target on
                    // demand, which requires getService to sit directly under a target command.
                    new UAClientConnectionControlCommand(app,
                        command => ((TargetObjectCommand) parentCommand.ParentCommand).GetTargetService<IEasyUAClientConnectionControl>(),
                        parentCommand,
                        0);
                });
        }

        /// ----------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Lock and unlock are both attached, so a lock handle printed by one can be released
            // by the other.
            LockConnectionCommand.AddToParent(this);

            UnlockConnectionCommand.AddToParent(this);
        }
    }
}
