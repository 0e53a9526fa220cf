// Stand-in for the SDK's OPC DA value types (OpcLabs.EasyOpc.DataAccess and its .AddressSpace, .Graphs, .OperationModel).
using System.Globalization;
using OpcLabs.BaseLib.ComInterop;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.DataAccess.AddressSpace;
using OpcLabs.EasyOpc.DataAccess.OperationModel;
using OpcLabs.EasyOpc.OperationModel;

namespace OpcLabs.EasyOpc.DataAccess
{
    [Flags]
    public enum DAAccessRights { Readable = 1, Writeable = 2, ReadableAndWriteable = 3 }

    /// <summary>Same numeric values as <see cref="DAAccessRights"/>; 0 (the default) means any.</summary>
    [Flags]
    public enum DAAccessRight { Readable = 1, Writeable = 2, ReadableAndWriteable = 3 }

    public enum DABrowseFilter { All, Branches, Leaves }

    public enum DADataSource { ByValueAge, Cache, Device }

    /// <summary>The property IDs of the OPC DA specification.</summary>
    public enum DAPropertyIds
    {
        DataType = 1, Value = 2, Quality = 3, Timestamp = 4, AccessRights = 5, ScanRate = 6, EuType = 7, EuInfo = 8,
        EngineeringUnits = 100, Description = 101, HighEU = 102, LowEU = 103, HighIR = 104, LowIR = 105,
    }

    /// <summary>Names a node by item ID, by browse path or (OPC XML) by node path; none given: null.</summary>
    public class DANodeDescriptor : ICloneable
    {
        public DANodeDescriptor() { }

        public DANodeDescriptor(string itemId) => ItemId = itemId;

        public DANodeDescriptor(DANodeDescriptor other) =>
            (ItemId, BrowsePath, NodePath) = (other.ItemId, other.BrowsePath, other.NodePath);

        /// <summary>A new null descriptor each time.</summary>
        public static DANodeDescriptor Null => new();

        /// <summary>A new descriptor of the root each time.</summary>
        public static DANodeDescriptor Root => new("");

        public string? ItemId { get; set; }
        public string? BrowsePath { get; set; }
        public string? NodePath { get; set; }

        public bool IsNull => ItemId is null && BrowsePath is null && NodePath is null;

        public virtual object Clone() => new DANodeDescriptor(this);

        public override string ToString() =>
            string.Join(", ", new[] { ItemId, BrowsePath, NodePath }.Where(s => !string.IsNullOrEmpty(s))) is { Length: > 0 } text
                ? text
                : IsNull ? "(null)" : "(root)";
    }

    /// <summary>An item: a node, with the access path and the data type the client wants its values in.</summary>
    public class DAItemDescriptor : DANodeDescriptor
    {
        public DAItemDescriptor() { }

        public DAItemDescriptor(string itemId) : base(itemId) { }

        public DAItemDescriptor(DANodeDescriptor node) : base(node)
        {
            if (node is DAItemDescriptor item)
                (AccessPath, RequestedDataType) = (item.AccessPath, item.RequestedDataType);
        }

        public string AccessPath { get; set; } = "";

        /// <summary>Empty: the item's own (canonical) data type.</summary>
        public VarTypes RequestedDataType { get; set; }

        public override object Clone() => new DAItemDescriptor(this);
    }

    /// <summary>A property, by ID, or by qualified name (OPC XML).</summary>
    public class DAPropertyDescriptor : ICloneable
    {
        public DAPropertyDescriptor() { }

        /// <summary>A property ID (name or number), else a qualified name.</summary>
        public DAPropertyDescriptor(string text)
        {
            if (Enum.TryParse<DAPropertyIds>(text, true, out var id))
                PropertyId = id;
            else
                QualifiedNameString = text;
        }

        public DAPropertyIds PropertyId { get; set; }
        public string QualifiedNameString { get; set; } = "";

        public object Clone() => MemberwiseClone();

