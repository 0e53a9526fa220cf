// Stand-in for the SDK's EasyAEClient (OpcLabs.EasyOpc.AlarmsAndEvents, .Extensions): the OPC A&E client, working
// against the simulated server (COM servers cannot be had here).
using Microsoft.Extensions.Configuration;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.EasyOpc.AlarmsAndEvents.AddressSpace;
using OpcLabs.EasyOpc.AlarmsAndEvents.Engine;
using OpcLabs.EasyOpc.AlarmsAndEvents.OperationModel;
using OpcLabs.EasyOpc.Simulation;

namespace OpcLabs.EasyOpc.AlarmsAndEvents
{
    public interface IEasyAEClient
    {
        OpcTechnologies SupportedTechnologies { get; }

        /// <summary>Raised for the notifications of subscriptions made without a callback.</summary>
        event EasyAENotificationEventHandler Notification;

        ServerElementCollection BrowseServers(string location, OpcTechnologies technologies);
        AENodeElementCollection BrowseNodes(ServerDescriptor serverDescriptor, AENodeDescriptor parentNodeDescriptor,
            AEBrowseParameters browseParameters);
        AECategoryElementCollection QueryEventCategories(ServerDescriptor serverDescriptor, AEEventType eventTypes);
        AEConditionElementCollection QuerySourceConditions(ServerDescriptor serverDescriptor, AENodeDescriptor sourceDescriptor);
        AEConditionState GetConditionState(ServerDescriptor serverDescriptor, AENodeDescriptor sourceDescriptor, string conditionName,
            long[] attributeIds);
        void AcknowledgeCondition(ServerDescriptor serverDescriptor, AENodeDescriptor sourceDescriptor, string conditionName,
            DateTime activeTime, long cookie, string acknowledgerId, string comment);
        int SubscribeEvents(AEEventsSubscriptionArguments eventsSubscriptionArguments, EasyAENotificationEventHandler? callback);
        void UnsubscribeEvents(int handle);
    }

    /// <summary>The OPC A&amp;E client. A subscription that cannot be made is reported by a notification with the failure.</summary>
    public class EasyAEClient : IEasyAEClient, IDisposable
    {
        private static EasyAESharedParameters _sharedParameters = new();
        private readonly Dictionary<int, IDisposable?> _subscriptions = new(); // null: failed to subscribe
        private int _lastHandle;

        public EasyAEClient(IConfiguration configuration) =>
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        public static EasyAESharedParameters SharedParameters
        {
            get => _sharedParameters;
            set => _sharedParameters = value ?? throw new ArgumentNullException(nameof(value));
        }

        public IConfiguration Configuration { get; }

        /// <summary>True: the client has its own connections, not shared with other client objects.</summary>
        public bool Isolated { get; set; }

        public OpcTechnologies SupportedTechnologies => OpcTechnologies.Classic;

        public event EasyAENotificationEventHandler? Notification;

        public ServerElementCollection BrowseServers(string location, OpcTechnologies technologies) =>
            technologies.HasFlag(OpcTechnologies.Classic) ? SimServers.Browse<AEServer>(location) : new([]);

        /// <summary>
        /// This stub ignores Isolated: every call connects through SimServers the same way. In the
        /// real client, an isolated instance keeps its own connections.
        /// </summary>
        public AENodeElementCollection BrowseNodes(ServerDescriptor serverDescriptor, AENodeDescriptor parentNodeDescriptor,
            AEBrowseParameters browseParameters) =>
            SimServers.Connect<AEServer>(serverDescriptor).Browse(parentNodeDescriptor, browseParameters);

        public AECategoryElementCollection QueryEventCategories(ServerDescriptor serverDescriptor, AEEventType eventTypes) =>
            SimServers.Connect<AEServer>(serverDescriptor).QueryEventCategories(eventTypes);

        public AEConditionElementCollection QuerySourceConditions(ServerDescriptor serverDescriptor, AENodeDescriptor sourceDescriptor) =>
            SimServers.Connect<AEServer>(serverDescriptor).QuerySourceConditions(sourceDescriptor);

        public AEConditionState GetConditionState(ServerDescriptor serverDescriptor, AENodeDescriptor sourceDescriptor,
            string conditionName, long[] attributeIds) =>
            SimServers.Connect<AEServer>(serverDescriptor).GetConditionState(sourceDescriptor, conditionName, attributeIds);

        public void AcknowledgeCondition(ServerDescriptor serverDescriptor, AENodeDescriptor sourceDescriptor, string conditionName,
            DateTime activeTime, long cookie, string acknowledgerId, string comment) =>
            SimServers.Connect<AEServer>(serverDescriptor)
                .AcknowledgeCondition(sourceDescriptor, conditionName, activeTime, cookie, acknowledgerId, comment);

        public int SubscribeEvents(AEEventsSubscriptionArguments eventsSubscriptionArguments, EasyAENotificationEventHandler? callback)
        {
            var arguments = new AEEventsSubscriptionArguments(eventsSubscriptionArguments);
            var handler = callback ?? ((sender, e) => Notification?.Invoke(sender, e));
            int handle;
            lock (_subscriptions)
                handle = ++_lastHandle;
            IDisposable? subscription = null;
            try
            {
                subscription = SimServers.Connect<AEServer>(arguments.ServerDescriptor).Subscribe(arguments,
                    (eventData, refresh) => handler(this, new EasyAENotificationEventArgs(arguments, eventData, null, refresh)));
            }
            catch (Exception exception)
            {
                handler(this, new EasyAENotificationEventArgs(arguments, null, exception));
            }
            lock (_subscriptions)
                _subscriptions.Add(handle, subscription);
            return handle;
        }

        public void UnsubscribeEvents(int handle)
        {
            IDisposable? subscription;
            lock (_subscriptions)
                if (!_subscriptions.Remove(handle, out subscription))
                    throw new ArgumentException($"There is no subscription with handle {handle}.", nameof(handle));
            subscription?.Dispose();
        }

        public void Dispose()
        {
            lock (_subscriptions)
            {
                foreach (var subscription in _subscriptions.Values)
                    subscription?.Dispose();
                _subscriptions.Clear();
            }
        }
    }

    /// <summary>Manages the A&amp;E client component (nothing to manage in this stand-in).</summary>
    public class EasyAEClientManagement
    {
    }
}

namespace OpcLabs.EasyOpc.AlarmsAndEvents.Extensions
{
    public static class IEasyAEClientExtension
    {
        /// <summary>The areas and sources below the given node as a tree, browsed while it is walked.</summary>
        public static ITreeTraversable<AENodeTreePosition> BrowseTree(this IEasyAEClient client, AEBrowseArguments browseArguments)
        {
            IEnumerable<AENodeTreePosition> Browse(AENodeDescriptor node)
            {
                foreach (var element in client.BrowseNodes(browseArguments.ServerDescriptor, node, browseArguments.BrowseParameters))
                    yield return new AENodeTreePosition(element);
            }

            return new DelegatingTreeTraversable<AENodeTreePosition>(Browse(browseArguments.NodeDescriptor),
                position => position.NodeElement.HasChildren ? Browse(position.NodeDescriptor) : []);
        }
    }
}
