using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using MQTTnet;
using MQTTnet.Server;
using OpcLabs.EasyOpc.UA;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>The PubSub subscriber and sniffer (P2, P3) over UDP and MQTT, with the messages the tests publish.</summary>
public class SubscriberTests
{
    [Fact]
    public void SubscribeDataSetPrintsFieldsOfEachMessage()
    {
        // Writer ID 62541 is above 32767, so reading it as signed would print a negative ID.
        var output = RunUdp(new[] { "uaSubscriber", "subscribeDataSet" }, Array.Empty<string>(),
            Uadp.Network((ushort)30, 1, (62541, Uadp.KeyFrame(5, 42, "abc")), (7, Uadp.KeyFrame(5, true))));
        Assert.Contains("Dataset handle: 1", output);
        Assert.Contains("PublisherId=[UInt16]30, WriterGroupId=1, DataSetWriterId=62541, KeyFrame, #5: 2 field(s)", output);
        Assert.Matches(@"#0 +42\s+#1 +abc", output);
        Assert.Contains("DataSetWriterId=7, KeyFrame, #5: 1 field(s)", output);
        Assert.Contains("Unsubscribing dataset (dataset handle 1)...", output);
        // The two dataset messages give two headers, and both are distinct.
        Assert.Matches(@"Dataset header statistics:\s+HeaderCount +2\s+DistinctHeaderCount +2", output);
    }

    [Theory]
    [InlineData("-pi [UInt16]30", "[UInt16]30", "[UInt16]31")]
    [InlineData("-dswi 2", "DataSetWriterId=2", "DataSetWriterId=1,")]
    [InlineData("--OriginPattern 127.0.0.*", "[UInt16]31", null)]
    [InlineData("-!op View=[ViewOptions]Cls", "[UInt16]31", null)]
    public void FiltersSelectMessages(string options, string? shown, string? notShown)
    {
        // Three dataset messages: writers 1 and 2 of publisher 30, and writer 1 of publisher 31.
        var output = RunUdp(new[] { "uas", "sds" }, options.Split(' '),
            Uadp.Network((ushort)30, 1, (1, Uadp.KeyFrame(1, 10)), (2, Uadp.KeyFrame(1, 20))),
            Uadp.Network((ushort)31, 1, (1, Uadp.KeyFrame(1, 30))));
        if (shown is not null)
            Assert.Contains(shown, output);
        if (notShown is not null)
            Assert.DoesNotContain(notShown, output);
    }

    [Fact]
    public void SubscribeDataSetFieldPrintsOneField()
    {
        // "#1" selects the second field by position, so the first field's 1.5 must not appear.
        var output = RunUdp(new[] { "uas", "subscribeDataSetField" }, new[] { "-pi", "[UInt16]30", "-fn", "#1" },
            Uadp.Network((ushort)30, 1, (3, Uadp.KeyFrame(9, 1.5, "second"))));
        Assert.Contains("Field handle: 1", output);
        Assert.Contains("DataSetField: #1 = second (Origin=127.0.0.1:", output);
        Assert.DoesNotContain("1.5", output);
        Assert.Contains("Unsubscribing dataset field (field handle 1)...", output);
    }

    /// <summary>Hand-checked UADP messages (OPC UA Part 14, 7.2.4).</summary>
    [Theory]
    // Byte publisher ID (no extended flags); one dataset message in DataValue encoding: Double 1.5 with BadOutOfRange.
    [InlineData("11 07 05 01 00 03 0B 00 00 00 00 00 00 F8 3F 00 00 3C 80", "PublisherId=[Byte]7", @"#0 +1.5 \{BadOutOfRange\}")]
    // String publisher ID; a delta frame with field 3 (Int32 7).
    [InlineData("91 04 02 00 00 00 50 31 81 01 01 00 03 00 06 07 00 00 00", "PublisherId=[String]P1, DeltaFrame", "#3 +7")]
    // UInt32 publisher ID; a keep-alive message.
    [InlineData("91 02 05 00 00 00 81 03", "PublisherId=[UInt32]5, KeepAlive: no data", null)]
    // UInt64 publisher ID; an Int32 array variant.
    [InlineData("91 03 09 00 00 00 00 00 00 00 01 01 00 86 02 00 00 00 01 00 00 00 02 00 00 00", "PublisherId=[UInt64]9", @"#0 +\{1, 2\}")]
    // RawData fields need the metadata.
    [InlineData("11 07 03 2A 00 00 00", "*** Failure: The fields are in RawData encoding, which cannot be decoded without the dataset metadata.", null)]
    // Security header: not decoded.
    [InlineData("91 11 1E 00 00", "*** Failure: The network message is secured", null)]
    public void UadpMessagesAreDecoded(string hex, string expected, string? expectedPattern)
    {
        var output = RunUdp(new[] { "uas", "sds" }, Array.Empty<string>(), Convert.FromHexString(hex.Replace(" ", "")));
        Assert.Contains(expected, output);
        if (expectedPattern is not null)
            Assert.Matches(expectedPattern, output);
    }

