using JetBrains.Annotations;

using McMaster.Extensions.CommandLineUtils;

using Microsoft.Extensions.DependencyInjection;

using OpcCmd.Commands.UASubscriber.GetService.UAPubSubSniffer;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;

namespace OpcCmd.Commands.UASubscriber.GetService
{
    /// <summary>
    /// A command that represents a place where subcommands, representing service objects acquired
    /// by calling IServiceProvider.GetService, are placed.
    /// </summary>
    internal class GetServiceCommand : CommonCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetServiceCommand" /> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="parentCommand">The parent command.</param>
        public GetServiceCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider, null, 0)
        {
            // Uses the parent's service provider instead of creating its own.
            application.Description = "Get specified service, for further operations";
        }

        /// <summary>
        /// Adds the command to the specified parent.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            // Registers the long name and the short alias gs.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("getService|gs",
                app =>
                {
                    // The command object is created by the framework's callback and is not stored
                    // here.
                    new GetServiceCommand(app, parentCommand);
                });
        }

        /// <summary>
        /// Resets the state to what it was right after the command was created.
        /// </summary>
        protected override void Reset(CommandBase parentCommand)
        {
            // The base reset runs first, then the service subcommands are added again.
            base.Reset(parentCommand);
            // The license info subcommand is added before the PubSub sniffer subcommand.
            LicenseInfoProviderCommand.AddToParent(this);
            UAPubSubSnifferCommand.AddToParent(this);
        }
    }
}
