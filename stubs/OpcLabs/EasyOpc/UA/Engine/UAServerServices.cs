// Stand-in for the SDK's OPC UA server services: sessions, subscriptions and the requests the server answers.
//
// Request types (body -> response body; node ids as text, values as variants, see UATransport.cs):
//   createSession  {endpointUrl, userName, password, securityModes} -> {sessionId, securityMode}
//   read           {nodes:[{nodeId, attributeId, indexRange}]} -> {results:[dataValue]}
//   write          {nodes:[{nodeId, attributeId, indexRange, value}]} -> {results:[status]}
//   browse         {nodeId, forward, inverse, referenceTypeIds:[], includeSubtypes, nodeClasses}
//                  -> {references:[{referenceTypeId, isForward, nodeId, browseName, displayName, nodeClass, typeDefinition}]}
//   call           {objectId, methodId, inputs:[variant]} -> {outputs:[variant]}
//   createSubscription {publishingInterval} -> {subscriptionId};  deleteSubscription {subscriptionId}
//   createMonitoredItems {subscriptionId, items:[{clientHandle, nodeId, attributeId, indexRange, samplingInterval}]}
//                  -> {results:[{status, serverHandle}]};  deleteMonitoredItems {subscriptionId, serverHandles:[]}
//   registerNodes / unregisterNodes {nodeIds:[]} -> {nodeIds:[]}
//   getEndpoints -> {endpoints:[{endpointUrl, securityMode, securityPolicyUri, server:<application>}]}   (no session needed)
//   findServers -> {servers:[<application>]};  findServersOnNetwork -> {servers:[{recordId, serverName, discoveryUrl,
//                  capabilities:[]}]}   (no session needed); <application> = {applicationUri, applicationName, productUri,
//                  applicationType, discoveryUrls:[]}
// Notice "publish" {subscriptionId, notifications:[{clientHandle, value:dataValue}]}: the data changes of a subscription.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.Parsing;

namespace OpcLabs.EasyOpc.UA.Engine
{
    /// <summary>The session of a client connection.</summary>
    internal sealed class UAServerSession(uint id, UAServerConnection connection, string endpointUrl, string userName,
        UAMessageSecurityModes securityMode)
    {
        public uint Id { get; } = id;
        public UAServerConnection Connection { get; } = connection;
        public ConcurrentDictionary<uint, UAServerSubscription> Subscriptions { get; } = new();

        public EasyUAClientSessionConnectionEventArgs ToEventArgs() =>
            new(Id, Connection.RemoteAddress, endpointUrl, userName, securityMode);
    }

    /// <summary>A subscription: samples its monitored items on a timer and publishes the changes to its session.</summary>
    internal sealed class UAServerSubscription : IDisposable
    {
        private sealed class MonitoredItem
        {
            public required uint ClientHandle;
            public required UANodeId NodeId;
            public required UAAttributeId AttributeId;
            public required UAIndexRangeList IndexRange;
            public required double SamplingInterval;
            public long NextSample;
            public string? LastSample;
        }

        private readonly Dictionary<uint, MonitoredItem> _items = new();
        private readonly Timer _timer;
        private uint _lastHandle;

        public UAServerSubscription(uint id, UAServerSession session, double publishingInterval)
        {
            (Id, Session, PublishingInterval) = (id, session, Math.Max(publishingInterval, 50));
            _timer = new Timer(_ => Publish(), null, (int)PublishingInterval, (int)PublishingInterval);
        }

        public uint Id { get; }
        public UAServerSession Session { get; }
        public double PublishingInterval { get; }

        public int Count { get { lock (_items) return _items.Count; } }

        public EasyUAClientSubscriptionLifecycleEventArgs ToEventArgs() => new(Session.Id, Id, PublishingInterval, Count);

        /// <summary>Server handles and client handles of the monitored items (the GetMonitoredItems method).</summary>
        public object?[] GetHandles()
        {
            lock (_items)
                return [_items.Keys.ToArray(), _items.Values.Select(i => i.ClientHandle).ToArray()];
        }

        public uint Add(uint clientHandle, UANodeId nodeId, UAAttributeId attributeId, UAIndexRangeList indexRange, double samplingInterval)
        {
            lock (_items)
            {
                _items[++_lastHandle] = new MonitoredItem
                {
                    ClientHandle = clientHandle, NodeId = nodeId, AttributeId = attributeId, IndexRange = indexRange,
                    SamplingInterval = Math.Max(samplingInterval, 0),
                };
                return _lastHandle;
            }
        }

        public bool Remove(uint serverHandle)
        {
            lock (_items)
                return _items.Remove(serverHandle);
        }

        public void Dispose() => _timer.Dispose();

