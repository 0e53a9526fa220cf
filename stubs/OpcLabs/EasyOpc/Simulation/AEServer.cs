// Stand-in for the OPC A&E COM server that the SDK's A&E client connects to: a simulated server with areas, sources,
// categories and conditions; while subscribed, it raises events on its own and keeps the state of its conditions.
using OpcLabs.BaseLib.ComInterop;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.AlarmsAndEvents;
using OpcLabs.EasyOpc.AlarmsAndEvents.AddressSpace;
using OpcLabs.EasyOpc.AlarmsAndEvents.OperationModel;

namespace OpcLabs.EasyOpc.Simulation
{
    internal sealed record AECategory(long Id, AEEventType EventType, string Description,
        params (long Id, string Description, VarTypes DataType)[] Attributes);

    /// <summary>A condition of a source, and its state. An activation gives it a new cookie and needs acknowledging.</summary>
    internal sealed class AECondition(string name, AECategory category, int severity)
    {
        public string Name => name;
        public AECategory Category => category;
        public int Severity => severity;
        public bool Active { get; set; }
        public bool Acknowledged { get; set; } = true;
        public DateTime ActiveTime { get; set; }
        public DateTime InactiveTime { get; set; }
        public DateTime LastAckTime { get; set; }
        public DateTime LastChange { get; set; }
        public long Cookie { get; set; }
        public int ActivationCount { get; set; }
        public string AcknowledgerId { get; set; } = "";
        public string Comment { get; set; } = "";
        public string Message { get; set; } = "The condition has not been active";

        public AEConditionStates State => AEConditionStates.Enabled | (Active ? AEConditionStates.Active : 0) |
                                          (Acknowledged ? AEConditionStates.Acknowledged : 0);

        /// <summary>The value of an attribute of the condition's category.</summary>
        public object? AttributeValue(long attributeId) => attributeId == 0xEB0003 ? ActivationCount : LastChange;
    }

    internal sealed class AESource(string name, params AECondition[] conditions) : SimNode(name, null)
    {
        public AECondition[] Conditions { get; } = conditions;
    }

    /// <summary>The simulated A&amp;E server. While someone subscribes, it raises a simple event every second and toggles
    /// its condition every third second (first at once); acknowledging raises a condition and a tracking event.</summary>
    internal sealed class AEServer : SimServer
    {
        private static readonly AECategory Regular = new(1, AEEventType.Simple, "Regular events", (0xEB0001, "Sequence number", VarTypes.I4));
        private static readonly AECategory OperatorActions = new(2, AEEventType.Tracking, "Operator actions",
            (0xEB0002, "Condition name", VarTypes.BStr));
        private static readonly AECategory Simulated = new(3, AEEventType.Condition, "Simulated conditions",
            (0xEB0003, "Activation count", VarTypes.I4), (0xEB0008, "Last state change", VarTypes.Date));

        public static readonly AEServer Kit = new();

        private readonly List<Subscriber> _subscribers = new();
        private readonly AESource _regularSource;
        private Timer? _timer;
        private int _tick;

        private AEServer() : base("OPCLabs.KitEventServer.2", null, null, "Simulated OPC A&E server",
            new ServerCategories { OpcAE10 = true }, '.', new SimNode("", [new SimNode("Simulation", [
                new AESource("ConditionState1", new AECondition("Simulated", Simulated, 500)), new AESource("Regular (1 s)"),
            ])]))
        {
            _regularSource = (AESource)Find("Simulation.Regular (1 s)", null)!;
        }

        private IEnumerable<(AESource Source, AECondition Condition)> Conditions =>
            Nodes.OfType<AESource>().SelectMany(source => source.Conditions.Select(condition => (source, condition)));

        #region Address space and categories

        public AENodeElementCollection Browse(AENodeDescriptor parent, AEBrowseParameters parameters) => new(
            (Find(parent.QualifiedName, parent.BrowsePath) ?? throw OpcErrors.Make(0xC0040203, "OPC_E_INVALIDBRANCHNAME",
                "The string was not recognized as an area name.")).Children
            .Where(node => parameters.BrowseFilter switch
            {
                AEBrowseFilter.Areas => node.IsBranch,
                AEBrowseFilter.Sources => !node.IsBranch,
                _ => true,
            } && SimServers.MatchesWildcard(node.Name, parameters.VendorFilter))
            .Select(node => new AENodeElement
            {
                Name = node.Name, QualifiedName = node.Id, IsArea = node.IsBranch, HasChildren = node.Children.Count != 0,
            }));

