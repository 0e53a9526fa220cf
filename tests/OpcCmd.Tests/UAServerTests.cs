using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.OperationModel;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>The program's OPC UA server (V1, V2) and the engine that carries client requests to it.</summary>
public class UAServerTests
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Connects the client half of the transport once the server listens, and opens a session.</summary>
    internal static UATransportClient Connect(string url)
    {
        // Exceptions are caught for attempts 0 to 99 with a 100 ms pause, about ten seconds in
        // all. The exception from attempt 100 propagates.
        for (var attempt = 0; ; attempt++)
            try
            {
                var client = UATransportClient.Connect(url);
                // A session failure is retried too, since the server may accept connections before
                // it serves sessions.
                client.Request("createSession", new JsonObject { ["endpointUrl"] = url, ["securityModes"] = 7 });
                return client;
            }
            catch (UAException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
    }

    private static JsonObject Node(string nodeId, int attributeId = 13) => new() { ["nodeId"] = nodeId, ["attributeId"] = attributeId };

    private static UAAttributeData Read(UATransportClient client, string nodeId, int attributeId = 13) => UAVariantCodec.DecodeData(
        client.Request("read", new JsonObject { ["nodes"] = new JsonArray(Node(nodeId, attributeId)) })["results"]![0]!);

    private static UAStatusCode Write(UATransportClient client, string nodeId, object value)
    {
        var node = Node(nodeId);
        node["value"] = UAVariantCodec.Encode(value);
        return new UAStatusCode((uint)client.Request("write", new JsonObject { ["nodes"] = new JsonArray(node) })["results"]![0]!);
    }

    [Fact]
    public async Task StartServesTheAddressSpaceUntilTheWaitEnds()
    {
        var url = $"opc.tcp://localhost:{FreePort()}";
        var server = Task.Factory.StartNew(() => Cli.Run("uaServer", url, "start", "!wait", "00:00:03"), TaskCreationOptions.LongRunning);
        try
        {
            using (var client = Connect(url))
            {
                Assert.Contains(UANodeId.StandardNamespaceUriString, (string[])Read(client, "i=2255").Value!);
                Assert.True(Write(client, "ns=1;s=Console/WriteLine", "hello from the client").IsGood);
                Assert.True(Write(client, "ns=1;s=Data/Int32", 42).IsGood);
                Assert.Equal(42, Read(client, "ns=1;s=Data/Int32").Value);

                // The handler and the assertions touch the list only under its lock.
                var changes = new List<DateTime>();
                client.NoticeReceived += (type, body) =>
                {
                    lock (changes)
                        changes.AddRange(body["notifications"]!.AsArray().Select(n => (DateTime)UAVariantCodec.DecodeData(n!["value"]!).Value!));
                };
                var subscriptionId = (uint)client.Request("createSubscription", new JsonObject { ["publishingInterval"] = 100.0 })["subscriptionId"]!;
                var item = Node("i=2258");
                (item["clientHandle"], item["samplingInterval"], item["subscriptionId"]) = (7u, 100.0, subscriptionId);
                client.Request("createMonitoredItems", new JsonObject { ["subscriptionId"] = subscriptionId, ["items"] = new JsonArray(item) });
                // The test polls for at most 2.5 seconds and stops early after two changes, inside
                // the server's three-second wait.
                for (var i = 0; i < 25 && changes.Count < 2; i++)
                    Thread.Sleep(100);
                lock (changes)
                    Assert.True(changes.Count >= 2 && changes[^1] > changes[0], $"{changes.Count} changes of CurrentTime");

                var outputs = client.Request("call", new JsonObject
                {
                    ["objectId"] = "i=2253", ["methodId"] = "i=11492", ["inputs"] = new JsonArray(UAVariantCodec.Encode(subscriptionId)),
                })["outputs"]!.AsArray();
                // The second output holds the client handles, so the handle 7 given when the item
                // was created must come back.
                Assert.Equal([7u], (uint[])UAVariantCodec.Decode(outputs[1])!);
            }
        }
        finally
        {
            // A failure above still lets the server's run end before the next test takes the console.
            server.Wait();
        }
        // The task has already ended, so this only takes its result.
        var (exitCode, output) = await server;
        Assert.Equal(0, exitCode);
        Assert.Contains($"EndpointStateChanged: {url} Open", output);
        Assert.Contains("ClientSessionConnected: Session", output);
        Assert.Contains("hello from the client", output);
        Assert.Contains($"ClientSubscriptionCreated: Subscription", output);
        Assert.Contains("ClientSessionDisconnected: Session", output);
        Assert.Contains($"EndpointStateChanged: {url} Closed", output);
    }

    [Fact]
    public void StartSustainRunsUntilTheUserEntersALine()
    {
        var url = $"opc.tcp://localhost:{FreePort()}";
        // The empty line ends "sustain", and "exit" ends the session.
        var (exitCode, output) = Cli.RunWithInput($"uaServer {url} start sustain\n\nexit\n", "-i", "-as", "false");
        Assert.Equal(0, exitCode);
        Assert.True(output.IndexOf($"{url} Open", StringComparison.Ordinal) < output.IndexOf($"{url} Closed", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("opc.tcp://sample-host.example:4840", "is not a name of this machine")]
    [InlineData("https://localhost:4843", "BadTcpEndpointUrlInvalid")]
    public void StartOnAnEndpointThatCannotBeServedFails(string url, string message)
    {
        var (exitCode, output) = Cli.Run("uaServer", url, "start");
        Assert.Equal(1, exitCode);
        Assert.Contains(message, output);
    }

    [Fact]
    public void ServiceCommandsOfTheServer()
    {
        Assert.Contains("(none)", Cli.Run("uaServer", "manage", "plugins").Output);
        Assert.Contains("(ClientAndServer)", Cli.Run("uaServer", "opc.tcp://localhost:48040", "getService",
            "uaClientServerApplication", "getApplicationElement").Output);
    }

    [Fact]
    public async Task MeshAddedInteractivelyIsServedWithUniqueNodeIds()
    {
        var url = $"opc.tcp://localhost:{FreePort()}";
        var input = new LineFeed();
        // Lines reach the program only as the test adds them, so the server starts only after
        // "start" is added.
        var session = Task.Factory.StartNew(() => Cli.RunWithInput(input, "-i", "-as", "false"), TaskCreationOptions.LongRunning);
        // The second mesh of the same name gets the suffix "~2". The unknown mesh reports an error
        // and the session continues.
        input.Add($"uaServer {url}", "addMesh PerformanceNodes 3", "addMesh PerformanceNodes 2", "addMesh NoSuchMesh", "start");
        using (var client = Connect(url))
        {
            var references = client.Request("browse", new JsonObject
            {
                ["nodeId"] = "i=85", ["forward"] = true, ["inverse"] = false, ["referenceTypeIds"] = new JsonArray(),
                ["includeSubtypes"] = true, ["nodeClasses"] = 0,
            })["references"]!.AsArray().Select(r => (string)r!["nodeId"]!).ToList();
            Assert.Equal(["i=2253", "ns=1;s=Console", "ns=1;s=Data", "ns=1;s=Demo", "ns=1;s=Performance", "ns=1;s=Performance~2"], references);
            // The counter read later must be greater, across both meshes.
            var first = (int)Read(client, "ns=1;s=Performance~2/SharedCounter/0000000001").Value!;
            Assert.True((int)Read(client, "ns=1;s=Performance/SharedCounter/0000000002").Value! > first);
            // The mesh added with 2 has no counter 0000000002, while the mesh added with 3 has
            // one.
            Assert.Equal("BadNodeIdUnknown", Read(client, "ns=1;s=Performance~2/SharedCounter/0000000002").StatusCode.CodeBitsSymbol);
        }
        // Stop is added after the client is disposed, so the session's disconnect comes before the
        // endpoint closes.
        input.Add("stop", "exit");
        var (exitCode, output) = await session;
        Assert.Equal(0, exitCode);
        Assert.Contains("*** Unknown mesh name.", output);
        Assert.Contains($"EndpointStateChanged: {url} Open", output);
        Assert.Contains($"EndpointStateChanged: {url} Closed", output);
    }
}

/// <summary>Console input whose lines a test adds while the program runs.</summary>
internal sealed class LineFeed : TextReader
{
    private readonly System.Collections.Concurrent.BlockingCollection<string> _lines = new();

    public void Add(params string[] lines) => Array.ForEach(lines, _lines.Add);

    /// <summary>
    /// Take blocks until a line is added and never returns null. Input never ends on its own, so a
    /// session ends only through "exit".
    /// </summary>
    public override string? ReadLine() => _lines.Take();
}
