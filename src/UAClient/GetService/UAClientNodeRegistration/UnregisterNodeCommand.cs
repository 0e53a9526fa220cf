using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Services;
using OpcLabs.EasyOpc.UA.Services.Extensions;

namespace OpcCmd.Commands.UAClient.GetService.UAClientNodeRegistration
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// A command that implements the OPC-UA unregister node operation.
    /// </summary>
    /// --------------------------------------------------------------------
    internal class UnregisterNodeCommand : ActionCommand
    {
        public UnregisterNodeCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, -1)
        {
            application.Description = "Unregister the specified node";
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

            parentCommand.AddCommand("unregisterNode|un", app => { new UnregisterNodeCommand(app, parentCommand); });
        }

        /// <summary>
        /// This helper is shared by the unregister command and by the cleanup callback in
        /// RegisterNodeCommand.
        /// </summary>
        internal static void UnregisterNode(CommandBase commandBase,
            IEasyUAClientNodeRegistration clientNodeRegistration, int registrationHandle)
        {
            Check.RequiresNotNull(commandBase, nameof(commandBase));
            Check.RequiresNotNull(clientNodeRegistration, nameof(clientNodeRegistration));

            // The lock stops concurrent callers, such as asynchronous cleanup callbacks, from
            // interleaving their messages on the shared interaction provider. The service call
            // itself stays outside the lock.
            lock (commandBase.InteractionProvider)
            {
                commandBase.GenericInteraction.Information(commandBase.ServiceProvider,
                    "Unregistering node (registration handle ", registrationHandle.ToString(), ")...");
            }

            clientNodeRegistration.UnregisterNode(registrationHandle);
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Gets the corresponding EasyUAClientNodeRegistration object.
        /// </summary>
        /// ----------------------------------------------------------------
        public IEasyUAClientNodeRegistration ClientNodeRegistration =>
            ((UAClientNodeRegistrationCommand) ParentCommand).Target;

        /// <summary>
        /// This holds the handle parsed from the positional argument; it stays 0 until that
        /// argument is parsed.
        /// </summary>
        protected int RegistrationHandle { get; set; }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the command's action.
        /// </summary>
        /// 
        /// <returns>
        /// Returns <c>true</c> if the action was successful, <c>false</c> otherwise.
        /// </returns>
        /// ----------------------------------------------------------------
        protected override bool ExecuteCommand()
        {
            ExecuteUnregisterNode(ClientNodeRegistration, RegistrationHandle);
            return true;
        }

        /// ----------------------------------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------------------------------
        protected override System.TimeSpan? GetDefaultNullableExecutionTimeSpan()
        {
            // A null default leaves no time limit on the unregister action.
            return null;
        }

        /// ----------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // int.Parse uses the current culture and throws on text that is not an integer, so
            // such input is rejected before any service call is made.
            AddArgument("registrationHandle", "Node registration handle",
                (_, argument) => RegistrationHandle = int.Parse(argument.ValueNotNull()));
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the OPC-UA unregister node operation.
        /// </summary>
        /// 
        /// <param name="clientNodeRegistration">
        /// Corresponding client node registration.
        /// </param>
        /// <param name="registrationHandle">
        /// Node registration handle
        /// </param>
        /// ----------------------------------------------------------------
        private void ExecuteUnregisterNode(IEasyUAClientNodeRegistration clientNodeRegistration, int registrationHandle)
        {
            Check.RequiresNotNull(clientNodeRegistration, nameof(clientNodeRegistration));

            UnregisterNode(this, clientNodeRegistration, registrationHandle);
        }
    }
}
