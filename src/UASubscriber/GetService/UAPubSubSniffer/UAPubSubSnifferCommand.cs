using System;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.RuntimeInstrumentation;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub;
using OpcLabs.EasyOpc.UA.PubSub.Services;
using McMaster.Extensions.CommandLineUtils;

namespace OpcCmd.Commands.UASubscriber.GetService.UAPubSubSniffer
{
    /// <summary>
    /// The "uaPubSubSniffer" command.
    /// </summary>
    internal class UAPubSubSnifferCommand : TargetObjectCommand<IUAPubSubSniffer>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public UAPubSubSnifferCommand(CommandLineApplication application, Func<CommandBase, IUAPubSubSniffer> createTargetFunction,
            Func<CommandBase, IEasyUASubscriber> createSubscriberFunction, CommandBase parentCommand, int? interactiveUsage)
            : base(Check.PassThroughNonNull(application, nameof(application)), createTargetFunction, parentCommand, null, interactiveUsage)
        {
            // The subscriber is created lazily, so the grandparent's target is only cast to
            // IEasyUASubscriber when a subcommand first uses it.
            application.Description = "Captures PubSub traffic";
            _lazySubscriber = new Lazy<IEasyUASubscriber>(() => createSubscriberFunction(this));
        }

        /// <summary>
        /// Registers under "uaPubSubSniffer" and the short alias "uapss". Both factories go to the
        /// grandparent command, so it must be a TargetObjectCommand.
        /// </summary>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("uaPubSubSniffer|uapss",
                app => new UAPubSubSnifferCommand(
                    app,
                    command => ((TargetObjectCommand) parentCommand.ParentCommand).GetTargetService<IUAPubSubSniffer>(),
                    command => (IEasyUASubscriber) ((TargetObjectCommand) parentCommand.ParentCommand).Target,
                    parentCommand,
                    interactiveUsage: 0));
        }

        /// <summary>
        /// The subscriber.
        /// </summary>
        public IEasyUASubscriber Subscriber => _lazySubscriber.Value;

        /// <summary>
        /// The Lazy subscriber.
        /// </summary>
        private readonly Lazy<IEasyUASubscriber> _lazySubscriber;

        /// <inheritdoc />
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The capture subcommand is registered again on every Reset, after the base
            // registrations.
            SubscribeCaptureCommand.AddToParent(this);
        }
    }
}
