// Stand-in for the SDK's OPC UA client operation model: operation arguments, results and the events of the client.
using OpcLabs.BaseLib.Algorithms.Internal;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.UA.AddressSpace;

namespace OpcLabs.EasyOpc.UA.OperationModel
{
    /// <summary>A node of a server: endpoint and node, with a state the caller may use to tell operations apart.</summary>
    public class UANodeArguments : ICloneable
    {
        public UANodeArguments() { }

        public UANodeArguments(UANodeArguments other)
        {
            (EndpointDescriptor, NodeDescriptor) = (new UAEndpointDescriptor(other.EndpointDescriptor), new UANodeDescriptor(other.NodeDescriptor));
            State = other.State;
        }

        public UAEndpointDescriptor EndpointDescriptor { get; set; } = new();
        public UANodeDescriptor NodeDescriptor { get; set; } = new();
        public object? State { get; set; }

        public virtual object Clone() => new UANodeArguments(this);
        public override string ToString() => $"{EndpointDescriptor} {NodeDescriptor}";
    }

    /// <summary>An attribute of a node (Value by default), optionally a part of it given by index ranges.</summary>
    public class UAAttributeArguments : UANodeArguments
    {
        public UAAttributeArguments() { }

        public UAAttributeArguments(UAAttributeArguments other) : base(other) =>
            (AttributeId, IndexRangeList) = (other.AttributeId, (UAIndexRangeList)other.IndexRangeList.Clone());

        public UAAttributeId AttributeId { get; set; } = UAAttributeId.Value;
        public UAIndexRangeList IndexRangeList { get; set; } = new();

        public override object Clone() => new UAAttributeArguments(this);
    }

    public class UAReadParameters : ICloneable
    {
        /// <summary>Milliseconds; the stand-in server always reads the current value.</summary>
        public double MaximumAge { get; set; } = int.MaxValue;

        public object Clone() => MemberwiseClone();
    }

    public class UAReadArguments : UAAttributeArguments
    {
        public UAReadArguments() { }
        public UAReadArguments(UAReadArguments other) : base(other) => ReadParameters = (UAReadParameters)other.ReadParameters.Clone();

        public UAReadParameters ReadParameters { get; set; } = new();

        public override object Clone() => new UAReadArguments(this);
    }

    public class UAWriteValueArguments : UAAttributeArguments
    {
        public UAWriteValueArguments() { }
        public UAWriteValueArguments(UAWriteValueArguments other) : base(other) => (Value, ValueTypeCode) = (other.Value, other.ValueTypeCode);

        public object? Value { get; set; }
        /// <summary>When not Empty, the value is converted to this type before it is written.</summary>
        public TypeCode ValueTypeCode { get; set; }

        public override object Clone() => new UAWriteValueArguments(this);
    }

    /// <summary>A method call: NodeDescriptor is the object, MethodNodeDescriptor its method.</summary>
    public class UACallArguments : UANodeArguments
    {
        public UACallArguments() { }
        public UACallArguments(UACallArguments other) : base(other) =>
            (MethodNodeDescriptor, InputArguments) = (new UANodeDescriptor(other.MethodNodeDescriptor), other.InputArguments.ToArray());

        public UANodeDescriptor MethodNodeDescriptor { get; set; } = new();
        public object?[] InputArguments { get; set; } = [];

        public override object Clone() => new UACallArguments(this);
    }

    public class UABrowseArguments : UANodeArguments
    {
        public UABrowseArguments() { }
        public UABrowseArguments(UABrowseArguments other) : base(other) => BrowseParameters = (UABrowseParameters)other.BrowseParameters.Clone();

        public UABrowseParameters BrowseParameters { get; set; } = UABrowseParameters.AllForwardReferences;

        public override object Clone() => new UABrowseArguments(this);
    }

    public class UAMonitoringParameters : ICloneable
    {
        /// <summary>Milliseconds between samples of the value (also the publishing interval of the subscription).</summary>
        public int SamplingInterval { get; set; } = 1000;

        public object Clone() => MemberwiseClone();
    }

    public class UAMonitoredItemArguments : UAAttributeArguments
    {
        public UAMonitoredItemArguments() { }
        public UAMonitoredItemArguments(UAMonitoredItemArguments other) : base(other) =>
            MonitoringParameters = (UAMonitoringParameters)other.MonitoringParameters.Clone();

