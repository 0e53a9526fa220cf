// Stand-in for the SDK's OPC UA file transfer client (Part 20): file directories and files of a server as a tree and as file providers.
using OpcLabs.BaseLib.Extensions.FileProviders;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.EasyOpc.UA.FileTransfer.Graphs;

namespace OpcLabs.EasyOpc.UA.FileTransfer
{
    public interface IEasyUAFileTransfer
    {
        /// <summary>The tree of the subdirectories (and files, if included) below a FileDirectory node, walked as it is shown.</summary>
        ITreeTraversable<UAFileTransferNodeTreePosition> BrowseTree(UAEndpointDescriptor endpointDescriptor,
            UANodeDescriptor directoryNodeDescriptor, bool includeFiles);
    }

    public interface IEasyUAFileTransferClient : IEasyUAFileTransfer
    {
        /// <summary>The contents of the directory at the subpath below the node (Exists is false when there is none).</summary>
        IWritableDirectoryContents GetWritableDirectoryContents(UAEndpointDescriptor endpointDescriptor,
            UANodeDescriptor nodeDescriptor, string subpath);

        /// <summary>The file or directory at the subpath below the node, or the node itself for "" (Exists is false when there is none).</summary>
        IWritableFileInfo GetWritableFileInfo(UAEndpointDescriptor endpointDescriptor, UANodeDescriptor nodeDescriptor, string subpath);

        /// <summary>A file provider whose root is the FileDirectory node; it talks to the server on each call.</summary>
        IWritableFileProvider GetWritableFileProvider(UAEndpointDescriptor endpointDescriptor, UANodeDescriptor nodeDescriptor);
    }

    /// <summary>Talks to the server through the engine's transport, a session per endpoint (see <see cref="ClientSelector"/>).</summary>
    public class EasyUAFileTransferClient : IEasyUAFileTransferClient
    {
        private static readonly Dictionary<string, UAFileTransferSession> SharedSessions = new();
        private readonly Dictionary<string, UAFileTransferSession> _ownSessions = new();

        public EasyUAClientSelector ClientSelector { get; } = new();

        public ITreeTraversable<UAFileTransferNodeTreePosition> BrowseTree(UAEndpointDescriptor endpointDescriptor,
            UANodeDescriptor directoryNodeDescriptor, bool includeFiles)
        {
            var session = GetSession(endpointDescriptor);
            var root = session.Describe(directoryNodeDescriptor);
            if (!root.IsDirectory)
                throw new ArgumentException($"The node {root.NodeId} is a file, not a file directory.", nameof(directoryNodeDescriptor));
            return new DelegatingTreeTraversable<UAFileTransferNodeTreePosition>(
                [new UAFileTransferNodeTreePosition(null, root.Name, new UANodeDescriptor(root.NodeId), true)],
                parent => GetSession(endpointDescriptor).GetEntries(parent.NodeDescriptor.NodeId.Format())
                    .Where(entry => includeFiles || entry.IsDirectory)
                    .Select(entry => new UAFileTransferNodeTreePosition(parent, entry.Name, new UANodeDescriptor(entry.NodeId), entry.IsDirectory)));
        }

        public IWritableDirectoryContents GetWritableDirectoryContents(UAEndpointDescriptor endpointDescriptor,
            UANodeDescriptor nodeDescriptor, string subpath) =>
            (IWritableDirectoryContents)GetWritableFileProvider(endpointDescriptor, nodeDescriptor).GetDirectoryContents(subpath);

        public IWritableFileInfo GetWritableFileInfo(UAEndpointDescriptor endpointDescriptor, UANodeDescriptor nodeDescriptor,
            string subpath) =>
            (IWritableFileInfo)GetWritableFileProvider(endpointDescriptor, nodeDescriptor).GetFileInfo(subpath);

        public IWritableFileProvider GetWritableFileProvider(UAEndpointDescriptor endpointDescriptor, UANodeDescriptor nodeDescriptor) =>
            new UARemoteFileProvider(() => GetSession(endpointDescriptor), nodeDescriptor);

        /// <summary>The open session with the endpoint; a closed one is opened again.</summary>
        private UAFileTransferSession GetSession(UAEndpointDescriptor endpointDescriptor)
        {
            ArgumentNullException.ThrowIfNull(endpointDescriptor);
            var sessions = ClientSelector.Isolated ? _ownSessions : SharedSessions;
            var key = $"{endpointDescriptor.UrlString}|{endpointDescriptor.UserName}|{endpointDescriptor.EndpointSelectionPolicy}";
            lock (sessions)
            {
                if (!sessions.TryGetValue(key, out var session) || session.IsClosed)
                    sessions[key] = session = UAFileTransferSession.Open(endpointDescriptor);
                return session;
            }
        }
    }
}

namespace OpcLabs.EasyOpc.UA.FileTransfer.Graphs
{
    /// <summary>A FileDirectory (or File) node in a browsed tree.</summary>
    public class UAFileTransferNodeTreePosition(UAFileTransferNodeTreePosition? parent, string name, UANodeDescriptor nodeDescriptor,
        bool isDirectory)
    {
        public UAFileTransferNodeTreePosition? Parent { get; } = parent;
        public string Name { get; } = name;
        public UANodeDescriptor NodeDescriptor { get; } = nodeDescriptor;
        public bool IsDirectory { get; } = isDirectory;

        public override string ToString() => $"{Name}{(IsDirectory ? "/" : "")}  ({NodeDescriptor})";
    }
}
