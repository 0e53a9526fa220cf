// Stand-in for the SDK's client session internals: a session with a server over the engine's transport, with the browse,
// read and call requests (see UAServerServices.cs) and the reading of a FileType node, which the PubSub and the file
// transfer clients share.
using System.Text.Json.Nodes;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Engine
{
    /// <summary>A reference that a browse gives: the target's id (as the server writes it), name, node class and type definition ("" when none).</summary>
    internal sealed record UAClientReference(string NodeId, string Name, UANodeClass NodeClass, string TypeDefinition);

    /// <summary>A session with a server, over the engine's transport; closed when disposed.</summary>
    internal sealed class UAClientSession : IDisposable
    {
        private const int ReadChunkLength = 1 << 16;

        private readonly UATransportClient _transport;

        /// <summary>Connects and opens a session with the user and the message security modes of the endpoint descriptor.</summary>
        public UAClientSession(UAEndpointDescriptor endpointDescriptor) => _transport = UATransportClient.OpenSession(endpointDescriptor);

        public bool IsClosed => _transport.IsClosed;

        public void Dispose() => _transport.Dispose();

        /// <summary>
        /// The references of the node, forward (to its children) or inverse (to its parent), of the reference types given
        /// and their subtypes (of all types when none is given).
        /// </summary>
        public List<UAClientReference> Browse(string nodeId, bool forward, params string[] referenceTypeIds) =>
            _transport.Request("browse", new JsonObject
            {
                ["nodeId"] = nodeId, ["forward"] = forward, ["inverse"] = !forward,
                ["referenceTypeIds"] = new JsonArray(referenceTypeIds.Select(id => (JsonNode?)id).ToArray()),
                ["includeSubtypes"] = true, ["nodeClasses"] = 0,
            })["references"]!.AsArray()
            .Select(r => new UAClientReference((string)r!["nodeId"]!, (string)r["displayName"]!, (UANodeClass)(int)r["nodeClass"]!,
                (string?)r["typeDefinition"] ?? "")).ToList();

        /// <summary>The attribute of the node, with its status (a bad status is for the caller to report).</summary>
        public UAAttributeData Read(string nodeId, UAAttributeId attributeId)
        {
            var body = _transport.Request("read", new JsonObject
            {
                ["nodes"] = new JsonArray(new JsonObject { ["nodeId"] = nodeId, ["attributeId"] = (int)attributeId }),
            });
            return UAVariantCodec.DecodeData(body["results"]![0]!);
        }

        public object?[] Call(string objectId, string methodId, params object?[] inputs) =>
            _transport.Request("call", new JsonObject
            {
                ["objectId"] = objectId, ["methodId"] = methodId,
                ["inputs"] = new JsonArray(inputs.Select(UAVariantCodec.Encode).ToArray()),
            })["outputs"]!.AsArray().Select(UAVariantCodec.Decode).ToArray();

        /// <summary>
        /// The whole content of a FileType node: Open (for reading), Read in chunks until an empty one comes, Close. The
        /// function gives the id of the node's method of a name (Open, Read, Close), each when it is called.
        /// </summary>
        public byte[] ReadFile(string fileNodeId, Func<string, string> methodId)
        {
            var handle = Call(fileNodeId, methodId("Open"), (byte)1)[0];
            try
            {
                using var content = new MemoryStream();
                while (Call(fileNodeId, methodId("Read"), handle, ReadChunkLength)[0] is byte[] { Length: > 0 } chunk)
                    content.Write(chunk);
                return content.ToArray();
            }
            finally
            {
                Call(fileNodeId, methodId("Close"), handle);
            }
        }
    }
}
