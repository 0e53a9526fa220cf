using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcCmd.Commands.UA;
using OpcCmd.Commands.UAPubSubSecurityKeyService;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;

namespace OpcCmd.Commands.UAPublishSubscribeClient
{
    /// <summary>
    /// Takes an endpoint and chains into the security key service command for that server.
    /// </summary>
    internal class AccessSecurityKeyServiceCommand : CommandBase
    {
        private UAEndpointDescriptor CurrentEndpointDescriptor { get; set; } = UAEndpointDescriptor.Null;

        public AccessSecurityKeyServiceCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider)
        {
            application.Description = "Access the PubSub security key service (SKS) provided by the server";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("accessSecurityKeyService|asks",
                app => { new AccessSecurityKeyServiceCommand(app, parentCommand); });
        }

        protected override void Initialize()
        {
            base.Initialize();
            // The lambda reads CurrentEndpointDescriptor only when the target is created, so it
            // sees the endpoint that Reset's parts set, not the Null initial value.
            ChainedCommand = new UAPubSubSecurityKeyService.UAPubSubSecurityKeyServiceCommand(Application,
                command => ((IEasyUAPublishSubscribeClient) ((TargetObjectCommand) ParentCommand).Target)
                    .AccessReadOnlySecurityKeyService(CurrentEndpointDescriptor), this, null,1);
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            UACommandParts.EndpointDescriptor(this,
                () => CurrentEndpointDescriptor,
                descriptor => CurrentEndpointDescriptor = descriptor);
        }
    }
}
