using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcCmd.Commands.UA;
using OpcCmd.Commands.UAPubSubConfiguration;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel.Extensions;

namespace OpcCmd.Commands.UAPublishSubscribeClient
{
    /// <summary>
    /// Opens the server's PubSub configuration, either by direct access or by loading it depending
    /// on the access method, and chains into UAPubSubConfigurationCommand.
    /// </summary>
    internal class AccessConfigurationCommand : CommandBase
    {
        private UAEndpointDescriptor CurrentEndpointDescriptor { get; set; } = UAEndpointDescriptor.Null;
        /// <summary>
        /// Defaults to Automatic; the default is also shown in the option help text built in Reset.
        /// </summary>
        private UAPubSubConfigurationAccessMethod _pubSubConfigurationAccessMethod
            = UAPubSubConfigurationAccessMethod.Automatic;

        public AccessConfigurationCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider)
        {
            application.Description = "Access the PubSub configuration provided by the specified server";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("accessConfiguration|ac",
                app => { new AccessConfigurationCommand(app, parentCommand); });
        }

        protected override void BeforeRun()
        {
            base.BeforeRun();
            // Runs before the command executes, so the chained target function sees the parsed
            // method. When the option is absent, the previous value stays in place.
            if (PubSubConfigurationAccessMethodCommandOption.HasValue()) _pubSubConfigurationAccessMethod
                    = ParseEnum<UAPubSubConfigurationAccessMethod>(PubSubConfigurationAccessMethodCommandOption.ValueNotNull());
        }

        protected override void Initialize()
        {
            base.Initialize();
            // The lambda reads the endpoint and the access method only when the target is created,
            // after BeforeRun has applied the option.
            ChainedCommand = new UAPubSubConfigurationCommand(Application,
                command => ((IEasyUAPublishSubscribeClient) ((TargetObjectCommand) ParentCommand).Target)
                    .AccessOrLoadReadOnlyConfiguration(CurrentEndpointDescriptor, _pubSubConfigurationAccessMethod),
                this, null, 1);
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            UACommandParts.EndpointDescriptor(this,
                () => CurrentEndpointDescriptor,
                descriptor => CurrentEndpointDescriptor = descriptor);
            // The choice syntax is built from the enum's names, so the help text follows the enum
            // whenever members are added.
            var typeChoice = AddParameter("uaPubSubConfigurationAccessMethod",
                EnumUtilities.NameChoiceSyntaxString(
                    typeof(UAPubSubConfigurationAccessMethod)));
            // The option is recreated on every Reset, and the property is reassigned to match, so
            // BeforeRun always reads the current instance.
            PubSubConfigurationAccessMethodCommandOption = Application.OptionNotNull(
                $"--PubSubConfigurationAccessMethod|-pscam {typeChoice}",
                $"PubSub configuration access method (default {_pubSubConfigurationAccessMethod})",
                CommandOptionType.SingleValue);
        }

        private CommandOption PubSubConfigurationAccessMethodCommandOption { get; set; }
    }
}
