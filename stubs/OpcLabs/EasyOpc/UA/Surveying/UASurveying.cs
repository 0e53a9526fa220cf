// Stand-in for the SDK's OPC UA surveying (software information of a server) and client utilities (connection test).
using System.Collections;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Surveying
{
    public static class UASurveying
    {
        /// <summary>The server's build information, status and namespaces, as read from its Server object.</summary>
        public static StringObjectDictionary CollectSoftwareInfo(IEasyUAClient client, UAEndpointDescriptor endpointDescriptor,
            CancellationToken cancellationToken, IProgress<string> progress)
        {
            var groups = new (string Name, (string Name, UANodeId NodeId)[] Nodes)[]
            {
                ("BuildInfo", [("ProductName", UAVariableIds.Server_ServerStatus_BuildInfo_ProductName),
                    ("ProductUri", UAVariableIds.Server_ServerStatus_BuildInfo_ProductUri),
                    ("ManufacturerName", UAVariableIds.Server_ServerStatus_BuildInfo_ManufacturerName),
                    ("SoftwareVersion", UAVariableIds.Server_ServerStatus_BuildInfo_SoftwareVersion),
                    ("BuildNumber", UAVariableIds.Server_ServerStatus_BuildInfo_BuildNumber),
                    ("BuildDate", UAVariableIds.Server_ServerStatus_BuildInfo_BuildDate)]),
                ("ServerStatus", [("StartTime", UAVariableIds.Server_ServerStatus_StartTime), ("State", UAVariableIds.Server_ServerStatus_State)]),
                ("Server", [("ServerArray", UAVariableIds.Server_ServerArray), ("NamespaceArray", UAVariableIds.Server_NamespaceArray)]),
            };
            var info = new StringObjectDictionary();
            foreach (var (name, nodes) in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"Reading {name}...");
                var results = client.ReadMultipleValues(nodes.Select(n => new UAReadArguments { EndpointDescriptor = endpointDescriptor, NodeDescriptor = n.NodeId }).ToArray());
                if (results.All(r => !r.Succeeded))
                    throw results[0].Exception!;
                info[name] = new StringObjectDictionary(nodes.Zip(results).ToDictionary(p => p.First.Name, p => (object?)(!p.Second.Succeeded
                    ? "*** " + p.Second.Exception!.Message
                    : p.Second.Value is IEnumerable sequence and not string ? string.Join(", ", sequence.Cast<object>()) : p.Second.Value)));
            }
            return info;
        }
    }
}

namespace OpcLabs.EasyOpc.UA.Utilities.Internal
{
    public static class EasyUAClientUtilities
    {
        /// <summary>Connects and reads the server state; false (and, when reporting, the reason) if that fails.</summary>
        public static bool EndpointConnectionTest(IGenericInteraction interactionProvider, IServiceProvider serviceProvider, IEasyUAClient client,
            UAEndpointDescriptor endpointDescriptor, bool report)
        {
            try
            {
                var state = client.ReadValue(new UAReadArguments { EndpointDescriptor = endpointDescriptor, NodeDescriptor = UAVariableIds.Server_ServerStatus_State });
                if (report)
                    interactionProvider.Information(serviceProvider, $"Connected; the server state is {state} (0 = Running).");
                return true;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                if (report)
                    interactionProvider.Information(serviceProvider, "The connection test failed: " + exception.Message);
                return false;
            }
        }
    }
}
