using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Discovery;

namespace OpcCmd.Commands.UAClient.Discover
{
    /// <summary>
    /// Finds servers on a host through its LDS-ME; the host argument comes from the base class.
    /// </summary>
    internal class NetworkServersCommand : LdsDiscoveryCommandBase<UANetworkServerDiscoveryQuery>
    {
        public const string BasicUsageExample = "opcua.demo-this.com";

        public NetworkServersCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => new UANetworkServerDiscoveryQuery())
        {
            application.Description = "Discover servers using LDS-ME on specified host";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("networkServers|ns",
                app => { new NetworkServersCommand(app, parentCommand); });
        }

        /// <summary>
        /// Null is rejected, so the query always holds a host string.
        /// </summary>
        protected override string DiscoveryHost
        {
            get => CurrentArguments.DiscoveryHost;
            set => CurrentArguments.DiscoveryHost = Check.PassThroughNonNull(value, nameof(value));
        }

        protected virtual void NetworkServers(IEasyUAClient client, UANetworkServerDiscoveryQuery networkServerDiscoveryQuery)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(networkServerDiscoveryQuery, nameof(networkServerDiscoveryQuery));

            UADiscoveryElementCollection discoveryElementCollection = null;
            // On failure the error is reported by TryOperation and no result is stored.
            if (!TryOperation("Discovering network servers...", () =>
            {
                discoveryElementCollection = client.Discover(networkServerDiscoveryQuery);
            }))
            {
                return;
            }

            // A successful Discover is expected to return a non-null collection.
            Check.AssertNotNull(discoveryElementCollection);
            SetResultObject(discoveryElementCollection);
        }

        protected override bool ExecuteCommand()
        {
            // The client comes from the nearest UAClientCommand ancestor above DiscoverCommand.
            NetworkServers(FindAncestorCommand<UAClientCommand>().Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }
    }
}