        public override string ToString() => PropertyId != 0 ? PropertyId.ToString() : QualifiedNameString;
    }

    public class DAGroupParameters : ICloneable
    {
        public int RequestedUpdateRate { get; set; } = 1000;
        public uint Locale { get; set; }
        public float PercentDeadband { get; set; }

        public static implicit operator DAGroupParameters(int requestedUpdateRate) => new() { RequestedUpdateRate = requestedUpdateRate };

        public object Clone() => MemberwiseClone();
    }

    public class DABrowseParameters : ICloneable
    {
        public DABrowseFilter BrowseFilter { get; set; }
        public string ElementNameFilter { get; set; } = "";
        public string VendorFilter { get; set; } = "";
        public VarType DataTypeFilter { get; set; }
        public DAAccessRight AccessRightsFilter { get; set; }

        public object Clone() => MemberwiseClone();
    }

    public class DAReadParameters : ICloneable
    {
        public DADataSource DataSource { get; set; }
        public int ValueAge { get; set; }

        public object Clone() => MemberwiseClone();
    }

    /// <summary>An OPC quality: 192 good, 64 uncertain, 0 bad (with the substatus bits).</summary>
    public readonly record struct DAQuality(int Code)
    {
        public override string ToString() =>
            $"{(Code & 0xC0) switch { 0xC0 => "Good", 0x40 => "Uncertain", _ => "Bad" }} ({Code})";
    }

    /// <summary>Value, timestamp and quality.</summary>
    public class DAVtq(object? value, DateTime timestampUtc, DAQuality quality)
    {
        public object? Value { get; } = value;
        public DateTime TimestampUtc { get; } = timestampUtc;
        public DAQuality Quality { get; } = quality;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0} {{{1}}} @{2:yyyy-MM-dd HH:mm:ss.fff}; {3}",
                Value ?? "(null)", Value?.GetType().Name ?? "null", TimestampUtc.ToLocalTime(), Quality);
    }

    public delegate void EasyDAItemChangedEventHandler(object sender, EasyDAItemChangedEventArgs e);
}

namespace OpcLabs.EasyOpc.DataAccess.Engine
{
    /// <summary>Parameters shared by all DA clients of the process.</summary>
    public class EasyDASharedParameters : ICloneable
    {
        public object Clone() => MemberwiseClone();
    }

    public static class EasyDAClientCore
    {
        private static EasyDASharedParameters _sharedParameters = new();

        public static EasyDASharedParameters SharedParameters
        {
            get => _sharedParameters;
            set => _sharedParameters = value ?? throw new ArgumentNullException(nameof(value));
        }
    }
}

namespace OpcLabs.EasyOpc.DataAccess.AddressSpace
{
    public class DANodeElement
    {
        public string Name { get; init; } = "";
        public string ItemId { get; init; } = "";
        public string BrowsePath { get; init; } = "";
        public bool IsBranch { get; init; }
        public bool IsLeaf => !IsBranch;
        public bool HasChildren { get; init; }

        public override string ToString() => $"{Name} ({(IsBranch ? "branch" : "leaf")}, item ID \"{ItemId}\")";
    }

    public class DAPropertyElement
    {
        public DAPropertyIds PropertyId { get; init; }
        public string Description { get; init; } = "";
        public VarTypes DataType { get; init; }

        public override string ToString() => $"{(int)PropertyId} {Description} ({DataType})";
    }

    public class DANodeElementCollection(IEnumerable<DANodeElement> elements) : List<DANodeElement>(elements);

    public class DAPropertyElementCollection(IEnumerable<DAPropertyElement> elements) : List<DAPropertyElement>(elements);
}

namespace OpcLabs.EasyOpc.DataAccess.Graphs
{
    /// <summary>A node in a browsed tree; its children are browsed from <see cref="NodeDescriptor"/>.</summary>
    public class DANodeTreePosition(DANodeElement nodeElement)
    {
        public DANodeElement NodeElement { get; } = nodeElement;
        public DANodeDescriptor NodeDescriptor => new(NodeElement.ItemId);

