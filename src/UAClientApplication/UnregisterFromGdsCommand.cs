using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Application;

#pragma warning disable 1591

namespace OpcCmd.Commands.UAClientApplication
{
    /// <summary>
    /// Remove application registration from GDS.
    /// </summary>
    internal class UnregisterFromGdsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {

        public const string BasicUsageExample =
            "opc.tcp://gds.example:58810/GlobalDiscoveryServer -eu appadmin:demo";


        /// <summary>
        /// The factory starts CurrentArguments as an empty endpoint descriptor, which the endpoint
        /// options added in Reset fill in.
        /// </summary>
        public UnregisterFromGdsCommand(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(application.PassThroughNonNull(nameof(application)), parentCommand, -1,
                () => new UAEndpointDescriptor())
        {
            application.Description = "[GDS] Remove application registration from GDS";
        }


        /// <summary>
        /// Add this command to the parent command.
        /// </summary>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("unregisterFromGds|ufg",
                app => new UnregisterFromGdsCommand(app, parentCommand)
                );
        }


        /// <summary>
        /// Execute command's action.
        /// </summary>
        /// <returns>True if operation succeeded.</returns>
        protected override bool ExecuteCommand()
        {
            // The cast relies on this command being registered under UAClientApplicationCommand.
            // True is returned even if unregistering fails.
            UnregisterFromGds(((TargetObjectCommand<IEasyUAClientApplication>) ParentCommand!).Target, CurrentArguments);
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


        private void UnregisterFromGds([NotNull] IEasyUAClientApplication clientApplication,
            [NotNull] UAEndpointDescriptor gdsEndpointDescriptor)
        {
            // The result of TryOperation is discarded, and no result object is set for this
            // command.
            TryOperation("Unregistering from GDS...", ()
                => clientApplication.UnregisterFromGds(gdsEndpointDescriptor));
        }
    }
}
