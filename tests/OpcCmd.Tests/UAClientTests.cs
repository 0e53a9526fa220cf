using Microsoft.Extensions.Configuration;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.OperationModel;
using UAServerDemoLibrary;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>The program's server (Console, Data and Demo nodes) on a free port, for the client tests.</summary>
public sealed class UAServerFixture : IDisposable
{
    /// <summary>
    /// The server listens on Url from the end of this constructor until Dispose. All tests of the
    /// class share it, so a test that changes its settings must restore them.
    /// </summary>
    public UAServerFixture()
    {
        // Url can be read here because the Port initializer runs before the constructor body.
        Server = new EasyUAServer(new ConfigurationBuilder().Build()) { EndpointUrlString = Url };
        ConsoleNodes.AddToParent(Server.Objects);
        DataNodes.AddToParent(Server.Objects);
        DemoNodes.AddToParent(Server.Objects);
        Server.Start();
    }

    /// <summary>
    /// Each fixture takes a port the system has just handed out, so the fixtures of several classes
    /// do not collide.
    /// </summary>
    public int Port { get; } = UAServerTests.FreePort();
    public string Url => $"opc.tcp://localhost:{Port}";
    public EasyUAServer Server { get; }

    public void Dispose() => Server.Stop();
}

/// <summary>The OPC UA client commands against the program's own server (C1–C9, S6).</summary>
public class UAClientTests(UAServerFixture fixture) : IClassFixture<UAServerFixture>
{
    /// <summary>
    /// Arguments are split on single spaces, so no argument may contain a space. That is why the
    /// written string is "hello,server" and not two words.
    /// </summary>
    private (int ExitCode, string Output) Run(string commandLine) =>
        Cli.Run(commandLine.Replace("{url}", fixture.Url).Replace("{port}", fixture.Port.ToString()).Split(' '));

    [Theory]
    [InlineData("uaClient read {url} i=2255", "{http://opcfoundation.org/UA/, urn:", "{String[]}")]
    [InlineData("uac r {url} --NodeStandardName Server_ServerStatus_CurrentTime -v", "Reading value...", "20")]
    [InlineData("uaClient read {url} ns=1;s=Data/Double multiple --attributeId *", "(total 27)", "ns=1;s=Data/Double {UANodeId}", "i=11 {UANodeId}")]
    [InlineData("uaClient read {url} i=2255 Value 0", "{http://opcfoundation.org/UA/} {String[]}")]
    [InlineData("uaClient write {url} ns=1;s=Console/WriteLine [String]hello,server", "hello,server", "(False, False)")]
    [InlineData("uaClient browse {url}", "Objects -> i=85 (Object)", "Types -> i=86 (Object)")]
    [InlineData("uaClient browse {url} --tree", "    WriteLine -> ns=1;s=Console/WriteLine (Variable)", "  Server -> i=2253")]
    [InlineData("uaClient browse {url} -nsn TypesFolder -rti i=35 -rti i=45 --tree", "          HasComponent -> i=47 (ReferenceType)")]
    [InlineData("uaClient waitForValue {url} ns=1;s=Demo/Random --timeout 5000", "Waiting for value...", "0.")]
    [InlineData("uaClient discover localEndpoints {url}", "{url} SecurityNone http://opcfoundation.org/UA/SecurityPolicy#None")]
    [InlineData("uaClient discover localApplications localhost:{port}", "[urn:", "Server at {url}")]
    [InlineData("uaClient discover networkServers localhost:{port}", "at {url} (DA)")]
    [InlineData("uaClient connectionTest {url}", "the server state is 0", "Success: True")]
    [InlineData("uaClient collectSoftwareInfo {url}", "BuildInfo.ProductName", "Server.NamespaceArray                    http://opcfoundation.org/UA/, urn:")]
    [InlineData("uaClient -cm read {url} i=2259 -eams SecurityNone -eu root:secret", "ServerConditionChanged: {url} Connected", "0 {Int32}")]
    [InlineData("uaClient manage plugins", "(none)")]
    [InlineData("uaClient getService licenseInfo", "no licence found")]
    [InlineData("uaClient getService uaClientServerApplication getApplicationElement", "(ClientAndServer)")]
    public void CommandShowsItsResult(string commandLine, params string[] expected)
    {
        var (exitCode, output) = Run(commandLine);
        Assert.Equal(0, exitCode);
        // Expected texts may contain {url} too, and it is replaced by the same endpoint the
        // command used.
        foreach (var text in expected)
            Assert.Contains(text.Replace("{url}", fixture.Url), output);
    }

    [Theory]
    [InlineData("uaClient read {url} ns=1;s=NoSuchNode", "BadNodeIdUnknown")]
    [InlineData("uaClient read {url} i=2255 -eams SecurityNone", "BadSecurityModeRejected")] // the server offers SignAndEncrypt only
    [InlineData("uaClient write {url} ns=1;s=Data/Int32 [String]5", "BadTypeMismatch")]
    [InlineData("uaClient write {url} ns=1;s=Data/Int32Array [Int32[]]{1,2} Value 9:10", "BadIndexRangeNoData")]
    [InlineData("uaClient call {url} i=2253 i=11492 [UInt32]4711", "BadSubscriptionIdInvalid")]
    [InlineData("uaClient waitForValue {url} ns=1;s=Console/Write --timeout 5000", "BadNotReadable")]
    [InlineData("uaClient connectionTest opc.tcp://localhost:1", "Success: False")]
    [InlineData("uaClient discover globalApplications {url}", "BadServiceUnsupported")]
    public void FailureIsReportedWithTheStatusOfTheServer(string commandLine, params string[] expected)
    {
        // The rejection of -eams SecurityNone needs a server that offers SignAndEncrypt only. The
        // finally block puts the shared server's modes back for the other tests of the class.
        var modes = fixture.Server.MessageSecurityModes;
        fixture.Server.MessageSecurityModes = UAMessageSecurityModes.SecuritySignAndEncrypt;
        try
        {
            var output = Run(commandLine).Output;
            foreach (var text in expected)
                Assert.Contains(text, output);
        }
        finally
        {
            fixture.Server.MessageSecurityModes = modes;
        }
    }

