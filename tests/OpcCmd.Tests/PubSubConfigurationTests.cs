using System.Text;
using Xunit;
using static OpcCmd.Tests.UABinaryConfigurationEncoder;

namespace OpcCmd.Tests;

/// <summary>Loading a UA Binary PubSub configuration and browsing it (P1).</summary>
public class PubSubConfigurationTests
{
    /// <summary>
    /// Transport profile URIs written into the two connections of the file.
    /// </summary>
    private const string Udp = "http://opcfoundation.org/UA-Profile/Transport/pubsub-udp-uadp";
    private const string Mqtt = "http://opcfoundation.org/UA-Profile/Transport/pubsub-mqtt-uadp";

    /// <summary>Two connections with writer groups and writers, two published datasets, one of them in a folder.</summary>
    internal static readonly string ConfigurationFile = WriteFile("cfg.uabinary", File(
        [
            new("Simple", null, [new("BoolToggle", 1), new("Int32", 6)], [2258, 2259]),
            new("Line1Data", ["Plant", "Line1"], [new("Temperature", 11)], [2256]),
        ],
        [
            new("UDP1", (ushort)30, Udp, "opc.udp://239.0.0.1:4840",
                [new("WG1", 1, 100, null, [new("W1", 1, "Simple"), new("W2", 2, "Line1Data")])]),
            new("MQTT1", "pub2", Mqtt, "mqtt://localhost:1883",
                [new("WG2", 2, 500, "opcuademo/uadp", [new("W3", 3, "Simple")])]),
        ]));

