using System.Collections.Generic;
using System.Linq;

using JetBrains.Annotations;

using McMaster.Extensions.CommandLineUtils;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.BaseLib.Extensions;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.Plugins;
using OpcLabs.EasyOpc.UA.PubSub;
using OpcLabs.EasyOpc.UA.PubSub.Engine;

namespace OpcCmd.Commands.UASubscriber
{
    #region Class UASubscriberCommand

    /// <summary>
    /// A command that performs OPC UA PubSub subscriber operations on a specified subscriber object.
    /// </summary>
    internal class UASubscriberCommand : TargetObjectCommand<EasyUASubscriber>
    {
        /// <summary>
        /// The long name for the command.
        /// </summary>
        public const string LongCommandName = "uaSubscriber";

        /// <summary>
        /// Initializes a new instance of the <see cref="UASubscriberCommand" /> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="parentCommand">The parent command.</param>
        public UASubscriberCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)),
                command => CreateSubscriber(command.ServiceProvider.GetRequiredServiceNonNull<IConfiguration>()),
                parentCommand,
                null, 0)
        {
            // The subscriber object is created on demand from configuration through the factory
            // passed to the base class.
            application.Description = "Perform OPC UA PubSub subscriber operations";
        }

        /// <summary>
        /// Adds the command to the specified parent.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            // Registers the long name and the short alias uas under the parent command.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("uaSubscriber|uas",
                app =>
                {
                    // The command object is not kept here; the framework's callback only creates
                    // it.
                    new UASubscriberCommand(app, parentCommand);
                });
        }

        /// <summary>
        /// Creates the subscriber.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>EasyUASubscriber.</returns>
        private static EasyUASubscriber CreateSubscriber(IConfiguration configuration)
        {
            // Isolated makes this subscriber use its own state and not state shared with other
            // EasyUASubscriber instances.
            return new EasyUASubscriber(configuration)
            {
                Isolated = true
            };
        }

        /// <summary>
        /// Gets or sets the subscriber shared parameters.
        /// </summary>
        /// <value>
        /// The subscriber shared parameters.
        /// </value>
        [CanBeNull]
        public EasyUASubscriberSharedParameters SubscriberSharedParameters
        {
            // This reads a static on EasyUASubscriberCore, so it is shared by every subscriber in
            // the process.
            get => EasyUASubscriberCore.SharedParameters;
            // Assigning null throws, even though the getter may return null.
            set => EasyUASubscriberCore.SharedParameters = Always.PassThroughNonNull(value, nameof(value));
        }

        /// <summary>
        /// Gets the enter message parts.
        /// </summary>
        /// <returns>IEnumerable&lt;System.String&gt;.</returns>
        /// <remarks>This method is invoked by the programming framework when the user specified the command.</remarks>
        protected override IEnumerable<string> GetEnterMessageParts()
        {
            // If the base returns null, the null-conditional keeps it null and no transport list
            // is added.
            return base.GetEnterMessageParts()?.Concat(new[]
            {
                "", ", supported transport profiles: ",
                "EthUadp, MqttAutoOrJson, MqttAutoOrUadp, MqttJson, MqttUadp, UdpUadp",
                ".",
            });
        }

        /// <summary>
        /// Makes the usage examples.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <returns>System.String.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="prefix"/> is <see langword="null" />.</exception>
        [NotNull]
        protected override string MakeUsageExamples([NotNull] string prefix)
        {
            // Examples are borrowed from the dataset command and prefixed with its long name plus
            // a space.
            Always.RequiresNotNull(prefix, nameof(prefix));

            // Each example line starts with the uaSubscriber prefix followed by subscribeDataSet.
            return
                base.MakeUsageExamples(prefix) + @"
Usage examples:
" + SubscribeDataSetCommand.GetUsageExamples(prefix + SubscribeDataSetCommand.LongCommandName + @" ");
        }

        /// <summary>
        /// Method to reset data into state before parsing.
        /// </summary>
        /// <remarks>
        /// Resets the state to what it was right after the command was created.
        /// </remarks>
        protected override void Reset(CommandBase parentCommand)
        {
            // Subcommands are added again on every reset after the base state is cleared.
            base.Reset(parentCommand);

            // getService comes first, so that its sniffer subcommands are registered under this
            // subscriber.
            GetService.GetServiceCommand.AddToParent(this);
            ManageCommand.AddToParent(this);

            // Target is read inside the lambda, so the subscriber is created only when plugin
            // commands run.
            PluginsCommand.AddToParent(this,
                _ => Target.GetService<IPluginManagement>());

            // Various subscribers
            SubscribeDataSetCommand.AddToParent(this);
            // Both subscribe commands read Target from this parent when they need the subscriber.
            SubscribeDataSetFieldCommand.AddToParent(this);
        }
    }

    #endregion // Class UASubscriberCommand
}
