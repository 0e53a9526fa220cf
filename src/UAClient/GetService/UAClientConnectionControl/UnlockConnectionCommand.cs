using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Services;

namespace OpcCmd.Commands.UAClient.GetService.UAClientConnectionControl
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// A command that implements the OPC-UA unlock connection operation.
    /// </summary>
    /// --------------------------------------------------------------------
    internal class UnlockConnectionCommand : ActionCommand
    {
        public UnlockConnectionCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, -1)
        {
            application.Description = "Unlock a connection to the specified server";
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

            parentCommand.AddCommand("unlockConnection|uc", app => { new UnlockConnectionCommand(app, parentCommand); });
        }

        /// <summary>
        /// Called both by the unlock command and as the undo step after a lock, so the handle may
        /// come from either place.
        /// </summary>
        internal static void UnlockConnection(CommandBase commandBase,
            IEasyUAClientConnectionControl clientConnectionControl, int lockHandle)
        {
            Check.RequiresNotNull(commandBase, nameof(commandBase));
            Check.RequiresNotNull(clientConnectionControl, nameof(clientConnectionControl));

            // Messages are serialized on the interaction provider because unlocks can run from
            // asynchronous callbacks; the unlock call itself runs outside the lock.
            lock (commandBase.InteractionProvider)
            {
                commandBase.GenericInteraction.Information(commandBase.ServiceProvider,
                    "Unlocking connection (lock handle ", lockHandle.ToString(), ")...");
            }

            // The handle is passed on as given; the service decides what happens with an unknown
            // or already released handle.
            clientConnectionControl.UnlockConnection(lockHandle);
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Gets the corresponding EasyUAClientConnectionControl object.
        /// </summary>
        /// ----------------------------------------------------------------
        public IEasyUAClientConnectionControl ClientConnectionControl =>
            ((UAClientConnectionControlCommand) ParentCommand).Target;

        /// <summary>
        /// The handle is set from the "lockHandle" argument. If that argument is never parsed, the
        /// property stays at 0.
        /// </summary>
        protected int LockHandle { get; set; }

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
            ExecuteUnlockConnection(ClientConnectionControl, LockHandle);
            return true;
        }

        /// ----------------------------------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------------------------------
        protected override System.TimeSpan? GetDefaultNullableExecutionTimeSpan()
        {
            // With no default time span, the unlock runs without a default duration limit.
            return null;
        }

        /// ----------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Parsing uses int.Parse, so non-numeric or out-of-range text throws at argument time.
            AddArgument("lockHandle", "Connection lock handle",
                (_, argument) => LockHandle = int.Parse(argument.ValueNotNull()));
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the OPC-UA unlock connection operation.
        /// </summary>
        /// 
        /// <param name="clientConnectionControl">
        /// Corresponding client connection control.
        /// </param>
        /// <param name="lockHandle">
        /// Connection lock handle
        /// </param>
        /// ----------------------------------------------------------------
        private void ExecuteUnlockConnection(IEasyUAClientConnectionControl clientConnectionControl, int lockHandle)
        {
            Check.RequiresNotNull(clientConnectionControl, nameof(clientConnectionControl));

            UnlockConnection(this, clientConnectionControl, lockHandle);
        }
    }
}
