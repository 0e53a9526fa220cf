using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Services;

namespace OpcCmd.Commands.UAClient.GetService.UAClientNodeRegistration
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// A command that registers repeatedly accessed nodes.
    /// </summary>
    /// --------------------------------------------------------------------
    internal class UAClientNodeRegistrationCommand : TargetObjectCommand<IEasyUAClientNodeRegistration>
    {
        public UAClientNodeRegistrationCommand(CommandLineApplication application,
            System.Func<CommandBase, IEasyUAClientNodeRegistration> createTargetFunction, CommandBase parentCommand, int? interactiveUsage)
            : base(Check.PassThroughNonNull(application, nameof(application)), createTargetFunction, parentCommand, default,
                interactiveUsage)
        {
            application.Description = "Register repeatedly accessed nodes";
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

            // Both the long name and the short alias select this command; the names are separated
            // by "|".
            parentCommand.AddCommand("uaClientNodeRegistration|uacnr",
                app =>
                {
                    // The service is resolved lazily from the grandparent target command, so it is
                    // looked up only when this command's target is needed.
                    new UAClientNodeRegistrationCommand(app,
                        command => ((TargetObjectCommand) parentCommand.ParentCommand).GetTargetService<IEasyUAClientNodeRegistration>(),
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

            // Register and unregister are both attached, so a handle printed by one can be passed
            // to the other.
            RegisterNodeCommand.AddToParent(this);
            
            UnregisterNodeCommand.AddToParent(this);
        }
    }
}
