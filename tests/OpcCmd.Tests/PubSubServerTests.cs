using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using OpcLabs.EasyOpc.UA;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>Two servers: one given the PubSub settings in environment variables, one without them.</summary>
public sealed class PubSubServers : IDisposable
{
    /// <summary>
    /// Group2 sits in the folder Plant/Line1 and uses Aes256-CTR; Simple uses the default policy.
    /// The 2-second key lifetime is what GetSecurityKeysHandsOutTheKeyRing waits out.
    /// </summary>
    public static readonly (string Name, string Value)[] Settings =
    [
        ("PubSubConfigurationFile", PubSubConfigurationTests.ConfigurationFile),
        ("PubSubSecurityGroups", "Simple, Plant/Line1/Group2=Aes256-CTR"),
        ("PubSubSecurityKeyLifetime", "00:00:02"),
    ];

    private readonly EasyUAServer _server, _plainServer;

    public PubSubServers()
    {
        // Environment variables are process-wide. They are set before the first server reads them
        // and cleared in Dispose. The uaServer run in UaServerStartedWithTheSettingsServesThem
        // also takes them from here.
        foreach (var (name, value) in Settings)
            Environment.SetEnvironmentVariable(name, value);
        (Url, PlainUrl) = ($"opc.tcp://localhost:{UAServerTests.FreePort()}", $"opc.tcp://localhost:{UAServerTests.FreePort()}");
        // Only this server builds its configuration from the environment. The plain server gets an
        // empty configuration and so has no PubSub model.
        _server = new EasyUAServer(new ConfigurationBuilder().AddEnvironmentVariables().Build()) { EndpointUrlString = Url };
        _plainServer = new EasyUAServer(new ConfigurationBuilder().Build()) { EndpointUrlString = PlainUrl };
        _server.Start();
        _plainServer.Start();
    }

    public string Url { get; }
    public string PlainUrl { get; }

    public void Dispose()
    {
        _server.Stop();
        _plainServer.Stop();
        foreach (var (name, _) in Settings)
            Environment.SetEnvironmentVariable(name, null);
    }
}

/// <summary>PubSub through a server: its configuration (P4) and its security key service (P5).</summary>
public class PubSubServerTests(PubSubServers servers) : IClassFixture<PubSubServers>
{
    /// <summary>
    /// Split on single spaces, so no argument can contain a space.
    /// </summary>
    private static (int ExitCode, string Output) Run(string command) => Cli.Run(["uaPublishSubscribeClient", .. command.Split(' ')]);

    [Theory]
    [InlineData("hasConfigurationModel")]
    [InlineData("hasConfigurationFileNode")]
    [InlineData("hasSecurityKeyServiceModel")]
    public void HasChecksTellServersWithAndWithoutTheSettingsApart(string command)
    {
        // The check result is the last line of the output.
        Assert.EndsWith(Environment.NewLine + "True" + Environment.NewLine, Run($"{command} {servers.Url}").Output);
        Assert.EndsWith(Environment.NewLine + "False" + Environment.NewLine, Run($"{command} {servers.PlainUrl}").Output);
    }

    /// <summary>The settings reach uaServer from the environment (read over the transport: the server prints meanwhile).</summary>
    [Fact]
    public async Task UaServerStartedWithTheSettingsServesThem()
    {
        var url = $"opc.tcp://localhost:{UAServerTests.FreePort()}";
        // LongRunning gives the blocking CLI run a thread of its own. The server waits 2 seconds,
        // and the browse must finish within that time.
        var server = Task.Factory.StartNew(() => Cli.Run("uaServer", url, "start", "!wait", "00:00:02"), TaskCreationOptions.LongRunning);
        using (var client = UAServerTests.Connect(url))
        {
            // Browses forward over all reference types. The children must be the root folder and
            // root dataset of the configuration file.
            var references = client.Request("browse", new JsonObject
            {
                ["nodeId"] = "i=15443", ["forward"] = true, ["inverse"] = false, ["referenceTypeIds"] = new JsonArray(),
                ["includeSubtypes"] = true, ["nodeClasses"] = 0,
            })["references"]!.AsArray();
            // Order() makes the check independent of the order the server returns references in.
            Assert.Equal(["Plant", "Simple"], references.Select(r => (string)r!["displayName"]!).Order());
        }
        // Awaited after the client is closed. Exit code 0 means the wait ended normally.
        Assert.Equal(0, (await server).ExitCode);
    }

    [Fact]
    public void GetPublishSubscribeElementShowsTheObject()
    {
        var output = Run($"getPublishSubscribeElement {servers.Url}").Output;
        Assert.Contains("ConnectionNames                          {UDP1, MQTT1}", output);
        Assert.Contains("SupportedTransportProfiles               {http://opcfoundation.org/UA-Profile/Transport/pubsub-udp-uadp, ", output);
        Assert.Contains("HasSecurityKeyServiceModel               True", output);
    }

