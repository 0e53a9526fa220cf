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
    /// Register to a Global Discovery Server.
    /// </summary>
    internal class RegisterToGdsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {

        public const string BasicUsageExample =
            "opc.tcp://gds.example:58810/GlobalDiscoveryServer -eu appadmin:demo";


        public RegisterToGdsCommand(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(application.PassThroughNonNull(nameof(application)), parentCommand, -1,
                () => new UAEndpointDescriptor())
        {
            // Registering assigns a new application ID; updateGdsRegistration keeps the existing
            // one.
            application.Description = "[GDS] Create application registration in GDS (assigns application ID)";
        }


        /// <summary>
        /// Add this command to the parent command.
        /// </summary>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("registerToGds|rtg",
                app => new RegisterToGdsCommand(app, parentCommand)
                );
        }


        /// <summary>
        /// Execute command's action.
        /// </summary>
        /// <returns>True if operation succeeded.</returns>
        protected override bool ExecuteCommand()
        {
            // The cast relies on this command being registered under UAClientApplicationCommand.
            // True is returned whether or not the registration succeeded.
            RegisterToGds(((TargetObjectCommand<IEasyUAClientApplication>) ParentCommand!).Target, CurrentArguments);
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


        private void RegisterToGds([NotNull] IEasyUAClientApplication clientApplication,
            [NotNull] UAEndpointDescriptor gdsEndpointDescriptor)
        {
            // Null until the operation succeeds. The null-forgiving use below assumes
            // RegisterToGds returns a non-null ID on success.
            UANodeId? applicationId = default;
            if (!TryOperation("Registering to GDS...", ()
                => applicationId = clientApplication.RegisterToGds(gdsEndpointDescriptor)))
            {
                return;
            }

            SetResultObject(applicationId!, "Application ID");
        }
    }
}