    [Fact]
    public void WrittenValueIsReadBack()
    {
        Run("uaClient write {url} ns=1;s=Data/String [String]written");
        Assert.Contains("written {String}", Run("uaClient read {url} ns=1;s=Data/String").Output);
        Run("uaClient write {url} ns=1;s=Data/Int32Array [Int32[]]{42,43,44} Value 2:4");
        // The range 2:4 writes three elements starting at index 2. Indexes 0 and 1 keep 0, giving
        // {0, 0, 42, 43, 44, 0, ...}.
        Assert.Contains("{0, 0, 42, 43, 44, 0", Run("uaClient read {url} ns=1;s=Data/Int32Array").Output);
        // The value has no [Type] prefix, so -vtc supplies its type.
        Run("uaClient write {url} ns=1;s=Data/Double 2.5 -vtc Double");
        Assert.Contains("2.5 {Double}", Run("uaClient read {url} ns=1;s=Data/Double").Output);
    }

    [Fact]
    public void BrowseFollowsTheDirectionsGiven()
    {
        var output = Run("uaClient browse {url} ns=1;s=Data").Output;
        Assert.Contains("Int32 -> ns=1;s=Data/Int32 (Variable)", output);
        // Without -bd only forward references ("->") are listed.
        Assert.DoesNotContain("<-", output);
        output = Run("uaClient browse {url} ns=1;s=Data -bd Inverse").Output;
        Assert.Contains("Objects <- i=85 (Object)", output);
        Assert.DoesNotContain("->", output);
    }

    [Fact]
    public void SubscribePrintsChangesUntilStopped()
    {
        var (exitCode, output) = Run("uaClient subscribe {url} i=2258 200 --Aggregates StateStatistics !wait 00:00:02");
        Assert.Equal(0, exitCode);
        // More than two parts after splitting means at least two notifications arrived within the
        // two seconds.
        Assert.True(output.Split("DataChangeNotification: [1] ").Length > 2, output);
        Assert.Contains("Unsubscribing data change (monitored item handle 1)...", output);
        Assert.Contains("State statistics:", output);
        output = Run("uaClient subscribe {url} ns=1;s=Demo/Ramp 100 multiple -r 2 !wait 00:00:01").Output;
        Assert.Contains("Monitored item handles: [", output);
        Assert.Contains("] (1) ", output);
        Assert.Contains("BadNodeIdUnknown", Run("uaClient subscribe {url} ns=1;s=NoSuchNode !wait 00:00:01").Output);
    }

    [Fact]
    public void CallGetMonitoredItemsOfAnotherClientsSubscription()
    {
        var client = new EasyUAClient();
        var handle = client.SubscribeMonitoredItem(new UAMonitoredItemArguments
        {
            EndpointDescriptor = new UAEndpointDescriptor(fixture.Url), NodeDescriptor = new UANodeDescriptor("i=2258"),
        }, null);
        try
        {
            // Single() needs exactly one subscription on the server, the one made just above. Any
            // test that leaves a subscription open breaks this lookup.
            var subscriptionId = fixture.Server.Subscriptions.Keys.Single();
            // The doubled braces give a literal {url}, which Run then replaces.
            var output = Run($"uaClient call {{url}} i=2253 i=11492 [UInt32]{subscriptionId}").Output;
            Assert.Contains("{1}", output);
            // The tripled braces give the handle wrapped in one pair of braces, e.g. "{5}" for
            // handle 5.
            Assert.Contains($"{{{handle}}}", output);
        }
        finally
        {
            client.UnsubscribeMonitoredItem(handle);
        }
    }

    [Fact]
    public void ConnectionLockAndNodeRegistrationLastUntilUndone()
    {
        // Lines run in order in one interactive session, so the lock gets handle 1 and the
        // registration gets handle 2. The last unlock of handle 1 comes after handle 1 was already
        // unlocked, so it reports that no such lock exists.
        var (exitCode, output) = Cli.RunWithInput(
            $"uaClient getService uaClientConnectionControl lockConnection {fixture.Url}\nuaClient gs uaccc unlockConnection 1\n" +
            $"uaClient gs uacnr registerNode {fixture.Url} ns=1;s=Data/Int32\nuaClient gs uacnr unregisterNode 2\n" +
            $"uaClient gs uacnr registerNode {fixture.Url} ns=1;s=NoSuchNode\nuaClient gs uaccc unlockConnection 1\nexit\n", "-i", "-as", "false");
        Assert.Equal(0, exitCode);
        Assert.Contains("Lock handle: 1", output);
        Assert.Contains("Registration handle: 2", output);
        Assert.Contains("Unregistering node (registration handle 2)...", output);
        Assert.Contains("BadNodeIdUnknown", output);
        Assert.Contains("There is no connection lock with handle 1.", output);
    }
}
