using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;

namespace OpcCmd.Commands.UAClient.Discover
{
    /// <summary>
    /// Groups the discovery subcommands; it has no action of its own.
    /// </summary>
    internal class DiscoverCommand : CommonCommand
    {
        public const string BasicUsageExample = "localApplications opcua.demo-this.com";
        
        /// <summary>
        /// The parent's ServiceProvider is read inside the base call, so a null parent fails there,
        /// before the body.
        /// </summary>
        public DiscoverCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider,
                null, 0)
        {
            application.Description = "Discover OPC UA entities";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("discover|d",
                app => { new DiscoverCommand(app, parentCommand); });
        }

        /// <summary>
        /// Subcommands are registered again each time Reset runs.
        /// </summary>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            GlobalApplicationsCommand.AddToParent(this);
            LocalApplicationsCommand.AddToParent(this);
            LocalEndpointsCommand.AddToParent(this);
            NetworkServersCommand.AddToParent(this);

            // Usage examples
            AddUsageExample(BasicUsageExample);
            AddUsageExample("localEndpoints opc.tcp://opcua.demo-this.com");
            AddUsageExample("networkServers opcua.demo-this.com");
            AddUsageExample("globalApplications opc.tcp://opcua.demo-this.com:58810/GlobalDiscoveryServer");
        }
    }
}