    /// <summary>Through the server's file node (Automatic) and its configuration model, as when the file is loaded.</summary>
    [Theory]
    [InlineData("", "browseTree")]
    [InlineData("-pscam ConfigurationFile ", "browseConnections")]
    [InlineData("-pscam InformationModel ", "listConnectionNames")]
    [InlineData("-pscam InformationModel ", "listDataSetWriterNames UDP1 WG1")]
    [InlineData("-pscam InformationModel ", "listPublishedDataSetNames -r")]
    [InlineData("-pscam InformationModel ", "listDataSetFolderNames /Plant")]
    [InlineData("-pscam InformationModel ", "listDataSetWriterLocators Simple")]
    public void AccessConfigurationGivesWhatTheFileHas(string method, string command)
    {
        // The method is either empty or ends in a space, so it joins the command directly.
        var (exitCode, output) = Run($"accessConfiguration {servers.Url} {method}{command}");
        Assert.Equal(0, exitCode);
        // The whole output must equal what loading the file directly gives, so any difference in
        // formatting between the two paths fails.
        Assert.Equal(PubSubConfigurationTests.Load(PubSubConfigurationTests.ConfigurationFile, command).Output, output);
    }

    [Theory]
    [InlineData("listSecurityGroupIds", "Simple")]
    [InlineData("listSecurityGroupIds /Plant -r", "Group2")]
    [InlineData("listSecurityGroupFolderNames /Plant", "Line1")]
    [InlineData("browseSecurityGroups -r", "SecurityGroupId: Group2; SecurityPolicyUri: http://opcfoundation.org/UA/SecurityPolicy#PubSub-Aes256-CTR; KeyLifetime: 00:00:02; MaxFutureKeyCount: 3;")]
    [InlineData("browseTree", "SecurityGroupFolder: Plant|  SecurityGroupFolder: Line1|    SecurityGroup: Group2|SecurityGroup: Simple")]
    [InlineData("getSecurityGroupElement Group2", "SecurityGroupFolder                      {Plant, Line1}")]
    public void SecurityKeyServiceShowsTheGroups(string command, string expected)
    {
        var (exitCode, output) = Run($"accessSecurityKeyService {servers.Url} {command}");
        Assert.Equal(0, exitCode);
        Assert.Contains(expected.Replace("|", Environment.NewLine), output);
    }

    /// <summary>
    /// Arguments are the group, then optionally a starting token id and a count. Every nonblank
    /// line after "Security keys:" is taken as one key.
    /// </summary>
    private (uint FirstTokenId, string[] Keys) GetSecurityKeys(string arguments)
    {
        var output = Run($"asks {servers.Url} getSecurityKeys {arguments}").Output;
        Assert.Contains("Security keys:", output);
        var keys = output[output.IndexOf("Security keys:", StringComparison.Ordinal)..].Split(Environment.NewLine)[1..]
            .Select(line => line.Trim()).Where(line => line != "").ToArray();
        return (uint.Parse(Regex.Match(output, @"FirstTokenId +(\d+)").Groups[1].Value), keys);
    }

    [Fact]
    public void GetSecurityKeysHandsOutTheKeyRing()
    {
        // Group2 (Aes256-CTR) keys are 68 * 2 = 136 characters long; Simple keys are 52 * 2 = 104.
        Assert.All(GetSecurityKeys("Group2").Keys, key => Assert.Equal(68 * 2, key.Length));
        var (current, keys) = GetSecurityKeys("Simple 0 2");
        Assert.Equal(2, keys.Length);
        Assert.All(keys, key => Assert.Equal(52 * 2, key.Length));
        // 100 ms past the 2 s lifetime, so the current token has moved on.
        Thread.Sleep(2100); // the key lifetime
        Assert.True(GetSecurityKeys("Simple").FirstTokenId > current);
        // Asking from the old token id must return exactly the key handed out before the rotation.
        var past = GetSecurityKeys($"Simple {current} 1");
        Assert.Equal((current, keys[0]), (past.FirstTokenId, past.Keys.Single()));
        // The key that was the next one before the rotation is served unchanged under token
        // current + 1.
        var next = GetSecurityKeys($"Simple {current + 1} 1");
        Assert.Equal((current + 1, keys[1]), (next.FirstTokenId, next.Keys.Single()));
    }

    [Theory]
    [InlineData("asks {0} getSecurityKeys Nope", "*** Failure: BadNotFound: The security group \"Nope\" is not known to the security key service.")]
    [InlineData("asks {0} getSecurityGroupElement Nope", "*** Failure: BadNotFound: The security group \"Nope\"")]
    [InlineData("asks {0} -eams SecurityNone getSecurityKeys Simple", "*** Failure: BadSecurityModeInsufficient:")]
    [InlineData("asks {0} listSecurityGroupFolderNames /Nope", "*** Failure: There is no security group folder /Nope.")]
    [InlineData("asks {1} listSecurityGroupIds", "*** Failure: BadNodeIdUnknown: The server at {1} has no PublishSubscribe object (i=14443).")]
    [InlineData("accessConfiguration {1} listConnectionNames", "*** BadNodeIdUnknown: The server at {1} has no PublishSubscribe object")]
    [InlineData("getPublishSubscribeElement", "*** Failure: The endpoint of the server must be given.")]
    [InlineData("hasConfigurationModel opc.tcp://localhost:{2}", "*** Failure: BadConnectionRejected: Cannot connect to opc.tcp://localhost:{2}")]
    public void ServiceErrorsAreReported(string command, string message)
    {
        // {0} is the server with the settings, {1} the plain server, and {2} a free port where
        // nothing listens.
        var port = UAServerTests.FreePort();
        var output = Run(string.Format(command, servers.Url, servers.PlainUrl, port)).Output;
        Assert.Contains(string.Format(message, servers.Url, servers.PlainUrl, port), output);
    }
}
