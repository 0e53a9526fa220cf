using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;

#pragma warning disable 1591

namespace OpcCmd.Commands.UAClientApplication
{
    /// <summary>
    /// Update GDS registration.
    /// </summary>
    internal class UpdateGdsRegistrationCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {

        public const string BasicUsageExample =
            "opc.tcp://gds.example:58810/GlobalDiscoveryServer -eu appadmin:demo";


        public UpdateGdsRegistrationCommand(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(application.PassThroughNonNull(nameof(application)), parentCommand, -1,
                () => new UAEndpointDescriptor())
        {
            // Unlike registerToGds, this keeps the application ID already assigned.
            application.Description = "[GDS] Update application registration in GDS (keeps application ID)";
        }


        /// <summary>
        /// Add this command to the parent command.
        /// </summary>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("updateGdsRegistration|ugr",
                app => new UpdateGdsRegistrationCommand(app, parentCommand)
                );
        }


        /// <summary>
        /// Execute command's action.
        /// </summary>
        /// <returns>True if operation succeeded.</returns>
        protected override bool ExecuteCommand()
        {
            // The cast relies on this command being registered under UAClientApplicationCommand.
            // True is returned whether or not the update succeeded.
            UpdateGdsRegistration(((TargetObjectCommand<IEasyUAClientApplication>) ParentCommand!).Target, CurrentArguments);
            return true;
        }


        protected override void Reset()
        {
            base.Reset();

            // Configure options
            UACommandParts.EndpointDescriptor(this, () => CurrentArguments, descriptor => CurrentArguments = descriptor);

            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
        }


        private void UpdateGdsRegistration([NotNull] IEasyUAClientApplication clientApplication,
            [NotNull] UAEndpointDescriptor gdsEndpointDescriptor)
        {
            // Null until the operation succeeds. The null-forgiving use below assumes
            // UpdateGdsRegistration returns a non-null ID on success.
            UANodeId? applicationId = default;
            if (!TryOperation("Updating GDS registration...", ()
                => applicationId = clientApplication.UpdateGdsRegistration(gdsEndpointDescriptor)))
            {
                return;
            }

            SetResultObject(applicationId!, "Application ID");
        }
    }
}
