// Stand-in for the SDK's OPC UA server file nodes: a read-only FileType object (Part 5, C.2) serving a file's content.
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.NodeSpace;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.PubSub.Server
{
    /// <summary>A FileType object (Part 5, C.2) serving a file's content, read-only: Size, Open, Read, Close.</summary>
    internal static class UAServerFileNode
    {
        public static UAFolder AddTo(UAFolder parent, string name, byte[] content)
        {
            var file = UAPubSubServerModel.Add(parent, new UAFolder(name), UAPubSubModel.FileType, UAPubSubModel.HasComponent);
            var handles = new Dictionary<(uint Session, uint Handle), long>();
            uint lastHandle = 0;
            long Position(UAServerSession session, object? handle) =>
                handles.TryGetValue((session.Id, (uint)handle!), out var position) ? position
                    : throw new UAException("BadInvalidArgument", $"The file handle {handle} is not open in this session.");

            UAPubSubServerModel.Property(file, "Size", (ulong)content.Length);
            UAPubSubServerModel.Property(file, "Writable", false);
            UAPubSubServerModel.Property(file, "UserWritable", false);
            UAPubSubServerModel.ComputedProperty(file, "OpenCount", () => { lock (handles) return (ushort)handles.Count; });
            // Only Open, Read and Close are added here. Part 5 makes Write, GetPosition and
            // SetPosition mandatory methods of FileType as well.
            UAPubSubServerModel.Add(file, new UAMethod("Open", [typeof(byte)], (session, inputs) =>
            {
                if ((byte)inputs[0]! != 1)
                    throw new UAException("BadNotWritable", $"The file {name} can only be opened for reading (mode 1).");
                lock (handles)
                {
                    handles[(session.Id, ++lastHandle)] = 0;
                    return [lastHandle];
                }
            }));
            UAPubSubServerModel.Add(file, new UAMethod("Read", [typeof(uint), typeof(int)], (session, inputs) =>
            {
                lock (handles)
                {
                    var position = Position(session, inputs[0]);
                    var length = (int)Math.Min(Math.Max((int)inputs[1]!, 0), content.Length - position);
                    handles[(session.Id, (uint)inputs[0]!)] = position + length;
                    return [content.AsSpan((int)position, length).ToArray()];
                }
            }));
            UAPubSubServerModel.Add(file, new UAMethod("Close", [typeof(uint)], (session, inputs) =>
            {
                lock (handles)
                {
                    Position(session, inputs[0]);
                    handles.Remove((session.Id, (uint)inputs[0]!));
                    return [];
                }
            }));
            return file;
        }
    }
}
