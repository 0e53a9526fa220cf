// Stand-in for the SDK's OPC A&E value types (OpcLabs.EasyOpc.AlarmsAndEvents and its .AddressSpace, .Engine, .OperationModel).
using System.Globalization;
using OpcLabs.BaseLib.ComInterop;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.AlarmsAndEvents.OperationModel;

namespace OpcLabs.EasyOpc.AlarmsAndEvents
{
    /// <summary>The event types of the OPC A&amp;E specification.</summary>
    [Flags]
    public enum AEEventTypes { Simple = 1, Tracking = 2, Condition = 4, All = 7 }

    /// <summary>Same numeric values as <see cref="AEEventTypes"/>; 0 (the default) means all.</summary>
    [Flags]
    public enum AEEventType { Simple = 1, Tracking = 2, Condition = 4, All = 7 }

    public enum AEBrowseFilter { All, Areas, Sources }

    /// <summary>The state bits of a condition (OPC A&amp;E values).</summary>
    [Flags]
    public enum AEConditionStates { None = 0, Enabled = 1, Active = 2, Acknowledged = 4 }

    /// <summary>Names an area or source by qualified name, or by browse path; none given: null.</summary>
    public class AENodeDescriptor : ICloneable
    {
        public AENodeDescriptor() { }

        public AENodeDescriptor(string qualifiedName) => QualifiedName = qualifiedName;

        /// <summary>A new null descriptor each time.</summary>
        public static AENodeDescriptor Null => new();

        /// <summary>A new descriptor of the root area each time.</summary>
        public static AENodeDescriptor Root => new("");

        public string? QualifiedName { get; set; }
        public string? BrowsePath { get; set; }

        public bool IsNull => QualifiedName is null && BrowsePath is null;

        public static explicit operator AENodeDescriptor(string qualifiedName) => new(qualifiedName);

        public object Clone() => MemberwiseClone();

        public override string ToString() =>
            !string.IsNullOrEmpty(QualifiedName) ? QualifiedName : BrowsePath is { Length: > 0 } ? BrowsePath : IsNull ? "(null)" : "(root)";
    }

    /// <summary>Which events a subscription gets; empty lists let all through.</summary>
    public class AEEventFilter : ICloneable
    {
        public AENodeDescriptor[] Areas { get; set; } = [];
        public long[] Categories { get; set; } = [];
        public AEEventType EventTypes { get; set; } = AEEventType.All;
        public int HighSeverity { get; set; } = 1000;
        public int LowSeverity { get; set; } = 1;
        public AENodeDescriptor[] Sources { get; set; } = [];

        public object Clone() => MemberwiseClone();
    }

    public class AESubscriptionParameters : ICloneable
    {
        public bool Active { get; set; } = true;
        public AEEventFilter Filter { get; private set; } = new();
        public int NotificationRate { get; set; } = 1000;

        public object Clone()
        {
            var clone = (AESubscriptionParameters)MemberwiseClone();
            clone.Filter = (AEEventFilter)Filter.Clone();
            return clone;
        }
    }

    public class AEBrowseParameters : ICloneable
    {
        public AEBrowseFilter BrowseFilter { get; set; }

        /// <summary>Wildcards on the names of the elements.</summary>
        public string VendorFilter { get; set; } = "";

        public object Clone() => MemberwiseClone();
    }

    /// <summary>The state of a condition, and the values of the attributes asked for (in their order).</summary>
    public class AEConditionState
    {
        public AEConditionStates State { get; init; }
        public string ActiveSubcondition { get; init; } = "";
        public int Severity { get; init; }
        public string Message { get; init; } = "";
        public int Quality { get; init; }
        public DateTime ConditionLastActive { get; init; }
        public DateTime ConditionLastInactive { get; init; }
        public DateTime LastAckTime { get; init; }
        public string AcknowledgerId { get; init; } = "";
        public string Comment { get; init; } = "";
        public ValueResult[] AttributeValues { get; init; } = [];
    }

