// Stand-in for the SDK's OPC UA communication stack: the loopback TCP transport between the stand-in client and server.
//
// Message format: UTF-8 text, one JSON object per line ("\n" ends a message).
//   request  (client -> server): {"id":<int>,"type":"<request type>","body":{...}}
//   response (server -> client): {"id":<the request's id>,"status":<status code as uint>,"error":"<text, if bad>","body":{...}}
//   notice   (server -> client, unsolicited, no "id"): {"type":"<notice type>","body":{...}}, e.g. "publish" (data changes)
// Discovery requests need no session; "createSession" opens the session of the connection, closing the connection closes it.
// Values travel as variants {"t":"<UABuiltInType name>" or "<name>[]","v":"<invariant text>" or [...]}, data values as
// {"value":<variant>,"status":<uint>,"source":"<ISO 8601>","server":"<ISO 8601>"} (UAVariantCodec). The request types the
// server answers, with their bodies, are listed in UAServerServices.cs.
// To add a request (e.g. for GDS, SKS or file transfer):
//   server: server.RequestHandlers["myRequest"] = (connection, body) => new JsonObject { ... };
//           connection.RequireSession() gives the session; throw UAException to answer with a bad status.
//   client: transportClient.Request("myRequest", new JsonObject { ... }) returns the response body, or throws UAException.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Engine
{
    /// <summary>Answers a request of a connection with the response body (null: empty).</summary>
    internal delegate JsonObject? UARequestHandler(UAServerConnection connection, JsonObject body);

    /// <summary>Endpoint URLs: opc.tcp only ("//host:port/path" means opc.tcp), default port 4840, hosts of this machine.</summary>
    internal static class UAEndpointUrl
    {
        public static string Normalize(string urlString) =>
            urlString.Trim().StartsWith("//", StringComparison.Ordinal) ? "opc.tcp:" + urlString.Trim() : urlString.Trim();

        /// <summary>Host and port of an opc.tcp URL; throws UAException (BadTcpEndpointUrlInvalid) for another URL.</summary>
        public static (string Host, int Port) Parse(string urlString)
        {
            var url = Normalize(urlString);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "opc.tcp" || uri.Host == "")
                throw new UAException("BadTcpEndpointUrlInvalid", $"\"{urlString}\" is not an opc.tcp endpoint URL " +
                    "(opc.tcp://host:port/path; the stand-in engine serves opc.tcp only).");
            return (uri.Host, uri.IsDefaultPort || uri.Port < 0 ? 4840 : uri.Port);
        }

        public static bool IsLocalHost(string host) =>
            host is "localhost" or "127.0.0.1" or "[::1]" or "::1" ||
            string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Both halves: a TCP connection that sends and receives one JSON message a line.</summary>
    internal abstract class UALineConnection : IDisposable
    {
        private readonly TcpClient _tcpClient;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private int _closed;

        protected UALineConnection(TcpClient tcpClient)
        {
            _tcpClient = tcpClient;
            RemoteAddress = tcpClient.Client.RemoteEndPoint?.ToString() ?? "";
            var stream = tcpClient.GetStream();
            _reader = new StreamReader(stream, Encoding.UTF8);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public string RemoteAddress { get; }

        public bool IsClosed => _closed != 0;

        /// <summary>Sends one message; throws IOException when the connection is gone.</summary>
        public void Send(JsonObject message)
        {
            var line = message.ToJsonString();
            lock (_writer)
                _writer.WriteLine(line);
        }

        /// <summary>Sends a notice; false when the connection is gone.</summary>
        public bool TrySend(string type, JsonObject body)
        {
            try
            {
                Send(new JsonObject { ["type"] = type, ["body"] = body });
                return true;
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Closes the connection; the first call runs <see cref="OnClosed"/>.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;
            _tcpClient.Dispose();
            OnClosed();
        }

        protected void StartReading() => new Thread(ReadLoop) { IsBackground = true, Name = GetType().Name }.Start();

        protected abstract void OnMessage(JsonObject message);

        protected abstract void OnClosed();

        private void ReadLoop()
        {
            try
            {
                while (_reader.ReadLine() is { } line)
                    if (line.Length != 0)
                        OnMessage(JsonNode.Parse(line)!.AsObject());
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or JsonException or InvalidOperationException)
            {
            }
            finally
            {
                Dispose();
            }
        }
    }

    /// <summary>The client half: connects to a server on this machine, sends requests and receives notices.</summary>
    internal sealed class UATransportClient : UALineConnection
    {
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
        private int _lastId;

        private UATransportClient(TcpClient tcpClient, string endpointUrlString) : base(tcpClient)
        {
            EndpointUrlString = endpointUrlString;
            StartReading();
        }

        public string EndpointUrlString { get; }

        /// <summary>Raised on the reading thread for each notice (type, body).</summary>
        public event Action<string, JsonObject>? NoticeReceived;

        /// <summary>Raised once when the connection closes.</summary>
        public event Action? Closed;

        /// <summary>Connects; a host that is not this machine, or a port where no server listens, gives BadConnectionRejected.</summary>
        public static UATransportClient Connect(string endpointUrlString, int millisecondsTimeout = 5000)
        {
            var (host, port) = UAEndpointUrl.Parse(endpointUrlString);
            if (!UAEndpointUrl.IsLocalHost(host))
                throw new UAException("BadConnectionRejected", $"Cannot connect to {endpointUrlString}: the host \"{host}\" is not " +
                    "this machine (the stand-in engine connects only to servers on this machine).");
            var tcpClient = new TcpClient();
            try
            {
                if (!tcpClient.ConnectAsync(IPAddress.Loopback, port).Wait(millisecondsTimeout))
                    throw new TimeoutException("The connection attempt timed out.");
                return new UATransportClient(tcpClient, UAEndpointUrl.Normalize(endpointUrlString));
            }
            catch (Exception exception) when (exception is AggregateException or SocketException or TimeoutException)
            {
                tcpClient.Dispose();
                var reason = (exception as AggregateException)?.InnerException ?? exception;
                throw new UAException("BadConnectionRejected", $"Cannot connect to {endpointUrlString}.", reason);
            }
        }

        /// <summary>Connects and opens a session with the user and the message security modes of the endpoint descriptor.</summary>
        public static UATransportClient OpenSession(UAEndpointDescriptor endpointDescriptor)
        {
            var client = Connect(endpointDescriptor.UrlString);
            try
            {
                client.Request("createSession", new JsonObject
                {
                    ["endpointUrl"] = client.EndpointUrlString, ["userName"] = endpointDescriptor.UserName,
                    ["password"] = endpointDescriptor.Password,
                    ["securityModes"] = (int)endpointDescriptor.EndpointSelectionPolicy.AllowedMessageSecurityModes,
                });
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        /// <summary>Sends a request and waits for its response body; a bad status is thrown as UAException.</summary>
        public JsonObject Request(string type, JsonObject? body = null, int millisecondsTimeout = 30000)
        {
            var id = Interlocked.Increment(ref _lastId);
            var completion = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = completion;
            try
            {
                if (IsClosed)
                    throw new UAException("BadConnectionClosed", $"The connection to {EndpointUrlString} is closed.");
                try
                {
                    Send(new JsonObject { ["id"] = id, ["type"] = type, ["body"] = body ?? new JsonObject() });
                }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException)
                {
                    throw new UAException("BadConnectionClosed", $"The connection to {EndpointUrlString} is closed.", exception);
                }
                if (Task.WaitAny([completion.Task], millisecondsTimeout) < 0)
                    throw new UAException("BadTimeout", $"The server at {EndpointUrlString} did not answer the {type} request in time.");
                var response = completion.Task.GetAwaiter().GetResult();
                var status = new UAStatusCode((uint?)response["status"] ?? 0);
                if (!status.IsGood)
                    throw new UAException(status, (string?)response["error"]);
                return response["body"] as JsonObject ?? new JsonObject();
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        protected override void OnMessage(JsonObject message)
        {
            if (message["id"] is { } id)
            {
                if (_pending.TryGetValue((int)id, out var completion))
                    completion.TrySetResult(message);
            }
            else
                NoticeReceived?.Invoke((string?)message["type"] ?? "", message["body"] as JsonObject ?? new JsonObject());
        }

        protected override void OnClosed()
        {
            foreach (var completion in _pending.Values)
                completion.TrySetException(new UAException("BadConnectionClosed", $"The connection to {EndpointUrlString} was closed."));
            Closed?.Invoke();
        }
    }

    /// <summary>The server half: one accepted connection, answering its requests with the server's handlers.</summary>
    internal sealed class UAServerConnection : UALineConnection
    {
        public UAServerConnection(EasyUAServerCore server, TcpClient tcpClient) : base(tcpClient)
        {
            Server = server;
            server.Connections[this] = 0;
            StartReading();
        }

        public EasyUAServerCore Server { get; }

        /// <summary>The session opened by "createSession"; null before.</summary>
        public UAServerSession? Session { get; set; }

        public UAServerSession RequireSession() =>
            Session ?? throw new UAException("BadSessionIdInvalid", "The request needs a session (send createSession first).");

        protected override void OnMessage(JsonObject message)
        {
            var type = (string?)message["type"] ?? "";
            var response = new JsonObject { ["id"] = message["id"]?.DeepClone(), ["status"] = 0u };
            try
            {
                if (!Server.RequestHandlers.TryGetValue(type, out var handler))
                    throw new UAException("BadServiceUnsupported", $"The server does not answer \"{type}\" requests.");
                response["body"] = handler(this, message["body"] as JsonObject ?? new JsonObject()) ?? new JsonObject();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                var status = (exception as UAException)?.StatusCode ?? new UAStatusCode { CodeBitsSymbol = "BadInternalError" };
                response["status"] = status.InternalValue;
                response["error"] = exception is UAException ? exception.Message[(exception.Message.IndexOf(": ", StringComparison.Ordinal) + 2)..]
                    : exception.Message;
            }
            try
            {
                Send(response);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
            }
        }

        protected override void OnClosed()
        {
            Server.Connections.TryRemove(this, out _);
            Server.CloseSession(this);
        }
    }

    /// <summary>Accepts the connections to one port of the server on 127.0.0.1.</summary>
    internal sealed class UATransportListener : IDisposable
    {
        private readonly TcpListener _listener;

        /// <summary>Starts listening; throws SocketException when the port is in use.</summary>
        public UATransportListener(EasyUAServerCore server, int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        _ = new UAServerConnection(server, _listener.AcceptTcpClient());
                }
                catch (Exception exception) when (exception is SocketException or ObjectDisposedException or InvalidOperationException)
                {
                }
            }) { IsBackground = true, Name = "UATransportListener" }.Start();
        }

        public void Dispose() => _listener.Stop();
    }
}