    [Fact]
    public void SnifferShowsTransportAndNetworkMessagesAndUndecodableData()
    {
        var message = Uadp.Network((ushort)30, 1, (1, Uadp.KeyFrame(1, 10)));
        var output = RunUdp(new[] { "uas", "gs", "uapss", "sc" },
            new[] { "-ct", "TransportMessage,NetworkMessage", "--ShowCaptureData", "-a", "OriginStatistics,PublisherStatistics" },
            message, Encoding.ASCII.GetBytes("hello"));
        Assert.Contains("Capture handle: 1", output);
        Assert.Contains($"Capture: TransportMessage, Origin=127.0.0.1:", output);
        // BitConverter gives "F1-01-…", and replacing the dashes gives the space-separated form
        // the command prints.
        Assert.Contains("Byte[]: " + BitConverter.ToString(message).Replace('-', ' '), output);
        Assert.Contains("Capture: NetworkMessage, Origin=127.0.0.1:", output);
        Assert.Contains("UANetworkMessage: UADP ua-data, PublisherId=[UInt16]30, WriterGroupId=1", output);
        // The first byte of "hello" is 0x68, and its low four bits give version 8.
        Assert.Contains("*** Failure: This is not a UADP network message (version 8; 1 is expected).", output);
        Assert.Contains("Byte[]: 68 65 6C 6C 6F", output);
        Assert.Contains("Unsubscribing capture (capture handle 1)...", output);
        // Each of the two datagrams is captured once as a transport message and once as a network
        // message: 2 × 2 = 4 from one origin.
        Assert.Matches(@"Origin statistics:\s+127\.0\.0\.1:\d+ +4 \(", output);
        // Only the UADP network message carries a publisher ID. The other three captures (both
        // transport messages and the undecodable "hello") count under (none).
        Assert.Matches(@"Publisher statistics:\s+\(none\) +3 \([^\n]*\n\s+\[UInt16\]30 +1 \(", output);
    }

    [Fact]
    public void SubscribeDataSetOverMqttJson()
    {
        var json = """
            {"MessageId":"1","MessageType":"ua-data","PublisherId":"30","Messages":[
              {"DataSetWriterId":4,"SequenceNumber":12,"MessageType":"ua-keyframe","Payload":{"Temperature":21.5,"Name":"pump"}}]}
            """;
        // The filter [UInt16]30 still admits the JSON publisher ID "30", which is printed as a
        // String, as the expected line shows.
        var output = RunMqtt(new[] { "uas", "sds" }, new[] { "opcuademo/json", "-ctpn", "MqttJson", "-pi", "[UInt16]30" },
            ("opcuademo/json", Encoding.UTF8.GetBytes(json)));
        Assert.Contains("Origin=opcuademo/json, JSON, PublisherId=[String]30, DataSetWriterId=4, KeyFrame, #12: 2 field(s)", output);
        Assert.Matches(@"Temperature +21.5\s+Name +pump", output);
    }