        public AECategoryElementCollection QueryEventCategories(AEEventType eventTypes) => new(
            new[] { Regular, OperatorActions, Simulated }.Where(category => eventTypes == 0 || eventTypes.HasFlag(category.EventType))
                .Select(category => new AECategoryElement
                {
                    CategoryId = category.Id, Description = category.Description, EventType = category.EventType,
                    AttributeElements = category.Attributes.Select(a => new AEAttributeElement(a.Id, a.Description, a.DataType)).ToArray(),
                    ConditionNames = Conditions.Where(c => c.Condition.Category == category).Select(c => c.Condition.Name).Distinct().ToArray(),
                }));

        public AEConditionElementCollection QuerySourceConditions(AENodeDescriptor source) =>
            new(ResolveSource(source).Conditions.Select(condition => new AEConditionElement
            {
                Name = condition.Name, SubconditionNames = [condition.Name],
            }));

        private AESource ResolveSource(AENodeDescriptor descriptor) =>
            Find(descriptor.QualifiedName, descriptor.BrowsePath) as AESource ??
            throw OpcErrors.InvalidArgument($"\"{descriptor}\" is not a source of the server");

        private AECondition ResolveCondition(AESource source, string conditionName) =>
            source.Conditions.FirstOrDefault(condition => string.Equals(condition.Name, conditionName, StringComparison.OrdinalIgnoreCase))
            ?? throw OpcErrors.InvalidArgument($"the source \"{source.Id}\" has no condition \"{conditionName}\"");

        #endregion

        #region Conditions

        public AEConditionState GetConditionState(AENodeDescriptor source, string conditionName, long[] attributeIds)
        {
            var condition = ResolveCondition(ResolveSource(source), conditionName);
            lock (this)
                return new AEConditionState
                {
                    State = condition.State, ActiveSubcondition = condition.Active ? condition.Name : "",
                    Severity = condition.Severity, Message = condition.Message, Quality = 192,
                    ConditionLastActive = condition.ActiveTime, ConditionLastInactive = condition.InactiveTime,
                    LastAckTime = condition.LastAckTime, AcknowledgerId = condition.AcknowledgerId, Comment = condition.Comment,
                    AttributeValues = attributeIds.Select(id => condition.Category.Attributes.Any(a => a.Id == id)
                        ? new ValueResult(condition.AttributeValue(id))
                        : new ValueResult(OpcErrors.InvalidArgument($"0x{id:X} is not an attribute of category {condition.Category.Id}")))
                        .ToArray(),
                };
        }

        /// <summary>Acknowledges the activation that the cookie and active time name; an acknowledged one stays so.</summary>
        public void AcknowledgeCondition(AENodeDescriptor sourceDescriptor, string conditionName, DateTime activeTime, long cookie,
            string acknowledgerId, string comment)
        {
            var source = ResolveSource(sourceDescriptor);
            var condition = ResolveCondition(source, conditionName);
            lock (this)
            {
                if (cookie != condition.Cookie)
                    throw OpcErrors.InvalidArgument("the cookie is not that of the latest activation of the condition");
                if (activeTime != condition.ActiveTime)
                    throw OpcErrors.Make(0xC0040204, "OPC_E_INVALIDTIME", "The time does not match the latest active time.");
                if (condition.Acknowledged)
                    return; // OPC_S_ALREADYACKED
                condition.Acknowledged = true;
                condition.LastAckTime = condition.LastChange = DateTime.UtcNow;
                (condition.AcknowledgerId, condition.Comment) = (acknowledgerId, comment);
                condition.Message = $"The condition has been acknowledged by {acknowledgerId}";
                Raise(ConditionEvent(source, condition));
                Raise(new AEEventData
                {
                    Time = condition.LastAckTime, QualifiedSourceName = source.Id, EventType = AEEventType.Tracking,
                    CategoryId = OperatorActions.Id, Severity = 100, ActorId = acknowledgerId, AttributeValues = [condition.Name],
                    Message = $"{acknowledgerId} acknowledged condition {condition.Name}" + (comment.Length == 0 ? "" : ": " + comment),
                });
            }
        }

        /// <summary>Activates or deactivates the conditions of the source (as the DA item SimulateEvents...Activate does).</summary>
        public void SetActive(string sourceName, bool active)
        {
            var source = ResolveSource(new AENodeDescriptor(sourceName));
            foreach (var condition in source.Conditions)
                SetActive(source, condition, active);
        }

