using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Gds;

#pragma warning disable 1591

namespace OpcCmd.Commands.UAClientApplication
{
    /// <summary>
    /// Refresh trust lists.
    /// </summary>
    internal class RefreshTrustListsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {

        public const string BasicUsageExample =
            "opc.tcp://gds.example:58810/GlobalDiscoveryServer -eu appadmin:demo";


        /// <summary>
        /// The factory gives CurrentArguments a fresh, empty endpoint descriptor, which the
        /// endpoint options added in Reset then fill in.
        /// </summary>
        public RefreshTrustListsCommand(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(application.PassThroughNonNull(nameof(application)), parentCommand, -1,
                () => new UAEndpointDescriptor())
        {
            application.Description = "[CM Pull] Retrieve trusts lists from CM and use them subsequently";
        }


        /// <summary>
        /// Add this command to the parent command.
        /// </summary>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("refreshTrustLists|rtl",
                app => new RefreshTrustListsCommand(app, parentCommand)
                );
        }


        /// <summary>
        /// Execute command's action.
        /// </summary>
        /// <returns>True if operation succeeded.</returns>
        protected override bool ExecuteCommand()
        {
            // The cast relies on this command being registered under UAClientApplicationCommand.
            // The outcome of TryOperation is not passed on, so true is returned either way.
            RefreshTrustLists(((TargetObjectCommand<IEasyUAClientApplication>) ParentCommand!).Target, CurrentArguments);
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


        private void RefreshTrustLists([NotNull] IEasyUAClientApplication clientApplication,
            [NotNull] UAEndpointDescriptor gdsEndpointDescriptor)
        {
            // This is reported only after TryOperation succeeds; on failure the default value is
            // discarded.
            UATrustListMasks trustListMasks = default;
            if (!TryOperation("Refreshing trust lists...", ()
                => trustListMasks = clientApplication.RefreshTrustLists(gdsEndpointDescriptor)))
            {
                return;
            }

            SetResultObject(trustListMasks, "Trust list masks");
        }
    }
}
