// Stand-in for the SDK's OPC UA server (IEasyUAServer, EasyUAServerCore, EasyUAServer, EasyUAServerManagement): serves its
// address space on its endpoints over the engine's loopback transport (Engine/UATransport.cs).
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.NodeSpace;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.Services;

namespace OpcLabs.EasyOpc.UA
{
    public interface IEasyUAServer
    {
        /// <summary>Opens the endpoints; throws when one cannot be opened or the server is started already.</summary>
        void Start();

        /// <summary>Closes the sessions and the endpoints; does nothing when the server is not started.</summary>
        void Stop();
    }

    /// <summary>Build information of the program's (entry) assembly, for the ServerStatus.BuildInfo nodes.</summary>
    internal sealed record UABuildInfo(string ProductName, string ProductUri, string ManufacturerName, string SoftwareVersion,
        string BuildNumber, DateTime BuildDate);

    public class EasyUAServerCore : IEasyUAServer, IEasyUAServerEndpointMonitoring, IEasyUAServerConnectionMonitoring,
        IEasyUAServerSubscriptionMonitoring, IServiceProvider
    {
        private readonly List<UATransportListener> _listeners = new();
        private uint _lastId;

        public EasyUAServerCore()
        {
            // The identity is the application's (the program's), the build information that of its assembly.
            var application = Application.EasyUAApplication.Instance;
            var assembly = Assembly.GetEntryAssembly() ?? typeof(EasyUAServerCore).Assembly;
            var name = assembly.GetName();
            BuildInfo = new UABuildInfo(name.Name ?? "", application.ProductUri, assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "",
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? name.Version?.ToString() ?? "",
                name.Version?.ToString() ?? "", assembly.Location == "" ? default : File.GetLastWriteTimeUtc(assembly.Location));
            (ApplicationName, ApplicationUri) = (application.ApplicationName, application.ApplicationUri);
            AddressSpace = new UAAddressSpace(this);
            UAServerServices.AddTo(this, RequestHandlers);
        }

        public static UAEndpointDescriptor DefaultEndpointDescriptor => new("opc.tcp://localhost:48040");

        /// <summary>The Objects folder: the program adds its nodes here.</summary>
        public UAFolder Objects => AddressSpace.Objects;

        /// <summary>The endpoint URLs (opc.tcp, hosts of this machine); the default endpoint when empty at start.</summary>
        public List<string> EndpointUrlStrings { get; } = new();

        public UAMessageSecurityModes MessageSecurityModes { get; set; } = UAEndpointSelectionPolicy.AllModes;

        public event EventHandler<FailureEventArgs>? AddressSpaceError;
        public event EventHandler<EasyUAServerEndpointStateChangedEventArgs>? EndpointStateChanged;
        public event EventHandler<EasyUAClientSessionConnectionEventArgs>? ClientSessionConnected;
        public event EventHandler<EasyUAClientSessionConnectionEventArgs>? ClientSessionDisconnected;
        public event EventHandler<EasyUAClientSubscriptionLifecycleEventArgs>? ClientSubscriptionCreated;
        public event EventHandler<EasyUAClientSubscriptionLifecycleEventArgs>? ClientSubscriptionDeleted;
        public event EventHandler<EasyUAClientSubscriptionLifecycleEventArgs>? ClientSubscriptionChanged;

        internal UABuildInfo BuildInfo { get; }
        internal string ApplicationName { get; }
        internal string ApplicationUri { get; }
        internal DateTime StartTime { get; private set; }
        internal UAAddressSpace AddressSpace { get; }
        internal List<string> OpenEndpointUrls { get; } = new();

        /// <summary>The request types the server answers (see UATransport.cs); other stand-ins may add their own.</summary>
        internal ConcurrentDictionary<string, UARequestHandler> RequestHandlers { get; } = new();

        internal ConcurrentDictionary<UAServerConnection, byte> Connections { get; } = new();
        internal ConcurrentDictionary<uint, UAServerSubscription> Subscriptions { get; } = new();

        public void Start()
        {
            List<string> urls;
            lock (_listeners)
            {
                if (OpenEndpointUrls.Count != 0)
                    throw new InvalidOperationException("The server is started already.");
                if (EndpointUrlStrings.Count == 0)
                    EndpointUrlStrings.Add(DefaultEndpointDescriptor.UrlString);
                urls = EndpointUrlStrings.Select(UAEndpointUrl.Normalize).Distinct().ToList();
                var ports = new HashSet<int>();
                foreach (var url in urls)
                {
                    var (host, port) = UAEndpointUrl.Parse(url);
                    try
                    {
                        if (!UAEndpointUrl.IsLocalHost(host))
                            throw new ArgumentException($"The host \"{host}\" is not a name of this machine.");
                        if (ports.Add(port))
                            _listeners.Add(new UATransportListener(this, port));
                    }
                    catch (Exception exception) when (exception is ArgumentException or System.Net.Sockets.SocketException)
                    {
                        EndpointStateChanged?.Invoke(this, new EasyUAServerEndpointStateChangedEventArgs(url, "Failed", exception));
                        _listeners.ForEach(listener => listener.Dispose());
                        _listeners.Clear();
                        throw new InvalidOperationException($"Cannot open the endpoint {url}.", exception);
                    }
                }
                StartTime = DateTime.UtcNow;
                OpenEndpointUrls.AddRange(urls);
            }
            foreach (var url in urls)
                EndpointStateChanged?.Invoke(this, new EasyUAServerEndpointStateChangedEventArgs(url, "Open"));
        }

        public void Stop()
        {
            List<string> urls;
            lock (_listeners)
            {
                urls = OpenEndpointUrls.ToList();
                OpenEndpointUrls.Clear();
                _listeners.ForEach(listener => listener.Dispose());
                _listeners.Clear();
            }
            foreach (var connection in Connections.Keys)
                connection.Dispose();
            foreach (var url in urls)
                EndpointStateChanged?.Invoke(this, new EasyUAServerEndpointStateChangedEventArgs(url, "Closed"));
        }

        /// <summary>Serves the monitoring interfaces (by this object) and the application of the process.</summary>
        public virtual object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this
            : serviceType == typeof(Application.IEasyUAClientServerApplication) ? Application.EasyUAApplication.Instance
            : null;

        internal uint NewId() => Interlocked.Increment(ref _lastId);

        internal void ReportAddressSpaceError(Exception exception) => AddressSpaceError?.Invoke(this, new FailureEventArgs(exception));

        internal UAServerSession OpenSession(UAServerConnection connection, string endpointUrl, string userName, UAMessageSecurityModes mode)
        {
            var session = connection.Session = new UAServerSession(NewId(), connection, endpointUrl, userName, mode);
            ClientSessionConnected?.Invoke(this, session.ToEventArgs());
            return session;
        }

        internal void CloseSession(UAServerConnection connection)
        {
            if (connection.Session is not { } session)
                return;
            foreach (var subscription in session.Subscriptions.Values)
                DeleteSubscription(subscription);
            ClientSessionDisconnected?.Invoke(this, session.ToEventArgs());
        }

        internal void DeleteSubscription(UAServerSubscription subscription)
        {
            subscription.Dispose();
            subscription.Session.Subscriptions.TryRemove(subscription.Id, out _);
            if (Subscriptions.TryRemove(subscription.Id, out _))
                RaiseSubscriptionEvent(subscription, created: false);
        }

        /// <summary>Raises ClientSubscriptionCreated (true), ClientSubscriptionDeleted (false) or ClientSubscriptionChanged (null).</summary>
        internal void RaiseSubscriptionEvent(UAServerSubscription subscription, bool? created) =>
            (created switch { true => ClientSubscriptionCreated, false => ClientSubscriptionDeleted, null => ClientSubscriptionChanged })
            ?.Invoke(this, subscription.ToEventArgs());

        /// <summary>The Server.GetMonitoredItems method: server and client handles of the subscription's monitored items.</summary>
        internal object?[] GetMonitoredItems(uint subscriptionId) =>
            Subscriptions.TryGetValue(subscriptionId, out var subscription)
                ? subscription.GetHandles()
                : throw new UAException("BadSubscriptionIdInvalid", $"The server has no subscription {subscriptionId}.");
    }

    public class EasyUAServer : EasyUAServerCore
    {
        public EasyUAServer(IConfiguration configuration)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            UAFileSystemNodes.AddTo(this); // the FileSystem object, when the configuration names a directory
            Gds.UAGlobalDiscoveryServer.AddTo(this, configuration);
            PubSub.Server.UAPubSubServerModel.AddTo(this, configuration);
        }

        /// <summary>The configuration the server was made with (for settings of the stand-in services).</summary>
        internal IConfiguration Configuration { get; }

        /// <summary>The first endpoint URL (the default endpoint when there is none); setting replaces the first one only.</summary>
        public string EndpointUrlString
        {
            get => EndpointUrlStrings.FirstOrDefault() ?? DefaultEndpointDescriptor.UrlString;
            set
            {
                ArgumentNullException.ThrowIfNull(value);
                if (EndpointUrlStrings.Count == 0)
                    EndpointUrlStrings.Add(value);
                else
                    EndpointUrlStrings[0] = value;
            }
        }
    }

    /// <summary>Management of the server component: its plug-ins (none).</summary>
    public class EasyUAServerManagement : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(IPluginManagement) ? new PluginManagement() : null;
    }
}
