using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Discovery;

namespace OpcCmd.Commands.UAClient.Discover
{
    /// <summary>
    /// Lists the applications registered with the LDS on one host.
    /// </summary>
    internal class LocalApplicationsCommand : LdsDiscoveryCommandBase<UALocalApplicationDiscoveryQuery>
    {
        public const string BasicUsageExample = "opcua.demo-this.com";

        /// <summary>
        /// Each run starts from a fresh query; the host default is set in the base constructor.
        /// </summary>
        public LocalApplicationsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => new UALocalApplicationDiscoveryQuery())
        {
            application.Description = "Discover applications using LDS on specified host";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("localApplications|la",
                app => { new LocalApplicationsCommand(app, parentCommand); });
        }

        /// <summary>
        /// Null is rejected, so the query always holds a host string.
        /// </summary>
        protected override string DiscoveryHost
        {
            get => CurrentArguments.DiscoveryHost;
            set => CurrentArguments.DiscoveryHost = Check.PassThroughNonNull(value, nameof(value));
        }

        protected virtual void LocalApplications(IEasyUAClient client, UALocalApplicationDiscoveryQuery localApplicationDiscoveryQuery)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(localApplicationDiscoveryQuery, nameof(localApplicationDiscoveryQuery));

            UADiscoveryElementCollection discoveryElementCollection = null;
            // On failure the error is reported by TryOperation and no result is stored.
            if (!TryOperation("Discovering local applications...", () =>
            {
                discoveryElementCollection = client.Discover(localApplicationDiscoveryQuery);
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
            LocalApplications(FindAncestorCommand<UAClientCommand>().Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            RepeatCommand.AddToParent(this);

            // With no argument, the base-class default of localhost is used.
            AddUsageExample("localApplications");
            AddUsageExample(BasicUsageExample);
        }
    }
}
