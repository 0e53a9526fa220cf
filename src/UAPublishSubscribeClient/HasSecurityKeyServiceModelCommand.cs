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
    /// Command that reports whether the server at the chosen endpoint exposes a PubSub security key
    /// service model; the result is a single boolean.
    /// </summary>
    internal class HasSecurityKeyServiceModelCommand : ArgumentsActionCommand<string>
    {
        public const string BasicUsageExample = "";

        public HasSecurityKeyServiceModelCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, () => string.Empty)
        {
            application.Description = "Check whether the server provides a PubSub SecurityKeyService model";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("hasSecurityKeyServiceModel|hsksm", (CommandLineApplication app) =>
                {
                    new HasSecurityKeyServiceModelCommand(app, parentCommand);
                }
            );
        }

        protected override bool ExecuteCommand()
        {
            // The cast assumes this command is only registered under
            // UAPublishSubscribeClientCommand; any other parent throws InvalidCastException here.
            HasSecurityKeyServiceModel(((UAPublishSubscribeClientCommand)ParentCommand).Target, CurrentEndpointDescriptor);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The endpoint argument and options are registered again on every reset; the endpoint
            // starts as UAEndpointDescriptor.Null.
            UACommandParts.EndpointDescriptor(this, () => CurrentEndpointDescriptor, descriptor => CurrentEndpointDescriptor = descriptor);
            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
        }

        protected UAEndpointDescriptor CurrentEndpointDescriptor { get; private set; } = UAEndpointDescriptor.Null;

        private void HasSecurityKeyServiceModel(IEasyUAPublishSubscribeClient publishSubscribeClient, UAEndpointDescriptor endpointDescriptor)
        {
            Check.RequiresNotNull(publishSubscribeClient, nameof(publishSubscribeClient));
            Check.RequiresNotNull(endpointDescriptor, nameof(endpointDescriptor));

            bool hasSecurityKeyServiceModel = false;
            // When the operation fails, TryOperation returns false and no result object is set, so
            // a failure is never reported as false.
            if (!TryOperation("Checking presence of security key service  model...", () =>
                {
                    hasSecurityKeyServiceModel = publishSubscribeClient.HasSecurityKeyServiceModel(endpointDescriptor);
                }))
                return;
            // Reached only after a successful call, so the value reflects the server's answer.
            SetResultObject(hasSecurityKeyServiceModel);
        }
    }
}
