// Stand-in for the SDK's PubSub transports: UDP datagrams (unicast, broadcast, multicast) and MQTT (MQTTnet client).
using System.Net;
using System.Net.Sockets;
using MQTTnet;

namespace OpcLabs.EasyOpc.UA.PubSub.Engine
{
    /// <summary>Receives the messages of one connection and hands each one, with its origin, to the receiver.</summary>
    internal abstract class PubSubTransport : IDisposable
    {
        protected PubSubTransport(Action<PubSubTransport, byte[], string> receive) => Receive = receive;

        protected Action<PubSubTransport, byte[], string> Receive { get; }

        public static PubSubTransport Open(UAResolvedSubscription subscription, Action<PubSubTransport, byte[], string> receive) =>
            subscription.IsMqtt ? new MqttTransport(subscription, receive) : new UdpTransport(subscription, receive);

        public abstract void Dispose();
    }

    /// <summary>
    /// Receives datagrams on the port of the address (default 4840): a multicast address joins its group (on the
    /// configured interface, else the one the network routes it to), another address must be one of this machine.
    /// The origin is the sender's address and port.
    /// </summary>
    internal sealed class UdpTransport : PubSubTransport
    {
        private readonly UdpClient _client;
        private readonly CancellationTokenSource _cancellation = new();

        public UdpTransport(UAResolvedSubscription subscription, Action<PubSubTransport, byte[], string> receive) : base(receive)
        {
            var uri = subscription.Address;
            var port = uri.Port > 0 ? uri.Port : 4840;
            var address = IPAddress.TryParse(uri.Host.Trim('[', ']'), out var parsed) ? parsed
                : Dns.GetHostAddresses(uri.Host).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).FirstOrDefault()
                  ?? throw new ArgumentException($"The host name {uri.Host} has no address.");
            var multicast = address.IsIPv6Multicast || address.AddressFamily == AddressFamily.InterNetwork && (address.GetAddressBytes()[0] & 0xF0) == 0xE0;
            _client = new UdpClient(address.AddressFamily);
            try
            {
                if (multicast)
                {
                    _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    _client.Client.Bind(new IPEndPoint(address.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, port));
                    if (subscription.MulticastInterface is { } networkInterface)
                        _client.JoinMulticastGroup(address, networkInterface);
                    else
                        _client.JoinMulticastGroup(address);
                }
                else
                    _client.Client.Bind(new IPEndPoint(address.Equals(IPAddress.Broadcast) ? IPAddress.Any : address, port));
            }
            catch (SocketException exception)
            {
                _client.Dispose();
                throw new InvalidOperationException($"Cannot receive UDP datagrams on {address}:{port}" +
                    (multicast ? " (multicast group)" : "") + ": " + exception.Message, exception);
            }
            Task.Run(ReceiveLoop);
        }

        public override void Dispose()
        {
            _cancellation.Cancel();
            _client.Dispose();
        }

        private async Task ReceiveLoop()
        {
            while (!_cancellation.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _client.ReceiveAsync(_cancellation.Token);
                }
                catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    if (exception is SocketException && !_cancellation.IsCancellationRequested)
                        continue;
                    return;
                }
                Receive(this, result.Buffer, result.RemoteEndPoint.ToString());
            }
        }
    }

    /// <summary>
    /// An MQTT client connected to the broker of the address (default port 1883), subscribed to the topic (wildcards
    /// allowed). The origin is the topic that the message was published on.
    /// </summary>
    internal sealed class MqttTransport : PubSubTransport
    {
        private readonly IMqttClient _client;

        public MqttTransport(UAResolvedSubscription subscription, Action<PubSubTransport, byte[], string> receive) : base(receive)
        {
            var uri = subscription.Address;
            var port = uri.Port > 0 ? uri.Port : 1883;
            var timeout = EasyUASubscriberCore.SharedParameters.MqttConnectTimeout;
            var factory = new MqttClientFactory();
            _client = factory.CreateMqttClient();
            _client.ApplicationMessageReceivedAsync += e =>
            {
                Receive(this, System.Buffers.BuffersExtensions.ToArray(e.ApplicationMessage.Payload), e.ApplicationMessage.Topic);
                return Task.CompletedTask;
            };
            try
            {
                using var cancellation = new CancellationTokenSource(timeout);
                _client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(uri.Host, port).WithTimeout(timeout).Build(),
                    cancellation.Token).GetAwaiter().GetResult();
                _client.SubscribeAsync(factory.CreateSubscribeOptionsBuilder().WithTopicFilter(subscription.Queue ?? "#").Build(),
                    cancellation.Token).GetAwaiter().GetResult();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _client.Dispose();
                throw new InvalidOperationException($"Cannot subscribe to the MQTT broker at {uri.Host}:{port}: " +
                    (exception is OperationCanceledException ? "no answer in time." : exception.Message), exception);
            }
        }

        public override void Dispose()
        {
            try
            {
                _client.DisconnectAsync().Wait(EasyUASubscriberCore.SharedParameters.MqttConnectTimeout);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The broker may be gone already.
            }
            _client.Dispose();
        }
    }
}
