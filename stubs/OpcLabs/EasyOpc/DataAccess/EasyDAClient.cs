// Stand-in for the SDK's EasyDAClient (OpcLabs.EasyOpc.DataAccess, .Extensions): the OPC DA client, working against
// the simulated servers (COM servers cannot be had here).
using Microsoft.Extensions.Configuration;
using OpcLabs.BaseLib.ComInterop;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.DataAccess.AddressSpace;
using OpcLabs.EasyOpc.DataAccess.Graphs;
using OpcLabs.EasyOpc.DataAccess.OperationModel;
using OpcLabs.EasyOpc.Simulation;

namespace OpcLabs.EasyOpc.DataAccess
{
    public interface IEasyDAClient
    {
        OpcTechnologies SupportedTechnologies { get; }

        /// <summary>Raised for the changes of the items subscribed without a callback.</summary>
        event EasyDAItemChangedEventHandler ItemChanged;

        ServerElementCollection BrowseServers(string location, OpcTechnologies technologies);
        string[] BrowseAccessPaths(ServerDescriptor serverDescriptor, DANodeDescriptor nodeDescriptor);
        DAPropertyElementCollection BrowseProperties(ServerDescriptor serverDescriptor, DANodeDescriptor nodeDescriptor);
        DANodeElementCollection BrowseNodes(ServerDescriptor serverDescriptor, DANodeDescriptor parentNodeDescriptor,
            DABrowseParameters browseParameters);
        object? GetPropertyValue(DAPropertyArguments propertyArguments);
        DAVtq ReadItem(DAReadItemArguments readItemArguments);
        object? ReadItemValue(DAReadItemArguments readItemArguments);
        DAVtqResult[] ReadMultipleItems(DAReadItemArguments[] argumentsArray);
        ValueResult[] ReadMultipleItemValues(DAReadItemArguments[] argumentsArray);
        void WriteItemValue(DAItemValueArguments itemValueArguments);
        object? WaitForItemValue(DAItemGroupArguments itemGroupArguments, int millisecondsTimeout);
        ValueResult[] WaitForMultipleItemValues(DAItemGroupArguments[] argumentsArray, int millisecondsTimeout);
        int SubscribeItem(DAItemGroupArguments itemGroupArguments, EasyDAItemChangedEventHandler? callback);
        int[] SubscribeMultipleItems(DAItemGroupArguments[] argumentsArray, EasyDAItemChangedEventHandler? callback);
        void UnsubscribeItem(int handle);
        void UnsubscribeMultipleItems(int[] handles);
    }

    /// <summary>The OPC DA client; each subscription samples its item at the requested update rate and reports changes.</summary>
    public class EasyDAClient : IEasyDAClient, IServiceProvider, IDisposable
    {
        private readonly Dictionary<int, Subscription> _subscriptions = new();
        private readonly IPluginManagement _pluginManagement = new PluginManagement();
        private int _lastHandle;

        public EasyDAClient(IConfiguration configuration) =>
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        public IConfiguration Configuration { get; }

        /// <summary>True: the client has its own connections, not shared with other client objects.</summary>
        public bool Isolated { get; set; }

        public OpcTechnologies SupportedTechnologies => OpcTechnologies.Classic | OpcTechnologies.Xml;

        public event EasyDAItemChangedEventHandler? ItemChanged;

        public object? GetService(Type serviceType) => serviceType == typeof(IPluginManagement) ? _pluginManagement : null;

        #region Browsing and properties

        public ServerElementCollection BrowseServers(string location, OpcTechnologies technologies) =>
            technologies.HasFlag(OpcTechnologies.Classic) ? SimServers.Browse<DAServer>(location) : new([]);

        public DANodeElementCollection BrowseNodes(ServerDescriptor serverDescriptor, DANodeDescriptor parentNodeDescriptor,
            DABrowseParameters browseParameters)
        {
            var server = SimServers.Connect<DAServer>(serverDescriptor);
            return server.Browse(server.Resolve(parentNodeDescriptor), browseParameters);
        }

        public string[] BrowseAccessPaths(ServerDescriptor serverDescriptor, DANodeDescriptor nodeDescriptor) =>
            SimServers.Connect<DAServer>(serverDescriptor).ResolveItem(new DANodeDescriptor(nodeDescriptor)).AccessPaths.ToArray();

