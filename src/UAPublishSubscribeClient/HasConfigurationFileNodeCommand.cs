using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcCmd.Commands.UA;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel.Extensions;

namespace OpcCmd.Commands.UAPublishSubscribeClient
{
    /// <summary>
    /// Reports whether the server at the given endpoint exposes a file node holding a PubSub
    /// configuration; the result is a boolean.
    /// </summary>
    internal class HasConfigurationFileNodeCommand : ArgumentsActionCommand<string>
    {
        public const string BasicUsageExample = "";

        /// <summary>
        /// Starts as UAEndpointDescriptor.Null so the argument passed to the pre-checks is never a
        /// null reference.
        /// </summary>
        protected UAEndpointDescriptor CurrentEndpointDescriptor { get; private set; } = UAEndpointDescriptor.Null;

        public HasConfigurationFileNodeCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, () => string.Empty)
        {
            application.Description =
                "Check whether the server has a file node containing a PubSub configuration (non-standard)";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("hasConfigurationFileNode|hcfn", 
                app => { new HasConfigurationFileNodeCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // Here the parent is cast to UAPublishSubscribeClientCommand itself, not only to
            // TargetObjectCommand, so this command must be registered under that type.
            HasConfigurationFileNode(((UAPublishSubscribeClientCommand) ParentCommand).Target,
                CurrentEndpointDescriptor);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            UACommandParts.EndpointDescriptor(this, 
                () => CurrentEndpointDescriptor,
                descriptor => CurrentEndpointDescriptor = descriptor);
            RepeatCommand.AddToParent(this);
            // BasicUsageExample is an empty string, and it is passed as given.
            AddUsageExample(BasicUsageExample);
        }

        private void HasConfigurationFileNode(IEasyUAPublishSubscribeClient publishSubscribeClient,
            UAEndpointDescriptor endpointDescriptor)
        {
            Check.RequiresNotNull(publishSubscribeClient, nameof(publishSubscribeClient));
            Check.RequiresNotNull(endpointDescriptor, nameof(endpointDescriptor));

            // Stays false when the check fails, but the early return means no result is set in
            // that case anyway.
            var hasConfigurationFileNode = false;
            if (!TryOperation(
                "Checking presence of configuration file node...", 
                () =>
                {
                    hasConfigurationFileNode =
                        publishSubscribeClient.HasConfigurationFileNode(endpointDescriptor);
                }))
                return;
            SetResultObject(hasConfigurationFileNode);
        }
    }
}
