// Stand-in for the SDK's OPC UA client (IEasyUAClient, EasyUAClient, EasyUAClientManagement): talks to servers on this machine
// through the engine's loopback transport (Engine/UATransport.cs), one session per endpoint, user and allowed security modes.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Discovery;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.Services;

namespace OpcLabs.EasyOpc.UA
{
    public interface IEasyUAClient
    {
        /// <summary>Data changes of monitored items subscribed without a callback.</summary>
        event EasyUADataChangeNotificationEventHandler DataChangeNotification;

        UAAttributeData Read(UAReadArguments readArguments);
        object? ReadValue(UAReadArguments readArguments);
        UAAttributeDataResult[] ReadMultiple(UAReadArguments[] argumentsArray);
        ValueResult[] ReadMultipleValues(UAReadArguments[] argumentsArray);
        (bool Clamped, bool CompletesAsynchronously) WriteValue(UAWriteValueArguments writeValueArguments);
        object?[] CallMethod(UACallArguments callArguments);
        UANodeElementCollection Browse(UABrowseArguments browseArguments);
        ITreeTraversable<UANodeTreePosition> BrowseTree(UABrowseArguments browseArguments);
        int SubscribeMonitoredItem(UAMonitoredItemArguments monitoredItemArguments, EasyUADataChangeNotificationEventHandler? dataChangeCallback);
        int[] SubscribeMultipleMonitoredItems(EasyUAMonitoredItemArguments[] argumentsArray);
        void UnsubscribeMonitoredItem(int handle);
        void UnsubscribeMultipleMonitoredItems(int[] handles);
        UADiscoveryElementCollection Discover(UADiscoveryQuery discoveryQuery);
    }

