#region Using Directives

using System;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.Services;
using OpcLabs.EasyOpc.UA.Services.Extensions;
using OpcCmd.Commands.UA;

#endregion

namespace OpcCmd.Commands.UAClient.GetService.UAClientNodeRegistration
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// A command that implements the OPC-UA register node operation.
    /// </summary>
    /// --------------------------------------------------------------------
    internal class RegisterNodeCommand : ArgumentsActionCommand<UANodeArguments>
    {
        /// <summary>
        /// The trailing space inside the example string is part of the constant as written.
        /// </summary>
        public const string BasicUsageExample = @"//sample-host.example:51210/UA/SampleServer nsu=http://samples.org/UA/memorybuffer/Instance;s=UInt32[0] ";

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
        public RegisterNodeCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1,
                () => new UANodeArguments())
        {
            application.Description =
                "Register the node specified by an endpoint descriptor and a node descriptor";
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

            parentCommand.AddCommand("registerNode|rn", app => { new RegisterNodeCommand(app, parentCommand); });
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Gets the corresponding EasyUAClientNodeRegistration object.
        /// </summary>
        /// ----------------------------------------------------------------
        public IEasyUAClientNodeRegistration ClientNodeRegistration =>
            ((UAClientNodeRegistrationCommand) ParentCommand).Target;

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
            // The registration handle is not returned here; ExecuteSynchronouslyOrAsynchronously
            // reports it and owns its cleanup.
            ExecuteRegisterNode(ClientNodeRegistration, CurrentArguments);
            return true;
        }

        /// ----------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------
        protected override TimeSpan? GetDefaultNullableExecutionTimeSpan()
        {
            // Returning null means no default execution time span, so a registration is not
            // limited by a default duration.
            return null;
        }

        /// ----------------------------------------------------------------
        /// <inheritdoc/>
        /// ----------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            UACommandParts.EndpointDescriptor(this,
                () => CurrentArguments.EndpointDescriptor,
                descriptor => CurrentArguments.EndpointDescriptor = descriptor);

            UACommandParts.NodeDescriptor(this,
                () => CurrentArguments.NodeDescriptor,
                descriptor => CurrentArguments.NodeDescriptor = descriptor);

            AddUsageExample(BasicUsageExample);

            // In interactive mode the wait subcommand is left out, and the registration lasts
            // until the user unregisters the node.
            if (IsInteractive) return;
            
            // Outside interactive mode, the wait subcommand keeps the registration alive for a
            // while before the cleanup callback undoes it.
            WaitCommand.AddToParent(this);
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the OPC-UA register node operation.
        /// </summary>
        /// 
        /// <param name="clientNodeRegistration">
        /// Corresponding client node registration.
        /// </param>
        /// <param name="nodeArguments">
        /// Arguments that go into registering a node.
        /// </param>
        /// 
        /// <returns>returns the registration handle</returns>
        /// ----------------------------------------------------------------
        protected virtual int RegisterNode(IEasyUAClientNodeRegistration clientNodeRegistration,
            UANodeArguments nodeArguments)
        {
            Check.RequiresNotNull(clientNodeRegistration, nameof(clientNodeRegistration));
            Check.RequiresNotNull(nodeArguments, nameof(nodeArguments));

            // The message is shown before the service call, so it appears even when the
            // registration then throws.
            GenericInteraction.Information(ServiceProvider, "Registering node...");

            return clientNodeRegistration.RegisterNode(nodeArguments);
        }

        /// ----------------------------------------------------------------
        /// <summary>
        /// Executes the OPC-UA register node operation.
        /// </summary>
        /// 
        /// <param name="clientNodeRegistration">
        /// Corresponding client node registration.
        /// </param>
        /// <param name="nodeArguments">
        /// Arguments that go into registering a node.
        /// </param>
        /// ----------------------------------------------------------------
        private void ExecuteRegisterNode(IEasyUAClientNodeRegistration clientNodeRegistration,
            UANodeArguments nodeArguments)
        {
            Check.RequiresNotNull(clientNodeRegistration, nameof(clientNodeRegistration));
            Check.RequiresNotNull(nodeArguments, nameof(nodeArguments));

            // The second delegate is the undo step: it receives the handle that RegisterNode
            // returned and unregisters it; "Registration handle" labels the displayed result.
            ExecuteSynchronouslyOrAsynchronously(() => RegisterNode(clientNodeRegistration, nodeArguments),
                registrationHandle =>
                    UnregisterNodeCommand.UnregisterNode(this, clientNodeRegistration, registrationHandle),
                "Registration handle");
        }
    }
}
