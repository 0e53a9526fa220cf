// Stand-in for the SDK's OPC UA server address space: the standard nodes, the program's nodes, and read/write/browse/call on them.
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.NodeSpace;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Engine
{
    /// <summary>
    /// The nodes of one server, by node id. Standard nodes have their numeric ids in namespace 0; a node the program adds
    /// gets the string id of its path below Objects in namespace 1 (the server's), e.g. "ns=1;s=Data/Int32", and a node
    /// added below another standard node its path from that node, e.g. "ns=1;s=FileSystem/a.txt"; an id is made unique
    /// by "~2", "~3"... when the path is taken. Locking on this object guards the tree.
    /// </summary>
    internal sealed class UAAddressSpace
    {
        private readonly Dictionary<UANodeId, UANode> _nodes = new();

        public UAAddressSpace(EasyUAServerCore server)
        {
            Server = server;
            NamespaceArray = [UANodeId.StandardNamespaceUriString, server.ApplicationUri];
            var root = Standard(new UAFolder("Root"), 84);
            Objects = Standard(new UAFolder("Objects"), 85);
            var types = Standard(new UAFolder("Types"), 86);
            root.AddChild(Objects);
            root.AddChild(types);
            root.AddChild(Standard(new UAFolder("Views"), 87));
            var referenceTypes = Standard(new UAFolder("ReferenceTypes"), 91);
            types.AddChild(referenceTypes);
            // The reference types the engine uses (Part 5, 11): id, name, abstract, supertype.
            var byId = new Dictionary<uint, UANode> { [0] = referenceTypes };
            // Only ten reference types exist here, whereas the standard address space defines many
            // more (for example HasEventSource and GeneratesEvent), so a reference type outside
            // these ten is not found by Find and is never treated as a subtype in Browse.
            foreach (var (id, name, isAbstract, supertype) in new[] { (31u, "References", true, 0u), (32u, "NonHierarchicalReferences", true, 31u),
                         (33u, "HierarchicalReferences", true, 31u), (34u, "HasChild", true, 33u), (35u, "Organizes", false, 33u),
                         (40u, "HasTypeDefinition", false, 32u), (44u, "Aggregates", true, 34u), (45u, "HasSubtype", false, 34u),
                         (46u, "HasProperty", false, 44u), (47u, "HasComponent", false, 44u) })
                byId[supertype].AddChild(byId[id] = Standard(new UAReferenceType(name, isAbstract), id, supertype == 0 ? 0 : 45u));

            // The Server object (Part 5, 8.3.2).
            var serverObject = Standard(new UAFolder("Server") { TypeDefinitionId = 2004 }, 2253, 35);
            // The Server object here holds only ServerArray, NamespaceArray, ServerStatus and
            // GetMonitoredItems, whereas the Part 5 ServerType also has mandatory components such
            // as ServerCapabilities, ServerDiagnostics, ServiceLevel and ServerRedundancy, which
            // this address space lacks.
            Objects.AddChild(serverObject);
            serverObject.AddChild(Variable("ServerArray", 2254, () => new[] { server.ApplicationUri }, 68, 46));
            serverObject.AddChild(Variable("NamespaceArray", 2255, () => NamespaceArray.ToArray(), 68, 46));
            // The value of ServerStatus is a text here, whereas Part 5 gives it a
            // ServerStatusDataType structure; clients that decode that structure get a string
            // instead.
            var status = Variable("ServerStatus", 2256, () => $"Running since {server.StartTime:O}", 2138);
            serverObject.AddChild(status);
            status.AddChild(Variable("StartTime", 2257, () => server.StartTime));
            status.AddChild(Variable("CurrentTime", 2258, () => DateTime.UtcNow));
            // State always reads 0 (Running) in this stub, whereas a standard server reports its
            // actual state, such as Shutdown while it stops.
            status.AddChild(Variable("State", 2259, () => 0)); // ServerState Running
            var b = server.BuildInfo;
            // The value of BuildInfo is a text here, whereas Part 5 gives it a BuildInfo
            // structure; only the six child variables carry the single fields.
            var buildInfo = Variable("BuildInfo", 2260, () => $"{b.ProductName} {b.SoftwareVersion} (build {b.BuildNumber}, {b.BuildDate:O})", 3051);
            status.AddChild(buildInfo);
            buildInfo.AddChild(Variable("ProductName", 2261, () => b.ProductName));
            buildInfo.AddChild(Variable("ProductUri", 2262, () => b.ProductUri));
            buildInfo.AddChild(Variable("ManufacturerName", 2263, () => b.ManufacturerName));
            buildInfo.AddChild(Variable("SoftwareVersion", 2264, () => b.SoftwareVersion));
            buildInfo.AddChild(Variable("BuildNumber", 2265, () => b.BuildNumber));
            buildInfo.AddChild(Variable("BuildDate", 2266, () => b.BuildDate));
            serverObject.AddChild(Standard(new UAMethod("GetMonitoredItems", [typeof(uint)],
                (_, inputs) => server.GetMonitoredItems((uint)inputs[0]!)), 11492));
            Register(root);
        }

        public EasyUAServerCore Server { get; }

        public string[] NamespaceArray { get; }

        public UAFolder Objects { get; }

        public static UAAttributeData BadData(string symbol) =>
            new(null, new UAStatusCode { CodeBitsSymbol = symbol }, DateTime.MinValue, DateTime.UtcNow);

        /// <summary>Gives the node (and its subtree) its id and makes it findable.</summary>
        public void Register(UANode node)
        {
            node.AddressSpace = this;
            if (node.NodeId.IsNull)
            {
                var parent = node.Parent!;
                var path = parent.NodeId.NamespaceIndex == 1 ? parent.NodeId.StringIdentifier + "/" + node.Name
                    : parent == Objects ? node.Name : parent.Name + "/" + node.Name;
                node.NodeId = new UANodeId(1, path);
                for (var n = 2; _nodes.ContainsKey(node.NodeId); n++)
                    node.NodeId = new UANodeId(1, $"{path}~{n}");
            }
            _nodes.Add(node.NodeId, node);
            foreach (var child in node.Children)
                Register(child);
        }

        public void Unregister(UANode node)
        {
            _nodes.Remove(node.NodeId);
            (node.AddressSpace, node.NodeId) = (null, new UANodeId());
            foreach (var child in node.Children)
                Unregister(child);
        }

        /// <summary>The node of the id (by namespace index, or by a URI of the namespace array); null when there is none.</summary>
        public UANode? Find(UANodeId nodeId)
        {
            var index = nodeId.HasNamespaceUri ? Array.IndexOf(NamespaceArray, nodeId.NamespaceUriString) : nodeId.NamespaceIndex;
            lock (this)
                return index < 0 ? null : _nodes.GetValueOrDefault(new UANodeId(index, nodeId.Identifier));
        }

        public UANode FindRequired(UANodeId nodeId) =>
            Find(nodeId) ?? throw new UAException("BadNodeIdUnknown", $"The node {nodeId} does not exist in the server address space.");

        public UAAttributeData Read(UANodeId nodeId, UAAttributeId attributeId, UAIndexRangeList indexRange)
        {
            var node = Find(nodeId);
            if (node is null)
                return BadData("BadNodeIdUnknown");
            if (attributeId == UAAttributeId.Value && node is UADataVariable variable)
                return variable.ReadValue(indexRange);
            if (!node.TryGetAttribute(attributeId, out var value))
                return BadData("BadAttributeIdInvalid");
            var now = DateTime.UtcNow;
            return new UAAttributeData(value, new UAStatusCode(), now, now);
        }

        public UAStatusCode Write(UANodeId nodeId, UAAttributeId attributeId, UAIndexRangeList indexRange, object? value)
        {
            var node = Find(nodeId);
            var symbol = Missing(node, attributeId) ?? (attributeId == UAAttributeId.Value && node is UADataVariable ? null : "BadNotWritable");
            return symbol is null ? ((UADataVariable)node!).WriteValue(value, indexRange) : new UAStatusCode { CodeBitsSymbol = symbol };
        }

        /// <summary>The status symbol when the node or its attribute does not exist (as Read gives it); null when both exist.</summary>
        public static string? Missing(UANode? node, UAAttributeId attributeId) => node is null ? "BadNodeIdUnknown"
            : attributeId == UAAttributeId.Value && node is UADataVariable || node.TryGetAttribute(attributeId, out _) ? null
            : "BadAttributeIdInvalid";

        /// <summary>The references of a node: forward to its children, inverse to its parent, filtered by type and node class.</summary>
        public List<(UANode Target, uint ReferenceTypeId, bool IsForward)> Browse(UANodeId nodeId, bool forward, bool inverse,
            IReadOnlyCollection<uint> referenceTypeIds, bool includeSubtypes, UANodeClass nodeClasses)
        {
            var node = FindRequired(nodeId);
            lock (this)
            {
                // Forward references are only those to children, so a node's HasTypeDefinition
                // reference is never returned even when TypeDefinitionId is set, whereas a
                // standard server lists it among the forward references.
                var references = forward ? node.Children.Select(child => (child, child.ReferenceTypeId, true)).ToList() : [];
                if (inverse && node.Parent is not null)
                    references.Add((node.Parent, node.ReferenceTypeId, false));
                return references.Where(r => (referenceTypeIds.Count == 0 ||
                                               referenceTypeIds.Any(t => t == r.Item2 || includeSubtypes && IsSubtype(r.Item2, t))) &&
                                              (nodeClasses == UANodeClass.Unspecified || (nodeClasses & r.Item1.NodeClass) != 0)).ToList();
            }
        }

        public object?[] Call(UAServerSession session, UANodeId objectId, UANodeId methodId, object?[] inputs)
        {
            var objectNode = FindRequired(objectId);
            return FindRequired(methodId) is UAMethod method && method.Parent == objectNode
                ? method.Call(session, inputs)
                : throw new UAException("BadMethodInvalid", $"The node {methodId} is not a method of the object {objectId}.");
        }

        private bool IsSubtype(uint referenceTypeId, uint supertypeId)
        {
            for (var node = Find(new UANodeId(referenceTypeId)); node is UAReferenceType; node = node.Parent)
                if (node.NodeId.NumericIdentifier == supertypeId)
                    return true;
            return false;
        }

        private static T Standard<T>(T node, uint id, uint referenceTypeId = 0) where T : UANode
        {
            (node.NodeId, node.ReferenceTypeId) = (new UANodeId(id), referenceTypeId);
            return node;
        }

        private static UADataVariable Variable<T>(string name, uint id, Func<T> read, uint typeDefinitionId = 63, uint referenceTypeId = 47)
        {
            var variable = new UADataVariable(name).ReadValueFunction(read).Writable(false);
            variable.TypeDefinitionId = typeDefinitionId;
            return Standard(variable, id, referenceTypeId);
        }
    }
}