        public DAPropertyElementCollection BrowseProperties(ServerDescriptor serverDescriptor, DANodeDescriptor nodeDescriptor) =>
            new(SimServers.Connect<DAServer>(serverDescriptor).Resolve(nodeDescriptor) is DAItem item
                ? DAServer.Properties(item).Select(p => new DAPropertyElement { PropertyId = p.Id, Description = p.Description, DataType = p.DataType })
                : []);

        public object? GetPropertyValue(DAPropertyArguments propertyArguments)
        {
            var item = SimServers.Connect<DAServer>(propertyArguments.ServerDescriptor).ResolveItem(propertyArguments.NodeDescriptor);
            var descriptor = propertyArguments.PropertyDescriptor;
            var localName = descriptor.QualifiedNameString.Split(':', '}').Last();
            var property = DAServer.Properties(item).Where(p => descriptor.PropertyId != 0
                    ? p.Id == descriptor.PropertyId
                    : string.Equals(p.Id.ToString(), localName, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Get).FirstOrDefault();
            return property is not null
                ? property()
                : throw OpcErrors.Make(0xC0040203, "OPC_E_INVALID_PID", "The specified property ID is not valid for the item.");
        }

        #endregion

        #region Reading and writing

        /// <summary>Values are computed when read, so every data source and value age gives the current value.</summary>
        public DAVtq ReadItem(DAReadItemArguments readItemArguments) =>
            Read(readItemArguments.ServerDescriptor, readItemArguments.ItemDescriptor);

        public object? ReadItemValue(DAReadItemArguments readItemArguments) => ReadItem(readItemArguments).Value;

        public DAVtqResult[] ReadMultipleItems(DAReadItemArguments[] argumentsArray) => argumentsArray.Select(arguments =>
        {
            try
            {
                return new DAVtqResult(ReadItem(arguments)) { State = arguments.State };
            }
            catch (Exception exception)
            {
                return new DAVtqResult(exception) { State = arguments.State };
            }
        }).ToArray();

        public ValueResult[] ReadMultipleItemValues(DAReadItemArguments[] argumentsArray) =>
            argumentsArray.Select(arguments => (ValueResult)ValueResult.PerformOperation(() => ReadItemValue(arguments))).ToArray();

        public void WriteItemValue(DAItemValueArguments itemValueArguments) =>
            SimServers.Connect<DAServer>(itemValueArguments.ServerDescriptor).ResolveItem(itemValueArguments.ItemDescriptor)
                .Write(itemValueArguments.Value);

        private static DAVtq Read(ServerDescriptor serverDescriptor, DAItemDescriptor itemDescriptor) =>
            SimServers.Connect<DAServer>(serverDescriptor).ResolveItem(itemDescriptor).Read(itemDescriptor.RequestedDataType);

        #endregion

        #region Subscriptions

        public int SubscribeItem(DAItemGroupArguments itemGroupArguments, EasyDAItemChangedEventHandler? callback)
        {
            var subscription = new Subscription(this, new DAItemGroupArguments(itemGroupArguments),
                callback ?? ((sender, e) => ItemChanged?.Invoke(sender, e)));
            int handle;
            lock (_subscriptions)
                _subscriptions.Add(handle = ++_lastHandle, subscription);
            subscription.Start();
            return handle;
        }

        public int[] SubscribeMultipleItems(DAItemGroupArguments[] argumentsArray, EasyDAItemChangedEventHandler? callback) =>
            argumentsArray.Select(arguments => SubscribeItem(arguments, callback)).ToArray();

        public void UnsubscribeItem(int handle)
        {
            Subscription? subscription;
            lock (_subscriptions)
                if (_subscriptions.Remove(handle, out subscription) is false)
                    throw new ArgumentException($"There is no subscription with handle {handle}.", nameof(handle));
            subscription.Dispose();
        }

        public void UnsubscribeMultipleItems(int[] handles)
        {
            foreach (var handle in handles)
                UnsubscribeItem(handle);
        }

        /// <summary>Subscribes the item and gives its first good value; a failure other than a passing one ends the wait.</summary>
        public object? WaitForItemValue(DAItemGroupArguments itemGroupArguments, int millisecondsTimeout)
        {
            var result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            Exception? lastException = null;
            var handle = SubscribeItem(itemGroupArguments, (_, e) =>
            {
                if (e.Succeeded)
                    result.TrySetResult(e.Vtq!.Value);
                else if (e.Exception is System.Runtime.InteropServices.COMException { HResult: unchecked((int)0x80004005) })
                    lastException = e.Exception;
                else
                    result.TrySetException(e.Exception!);
            });
            try
            {
                if (!result.Task.Wait(millisecondsTimeout))
                    throw new TimeoutException($"No value of the item has arrived within {millisecondsTimeout} ms.", lastException);
                return result.Task.Result;
            }
            catch (AggregateException exception) when (exception.InnerException is { } inner)
            {
                throw inner;
            }
            finally
            {
                UnsubscribeItem(handle);
            }
        }