    /// <summary>JSON messages (OPC UA Part 14, 7.2.5), told from UADP by their first character.</summary>
    [Theory]
    [InlineData("""{"MessageType":"ua-data","PublisherId":"P","Messages":[{"DataSetWriterId":1,"Payload":{"a":{"Type":6,"Body":5},"b":[1,2]}}]}""",
        @"a +5\s+b +\{1, 2\}")]
    [InlineData("""{"DataSetWriterId":2,"PublisherId":"Q","Payload":{"v":{"Value":1,"StatusCode":{"Code":2151415808},"SourceTimestamp":"2024-01-02T03:04:05Z"}}}""",
        @"PublisherId=\[String\]Q, DataSetWriterId=2[^\n]*\n[^\n]*\n\s+v +1 \{BadOutOfRange\} @2024-01-02T03:04:05.0000000Z")]
    [InlineData("""[{"DataSetWriterId":3,"MessageType":"ua-keepalive"}]""", @"DataSetWriterId=3, KeepAlive: no data")]
    [InlineData("""{"MessageType":"ua-data","Messages":[{"Payload":5}]}""", @"\*\*\* Failure: The JSON dataset message cannot be decoded: The dataset message has no ""Payload"" object.")]
    [InlineData("{ not json", @"\*\*\* Failure: The message is not valid JSON")]
    public void JsonMessagesAreDecoded(string json, string expectedPattern)
    {
        var output = RunMqtt(new[] { "uas", "sds" }, new[] { "t/json" }, ("t/json", Encoding.UTF8.GetBytes(json)));
        Assert.Matches(expectedPattern, output);
    }

    [Fact]
    public void SnifferOverMqttCountsDistinctHeaders()
    {
        var message = Uadp.Network((ushort)30, 1, (1, Uadp.KeyFrame(1, 10)));
        var output = RunMqtt(new[] { "uas", "gs", "uapss", "sc" }, new[] { "#", "--DistinctHeadersOnly" },
            ("a/uadp", message), ("a/uadp", message), ("b/uadp", message));
        // With DistinctHeadersOnly no per-capture lines are printed, only the distinct headers.
        Assert.DoesNotContain("Capture: ", output);
        // Each of the three messages gives a network message header and a dataset message header,
        // 6 in all. The two topics are different origins, so 2 distinct headers per topic give 4.
        Assert.Equal(4, output.Split("Distinct header: ").Length - 1);
        Assert.Contains("Distinct header: DataSetMessage, Origin=b/uadp, UADP, PublisherId=[UInt16]30, WriterGroupId=1, DataSetWriterId=1, KeyFrame", output);
        Assert.Matches(@"Capture header statistics:\s+HeaderCount +6\s+DistinctHeaderCount +4", output);
    }

