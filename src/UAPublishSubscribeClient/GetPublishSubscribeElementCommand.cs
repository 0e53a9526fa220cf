using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel;

#nullable enable

namespace OpcCmd.Commands.UAPublishSubscribeClient
{
    /// <summary>
    /// Command that reads the publish-subscribe object element from the server's PubSub information
    /// model.
    /// </summary>
    internal class GetPublishSubscribeElementCommand : ArgumentsActionCommand<string>
    {
        public const string BasicUsageExample = "";

        public GetPublishSubscribeElementCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, () => string.Empty)
        {
            application.Description = "Get the publish-subscribe object element in the PubSub information model";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("getPublishSubscribeElement|gpse", (CommandLineApplication app) =>
                {
                    new GetPublishSubscribeElementCommand(app, parentCommand);
                }
            );
        }

        protected override bool ExecuteCommand()
        {
            // Target comes from the parent, which must be a UAPublishSubscribeClientCommand or the
            // cast throws.
            GetPublishSubscribeElement(((UAPublishSubscribeClientCommand)ParentCommand).Target, CurrentEndpointDescriptor);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The endpoint option is registered anew on every reset and defaults to
            // UAEndpointDescriptor.Null.
            UACommandParts.EndpointDescriptor(this, () => CurrentEndpointDescriptor, descriptor => CurrentEndpointDescriptor = descriptor);
            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
        }

        protected UAEndpointDescriptor CurrentEndpointDescriptor { get; private set; } = UAEndpointDescriptor.Null;

        private void GetPublishSubscribeElement(IEasyUAPublishSubscribeClient publishSubscribeClient, UAEndpointDescriptor endpointDescriptor)
        {
            Check.RequiresNotNull(publishSubscribeClient, nameof(publishSubscribeClient));
            Check.RequiresNotNull(endpointDescriptor, nameof(endpointDescriptor));

            // Nullable because the element is assigned inside the lambda; it stays null only if
            // the operation does not complete.
            UAPublishSubscribeElement? publishSubscribeElement = null;
            if (!TryOperation("Getting publish-subscribe element...", () =>
                {
                    publishSubscribeElement = publishSubscribeClient.GetPublishSubscribeElement(endpointDescriptor);
                }))
                return;
            // Reached only on success; the element is stored as it came back from the client.
            SetResultObject(publishSubscribeElement);
        }
    }
}