        /// <summary>Samples the items that are due; a value or status that differs from the last sample is published.</summary>
        private void Publish()
        {
            var notifications = new JsonArray();
            if (!Monitor.TryEnter(_items))
                return;
            try
            {
                var now = Environment.TickCount64;
                foreach (var item in _items.Values.Where(i => i.NextSample - now < (long)PublishingInterval / 2))
                {
                    item.NextSample = now + (long)item.SamplingInterval;
                    var data = Session.Connection.Server.AddressSpace.Read(item.NodeId, item.AttributeId, item.IndexRange);
                    var encoded = UAVariantCodec.EncodeData(data);
                    var sample = encoded["value"]?.ToJsonString() + "/" + data.StatusCode.InternalValue;
                    if (sample == item.LastSample)
                        continue;
                    item.LastSample = sample;
                    notifications.Add(new JsonObject { ["clientHandle"] = item.ClientHandle, ["value"] = encoded });
                }
            }
            finally
            {
                Monitor.Exit(_items);
            }
            // A subscription with no changes sends nothing in this stub, and its messages carry no
            // sequence numbers. An OPC UA server sends keep-alive messages when nothing changes
            // and numbers its notification messages for acknowledgement and republishing.
            if (notifications.Count != 0)
                Session.Connection.TrySend("publish", new JsonObject { ["subscriptionId"] = Id, ["notifications"] = notifications });
        }
    }