        public UAMonitoringParameters MonitoringParameters { get; set; } = new();

        public override object Clone() => new UAMonitoredItemArguments(this);
    }

    /// <summary>Monitored item arguments with the callback that receives its data changes.</summary>
    public class EasyUAMonitoredItemArguments : UAMonitoredItemArguments
    {
        public EasyUAMonitoredItemArguments() { }
        public EasyUAMonitoredItemArguments(UAMonitoredItemArguments other) : base(other) =>
            DataChangeCallback = (other as EasyUAMonitoredItemArguments)?.DataChangeCallback;

        public EasyUADataChangeNotificationEventHandler? DataChangeCallback { get; set; }

        public override object Clone() => new EasyUAMonitoredItemArguments(this);
    }

    /// <summary>The attribute data read, or the failure of reading it.</summary>
    public class UAAttributeDataResult : OperationResult
    {
        public UAAttributeDataResult(UAAttributeData attributeData) => AttributeData = attributeData;
        public UAAttributeDataResult(Exception exception) : base(exception) { }

        public UAAttributeData? AttributeData { get; }

        public override string ToString() => Succeeded ? AttributeData!.ToString() : base.ToString();
    }

    public class EasyUAMonitoredItemChangedEventArgs(UAMonitoredItemArguments arguments, int handle, Exception? exception) : EventArgs
    {
        public UAMonitoredItemArguments Arguments { get; } = arguments;
        public int Handle { get; } = handle;
        public Exception? Exception { get; } = exception;
        public bool Succeeded => Exception is null;
    }

    /// <summary>A data change of a monitored item (or the failure of monitoring it).</summary>
    public class EasyUADataChangeNotificationEventArgs(UAMonitoredItemArguments arguments, int handle, Exception? exception,
        UAAttributeData? attributeData) : EasyUAMonitoredItemChangedEventArgs(arguments, handle, exception)
    {
        public UAAttributeData? AttributeData { get; } = attributeData;

        public override string ToString() => $"[{Handle}] " + (Arguments.State is { } state ? $"{state} " : "") +
                                             (Succeeded ? AttributeData!.ToString() : "*** " + Exception!.Message);
    }

    public delegate void EasyUADataChangeNotificationEventHandler(object sender, EasyUADataChangeNotificationEventArgs eventArgs);

    /// <summary>The connection of the client to a server changed (Condition "Connected", "Disconnected" or "Failed").</summary>
    public class EasyUAServerConditionChangedEventArgs(UAEndpointDescriptor endpointDescriptor, string condition, Exception? exception)
        : EventArgs
    {
        public UAEndpointDescriptor EndpointDescriptor { get; } = endpointDescriptor;
        public string Condition { get; } = condition;
        public Exception? Exception { get; } = exception;

        public override string ToString() => $"{EndpointDescriptor} {Condition}" + (Exception is null ? "" : $": {Exception.Message}");
    }

    public delegate void EasyUAServerConditionChangedEventHandler(object sender, EasyUAServerConditionChangedEventArgs eventArgs);
}

namespace OpcLabs.EasyOpc.UA.OperationModel.Internal
{
    /// <summary>Aggregates over the notifications of monitored items.</summary>
    public class EasyUAMonitoredItemChangedEventArgsAggregateAlgorithms
    {
        public static EasyUAMonitoredItemChangedEventArgsAggregateAlgorithms Instance { get; } = new();

        /// <summary>Per state of the monitored item arguments: the count of notifications and their rate.</summary>
        public ISequenceAggregateAlgorithm<EasyUAMonitoredItemChangedEventArgs, float, object> StateStatistics { get; } =
            new DelegatingSequenceAggregateAlgorithm<EasyUAMonitoredItemChangedEventArgs, float, object, SortedDictionary<string, int>>(
                () => new SortedDictionary<string, int>(StringComparer.Ordinal),
                (counts, e) =>
                {
                    var key = e.Arguments.State?.ToString() ?? "(no state)";
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                    return counts;
                },
                (counts, elapsedSeconds) => counts.ToDictionary(p => p.Key,
                    p => $"{p.Value} notification(s), {(elapsedSeconds > 0 ? p.Value / elapsedSeconds : 0):0.##}/s"),
                "State statistics");
    }
}
