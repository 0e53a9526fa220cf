// Stand-in for the SDK's OPC UA file transfer client internals: a session that browses, reads and calls FileDirectory/File nodes, and the file provider over them.
using System.Collections;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using OpcLabs.BaseLib.Extensions.FileProviders;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.FileTransfer
{
    /// <summary>A FileDirectory or File node (its id as the server writes it, and its browse name).</summary>
    internal sealed record UARemoteEntry(string NodeId, string Name, bool IsDirectory);

    /// <summary>A session with a server, over the engine's transport (browse, read and call requests, see UAServerServices.cs).</summary>
    internal sealed class UAFileTransferSession
    {
        private const string FileDirectoryTypeId = "i=13353", FileTypeId = "i=11575";
        private const int ReadChunkLength = 1 << 16;

        private readonly UATransportClient _transport;

        private UAFileTransferSession(UATransportClient transport) => _transport = transport;

        public bool IsClosed => _transport.IsClosed;

        public static UAFileTransferSession Open(UAEndpointDescriptor endpointDescriptor)
        {
            if (endpointDescriptor.IsNull)
                throw new ArgumentException("The endpoint must be given.", nameof(endpointDescriptor));
            var transport = UATransportClient.OpenSession(endpointDescriptor);
            return new UAFileTransferSession(transport);
        }

        /// <summary>The node as an entry; throws when it does not exist, or is neither a FileDirectory nor a File.</summary>
        public UARemoteEntry Describe(UANodeDescriptor nodeDescriptor)
        {
            if (nodeDescriptor.IsNull)
                throw new ArgumentException("The node must be given.", nameof(nodeDescriptor));
            // The NodeId attribute gives the id as the server writes it; the type definition is on the reference from the parent.
            var nodeId = ((UANodeId)Read(nodeDescriptor.NodeId.Format(), UAAttributeId.NodeId)!).Format();
            var reference = Browse(nodeId, forward: false).FirstOrDefault() is { } parent
                ? Browse(parent.NodeId).FirstOrDefault(r => r.NodeId == nodeId)
                : null;
            return reference is { IsDirectory: not null }
                ? new UARemoteEntry(nodeId, reference.Name, reference.IsDirectory.Value)
                : throw new ArgumentException($"The node {nodeDescriptor} is neither a file directory nor a file (its type " +
                                              $"definition is {(reference?.TypeDefinition is { Length: > 0 } t ? t : "none")}).");
        }

        /// <summary>The subdirectories and files of a FileDirectory node.</summary>
        public List<UARemoteEntry> GetEntries(string directoryNodeId) =>
            Browse(directoryNodeId).Where(r => r.IsDirectory is not null)
                .Select(r => new UARemoteEntry(r.NodeId, r.Name, r.IsDirectory!.Value)).ToList();

        /// <summary>The properties and methods of a File node, by browse name.</summary>
        public Dictionary<string, string> GetMembers(string fileNodeId) =>
            Browse(fileNodeId).GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First().NodeId);

        public object? Read(string nodeId, UAAttributeId attributeId = UAAttributeId.Value)
        {
            var body = _transport.Request("read", new JsonObject
            {
                ["nodes"] = new JsonArray(new JsonObject { ["nodeId"] = nodeId, ["attributeId"] = (int)attributeId }),
            });
            var data = UAVariantCodec.DecodeData(body["results"]![0]!);
            return data.StatusCode.IsGood ? data.Value
                : throw new UAException(data.StatusCode, $"Reading the {attributeId} of the node {nodeId}: {data.StatusCode.Description}");
        }

        /// <summary>The whole content of a File node: Open (for reading), Read until nothing comes, Close.</summary>
        public byte[] ReadFile(string fileNodeId)
        {
            var members = GetMembers(fileNodeId);
            string Method(string name) => members.TryGetValue(name, out var id) ? id
                : throw new InvalidOperationException($"The file node {fileNodeId} has no {name} method.");
            var handle = (uint)Call(fileNodeId, Method("Open"), (byte)1)[0]!;
            try
            {
                using var content = new MemoryStream();
                while (Call(fileNodeId, Method("Read"), handle, ReadChunkLength)[0] is byte[] { Length: > 0 } chunk)
                    content.Write(chunk);
                return content.ToArray();
            }
            finally
            {
                Call(fileNodeId, Method("Close"), handle);
            }
        }

        private sealed record Reference(string NodeId, string Name, string TypeDefinition)
        {
            /// <summary>True for a FileDirectory, false for a File, null for other nodes.</summary>
            public bool? IsDirectory => TypeDefinition switch { FileDirectoryTypeId => true, FileTypeId => false, _ => null };
        }

        private List<Reference> Browse(string nodeId, bool forward = true) =>
            _transport.Request("browse", new JsonObject
            {
                ["nodeId"] = nodeId, ["forward"] = forward, ["inverse"] = !forward, ["referenceTypeIds"] = new JsonArray(),
                ["includeSubtypes"] = true, ["nodeClasses"] = 0,
            })["references"]!.AsArray()
            .Select(r => new Reference((string)r!["nodeId"]!, (string)r["displayName"]!, (string?)r["typeDefinition"] ?? "")).ToList();

        private object?[] Call(string objectId, string methodId, params object[] inputs) =>
            _transport.Request("call", new JsonObject
            {
                ["objectId"] = objectId, ["methodId"] = methodId,
                ["inputs"] = new JsonArray(inputs.Select(UAVariantCodec.Encode).ToArray()),
            })["outputs"]!.AsArray().Select(UAVariantCodec.Decode).ToArray();
    }

    /// <summary>A file provider whose root is a FileDirectory node (or a File node, for its own file info).</summary>
    internal sealed class UARemoteFileProvider(Func<UAFileTransferSession> getSession, UANodeDescriptor rootNodeDescriptor)
        : IWritableFileProvider
    {
        public IFileInfo GetFileInfo(string subpath) =>
            Resolve(subpath) is var (session, entry) ? new UARemoteFileInfo(session, entry) : new UARemoteFileInfo(null, null);

        public IDirectoryContents GetDirectoryContents(string subpath) =>
            Resolve(subpath) is var (session, entry) && entry.IsDirectory
                ? new UARemoteDirectoryContents(session.GetEntries(entry.NodeId).Select(e => new UARemoteFileInfo(session, e)).ToList())
                : new UARemoteDirectoryContents(null);

        public IChangeToken Watch(string filter) => NullChangeToken.Singleton;

        /// <summary>The entry at the subpath ('/' or '\' between names); null when there is none.</summary>
        private (UAFileTransferSession, UARemoteEntry)? Resolve(string? subpath)
        {
            var session = getSession();
            var entry = session.Describe(rootNodeDescriptor);
            foreach (var name in (subpath ?? "").Split('/', '\\').Where(name => name is not ("" or ".")))
            {
                if (!entry.IsDirectory || session.GetEntries(entry.NodeId).FirstOrDefault(e => e.Name == name) is not { } child)
                    return null;
                entry = child;
            }
            return (session, entry);
        }
    }

    /// <summary>A file or directory of the server; without an entry, one that does not exist.</summary>
    internal sealed class UARemoteFileInfo(UAFileTransferSession? session, UARemoteEntry? entry) : IWritableFileInfo
    {
        // Size and LastModifiedTime of a file are read when first asked for.
        private readonly Lazy<(long Length, DateTimeOffset LastModified)> _properties = new(() =>
        {
            if (entry is not { IsDirectory: false })
                return (-1, DateTimeOffset.MinValue);
            var members = session!.GetMembers(entry.NodeId);
            return (members.TryGetValue("Size", out var size) ? Convert.ToInt64(session.Read(size)) : -1,
                members.TryGetValue("LastModifiedTime", out var time) && session.Read(time) is DateTime t
                    ? new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc)) : DateTimeOffset.MinValue);
        });

        public bool Exists => entry is not null;
        public long Length => _properties.Value.Length;
        public string? PhysicalPath => null;
        public string Name => entry?.Name ?? "";
        public DateTimeOffset LastModified => _properties.Value.LastModified;
        public bool IsDirectory => entry?.IsDirectory ?? false;

        public Stream CreateReadStream() => entry is { IsDirectory: false }
            ? new MemoryStream(session!.ReadFile(entry.NodeId), writable: false)
            : throw new FileNotFoundException($"\"{Name}\" is not a file that exists.");
    }

    /// <summary>The entries of a directory of the server; without entries, a directory that does not exist.</summary>
    internal sealed class UARemoteDirectoryContents(List<UARemoteFileInfo>? entries) : IWritableDirectoryContents
    {
        public bool Exists => entries is not null;
        public IEnumerator<IFileInfo> GetEnumerator() => (entries ?? []).Cast<IFileInfo>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