        private void SetActive(AESource source, AECondition condition, bool active)
        {
            lock (this)
            {
                if (condition.Active == active)
                    return;
                condition.Active = active;
                condition.LastChange = DateTime.UtcNow;
                if (active)
                {
                    (condition.ActiveTime, condition.Acknowledged) = (condition.LastChange, false);
                    condition.Cookie++;
                    condition.ActivationCount++;
                }
                else
                    condition.InactiveTime = condition.LastChange;
                condition.Message = active ? "The condition is active" : "The condition has returned to normal";
                Raise(ConditionEvent(source, condition));
            }
        }

        private static AEEventData ConditionEvent(AESource source, AECondition condition) => new()
        {
            Time = condition.LastChange, QualifiedSourceName = source.Id, EventType = AEEventType.Condition,
            CategoryId = condition.Category.Id, Severity = condition.Severity, Message = condition.Message,
            ConditionName = condition.Name, SubconditionName = condition.Active ? condition.Name : "",
            NewState = condition.State, AcknowledgeRequired = !condition.Acknowledged, ActiveTime = condition.ActiveTime,
            Cookie = condition.Cookie,
            AttributeValues = condition.Category.Attributes.Select(a => condition.AttributeValue(a.Id)).ToArray(),
        };

        #endregion

        #region Subscriptions

        /// <summary>Delivers the events that pass the subscription's filter (a refresh first, when asked for) until disposed.</summary>
        public IDisposable Subscribe(AEEventsSubscriptionArguments arguments, Action<AEEventData, bool> deliver)
        {
            var subscriber = new Subscriber(this, arguments, deliver);
            lock (this)
            {
                if (arguments.RefreshWhenActive)
                    foreach (var (source, condition) in Conditions.Where(c => c.Condition.Active || !c.Condition.Acknowledged))
                        subscriber.Deliver(ConditionEvent(source, condition), true);
                _subscribers.Add(subscriber);
                if (_subscribers.Count == 1)
                {
                    _tick = 0;
                    _timer = new Timer(_ => Tick(), null, 0, 1000);
                }
            }
            return subscriber;
        }

        private void Tick()
        {
            lock (this)
            {
                if (_subscribers.Count == 0)
                    return;
                var tick = _tick++;
                if (tick % 3 == 0)
                    foreach (var (source, condition) in Conditions)
                        SetActive(source, condition, !condition.Active);
                Raise(new AEEventData
                {
                    Time = DateTime.UtcNow, QualifiedSourceName = _regularSource.Id, EventType = AEEventType.Simple,
                    CategoryId = Regular.Id, Severity = 200, Message = $"Regular event {tick}", AttributeValues = [tick],
                });
            }
        }

        private void Raise(AEEventData eventData)
        {
            foreach (var subscriber in _subscribers.ToList())
                subscriber.Deliver(eventData, false);
        }

        private bool Passes(AEEventsSubscriptionArguments arguments, AEEventData eventData)
        {
            var filter = arguments.SubscriptionParameters.Filter;
            var source = eventData.QualifiedSourceName;
            return arguments.SubscriptionParameters.Active &&
                   (filter.EventTypes == 0 || filter.EventTypes.HasFlag(eventData.EventType)) &&
                   (filter.Categories.Length == 0 || filter.Categories.Contains(eventData.CategoryId)) &&
                   eventData.Severity >= filter.LowSeverity && eventData.Severity <= filter.HighSeverity &&
                   (filter.Areas.Length == 0 || filter.Areas.Any(area =>
                       Find(area.QualifiedName, area.BrowsePath) is { } node && (node == Root || source.StartsWith(node.Id + ".")))) &&
                   (filter.Sources.Length == 0 || filter.Sources.Any(descriptor => string.IsNullOrEmpty(descriptor.QualifiedName)
                       ? Find(null, descriptor.BrowsePath) is AESource node && node.Id == source
                       : SimServers.MatchesWildcard(source, descriptor.QualifiedName)));
        }

        private sealed class Subscriber(AEServer server, AEEventsSubscriptionArguments arguments, Action<AEEventData, bool> deliver)
            : IDisposable
        {
            public void Deliver(AEEventData eventData, bool refresh)
            {
                if (server.Passes(arguments, eventData))
                    deliver(eventData, refresh);
            }

            public void Dispose()
            {
                lock (server)
                {
                    server._subscribers.Remove(this);
                    if (server._subscribers.Count == 0)
                        server._timer?.Dispose();
                }
            }
        }

        #endregion
    }
}
