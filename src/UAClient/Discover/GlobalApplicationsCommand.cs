using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Discovery;

namespace OpcCmd.Commands.UAClient.Discover
{
    /// <summary>
    /// Asks a Global Discovery Server for registered applications.
    /// </summary>
    internal class GlobalApplicationsCommand : ArgumentsActionCommand<UAGlobalApplicationDiscoveryQuery>
    {
        public const string BasicUsageExample = "opc.tcp://opcua.demo-this.com:58810/GlobalDiscoveryServer";

        /// <summary>
        /// -1 is passed as interactiveUsage, as in the other discovery commands; each run starts
        /// from a fresh empty query.
        /// </summary>
        public GlobalApplicationsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)),
                parentCommand,
                -1, () => new UAGlobalApplicationDiscoveryQuery())
        {
            application.Description = "Discover applications using specified GDS";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("globalApplications|ga",
                app => { new GlobalApplicationsCommand(app, parentCommand); });
        }

        protected virtual void GlobalApplications(IEasyUAClient client, UAGlobalApplicationDiscoveryQuery globalApplicationDiscoveryQuery)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(globalApplicationDiscoveryQuery, nameof(globalApplicationDiscoveryQuery));

            UADiscoveryElementCollection discoveryElementCollection = null;
            // On failure the error is reported by TryOperation and nothing is stored.
            if (!TryOperation("Discovering global applications...", () =>
            {
                discoveryElementCollection = client.Discover(globalApplicationDiscoveryQuery);
            }))
            {
                return;
            }

            // A successful Discover is expected to return a collection and never null.
            Check.AssertNotNull(discoveryElementCollection);
            SetResultObject(discoveryElementCollection);
        }

        protected override bool ExecuteCommand()
        {
            // The client comes from the closest UAClientCommand ancestor, not the direct parent,
            // which is DiscoverCommand.
            GlobalApplications(FindAncestorCommand<UAClientCommand>().Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The endpoint options read and write the GDS endpoint on the current query.
            OpcCmd.Commands.UA.UACommandParts.EndpointDescriptor(this,
                () => CurrentArguments.GdsEndpointDescriptor,
                descriptor => CurrentArguments.GdsEndpointDescriptor = descriptor);

            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }
    }
}
