using System.Diagnostics.CodeAnalysis;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Threading;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Discovery;
using OpcLabs.EasyOpc.UA.Gds;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Pulls trust lists from the server at the given endpoint; the argument is that endpoint
    /// descriptor.
    /// </summary>
    internal class RefreshTrustListsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {
        #region Private fields

        /// <summary>
        /// Defaults to true, so the registration update happens unless the option explicitly says
        /// false.
        /// </summary>
        private bool _updateGdsRegistration = true;

        #endregion

        #region Public methods

        public const string BasicUsageExample = "opc.tcp://opcua.example:58810/GlobalDiscoveryServer -eu appadmin:demo";

        public RefreshTrustListsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(), parentCommand, interactiveUsage: -1,
                () => new UAEndpointDescriptor())
        {
            application.Description = "[CM Pull] Retrieve trusts lists from CM and use them subsequently";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            parentCommand.AddCommand("refreshTrustLists|rtl", app => { new RefreshTrustListsCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        protected override bool ExecuteCommand()
        {
            RefreshTrustLists(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments, _updateGdsRegistration);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            OpcCmd.Commands.UA.UACommandParts.EndpointDescriptor(this,
                () => CurrentArguments, descriptor => CurrentArguments = descriptor);

            // Parsed with bool.Parse, so only "true" or "false" in any letter case are accepted;
            // any other text throws a FormatException.
            AddOption("--updateGdsRegistration|-ugr <bool>", $"Whether the application registration in the GDS will be updated first (default: {_updateGdsRegistration})",
                CommandOptionType.SingleValue, (_, option) => _updateGdsRegistration = bool.Parse(option.ValueNotNull()));

            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }

        #endregion

        #region Private methods

        private void RefreshTrustLists(IEasyUAClientServerApplication clientApplication, UAEndpointDescriptor gdsEndpointDescriptor,
            bool updateGdsRegistration)
        {
            clientApplication.RequiresNotNull(nameof(clientApplication));
            gdsEndpointDescriptor.RequiresNotNull(nameof(gdsEndpointDescriptor));

            UATrustListMasks trustListMasks = default;
            // If refreshing fails, the method returns without setting a result, so no mask value
            // is shown.
            if (!TryOperation("Refreshing trust lists...", delegate
            {
                trustListMasks = clientApplication.RefreshTrustLists(gdsEndpointDescriptor, updateGdsRegistration);
            }))
                return;

            // The returned masks are shown captioned "Trust list masks".
            SetResultObject(trustListMasks, "Trust list masks");
        }

        #endregion
    }
}
