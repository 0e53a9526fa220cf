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
    /// Command that reports whether the server exposes a PubSub configuration model; the result is
    /// a single boolean.
    /// </summary>
    internal class HasConfigurationModelCommand : ArgumentsActionCommand<string>
    {
        public const string BasicUsageExample = "";

        public HasConfigurationModelCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, () => string.Empty)
        {
            application.Description = "Check whether the server provides a PubSub configuration model";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("hasConfigurationModel|hcm", (CommandLineApplication app) =>
                {
                    new HasConfigurationModelCommand(app, parentCommand);
                }
            );
        }

        protected override bool ExecuteCommand()
        {
            // The cast assumes the parent is a UAPublishSubscribeClientCommand; registering this
            // command elsewhere throws InvalidCastException.
            HasConfigurationModel(((UAPublishSubscribeClientCommand)ParentCommand).Target, CurrentEndpointDescriptor);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Each reset registers the endpoint option again, starting from
            // UAEndpointDescriptor.Null.
            UACommandParts.EndpointDescriptor(this, () => CurrentEndpointDescriptor, descriptor => CurrentEndpointDescriptor = descriptor);
            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
        }

        protected UAEndpointDescriptor CurrentEndpointDescriptor { get; private set; } = UAEndpointDescriptor.Null;

        private void HasConfigurationModel(IEasyUAPublishSubscribeClient publishSubscribeClient, UAEndpointDescriptor endpointDescriptor)
        {
            Check.RequiresNotNull(publishSubscribeClient, nameof(publishSubscribeClient));
            Check.RequiresNotNull(endpointDescriptor, nameof(endpointDescriptor));

            bool hasConfigurationModel = false;
            // A failed check returns before SetResultObject, so "false" in the output always means
            // the server answered no.
            if (!TryOperation("Checking presence of configuration model...", () =>
                {
                    hasConfigurationModel = publishSubscribeClient.HasConfigurationModel(endpointDescriptor);
                }))
                return;
            SetResultObject(hasConfigurationModel);
        }
    }
}
