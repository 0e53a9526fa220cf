using System.Collections.Generic;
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

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// The argument is the endpoint of the discovery server; an empty descriptor is the default
    /// until the endpoint parts fill it.
    /// </summary>
    internal class FindGdsRegistrationsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {
        #region Public methods

        public const string BasicUsageExample = "opc.tcp://opcua.example:58810/GlobalDiscoveryServer -eu appadmin:demo";

        public FindGdsRegistrationsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(), parentCommand, interactiveUsage: -1,
                () => new UAEndpointDescriptor())
        {
            application.Description = "[GDS] Find and display registrations for this application URI in GDS";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            parentCommand.AddCommand("findGdsRegistrations|fgr", app => { new FindGdsRegistrationsCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        protected override bool ExecuteCommand()
        {
            FindGdsRegistrations(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Endpoint arguments and options write a new descriptor back into CurrentArguments,
            // replacing the default.
            OpcCmd.Commands.UA.UACommandParts.EndpointDescriptor(this,
                () => CurrentArguments, descriptor => CurrentArguments = descriptor);

            // Adds a repeat sub-command so the same lookup can be run again.
            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }

        #endregion

        #region Private methods

        private void FindGdsRegistrations(IEasyUAClientServerApplication clientApplication, UAEndpointDescriptor gdsEndpointDescriptor)
        {
            clientApplication.RequiresNotNull(nameof(clientApplication));
            gdsEndpointDescriptor.RequiresNotNull(nameof(gdsEndpointDescriptor));

            IReadOnlyDictionary<UANodeId, UAApplicationElement> registrations = null;
            // On failure the method returns early, so no result is set at all, unlike the commands
            // that set a null result.
            if (!TryOperation("Finding GDS registrations...", delegate
            {
                registrations = clientApplication.FindGdsRegistrations(gdsEndpointDescriptor);
            }))
                return;

            // Keys are the node ids of the registrations, values their application elements; null
            // is passed as the result caption.
            SetResultObject(registrations, null);
        }

        #endregion
    }
}