    [Theory]
    [InlineData("opc.eth://FF-FF-FF-FF-FF-FF", "*** The Ethernet transport (opc.eth) is not supported")]
    [InlineData("-rpfru no-such-file.uabinary -pdsn Simple", "*** Could not find file")]
    [InlineData("-rpeu opc.tcp://localhost:{port} -cn UDP1", "*** BadConnectionRejected: Cannot connect to opc.tcp://localhost:")]
    [InlineData("-cn UDP1 -wgn G", "*** Connection, writer group, dataset writer and published dataset names need a publisher configuration")]
    [InlineData("-pi [UInt16]1", "*** No connection address is given")]
    [InlineData("http://localhost", "*** The scheme of \"http://localhost\" is not a PubSub transport")]
    [InlineData("opc.udp://127.0.0.1:4840 -ctpn MqttJson", "*** The transport profile MqttJson does not fit the address")]
    [InlineData("opc.udp://127.0.0.1:4840 -pi [Int32]5", "*** A publisher Id must be a Byte, UInt16, UInt32, UInt64 or String")]
    [InlineData("mqtt://127.0.0.1:{port} t", "*** Cannot subscribe to the MQTT broker at 127.0.0.1:")]
    public void WrongSubscriptionsFailClearly(string arguments, string expected)
    {
        // Nothing listens on a port that was free a moment ago, so the server and broker cases
        // fail to connect.
        var args = arguments.Replace("{port}", UAServerTests.FreePort().ToString()).Split(' ');
        var (exitCode, output) = Cli.Run(new[] { "uas", "sds" }.Concat(args).Append("!wait").Append("00:00:01").ToArray());
        Assert.Equal(1, exitCode);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void PluginsManagement()
    {
        var (exitCode, output) = Cli.Run("uaSubscriber", "plugins");
        Assert.Equal(0, exitCode);
        Assert.Contains("MqttTransport", output);
        (exitCode, output) = Cli.Run("uas", "manage", "plugins");
        Assert.Equal(0, exitCode);
        Assert.Contains("UdpTransport", output);
    }

    [Fact]
    public void LogicalNamesResolveThroughAConfigurationFileOrServer()
    {
        var port = FreeUdpPort();
        var file = Path.Combine(Cli.Home, "publisher.uabinary");
        File.WriteAllBytes(file, UABinaryConfigurationEncoder.File(
            new[] { new UABinaryConfigurationEncoder.DataSet("Simple", null, new[] { new UABinaryConfigurationEncoder.Field("Counter", 6) }, new ushort[] { 2258 }) },
            new[] { new UABinaryConfigurationEncoder.Connection("UDP1", (ushort)30, "http://opcfoundation.org/UA-Profile/Transport/pubsub-udp-uadp",
                $"opc.udp://127.0.0.1:{port}", new[] { new UABinaryConfigurationEncoder.WriterGroup("WG1", 1, 100, null,
                    new[] { new UABinaryConfigurationEncoder.Writer("W1", 4, "Simple") }) }) }));
        var url = $"opc.tcp://localhost:{UAServerTests.FreePort()}";
        var server = new EasyUAServer(new ConfigurationBuilder().AddInMemoryCollection([new("PubSubConfigurationFile", file)]).Build())
            { EndpointUrlString = url };
        server.Start();
        try
        {
            // The same names are resolved once from the configuration file and once from the
            // running server, which loads the same file.
            foreach (var resolver in new[] { new[] { "-rpfru", file, "-pdsn", "Simple" }, new[] { "-rpeu", url, "-cn", "UDP1", "-dswn", "W1" } })
            {
                var output = RunWhile(new[] { "uas", "sds" }.Concat(resolver).ToArray(),
                    () => SendWhenListening(port, Uadp.Network((ushort)30, 1, (4, Uadp.KeyFrame(1, 42)), (5, Uadp.KeyFrame(1, 43)))));
                Assert.Matches(@"Counter +42", output);
                // Only writer 4 is configured, so writer 5's value 43 must appear under neither
                // the configured field name nor a positional one.
                Assert.DoesNotMatch(@"(Counter|#0) +43", output);
            }
        }
        finally
        {
            // Stopped in finally so a failed assertion does not leave the server holding its port.
            server.Stop();
        }
        Assert.Contains("No dataset writer of the publisher configuration fits",
            Cli.Run("uas", "sds", "-rpfru", file, "-pdsn", "Other").Output);
    }

    /// <summary>Runs the command on a free UDP port of 127.0.0.1 for a second and sends the datagrams once it listens.</summary>
    private static string RunUdp(string[] command, string[] options, params byte[][] datagrams)
    {
        var port = FreeUdpPort();
        return RunWhile(command.Append($"opc.udp://127.0.0.1:{port}").Concat(options).ToArray(), () => SendWhenListening(port, datagrams));
    }

    /// <summary>A UDP port of 127.0.0.1 that is free now.</summary>
    private static int FreeUdpPort()
    {
        // Binding port 0 lets the OS pick a free port, and disposing the client releases it.
        // Another process could take the port before the command binds it.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>Sends the datagrams to the UDP port of 127.0.0.1 once something listens on it.</summary>
    private static void SendWhenListening(int port, params byte[][] datagrams)
    {
        // A datagram sent before the command binds the port is lost, so sending waits until the
        // port shows as an active UDP listener.
        Wait(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port));
        using var sender = new UdpClient();
        foreach (var datagram in datagrams)
            sender.Send(datagram, new IPEndPoint(IPAddress.Loopback, port));
    }

    /// <summary>Runs the command against an MQTT broker in the test and publishes the messages once it has subscribed.</summary>
    private static string RunMqtt(string[] command, string[] options, params (string Topic, byte[] Payload)[] messages)
    {
        var port = UAServerTests.FreePort();
        using var server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        var subscribed = false;
        // The broker does not keep these injected messages for later subscribers, so they are
        // injected only after the command has subscribed.
        server.ClientSubscribedTopicAsync += _ => Task.FromResult(subscribed = true);
        server.StartAsync().GetAwaiter().GetResult();
        return RunWhile(command.Append($"mqtt://127.0.0.1:{port}").Concat(options).ToArray(), () =>
        {
            Wait(() => subscribed);
            foreach (var (topic, payload) in messages)
                server.InjectApplicationMessage(new InjectedMqttApplicationMessage(
                    new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build()) { SenderClientId = "test" })
                    .GetAwaiter().GetResult();
        });
    }

    /// <summary>
    /// Runs the command for one second on a worker thread while this thread publishes, so sending
    /// can begin as soon as the command listens. The exit code must be 0, and the output becomes
    /// the assertion message so a failure shows what the command printed.
    /// </summary>
    private static string RunWhile(string[] args, Action publish)
    {
        // Stays at -1 and empty only if the worker never sets it, which then fails the exit code
        // check.
        var result = (ExitCode: -1, Output: "");
        var thread = new Thread(() => result = Cli.Run(args.Append("!wait").Append("00:00:01").ToArray()));
        thread.Start();
        publish();
        thread.Join();
        Assert.True(result.ExitCode == 0, result.Output);
        return result.Output;
    }

    private static void Wait(Func<bool> condition)
    {
        // Polls for at most 200 × 25 ms = 5 s. On a timeout it returns silently and the caller
        // sends anyway, so a command that never starts listening fails on its output, not here.
        for (var i = 0; i < 200 && !condition(); i++)
            Thread.Sleep(25);
    }

    /// <summary>A small UADP encoder: network messages with a publisher ID, a writer group and a payload header.</summary>
    private static class Uadp
    {
        public static byte[] Network(object publisherId, ushort writerGroupId, params (ushort WriterId, byte[] Message)[] dataSets)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)0xF1); // version 1, PublisherId, GroupHeader, PayloadHeader, ExtendedFlags1
            // Publisher ID type for ExtendedFlags1: Byte 0, UInt16 1, UInt32 2, UInt64 3, anything
            // else 4 (String). Callers must box the exact type, hence casts such as (ushort)30.
            writer.Write((byte)(publisherId switch { byte => 0, ushort => 1, uint => 2, ulong => 3, _ => 4 }));
            Write(writer, publisherId);
            writer.Write((byte)0x01); // GroupFlags: WriterGroupId
            writer.Write(writerGroupId);
            // The message count is one byte, so there can be at most 255 dataset messages.
            writer.Write((byte)dataSets.Length);
            foreach (var dataSet in dataSets)
                writer.Write(dataSet.WriterId);
            // Sizes are written only when there are several dataset messages, since a single
            // message needs none. Each size is a UInt16, so a message must stay under 65536 bytes.
            if (dataSets.Length > 1)
                foreach (var dataSet in dataSets)
                    writer.Write((ushort)dataSet.Message.Length);
            foreach (var dataSet in dataSets)
                writer.Write(dataSet.Message);
            return stream.ToArray();
        }

        /// <summary>A valid key frame with a sequence number and the fields as variants.</summary>
        public static byte[] KeyFrame(ushort sequenceNumber, params object[] fields)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)0x09); // valid, variant encoding, SequenceNumber
            writer.Write(sequenceNumber);
            writer.Write((ushort)fields.Length);
            foreach (var field in fields)
            {
                // OPC UA built-in type IDs: Boolean 1, Int32 6, Double 11, String 12. Any other
                // field type is tagged String.
                writer.Write((byte)(field switch { bool => 1, int => 6, double => 11, _ => 12 }));
                Write(writer, field);
            }
            return stream.ToArray();
        }

        private static void Write(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case string text:
                    // The length prefix is the UTF-8 byte count, not the character count, as an
                    // Int32. BinaryWriter writes little-endian, as UA Binary needs.
                    writer.Write(Encoding.UTF8.GetByteCount(text));
                    writer.Write(Encoding.UTF8.GetBytes(text));
                    break;
                case bool b: writer.Write(b); break;
                case byte b: writer.Write(b); break;
                case ushort u: writer.Write(u); break;
                case uint u: writer.Write(u); break;
                case ulong u: writer.Write(u); break;
                case int i: writer.Write(i); break;
                case double d: writer.Write(d); break;
            }
        }
    }
}
