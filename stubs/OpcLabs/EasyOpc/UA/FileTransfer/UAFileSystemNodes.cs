// Stand-in for the SDK's OPC UA server file system nodes (Part 20): a directory of this machine as the FileSystem object.
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.NodeSpace;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Engine
{
    /// <summary>An Object of FileDirectoryType or FileType.</summary>
    internal sealed class UAFileSystemObject(string name, uint typeDefinitionId) : UANode(name, UANodeClass.Object, typeDefinitionId);

    /// <summary>
    /// When the setting <see cref="RootDirectorySetting"/> names a directory, the server has the standard FileSystem object
    /// (i=16314, organized by Objects; being in namespace 0, it stays when the program clears the Objects folder) with the
    /// subdirectories (FileDirectoryType) and files (FileType) of that directory as they are when the server is made. A
    /// file or directory has the string id "FileSystem/&lt;path&gt;" in namespace 1 ('/' between the names), its properties and
    /// methods "&lt;that id&gt;/&lt;name&gt;". Files are exposed read-only: Size, Writable, UserWritable (false), OpenCount,
    /// LastModifiedTime; Open (Read mode only), Read, Close, with handles of the calling session.
    /// </summary>
    internal static class UAFileSystemNodes
    {
        public const string RootDirectorySetting = "FileTransfer:RootDirectory";

        private const uint FileSystemId = 16314, FileDirectoryTypeId = 13353, FileTypeId = 11575;
        private const uint PropertyTypeId = 68, HasPropertyId = 46;
        private const byte ReadMode = 1;

        private sealed record OpenFile(UAServerSession Session, string Path, FileStream Stream);

        public static void AddTo(EasyUAServer server)
        {
            if (server.Configuration[RootDirectorySetting] is not { Length: > 0 } setting)
                return;
            var root = new DirectoryInfo(Path.GetFullPath(setting));
            if (!root.Exists)
                throw new DirectoryNotFoundException($"The directory \"{root.FullName}\" given by the setting {RootDirectorySetting} does not exist.");
            var fileSystem = new UAFileSystemObject("FileSystem", FileDirectoryTypeId) { NodeId = new UANodeId(FileSystemId) };
            AddEntries(server, fileSystem, root, "FileSystem", new Dictionary<uint, OpenFile>());
            server.Objects.Add(fileSystem);
        }

        private static void AddEntries(EasyUAServer server, UANode directoryNode, DirectoryInfo directory, string path,
            Dictionary<uint, OpenFile> openFiles)
        {
            foreach (var entry in directory.EnumerateFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                var entryPath = path + "/" + entry.Name;
                var node = new UAFileSystemObject(entry.Name, entry is DirectoryInfo ? FileDirectoryTypeId : FileTypeId);
                if (entry is DirectoryInfo subdirectory)
                    AddEntries(server, node, subdirectory, entryPath, openFiles);
                else
                    AddFileMembers(server, node, entry.FullName, entryPath, openFiles);
                directoryNode.AddChild(node);
            }
        }

        private static void AddFileMembers(EasyUAServer server, UANode fileNode, string filePath, string nodePath,
            Dictionary<uint, OpenFile> openFiles)
        {
            void Property<T>(string name, Func<T> read)
            {
                var property = new UADataVariable(name).ReadValueFunction(read).Writable(false);
                (property.TypeDefinitionId, property.ReferenceTypeId) = (PropertyTypeId, HasPropertyId);
                fileNode.AddChild(property);
            }

            void Method(string name, Type[] inputTypes, Func<UAServerSession, object?[], object?[]> handler) =>
                fileNode.AddChild(new UAMethod(name, inputTypes, handler));

            OpenFile Handle(UAServerSession session, object? handle)
            {
                lock (openFiles)
                    return openFiles.TryGetValue((uint)handle!, out var file) && file.Session == session
                        ? file
                        : throw new UAException("BadInvalidArgument", $"The session has no open file with the handle {handle}.");
            }

            Property("Size", () => (ulong)new FileInfo(filePath).Length);
            Property("Writable", () => false);
            Property("UserWritable", () => false);
            Property("OpenCount", () =>
            {
                lock (openFiles)
                {
                    // Handles of sessions that are gone are closed first.
                    foreach (var (handle, file) in openFiles.Where(pair => pair.Value.Session.Connection.IsClosed).ToList())
                    {
                        file.Stream.Dispose();
                        openFiles.Remove(handle);
                    }
                    return (ushort)openFiles.Values.Count(file => file.Path == filePath);
                }
            });
            Property("LastModifiedTime", () => File.GetLastWriteTimeUtc(filePath));
            Method("Open", [typeof(byte)], (session, inputs) =>
            {
                var mode = (byte)inputs[0]!;
                if (mode != ReadMode)
                    throw new UAException(mode is 0 or > 15 ? "BadInvalidArgument" : "BadNotWritable",
                        $"The file {nodePath} can only be opened for reading (mode 1), not with mode {mode}.");
                FileStream stream;
                try
                {
                    stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    throw new UAException("BadNotReadable", $"The file {nodePath} cannot be opened: {exception.Message}", exception);
                }
                var handle = server.NewId();
                lock (openFiles)
                    openFiles[handle] = new OpenFile(session, filePath, stream);
                return [handle];
            });
            Method("Read", [typeof(uint), typeof(int)], (session, inputs) =>
            {
                var (file, length) = (Handle(session, inputs[0]), (int)inputs[1]!);
                if (length < 0)
                    throw new UAException("BadInvalidArgument", $"The length to read ({length}) is negative.");
                var buffer = new byte[Math.Min(length, 1 << 20)];
                return [buffer[..file.Stream.Read(buffer)]];
            });
            Method("Close", [typeof(uint)], (session, inputs) =>
            {
                var file = Handle(session, inputs[0]);
                lock (openFiles)
                    openFiles.Remove((uint)inputs[0]!);
                file.Stream.Dispose();
                return [];
            });
        }
    }
}
