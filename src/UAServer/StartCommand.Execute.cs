using System.Linq;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Services;

namespace OpcCmd.Commands.UAServer
{
    /// <summary>
    /// The "start" command: the part that runs the server.
    /// </summary>
    public partial class StartCommand
    {
        /// <summary>
        /// Starts the server and keeps it running for the execution time span; interactively, without "sustain", it keeps
        /// running until the "stop" command or the end of the session.
        /// </summary>
        private void ExecuteStart(EasyUAServer server)
        {
            Check.RequiresNotNull(server, nameof(server));

            var connectionMonitoring = server.GetRequiredServiceNonNull<IEasyUAServerConnectionMonitoring>();
            var subscriptionMonitoring = server.GetRequiredServiceNonNull<IEasyUAServerSubscriptionMonitoring>();

            GenericInteraction.Information(ServiceProvider, "Starting the OPC UA server...");
            ExecuteSynchronouslyOrAsynchronously(
                () =>
                {
                    // Unsubscribing first keeps the handlers single when the server is started again in the same session.
                    Unsubscribe(server, connectionMonitoring, subscriptionMonitoring);
                    server.AddressSpaceError += ServerOnAddressSpaceError;
                    server.EndpointStateChanged += ServerOnEndpointStateChanged;
                    connectionMonitoring.ClientSessionConnected += ServerConnectionMonitoringOnClientSessionConnected;
                    connectionMonitoring.ClientSessionDisconnected += ServerConnectionMonitoringOnClientSessionDisconnected;
                    subscriptionMonitoring.ClientSubscriptionCreated += ServerSubscriptionMonitoringOnClientSubscriptionCreated;
                    subscriptionMonitoring.ClientSubscriptionDeleted += ServerSubscriptionMonitoringOnClientSubscriptionDeleted;
                    subscriptionMonitoring.ClientSubscriptionChanged += ServerSubscriptionMonitoringOnClientSubscriptionChanged;
                    try
                    {
                        server.Start();
                    }
                    catch
                    {
                        Unsubscribe(server, connectionMonitoring, subscriptionMonitoring);
                        throw;
                    }
                    return server.EndpointUrlStrings.ToArray();
                },
                // Stopping a server that the "stop" command has stopped already does nothing.
                _ =>
                {
                    server.Stop();
                    Unsubscribe(server, connectionMonitoring, subscriptionMonitoring);
                },
                "Endpoint URLs");
        }

        /// <summary>
        /// Removes the handlers of the server, connection monitoring and subscription monitoring events.
        /// </summary>
        /// <param name="server">The UA server.</param>
        /// <param name="connectionMonitoring">The connection monitoring of the server.</param>
        /// <param name="subscriptionMonitoring">The subscription monitoring of the server.</param>
        private void Unsubscribe(EasyUAServer server, IEasyUAServerConnectionMonitoring connectionMonitoring,
            IEasyUAServerSubscriptionMonitoring subscriptionMonitoring)
        {
            server.AddressSpaceError -= ServerOnAddressSpaceError;
            server.EndpointStateChanged -= ServerOnEndpointStateChanged;
            connectionMonitoring.ClientSessionConnected -= ServerConnectionMonitoringOnClientSessionConnected;
            connectionMonitoring.ClientSessionDisconnected -= ServerConnectionMonitoringOnClientSessionDisconnected;
            subscriptionMonitoring.ClientSubscriptionCreated -= ServerSubscriptionMonitoringOnClientSubscriptionCreated;
            subscriptionMonitoring.ClientSubscriptionDeleted -= ServerSubscriptionMonitoringOnClientSubscriptionDeleted;
            subscriptionMonitoring.ClientSubscriptionChanged -= ServerSubscriptionMonitoringOnClientSubscriptionChanged;
        }
    }
}
