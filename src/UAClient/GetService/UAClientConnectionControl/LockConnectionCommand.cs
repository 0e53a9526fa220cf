using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Services;
using OpcCmd.Commands.UA;

namespace OpcCmd.Commands.UAClient.GetService.UAClientConnectionControl
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// A command that implements the OPC-UA lock connection operation.
    /// </summary>
    /// --------------------------------------------------------------------
    internal class LockConnectionCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {
        /// <summary>
        /// Only an endpoint is needed, because a lock applies to the whole server connection and
        /// not to a single node.
        /// </summary>
        public const string BasicUsageExample = @"//sample-host.example:51210/UA/SampleServer";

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
        public LockConnectionCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1,
                () => new UAEndpointDescriptor())
        {
            application.Description = "Lock a connection to the specified server";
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

            parentCommand.AddCommand("lockConnection|lc", app => { new LockConnectionCommand(app, parentCommand); });
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Gets the corresponding EasyUAClientConnectionControl object.
        /// </summary>
        /// ----------------------------------------------------------------
        public IEasyUAClientConnectionControl ClientConnectionControl =>
            ((UAClientConnectionControlCommand) ParentCommand).Target;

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
            ExecuteLockConnection(ClientConnectionControl, CurrentArguments);
            return true;
        }

        /// ----------------------------------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------------------------------
        protected override System.TimeSpan? GetDefaultNullableExecutionTimeSpan()
        {
            // With no default time span, a lock is held until it is explicitly released or cleaned
            // up.
            return null;
        }

        /// ----------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The arguments object is the endpoint descriptor itself, so the setter replaces
            // CurrentArguments as a whole instead of setting a property on it.
            UACommandParts.EndpointDescriptor(this,
                () => CurrentArguments,
                descriptor => CurrentArguments = descriptor);

            AddUsageExample(BasicUsageExample);

            // An interactive session keeps the lock until unlockConnection is run with the printed
            // handle.
            if (IsInteractive) return;
            
            // In non-interactive runs, wait holds the lock open before the cleanup callback
            // releases it.
            WaitCommand.AddToParent(this);
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the OPC-UA lock connection operation.
        /// </summary>
        /// 
        /// <param name="clientConnectionControl">
        /// Corresponding client connection control.
        /// </param>
        /// <param name="endpointDescriptor">
        /// Arguments that specify the endpoint to be locked.
        /// </param>
        /// 
        /// <returns>return the lock handle</returns>
        /// ----------------------------------------------------------------
        protected virtual int LockConnection(IEasyUAClientConnectionControl clientConnectionControl,
            UAEndpointDescriptor endpointDescriptor)
        {
            Check.RequiresNotNull(clientConnectionControl, nameof(clientConnectionControl));
            Check.RequiresNotNull(endpointDescriptor, nameof(endpointDescriptor));

            // The message is written before the lock attempt, so it is shown even if
            // LockConnection throws.
            GenericInteraction.Information(ServiceProvider, "Locking connection...");

            return clientConnectionControl.LockConnection(endpointDescriptor);
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the OPC-UA lock connection operation.
        /// </summary>
        /// 
        /// <param name="clientConnectionControl">
        /// Corresponding client connection control.
        /// </param>
        /// <param name="endpointDescriptor">
        /// Arguments that specify the endpoint to be locked.
        /// </param>
        /// ----------------------------------------------------------------
        private void ExecuteLockConnection(IEasyUAClientConnectionControl clientConnectionControl,
            UAEndpointDescriptor endpointDescriptor)
        {
            Check.RequiresNotNull(clientConnectionControl, nameof(clientConnectionControl));
            Check.RequiresNotNull(endpointDescriptor, nameof(endpointDescriptor));

            // Each lock is paired with an unlock callback, so a handle obtained here is released
            // through UnlockConnection when execution completes.
            ExecuteSynchronouslyOrAsynchronously(() => LockConnection(clientConnectionControl, endpointDescriptor),
                lockHandle => UnlockConnectionCommand.UnlockConnection(this, clientConnectionControl, lockHandle),
                "Lock handle");
        }
    }
}