    /// <summary>The handlers of the request types listed at the top of this file.</summary>
    internal static class UAServerServices
    {
        public static void AddTo(EasyUAServerCore server, IDictionary<string, UARequestHandler> handlers)
        {
            var space = server.AddressSpace;
            handlers["createSession"] = (connection, body) =>
            {
                if (connection.Session is not null)
                    throw new UAException("BadInvalidState", "The connection has a session already.");
                var common = (UAMessageSecurityModes)(int)body["securityModes"]! & server.MessageSecurityModes;
                if (common == UAMessageSecurityModes.None)
                    throw new UAException("BadSecurityModeRejected", $"The server offers the message security modes {server.MessageSecurityModes} only.");
                // The most secure mode that both allow.
                var mode = (UAMessageSecurityModes)(1 << (int)Math.Log2((int)common));
                var session = server.OpenSession(connection, (string?)body["endpointUrl"] ?? "", (string?)body["userName"] ?? "", mode);
                return new JsonObject { ["sessionId"] = session.Id, ["securityMode"] = mode.ToString() };
            };
            handlers["read"] = (connection, body) =>
            {
                connection.RequireSession();
                return new JsonObject
                {
                    ["results"] = new JsonArray(body["nodes"]!.AsArray().Select(n => (JsonNode)UAVariantCodec.EncodeData(
                        space.Read(NodeId(n!["nodeId"]), (UAAttributeId)(int)n["attributeId"]!, Range(n["indexRange"])))).ToArray()),
                };
            };
            handlers["write"] = (connection, body) =>
            {
                connection.RequireSession();
                return new JsonObject
                {
                    ["results"] = new JsonArray(body["nodes"]!.AsArray().Select(n => (JsonNode)space.Write(NodeId(n!["nodeId"]),
                        (UAAttributeId)(int)n["attributeId"]!, Range(n["indexRange"]), UAVariantCodec.Decode(n["value"])).InternalValue).ToArray()),
                };
            };
            handlers["browse"] = (connection, body) =>
            {
                connection.RequireSession();
                var referenceTypeIds = body["referenceTypeIds"]!.AsArray().Select(NodeId).Where(id => id.IsStandardNamespace)
                    .Select(id => id.NumericIdentifier).ToList();
                var references = space.Browse(NodeId(body["nodeId"]), (bool)body["forward"]!, (bool)body["inverse"]!, referenceTypeIds,
                    (bool)body["includeSubtypes"]!, (UANodeClass)(int)body["nodeClasses"]!);
                return new JsonObject
                {
                    ["references"] = new JsonArray(references.Select(r => (JsonNode)new JsonObject
                    {
                        ["referenceTypeId"] = new UANodeId(r.ReferenceTypeId).Format(), ["isForward"] = r.IsForward,
                        ["nodeId"] = r.Target.NodeId.Format(), ["browseName"] = new UAQualifiedName(r.Target.NodeId.NamespaceIndex, r.Target.Name).Format(),
                        ["displayName"] = r.Target.Name, ["nodeClass"] = (int)r.Target.NodeClass,
                        ["typeDefinition"] = r.Target.TypeDefinitionId == 0 ? "" : new UANodeId(r.Target.TypeDefinitionId).Format(),
                    }).ToArray()),
                };
            };
            handlers["call"] = (connection, body) => new JsonObject
            {
                ["outputs"] = new JsonArray(space.Call(connection.RequireSession(), NodeId(body["objectId"]), NodeId(body["methodId"]),
                    body["inputs"]!.AsArray().Select(UAVariantCodec.Decode).ToArray()).Select(UAVariantCodec.Encode).ToArray()),
            };
            handlers["createSubscription"] = (connection, body) =>
            {
                var session = connection.RequireSession();
                var subscription = new UAServerSubscription(server.NewId(), session, (double)body["publishingInterval"]!);
                session.Subscriptions[subscription.Id] = server.Subscriptions[subscription.Id] = subscription;
                server.RaiseSubscriptionEvent(subscription, created: true);
                return new JsonObject { ["subscriptionId"] = subscription.Id };
            };
            handlers["deleteSubscription"] = (connection, body) =>
            {
                server.DeleteSubscription(Subscription(connection, body));
                return null;
            };
            handlers["createMonitoredItems"] = (connection, body) =>
            {
                var subscription = Subscription(connection, body);
                var results = new JsonArray();
                foreach (var item in body["items"]!.AsArray())
                {
                    var (nodeId, attributeId, range) = (NodeId(item!["nodeId"]), (UAAttributeId)(int)item["attributeId"]!, Range(item["indexRange"]));
                    // A node or attribute that does not exist gives no monitored item; other bad statuses are published.
                    // Checked without reading (a read function runs when the item is sampled).
                    var symbol = UAAddressSpace.Missing(space.Find(nodeId), attributeId);
                    results.Add(new JsonObject
                    {
                        ["status"] = symbol is null ? 0u : new UAStatusCode { CodeBitsSymbol = symbol }.InternalValue,
                        ["serverHandle"] = symbol is null ? subscription.Add((uint)item["clientHandle"]!, nodeId, attributeId, range, (double)item["samplingInterval"]!) : 0u,
                    });
                }
                server.RaiseSubscriptionEvent(subscription, created: null);
                return new JsonObject { ["results"] = results };
            };
            handlers["deleteMonitoredItems"] = (connection, body) =>
            {
                var subscription = Subscription(connection, body);
                foreach (var handle in body["serverHandles"]!.AsArray())
                    if (!subscription.Remove((uint)handle!))
                        throw new UAException("BadMonitoredItemIdInvalid", $"The subscription {subscription.Id} has no monitored item {handle}.");
                server.RaiseSubscriptionEvent(subscription, created: null);
                return null;
            };
            handlers["registerNodes"] = (connection, body) =>
            {
                connection.RequireSession();
                return new JsonObject { ["nodeIds"] = new JsonArray(body["nodeIds"]!.AsArray()
                    .Select(n => (JsonNode)space.FindRequired(NodeId(n)).NodeId.Format()).ToArray()) };
            };
            handlers["unregisterNodes"] = (connection, body) =>
            {
                connection.RequireSession();
                return null;
            };
            handlers["getEndpoints"] = (_, _) => new JsonObject
            {
                ["endpoints"] = new JsonArray(server.OpenEndpointUrls.SelectMany(url =>
                    Enum.GetValues<UAMessageSecurityModes>().Where(m => m != UAMessageSecurityModes.None && server.MessageSecurityModes.HasFlag(m))
                        .Select(mode => (JsonNode)new JsonObject
                        {
                            // The security policy is fixed in this stub: Basic256Sha256 for every
                            // signed or encrypted mode. An OPC UA endpoint description also
                            // carries the server certificate and the user token policies, which
                            // are not listed here.
                            ["endpointUrl"] = url, ["securityMode"] = mode.ToString(), ["server"] = Application(server),
                            ["securityPolicyUri"] = "http://opcfoundation.org/UA/SecurityPolicy#" +
                                                    (mode == UAMessageSecurityModes.SecurityNone ? "None" : "Basic256Sha256"),
                        })).ToArray()),
            };
            handlers["findServers"] = (_, _) => new JsonObject { ["servers"] = new JsonArray(Application(server)) };
            handlers["findServersOnNetwork"] = (_, _) => new JsonObject
            {
                ["servers"] = new JsonArray(server.OpenEndpointUrls.Select((url, i) => (JsonNode)new JsonObject
                {
                    // Each open endpoint URL is listed as a record of this one server, numbered by
                    // position, with the fixed capability DA. In OPC UA this request lists the
                    // servers that a discovery server has found announced on the network.
                    ["recordId"] = i + 1, ["serverName"] = server.ApplicationName, ["discoveryUrl"] = url, ["capabilities"] = new JsonArray("DA"),
                }).ToArray()),
            };
        }

        private static JsonObject Application(EasyUAServerCore server) => new()
        {
            ["applicationUri"] = server.ApplicationUri, ["applicationName"] = server.ApplicationName,
            ["productUri"] = server.BuildInfo.ProductUri, ["applicationType"] = "Server",
            ["discoveryUrls"] = new JsonArray(server.OpenEndpointUrls.Select(url => (JsonNode)url).ToArray()),
        };

        private static UANodeId NodeId(JsonNode? text)
        {
            try
            {
                return UANodeId.Parse((string?)text ?? "");
            }
            catch (FormatException exception)
            {
                throw new UAException("BadNodeIdInvalid", exception.Message, exception);
            }
        }

        private static UAIndexRangeList Range(JsonNode? text) => UAIndexRangeListParser.Standard.Parse((string?)text);

        private static UAServerSubscription Subscription(UAServerConnection connection, JsonObject body) =>
            connection.RequireSession().Subscriptions.GetValueOrDefault((uint)body["subscriptionId"]!)
            ?? throw new UAException("BadSubscriptionIdInvalid", $"The session has no subscription {body["subscriptionId"]}.");
    }
}
