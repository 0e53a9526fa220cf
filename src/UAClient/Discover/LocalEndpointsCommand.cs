using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Discovery;

namespace OpcCmd.Commands.UAClient.Discover
{
    /// <summary>
    /// Lists the endpoints offered at a discovery URI, using a local discovery server.
    /// </summary>
    internal class LocalEndpointsCommand : ArgumentsActionCommand<UALocalEndpointDiscoveryQuery>
    {
        public const string BasicUsageExample = "opc.tcp://opcua.demo-this.com";

        public LocalEndpointsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)),
                parentCommand,
                -1, () => new UALocalEndpointDiscoveryQuery())
        {
            // -1 and a fresh query per run follow the pattern of the other discovery commands.
            application.Description = "Discover endpoints for a server discovery URL (using LDS)";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("localEndpoints|le",
                app => { new LocalEndpointsCommand(app, parentCommand); });
        }

        protected virtual void LocalEndpoints(IEasyUAClient client, UALocalEndpointDiscoveryQuery localEndpointDiscoveryQuery)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(localEndpointDiscoveryQuery, nameof(localEndpointDiscoveryQuery));

            UADiscoveryElementCollection discoveryElementCollection = null;
            // On failure the error is reported by TryOperation and no result is stored.
            if (!TryOperation("Discovering local endpoints...", () =>
            {
                discoveryElementCollection = client.Discover(localEndpointDiscoveryQuery);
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
            // The client is found by ancestor search, because the direct parent is
            // DiscoverCommand.
            LocalEndpoints(FindAncestorCommand<UAClientCommand>().Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // With no argument given, the URI is reset to an empty string rather than left from a
            // previous run.
            AddArgument("discoveryUri", "Discovery URI",
                (_, argument) => CurrentArguments.DiscoveryUriString = "",
                (_, argument) => CurrentArguments.DiscoveryUriString = argument.ValueNotNull());
            AddParameter("discoveryUri", "<string>");

            RepeatCommand.AddToParent(this);

            // Usage examples
            AddUsageExample(BasicUsageExample);
            AddUsageExample("opc.tcp://opcua.demo-this.com:51210/UA/SampleServer");
        }
    }
}