    public class EasyUAClient : IEasyUAClient, IServiceProvider, IEasyUAClientConnectionMonitoring, IEasyUAClientConnectionControl,
        IEasyUAClientNodeRegistration
    {
        /// <summary>A session without monitored items, locks or registered nodes is closed after this idle time (ms).</summary>
        private const int HoldPeriod = 5000;

        private sealed class Session(UAEndpointDescriptor endpoint, UATransportClient transport)
        {
            public readonly UAEndpointDescriptor Endpoint = endpoint;
            public readonly UATransportClient Transport = transport;
            public readonly Dictionary<int, (uint Id, int Count)> Subscriptions = new(); // by sampling interval
            public int Uses; // monitored items, connection locks and registered nodes
            public Timer? IdleTimer;
        }

        private sealed record Item(int Handle, UAMonitoredItemArguments Arguments, EasyUADataChangeNotificationEventHandler? Callback)
        {
            public Session? Session;
            public uint ServerHandle;
        }

        private readonly object _lock = new();
        private readonly Dictionary<string, Session> _sessions = new();
        private readonly Dictionary<int, Item> _items = new();
        private readonly Dictionary<int, Session> _holds = new(); // connection locks and node registrations
        private int _lastHandle;

        public EasyUAClient() { }

        public EasyUAClient(IConfiguration configuration) => Configuration = configuration;

        internal IConfiguration? Configuration { get; }

        /// <summary>Kept for the program; every client object of the stand-in has its own sessions.</summary>
        public bool Isolated { get; set; }

        public event EasyUADataChangeNotificationEventHandler? DataChangeNotification;
        public event EasyUAServerConditionChangedEventHandler? ServerConditionChanged;

        /// <summary>Serves the client's services (by this object), plug-in management and the application of the process.</summary>
        public virtual object? GetService(Type serviceType) =>
            serviceType == typeof(IPluginManagement) ? new PluginManagement() : serviceType.IsInstanceOfType(this) ? this
            : serviceType == typeof(Application.IEasyUAClientServerApplication) ? Application.EasyUAApplication.Instance : null;

        #region Reading, writing, calling, browsing

        public UAAttributeData Read(UAReadArguments readArguments)
        {
            var result = ReadMultiple([readArguments])[0];
            return result.Succeeded ? result.AttributeData! : throw result.Exception!;
        }

        public object? ReadValue(UAReadArguments readArguments) => Read(readArguments).Value;

        /// <summary>One read request per endpoint; a node whose data has a bad status gives a failed result.</summary>
        public UAAttributeDataResult[] ReadMultiple(UAReadArguments[] argumentsArray)
        {
            var results = new UAAttributeDataResult[argumentsArray.Length];
            foreach (var group in argumentsArray.Select((arguments, index) => (arguments, index)).GroupBy(p => p.arguments.EndpointDescriptor))
                try
                {
                    var data = Request(group.Key, "read", new JsonObject
                        { ["nodes"] = new JsonArray(group.Select(p => (JsonNode)NodeJson(p.arguments)).ToArray()) })["results"]!.AsArray();
                    foreach (var ((_, index), k) in group.Select((p, k) => (p, k)))
                    {
                        var attributeData = UAVariantCodec.DecodeData(data[k]!);
                        results[index] = attributeData.StatusCode.IsBad
                            ? new UAAttributeDataResult(new UAException(attributeData.StatusCode))
                            : new UAAttributeDataResult(attributeData);
                    }
                }
                catch (UAException exception)
                {
                    foreach (var (_, index) in group)
                        results[index] = new UAAttributeDataResult(exception);
                }
            return results;
        }

        public ValueResult[] ReadMultipleValues(UAReadArguments[] argumentsArray) => ReadMultiple(argumentsArray)
            .Select(r => r.Succeeded ? new ValueResult(r.AttributeData!.Value) : new ValueResult(r.Exception!)).ToArray();

        public (bool Clamped, bool CompletesAsynchronously) WriteValue(UAWriteValueArguments writeValueArguments)
        {
            var node = NodeJson(writeValueArguments);
            node["value"] = UAVariantCodec.Encode(writeValueArguments.ValueTypeCode == TypeCode.Empty ? writeValueArguments.Value
                : Convert.ChangeType(writeValueArguments.Value, writeValueArguments.ValueTypeCode, CultureInfo.InvariantCulture));
            var status = new UAStatusCode((uint)Request(writeValueArguments.EndpointDescriptor, "write",
                new JsonObject { ["nodes"] = new JsonArray(node) })["results"]![0]!);
            return status.IsBad ? throw new UAException(status)
                : (status.CodeBitsSymbol == "GoodClamped", status.CodeBitsSymbol == "GoodCompletesAsynchronously");
        }

        public object?[] CallMethod(UACallArguments callArguments) => Request(callArguments.EndpointDescriptor, "call", new JsonObject
        {
            ["objectId"] = callArguments.NodeDescriptor.NodeId.Format(), ["methodId"] = callArguments.MethodNodeDescriptor.NodeId.Format(),
            ["inputs"] = new JsonArray(callArguments.InputArguments.Select(UAVariantCodec.Encode).ToArray()),
        })["outputs"]!.AsArray().Select(UAVariantCodec.Decode).ToArray();

        public UANodeElementCollection Browse(UABrowseArguments browseArguments)
        {
            var parameters = browseArguments.BrowseParameters;
            var references = Request(browseArguments.EndpointDescriptor, "browse", new JsonObject
            {
                ["nodeId"] = browseArguments.NodeDescriptor.NodeId.Format(),
                ["forward"] = parameters.BrowseDirections.HasFlag(UABrowseDirections.Forward),
                ["inverse"] = parameters.BrowseDirections.HasFlag(UABrowseDirections.Inverse),
                ["referenceTypeIds"] = new JsonArray(parameters.ReferenceTypeIds.Select(id => (JsonNode)id.Format()).ToArray()),
                ["includeSubtypes"] = parameters.IncludeSubtypes, ["nodeClasses"] = (int)parameters.NodeClasses,
            })["references"]!.AsArray();
            return new UANodeElementCollection(references.Select(r => new UANodeElement
            {
                NodeId = UANodeId.Parse((string)r!["nodeId"]!), BrowseName = UAQualifiedName.Parse((string)r["browseName"]!),
                DisplayName = (string)r["displayName"]!, NodeClass = (UANodeClass)(int)r["nodeClass"]!,
                ReferenceTypeId = UANodeId.Parse((string)r["referenceTypeId"]!), IsForward = (bool)r["isForward"]!,
                TypeDefinition = UANodeId.Parse((string)r["typeDefinition"]!),
            }));
        }

        /// <summary>The browse results as roots, each browsed again for its children; a node already on the path is left out.</summary>
        public ITreeTraversable<UANodeTreePosition> BrowseTree(UABrowseArguments browseArguments)
        {
            List<UANodeTreePosition> Children(UANodeTreePosition? parent, UANodeId nodeId) =>
                Browse(new UABrowseArguments(browseArguments) { NodeDescriptor = nodeId })
                    .Where(e => !e.NodeId.Equals(browseArguments.NodeDescriptor.NodeId) && !Ancestors(parent).Any(a => a.NodeElement.NodeId.Equals(e.NodeId)))
                    .Select(e => new UANodeTreePosition(parent, e)).ToList();
            static IEnumerable<UANodeTreePosition> Ancestors(UANodeTreePosition? position)
            {
                for (; position is not null; position = position.Parent)
                    yield return position;
            }
            return new DelegatingTreeTraversable<UANodeTreePosition>(Children(null, browseArguments.NodeDescriptor.NodeId),
                position => Children(position, position.NodeElement.NodeId));
        }

        #endregion

        #region Subscriptions

        public int SubscribeMonitoredItem(UAMonitoredItemArguments monitoredItemArguments, EasyUADataChangeNotificationEventHandler? dataChangeCallback) =>
            SubscribeMultipleMonitoredItems([new EasyUAMonitoredItemArguments(monitoredItemArguments)
                { DataChangeCallback = dataChangeCallback ?? (monitoredItemArguments as EasyUAMonitoredItemArguments)?.DataChangeCallback }])[0];

        /// <summary>
        /// Creates the monitored items in a subscription of the session per sampling interval; an item that cannot be
        /// monitored still gets its handle, and its callback gets the failure.
        /// </summary>
        public int[] SubscribeMultipleMonitoredItems(EasyUAMonitoredItemArguments[] argumentsArray)
        {
            Item[] items;
            lock (_lock)
                items = argumentsArray.Select(a => _items[++_lastHandle] = new Item(_lastHandle, a, a.DataChangeCallback)).ToArray();
            foreach (var group in items.GroupBy(i => (i.Arguments.EndpointDescriptor, i.Arguments.MonitoringParameters.SamplingInterval)))
                try
                {
                    var session = GetSession(group.Key.EndpointDescriptor);
                    var subscriptionId = Subscription(session, group.Key.SamplingInterval, group.Count());
                    var results = session.Transport.Request("createMonitoredItems", new JsonObject
                    {
                        ["subscriptionId"] = subscriptionId,
                        ["items"] = new JsonArray(group.Select(i =>
                        {
                            var node = NodeJson(i.Arguments);
                            (node["clientHandle"], node["samplingInterval"]) = (i.Handle, (double)group.Key.SamplingInterval);
                            return (JsonNode)node;
                        }).ToArray()),
                    })["results"]!.AsArray();
                    foreach (var (item, result) in group.Zip(results))
                    {
                        var status = new UAStatusCode((uint)result!["status"]!);
                        lock (_lock)
                            (item.Session, item.ServerHandle) = (session, (uint)result["serverHandle"]!);
                        if (status.IsBad)
                            Fail(item, new UAException(status));
                    }
                }
                catch (UAException exception)
                {
                    foreach (var item in group)
                        Fail(item, exception);
                }
            return items.Select(i => i.Handle).ToArray();
        }

        public void UnsubscribeMonitoredItem(int handle) => UnsubscribeMultipleMonitoredItems([handle]);

        public void UnsubscribeMultipleMonitoredItems(int[] handles)
        {
            List<Item> items;
            lock (_lock)
                items = handles.Select(h => _items.Remove(h, out var item) ? item : null).OfType<Item>().ToList();
            foreach (var group in items.Where(i => i.Session is not null).GroupBy(i => (i.Session!, i.Arguments.MonitoringParameters.SamplingInterval)))
            {
                var (session, interval) = group.Key;
                try
                {
                    // The subscriptions of a session are guarded by their dictionary (never while the reading thread waits).
                    lock (session.Subscriptions)
                    {
                        var (id, count) = session.Subscriptions[interval];
                        var serverHandles = group.Where(i => i.ServerHandle != 0).Select(i => (JsonNode)i.ServerHandle).ToArray();
                        if (serverHandles.Length != 0)
                            session.Transport.Request("deleteMonitoredItems", new JsonObject { ["subscriptionId"] = id, ["serverHandles"] = new JsonArray(serverHandles) });
                        session.Subscriptions[interval] = (id, count -= group.Count());
                        if (count == 0)
                        {
                            session.Subscriptions.Remove(interval);
                            session.Transport.Request("deleteSubscription", new JsonObject { ["subscriptionId"] = id });
                        }
                    }
                }
                catch (UAException)
                {
                    // The session is gone, and its subscriptions with it.
                }
                Release(session, group.Count());
            }
        }

        /// <summary>The subscription of the session for the sampling interval, made when missing; counts the items added.</summary>
        private uint Subscription(Session session, int samplingInterval, int itemCount)
        {
            uint id;
            lock (session.Subscriptions)
            {
                id = session.Subscriptions.TryGetValue(samplingInterval, out var subscription) ? subscription.Id
                    : (uint)session.Transport.Request("createSubscription", new JsonObject { ["publishingInterval"] = (double)samplingInterval })["subscriptionId"]!;
                session.Subscriptions[samplingInterval] = (id, subscription.Count + itemCount);
            }
            lock (_lock)
                session.Uses += itemCount;
            return id;
        }

        private void OnNotice(string type, JsonObject body)
        {
            if (type != "publish")
                return;
            foreach (var notification in body["notifications"]!.AsArray())
            {
                Item? item;
                lock (_lock)
                    item = _items.GetValueOrDefault((int)notification!["clientHandle"]!);
                if (item is not null)
                    Notify(item, new EasyUADataChangeNotificationEventArgs(item.Arguments, item.Handle, null, UAVariantCodec.DecodeData(notification["value"]!)));
            }
        }

        /// <summary>Tells the item's callback of a failure, after the subscribing call has returned the handle.</summary>
        private void Fail(Item item, Exception exception) =>
            ThreadPool.QueueUserWorkItem(_ => Notify(item, new EasyUADataChangeNotificationEventArgs(item.Arguments, item.Handle, exception, null)));

        private void Notify(Item item, EasyUADataChangeNotificationEventArgs eventArgs)
        {
            lock (_lock)
                if (!_items.ContainsKey(item.Handle))
                    return;
            (item.Callback ?? DataChangeNotification)?.Invoke(this, eventArgs);
        }

        #endregion

        #region Discovery

        public UADiscoveryElementCollection Discover(UADiscoveryQuery discoveryQuery)
        {
            var (response, key) = discoveryQuery switch
            {
                UALocalEndpointDiscoveryQuery q => (DiscoveryRequest(q.DiscoveryUriString, "getEndpoints"), "endpoints"),
                UALocalApplicationDiscoveryQuery q => (DiscoveryRequest(LdsUrl(q.DiscoveryHost), "findServers"), "servers"),
                UANetworkServerDiscoveryQuery q => (DiscoveryRequest(LdsUrl(q.DiscoveryHost), "findServersOnNetwork"), "servers"),
                // A GDS answers this request (QueryApplications) in a session.
                UAGlobalApplicationDiscoveryQuery q => (Request(q.GdsEndpointDescriptor, "gdsQueryApplications", new JsonObject()), "applications"),
                _ => throw new ArgumentException($"Unknown discovery query {discoveryQuery?.GetType().Name}.", nameof(discoveryQuery)),
            };
            return new UADiscoveryElementCollection(response[key]!.AsArray().Select(e => UADiscoveryElement.FromJson(e!.AsObject())));
        }

        /// <summary>The LDS of a host: "host" means port 4840 (the discovery port); "host:port" another port.</summary>
        private static string LdsUrl(string discoveryHost) => $"opc.tcp://{discoveryHost}" + (discoveryHost.Contains(':') ? "" : ":4840");

        /// <summary>Discovery services need no session: connect, ask, close.</summary>
        private static JsonObject DiscoveryRequest(string urlString, string type)
        {
            using var transport = UATransportClient.Connect(urlString);
            return transport.Request(type);
        }

        #endregion

        #region Connection control and node registration

        public int LockConnection(UAEndpointDescriptor endpointDescriptor) => Hold(GetSession(endpointDescriptor));

        public void UnlockConnection(int lockHandle) => Unhold(lockHandle, "connection lock");

        public int RegisterNode(UANodeArguments nodeArguments)
        {
            var session = GetSession(nodeArguments.EndpointDescriptor);
            session.Transport.Request("registerNodes", new JsonObject { ["nodeIds"] = new JsonArray(nodeArguments.NodeDescriptor.NodeId.Format()) });
            return Hold(session);
        }

        public void UnregisterNode(int registrationHandle) => Unhold(registrationHandle, "node registration");

        private int Hold(Session session)
        {
            lock (_lock)
            {
                session.Uses++;
                _holds[++_lastHandle] = session;
                return _lastHandle;
            }
        }

        private void Unhold(int handle, string what)
        {
            Session? session;
            lock (_lock)
                if (!_holds.Remove(handle, out session))
                    throw new ArgumentException($"There is no {what} with handle {handle}.");
            Release(session, 1);
        }

        #endregion

        #region Sessions

        /// <summary>The open session for the endpoint (user, allowed modes), else a new one; a failure is UAException.</summary>
        private Session GetSession(UAEndpointDescriptor endpoint)
        {
            var key = $"{endpoint.UrlString}|{endpoint.UserName}|{endpoint.EndpointSelectionPolicy}";
            lock (_lock)
            {
                if (_sessions.TryGetValue(key, out var existing) && !existing.Transport.IsClosed)
                {
                    existing.IdleTimer!.Change(HoldPeriod, Timeout.Infinite);
                    return existing;
                }
                UATransportClient transport;
                try
                {
                    transport = UATransportClient.OpenSession(endpoint);
                }
                catch (UAException exception)
                {
                    ServerConditionChanged?.Invoke(this, new EasyUAServerConditionChangedEventArgs(endpoint, "Failed", exception));
                    throw;
                }
                var session = _sessions[key] = new Session(new UAEndpointDescriptor(endpoint), transport);
                session.IdleTimer = new Timer(_ => CloseIfIdle(session), null, HoldPeriod, Timeout.Infinite);
                transport.NoticeReceived += OnNotice;
                transport.Closed += () => OnClosed(key, session);
                ServerConditionChanged?.Invoke(this, new EasyUAServerConditionChangedEventArgs(endpoint, "Connected", null));
                return session;
            }
        }

        /// <summary>A request in the session for the endpoint (for other stand-ins: their own request types, see UATransport.cs).</summary>
        internal JsonObject Request(UAEndpointDescriptor endpoint, string type, JsonObject body) => GetSession(endpoint).Transport.Request(type, body);

        private static JsonObject NodeJson(UAAttributeArguments arguments) => new()
        {
            ["nodeId"] = arguments.NodeDescriptor.NodeId.Format(), ["attributeId"] = (int)arguments.AttributeId,
            ["indexRange"] = arguments.IndexRangeList.ToString(),
        };

        private void Release(Session session, int uses)
        {
            lock (_lock)
                session.Uses -= uses;
            session.IdleTimer!.Change(HoldPeriod, Timeout.Infinite);
        }

        private void CloseIfIdle(Session session)
        {
            lock (_lock)
                if (session.Uses > 0)
                    return;
            session.Transport.Dispose();
        }

        private void OnClosed(string key, Session session)
        {
            List<Item> items;
            lock (_lock)
            {
                if (_sessions.GetValueOrDefault(key) == session)
                    _sessions.Remove(key);
                items = _items.Values.Where(i => i.Session == session).ToList();
            }
            session.IdleTimer!.Dispose();
            ServerConditionChanged?.Invoke(this, new EasyUAServerConditionChangedEventArgs(session.Endpoint, "Disconnected", null));
            foreach (var item in items)
                Fail(item, new UAException("BadConnectionClosed", $"The connection to {session.Endpoint} was closed."));
        }

        #endregion
    }

    /// <summary>Management of the client component: its plug-ins (none).</summary>
    public class EasyUAClientManagement : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(IPluginManagement) ? new PluginManagement() : null;
    }
}