        public override string ToString() => NodeElement.ToString();
    }
}

namespace OpcLabs.EasyOpc.DataAccess.Nodes
{
    internal static class NamespaceMarker { }
}

namespace OpcLabs.EasyOpc.DataAccess.OperationModel
{
    public class DABrowseArguments(ServerDescriptor serverDescriptor, DANodeDescriptor nodeDescriptor, DABrowseParameters browseParameters)
    {
        public ServerDescriptor ServerDescriptor { get; } = serverDescriptor;
        public DANodeDescriptor NodeDescriptor { get; } = nodeDescriptor;
        public DABrowseParameters BrowseParameters { get; } = browseParameters;
    }

    public class DAPropertyArguments : OpcOperationArguments
    {
        public DAPropertyArguments() { }

        public DAPropertyArguments(DAPropertyArguments other) : base(other)
        {
            NodeDescriptor = (DANodeDescriptor)other.NodeDescriptor.Clone();
            PropertyDescriptor = (DAPropertyDescriptor)other.PropertyDescriptor.Clone();
        }

        public DANodeDescriptor NodeDescriptor { get; set; } = new();
        public DAPropertyDescriptor PropertyDescriptor { get; set; } = new();

        public override object Clone() => new DAPropertyArguments(this);
    }

    /// <summary>Arguments of an operation on one item.</summary>
    public abstract class DAItemArguments : OpcOperationArguments
    {
        protected DAItemArguments() { }

        protected DAItemArguments(DAItemArguments other) : base(other) =>
            ItemDescriptor = (DAItemDescriptor)other.ItemDescriptor.Clone();

        public DAItemDescriptor ItemDescriptor { get; set; } = new();
    }

    public class DAReadItemArguments : DAItemArguments
    {
        public DAReadItemArguments() { }

        public DAReadItemArguments(DAReadItemArguments other) : base(other) =>
            ReadParameters = (DAReadParameters)other.ReadParameters.Clone();

        public DAReadParameters ReadParameters { get; private init; } = new();

        public override object Clone() => new DAReadItemArguments(this);
    }

    public class DAItemValueArguments : DAItemArguments
    {
        public DAItemValueArguments() { }

        public DAItemValueArguments(DAItemValueArguments other) : base(other) => Value = other.Value;

        public object? Value { get; set; }

        public override object Clone() => new DAItemValueArguments(this);
    }

    public class DAItemGroupArguments : DAItemArguments
    {
        public DAItemGroupArguments() { }

        public DAItemGroupArguments(DAItemGroupArguments other) : base(other) =>
            GroupParameters = (DAGroupParameters)other.GroupParameters.Clone();

        public DAGroupParameters GroupParameters { get; set; } = new();

        public override object Clone() => new DAItemGroupArguments(this);
    }

    /// <summary>The outcome of reading one of several items.</summary>
    public class DAVtqResult : OperationResult
    {
        public DAVtqResult(DAVtq vtq) => Vtq = vtq;

        public DAVtqResult(Exception exception) : base(exception) { }

        public DAVtq? Vtq { get; }
        public object? State { get; init; }

        public override string ToString() => Succeeded ? Vtq!.ToString() : base.ToString();
    }

    /// <summary>A change of a subscribed item: its new value, timestamp and quality, or the failure.</summary>
    public class EasyDAItemChangedEventArgs(DAItemGroupArguments arguments, DAVtq? vtq, Exception? exception) : EventArgs
    {
        public DAItemGroupArguments Arguments { get; } = arguments;
        public DAVtq? Vtq { get; } = vtq;
        public Exception? Exception { get; } = exception;
        public bool Succeeded => Exception is null;

        public override string ToString() =>
            (Arguments.State is null ? "" : $"{Arguments.State} ") + $"{Arguments.ItemDescriptor}: " +
            (Exception is null ? Vtq!.ToString() : "*** " + Exception.Message);
    }
}
