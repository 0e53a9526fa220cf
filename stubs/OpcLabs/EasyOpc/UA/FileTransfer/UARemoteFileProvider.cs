// Stand-in for the SDK's OPC UA file transfer client internals: a session that browses, reads and calls FileDirectory/File nodes, and the file provider over them.
using System.Collections;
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

    /// <summary>A session with a server (see <see cref="UAClientSession"/>), as it sees FileDirectory and File nodes.</summary>
    internal sealed class UAFileTransferSession
    {
        private const string FileDirectoryTypeId = "i=13353", FileTypeId = "i=11575";

        private readonly UAClientSession _session;

        private UAFileTransferSession(UAClientSession session) => _session = session;

        public bool IsClosed => _session.IsClosed;

        public static UAFileTransferSession Open(UAEndpointDescriptor endpointDescriptor)
        {
            if (endpointDescriptor.IsNull)
                throw new ArgumentException("The endpoint must be given.", nameof(endpointDescriptor));
            return new UAFileTransferSession(new UAClientSession(endpointDescriptor));
        }

        /// <summary>The node as an entry; throws when it does not exist, or is neither a FileDirectory nor a File.</summary>
        public UARemoteEntry Describe(UANodeDescriptor nodeDescriptor)
        {
            if (nodeDescriptor.IsNull)
                throw new ArgumentException("The node must be given.", nameof(nodeDescriptor));
            // The NodeId attribute gives the id as the server writes it; the type definition is on the reference from the parent.
            var nodeId = ((UANodeId)Read(nodeDescriptor.NodeId.Format(), UAAttributeId.NodeId)!).Format();
            var reference = _session.Browse(nodeId, forward: false).FirstOrDefault() is { } parent
                ? _session.Browse(parent.NodeId, forward: true).FirstOrDefault(r => r.NodeId == nodeId)
                : null;
            return reference is not null && IsDirectory(reference) is { } isDirectory
                ? new UARemoteEntry(nodeId, reference.Name, isDirectory)
                : throw new ArgumentException($"The node {nodeDescriptor} is neither a file directory nor a file (its type " +
                                              $"definition is {(reference?.TypeDefinition is { Length: > 0 } t ? t : "none")}).");
        }

        /// <summary>The subdirectories and files of a FileDirectory node.</summary>
        public List<UARemoteEntry> GetEntries(string directoryNodeId) =>
            _session.Browse(directoryNodeId, forward: true).Where(r => IsDirectory(r) is not null)
                .Select(r => new UARemoteEntry(r.NodeId, r.Name, IsDirectory(r)!.Value)).ToList();

        /// <summary>The properties and methods of a File node, by browse name.</summary>
        public Dictionary<string, string> GetMembers(string fileNodeId) =>
            _session.Browse(fileNodeId, forward: true).GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First().NodeId);

        public object? Read(string nodeId, UAAttributeId attributeId = UAAttributeId.Value)
        {
            var data = _session.Read(nodeId, attributeId);
            return data.StatusCode.IsGood ? data.Value
                : throw new UAException(data.StatusCode, $"Reading the {attributeId} of the node {nodeId}: {data.StatusCode.Description}");
        }

        /// <summary>The whole content of a File node: Open (for reading), Read until nothing comes, Close.</summary>
        public byte[] ReadFile(string fileNodeId)
        {
            var members = GetMembers(fileNodeId);
            return _session.ReadFile(fileNodeId, name => members.TryGetValue(name, out var id) ? id
                : throw new InvalidOperationException($"The file node {fileNodeId} has no {name} method."));
        }

        /// <summary>True for a FileDirectory, false for a File, null for other nodes.</summary>
        private static bool? IsDirectory(UAClientReference reference) =>
            reference.TypeDefinition switch { FileDirectoryTypeId => true, FileTypeId => false, _ => null };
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