        public ValueResult[] WaitForMultipleItemValues(DAItemGroupArguments[] argumentsArray, int millisecondsTimeout)
        {
            var tasks = argumentsArray.Select(arguments => Task.Run(() =>
                (ValueResult)ValueResult.PerformOperation(() => WaitForItemValue(arguments, millisecondsTimeout)))).ToArray();
            return tasks.Select(task => task.Result).ToArray();
        }

        public void Dispose()
        {
            lock (_subscriptions)
            {
                foreach (var subscription in _subscriptions.Values)
                    subscription.Dispose();
                _subscriptions.Clear();
            }
        }

        /// <summary>Samples the item at the update rate; reports the first value, changes beyond the deadband, and failures.</summary>
        private sealed class Subscription(EasyDAClient client, DAItemGroupArguments arguments, EasyDAItemChangedEventHandler handler)
            : IDisposable
        {
            private Timer? _timer;
            private DAItem? _item;
            private DAVtq? _last;
            private string? _lastError;
            private bool _stopped;

            public void Start() => _timer = new Timer(_ => Sample(), null, 0,
                Math.Max(DAServer.ScanRate, arguments.GroupParameters.RequestedUpdateRate));

            private void Sample()
            {
                lock (this)
                {
                    if (_stopped)
                        return;
                    DAVtq? vtq = null;
                    Exception? exception = null;
                    double? range = null;
                    try
                    {
                        // The simulated servers do not change: the item is resolved until it is found, then kept.
                        var item = _item ??= SimServers.Connect<DAServer>(arguments.ServerDescriptor).ResolveItem(arguments.ItemDescriptor);
                        range = item.EuRange is { } euRange ? euRange.High - euRange.Low : null;
                        vtq = item.Read(arguments.ItemDescriptor.RequestedDataType);
                    }
                    catch (Exception caught)
                    {
                        exception = caught;
                    }
                    if (exception is null ? _last is not null && !Changed(_last, vtq!, range) : exception.Message == _lastError)
                        return;
                    (_last, _lastError) = (vtq ?? _last, exception?.Message);
                    handler(client, new EasyDAItemChangedEventArgs(arguments, vtq, exception));
                }
            }

            private bool Changed(DAVtq last, DAVtq vtq, double? range)
            {
                if (last.Quality != vtq.Quality)
                    return true;
                var deadband = arguments.GroupParameters.PercentDeadband;
                if (deadband > 0 && range is { } euRange && last.Value is IConvertible && vtq.Value is IConvertible and not string)
                    return Math.Abs(Convert.ToDouble(vtq.Value) - Convert.ToDouble(last.Value)) > euRange * deadband / 100;
                return !Equals(last.Value, vtq.Value);
            }

            public void Dispose()
            {
                lock (this)
                {
                    _stopped = true;
                    _timer?.Dispose();
                }
            }
        }

        #endregion
    }

    /// <summary>Manages the DA client component (nothing to manage in this stand-in).</summary>
    public class EasyDAClientManagement
    {
    }
}

namespace OpcLabs.EasyOpc.DataAccess.Extensions
{
    public static class IEasyDAClientExtension2
    {
        /// <summary>The group parameters a wait uses, new each time: a 100 ms update rate.</summary>
        public static DAGroupParameters DefaultWaitGroupParameters => new() { RequestedUpdateRate = 100 };

        /// <summary>The nodes below the given one as a tree, browsed while it is walked.</summary>
        public static ITreeTraversable<DANodeTreePosition> BrowseTree(this IEasyDAClient client, DABrowseArguments browseArguments)
        {
            IEnumerable<DANodeTreePosition> Browse(DANodeDescriptor node)
            {
                foreach (var element in client.BrowseNodes(browseArguments.ServerDescriptor, node, browseArguments.BrowseParameters))
                    yield return new DANodeTreePosition(element);
            }

            return new DelegatingTreeTraversable<DANodeTreePosition>(Browse(browseArguments.NodeDescriptor),
                position => position.NodeElement.HasChildren ? Browse(position.NodeDescriptor) : []);
        }
    }
}