    /// <summary>An event as the server sends it.</summary>
    public class AEEventData
    {
        public DateTime Time { get; init; }
        public string QualifiedSourceName { get; init; } = "";
        public AEEventType EventType { get; init; }
        public long CategoryId { get; init; }
        public int Severity { get; init; }
        public string Message { get; init; } = "";
        public string ConditionName { get; init; } = "";
        public string SubconditionName { get; init; } = "";
        public AEConditionStates NewState { get; init; }
        public bool AcknowledgeRequired { get; init; }
        public DateTime ActiveTime { get; init; }
        public long Cookie { get; init; }
        public string ActorId { get; init; } = "";
        public object?[] AttributeValues { get; init; } = [];

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1} ({2}, category {3}, severity {4}): {5}",
                Time.ToLocalTime(), QualifiedSourceName, EventType, CategoryId, Severity, Message) +
            (ConditionName.Length == 0 ? "" : $" [{ConditionName}: {NewState}{(AcknowledgeRequired ? ", ack required" : "")}]");
    }

    /// <summary>A notification of a subscription: an event, or the failure of the subscription.</summary>
    public class EasyAENotificationEventArgs(AEEventsSubscriptionArguments arguments, AEEventData? eventData, Exception? exception,
        bool refresh = false) : EventArgs
    {
        public AEEventsSubscriptionArguments Arguments { get; } = arguments;
        public AEEventData? EventData { get; } = eventData;
        public Exception? Exception { get; } = exception;
        public bool Refresh { get; } = refresh;
        public bool Succeeded => Exception is null;

        public override string ToString() =>
            Exception is not null ? "*** " + Exception.Message : (Refresh ? "(refresh) " : "") + EventData;
    }

    public delegate void EasyAENotificationEventHandler(object sender, EasyAENotificationEventArgs e);
}

namespace OpcLabs.EasyOpc.AlarmsAndEvents.Engine
{
    /// <summary>Parameters shared by all A&amp;E clients of the process.</summary>
    public class EasyAESharedParameters : ICloneable
    {
        public object Clone() => MemberwiseClone();
    }
}

namespace OpcLabs.EasyOpc.AlarmsAndEvents.AddressSpace
{
    public class AENodeElement
    {
        public string Name { get; init; } = "";
        public string QualifiedName { get; init; } = "";
        public bool IsArea { get; init; }
        public bool IsSource => !IsArea;
        public bool HasChildren { get; init; }

        public override string ToString() => $"{Name} ({(IsArea ? "area" : "source")}, qualified name \"{QualifiedName}\")";
    }

    public class AEAttributeElement(long attributeId, string description, VarTypes dataType)
    {
        public long AttributeId { get; } = attributeId;
        public string Description { get; } = description;
        public VarTypes DataType { get; } = dataType;

        public override string ToString() => $"0x{AttributeId:X} {Description} ({DataType})";
    }

    public class AECategoryElement
    {
        public long CategoryId { get; init; }
        public string Description { get; init; } = "";
        public AEEventType EventType { get; init; }
        public AEAttributeElement[] AttributeElements { get; init; } = [];
        public string[] ConditionNames { get; init; } = [];

        public override string ToString() => $"{CategoryId} {Description} ({EventType}); attributes: " +
                                             (AttributeElements.Length == 0 ? "none" : string.Join(", ", AttributeElements.AsEnumerable())) +
                                             (ConditionNames.Length == 0 ? "" : "; conditions: " + string.Join(", ", ConditionNames));
    }

    public class AEConditionElement
    {
        public string Name { get; init; } = "";
        public string[] SubconditionNames { get; init; } = [];

        public override string ToString() => $"{Name} (subconditions: {string.Join(", ", SubconditionNames)})";
    }

    /// <summary>A node in a browsed tree; its children are browsed from <see cref="NodeDescriptor"/>.</summary>
    public class AENodeTreePosition(AENodeElement nodeElement)
    {
        public AENodeElement NodeElement { get; } = nodeElement;
        public AENodeDescriptor NodeDescriptor => new(NodeElement.QualifiedName);

        public override string ToString() => NodeElement.ToString();
    }

    public class AENodeElementCollection(IEnumerable<AENodeElement> elements) : List<AENodeElement>(elements);

    public class AECategoryElementCollection(IEnumerable<AECategoryElement> elements) : List<AECategoryElement>(elements);

    public class AEConditionElementCollection(IEnumerable<AEConditionElement> elements) : List<AEConditionElement>(elements);
}

namespace OpcLabs.EasyOpc.AlarmsAndEvents.OperationModel
{
    public class AEBrowseArguments(ServerDescriptor serverDescriptor, AENodeDescriptor nodeDescriptor, AEBrowseParameters browseParameters)
    {
        public ServerDescriptor ServerDescriptor { get; } = serverDescriptor;
        public AENodeDescriptor NodeDescriptor { get; } = nodeDescriptor;
        public AEBrowseParameters BrowseParameters { get; } = browseParameters;
    }

    public class AEEventsSubscriptionArguments : EasyOpc.OperationModel.OpcOperationArguments
    {
        public AEEventsSubscriptionArguments() { }

        public AEEventsSubscriptionArguments(AEEventsSubscriptionArguments other) : base(other)
        {
            SubscriptionParameters = (AESubscriptionParameters)other.SubscriptionParameters.Clone();
            RefreshWhenActive = other.RefreshWhenActive;
        }

        public AESubscriptionParameters SubscriptionParameters { get; set; } = new();

        /// <summary>True: the current states of the conditions that are active or not acknowledged come first.</summary>
        public bool RefreshWhenActive { get; set; }

        public override object Clone() => new AEEventsSubscriptionArguments(this);
    }
}