    /// <summary>
    /// Overwrites a file of the same name in Cli.Home, so each distinct content needs a name of its
    /// own.
    /// </summary>
    private static string WriteFile(string name, byte[] content)
    {
        var path = Path.Combine(Cli.Home, name);
        System.IO.File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// The command is split on single spaces, so none of its arguments can contain a space. The
    /// file is loaded again on every call.
    /// </summary>
    internal static (int ExitCode, string Output) Load(string file, string command) =>
        Cli.Run(["uaPublishSubscribeClient", "loadUABinaryConfiguration", file, .. command.Split(' ')]);

    [Fact]
    public void BrowseTreeShowsTheFile()
    {
        var (exitCode, output) = Load(ConfigurationFile, "browseTree");
        Assert.Equal(0, exitCode);
        // Connections come first, then folders, then root datasets. Simple comes after the Plant
        // folder in the output even though the file lists it first.
        Assert.Contains("""
            Connection: UDP1
              WriterGroup: WG1
                DataSetWriter: W1
                DataSetWriter: W2
            Connection: MQTT1
              WriterGroup: WG2
                DataSetWriter: W3
            DataSetFolder: Plant
              DataSetFolder: Line1
                PublishedDataSet: Line1Data
            PublishedDataSet: Simple
            """.ReplaceLineEndings(), output);
        // With the type filter, connections are left out and each dataset gets a Comment line
        // built from its metadata.
        output = Load(ConfigurationFile, "bt -tnt PublishedDataSet,Comment").Output;
        Assert.Contains("PublishedDataSet: Line1Data" + Environment.NewLine + "  Comment: Line1Data (version 1.0), 1 field(s): Temperature Double", output);
        Assert.DoesNotContain("Connection", output);
    }

    [Theory]
    [InlineData("listConnectionNames", "UDP1|MQTT1")]
    [InlineData("lwgn MQTT1", "WG2")]
    [InlineData("listDataSetWriterNames UDP1 WG1", "W1|W2")]
    [InlineData("listPublishedDataSetNames -r", "Simple|Line1Data")]
    [InlineData("listDataSetFolderNames /Plant", "Line1")]
    [InlineData("listDataSetWriterLocators Simple", "UDP1/WG1/W1|MQTT1/WG2/W3")]
    [InlineData("browseConnections", "Address: opc.udp://239.0.0.1:4840; ConnectionProperties: {}; TransportSettings: (null); WriterGroups: WG1;")]
    [InlineData("browseWriterGroups MQTT1", "TransportSettings: BrokerWriterGroupTransportDataType {QueueName=opcuademo/uadp;")]
    [InlineData("browseDataSetWriters UDP1 WG1", "Name: W2; Enabled: True; DataSetWriterId: 2;")]
    [InlineData("browsePublishedDataSets /Plant -r", "Name: Line1Data; DataSetFolder: {Plant, Line1}")]
    [InlineData("getConnectionElement MQTT1 --!extract PublisherId", "pub2")]
    [InlineData("getWriterGroupElement UDP1 WG1", "NetworkMessageContentMask=PublisherId, GroupHeader, PayloadHeader")]
    [InlineData("getDataSetWriterElement MQTT1 WG2 W3 --!extract MessageSettings", "DataSetMessageContentMask=Timestamp, SequenceNumber")]
    [InlineData("getPublishedDataSetElement Simple --!extract DataSetMetaData", "Simple (version 1.0), 2 field(s): BoolToggle Boolean, Int32 Int32")]
    [InlineData("getPublishedDataSetSourceElement Line1Data /Plant/Line1", "PublishedDataItems: i=2256 (attribute 13, 250 ms)")]
    [InlineData("getPubSubConfigurationElement", "Connections                              UDP1, MQTT1")]
    public void ConfigurationCommandsGiveTheFileContent(string command, string expected)
    {
        // Expected holds several fragments separated by "|". Each fragment must appear, in any
        // order, and no failure marker may appear.
        var (exitCode, output) = Load(ConfigurationFile, command);
        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("***", output);
        foreach (var line in expected.Split('|'))
            Assert.Contains(line, output);
    }

    [Theory]
    [InlineData("getConnectionElement Nope", "The PubSub configuration has no connection named \"Nope\".")]
    [InlineData("browseDataSetWriters UDP1 WG2", "The connection \"UDP1\" has no writer group named \"WG2\".")]
    [InlineData("getPublishedDataSetElement Line1Data", "There is no published dataset named \"Line1Data\" in the dataset folder /. It is in the folder /Plant/Line1.")]
    [InlineData("listPublishedDataSetNames /Plant/Nope", "There is no dataset folder /Plant/Nope.")]
    public void UnknownNamesFail(string command, string message)
    {
        // Only the message is checked here; the exit code is not.
        var (_, output) = Load(ConfigurationFile, command);
        Assert.Contains("*** Failure: " + message, output);
    }

    [Fact]
    public void ConfigurationIsLoadedOnceInteractively()
    {
        // The configuration is loaded once, and the later lines run against it under the
        // uaPubSubConfiguration> prompt until exit.
        var (exitCode, output) = Cli.RunWithInput(
            $"uapsc luabc {ConfigurationFile}\nlistPublishedDataSetNames\nldsfn\nexit\n", "-i", "-as", "false");
        Assert.Equal(0, exitCode);
        // ReplaceLineEndings turns the "\n" into the platform newline, so the check also holds
        // where lines end in "\r\n".
        Assert.Contains("uaPubSubConfiguration> Listing published dataset names...\nSimple\nuaPubSubConfiguration> ".ReplaceLineEndings(), output);
        Assert.Contains("Listing dataset folder names...\nPlant\n".ReplaceLineEndings(), output);
    }

    /// <summary>A file of one dataset "D" and one connection "C" (PublisherId Byte 7), encoded by hand.</summary>
    [Fact]
    public void HandEncodedFileIsDecoded()
    {
        // The sizes in both extension object headers count the bytes that follow them. Changing
        // any field below means updating both sizes.
        var bytes = Convert.FromHexString(
                "01003E3C01B0000000" + // extension object: UABinaryFileDataType (i=15422), binary, 176 bytes
                "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF" + "FFFFFFFF" + "FFFFFFFF" + // schema header, SchemaLocation, FileHeader
                "16" + "0100A252018E000000" + // Body: variant of extension object PubSubConfigurationDataType (i=21154), 142 bytes
                "01000000" + "0100000044" + "FFFFFFFF" + // 1 published dataset: "D", in the root folder
                "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF" + "FFFFFFFF00FFFFFFFF" + new string('0', 48) + // metadata: no fields
                "FFFFFFFF" + "000000" + // no extension fields, no source
                "01000000" + "0100000043" + "01" + "0307" + "FFFFFFFF" + // 1 connection: "C", enabled, Byte 7, no profile
                "0100A052" + "01" + "20000000" + "FFFFFFFF" + "18000000") // address: NetworkAddressUrlDataType (i=21152), 32 bytes
            .Concat(Encoding.ASCII.GetBytes("opc.udp://127.0.0.1:4840"))
            .Concat(Convert.FromHexString("FFFFFFFF" + "000000" + "FFFFFFFFFFFFFFFF" + "01")).ToArray();
        var file = WriteFile("hand.uabinary", bytes);
        // The surrounding newlines make this match a whole line "C", not the letter inside other
        // text.
        Assert.Contains(Environment.NewLine + "C" + Environment.NewLine, Load(file, "listConnectionNames").Output);
        Assert.Contains("PublisherId                              7", Load(file, "getConnectionElement C").Output);
        Assert.Contains("opc.udp://127.0.0.1:4840", Load(file, "gce C --!extract Address").Output);
        Assert.Contains(Environment.NewLine + "D" + Environment.NewLine, Load(file, "listPublishedDataSetNames").Output);
    }

    [Theory]
    [InlineData("truncated", "The UA Binary data ends unexpectedly")]
    [InlineData("text", "Unknown node ID encoding")]
    [InlineData("metadata", "It holds a structure of encoding ID i=124, not a UABinaryFileDataType")]
    [InlineData("trailing", "1 byte(s) follow the encoded structure.")]
    [InlineData("missing", "Could not find file")]
    public void FileThatIsNoConfigurationFails(string kind, string message)
    {
        var good = System.IO.File.ReadAllBytes(ConfigurationFile);
        // For "missing" the path is never written. Every other kind writes its own broken file.
        var file = kind == "missing" ? Path.Combine(Cli.Home, "missing.uabinary") : WriteFile(kind + ".uabinary", kind switch
        {
            "truncated" => good[..^20],
            "text" => Encoding.ASCII.GetBytes("<PubSubConfiguration/>"),
            "metadata" => new UABinaryConfigurationEncoder().ExtensionObject(124, m => m.Int32(-1)).ToArray(),
            _ => [.. good, 0],
        });
        var (exitCode, output) = Load(file, "listConnectionNames");
        // A file that cannot be loaded must give exit code 1 and name the file in the message.
        Assert.Equal(1, exitCode);
        Assert.Contains($"*** The file \"{file}\" could not be loaded.", output);
        Assert.Contains(message, output);
    }
}
