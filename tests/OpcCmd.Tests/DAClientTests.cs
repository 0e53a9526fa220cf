using System.Text.RegularExpressions;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>The OPC DA client against the simulated servers (D1–D5).</summary>
public class DAClientTests
{
    private const string Kit = "OPCLabs.KitServer.2";
    /// <summary>
    /// Rows that use this endpoint need the web service to be reachable.
    /// </summary>
    private const string Xml = "http://opcxml.demo-this.com/XmlDaSampleServer/Service.asmx";

    private static int Count(string output, string pattern) => Regex.Matches(output, pattern).Count;

    [Theory]
    [InlineData("OPCLabs.KitServer.2 {c8a12f17-1e03-401e-b53d-6c654dd576da}", "daClient", "browseServers")]
    [InlineData("Classic, Xml", "daClient", "supportedTechnologies?")]
    [InlineData("\n    Activate (leaf, item ID \"SimulateEvents.ConditionState1.Activate\")", "daClient", "browseNodes", Kit, "--tree")]
    [InlineData("\n    Int (leaf, item ID \"Static/Analog Types/Int\")", "daClient", "bn", Xml, "-t")]
    [InlineData("\nActivate (leaf", "daClient", "browseNodes", Kit, "-bp", "/SimulateEvents/ConditionState1")]
    [InlineData("\n102 High EU (R8)", "daClient", "browseProperties", Kit, "Demo.Ramp")]
    [InlineData("\nR8\n", "daClient", "getProperty", Kit, "Demo.Ramp", "-pi", "DataType")]
    [InlineData("\nRamp\n", "daClient", "getProperty", Kit, "Demo.Ramp", "-pi", "15000")]
    [InlineData("\n60\n", "daClient", "getProperty", Xml, "Dynamic/Analog Types/Double", "-qn", "x:highEU")]
    [InlineData("\nDirect\nBuffered\n", "daClient", "browseAccessPaths", Kit, "Simulation.Random")]
    public void BrowsingShowsTheSimulatedServer(string expected, params string[] args)
    {
        // The args already include "daClient", so short forms such as "bn" and "-t" are tested as
        // given.
        var (exitCode, output) = Cli.Run(args);
        Assert.Equal(0, exitCode);
        Assert.Contains(expected, output);
    }

    /// <summary>
    /// Each row names one node the filter keeps and one it drops.
    /// </summary>
    [Theory]
    [InlineData("Register_I4", "Register_R8", "Simulation", "-enf", "Reg*", "-dtf", "I4")]
    [InlineData("Register_BSTR", "Random", "Simulation", "-arf", "Writeable")]
    [InlineData("(none)", "Ramp", "Demo", "-bf", "Branches")]
    [InlineData("Ramp (leaf", "Unreliable", "Demo", "Leaves", "-vf", "R*")]
    public void BrowseFiltersSelectNodes(string kept, string filteredOut, params string[] args)
    {
        var (_, output) = Cli.Run(["daClient", "browseNodes", Kit, .. args]);
        Assert.Contains(kept, output);
        Assert.DoesNotContain(filteredOut, output);
    }

    /// <summary>
    /// These rows name the same server by ProgID, CLSID, URL and separate machine and class
    /// options. "$" makes the listed values the last output.
    /// </summary>
    [Theory]
    [InlineData(@"\{Double\} @[-0-9]+ [:.0-9]+; Good \(192\)", Kit, "Demo.Ramp")]
    [InlineData(@"\n[0-9]+ \{Int32\} @", Kit, "Demo.Ramp", "I4")]
    [InlineData(@"\{Double\} @", "{c8a12f17-1e03-401e-b53d-6c654dd576da}", "Demo.Ramp", "--dataSource", "Device")]
    [InlineData(@"\{Double\} @", "opcda://localhost/OPCLabs.KitServer.2", "Demo.Ramp")]
    [InlineData(@"\{Double\} @", "-mn", "localhost", "-sc", "OPCLabs.KitServer.2", "--itemId", "Demo.Ramp")]
    [InlineData(@"value...\n[0-9.]+\n$", Xml, "Dynamic/Analog Types/Double", "-v")]
    [InlineData(@"\.\.\.\n([0-9.]+ \{Double\} @.*\n){3}$", Kit, "Demo.Ramp", "multiple", "-r", "3")]
    [InlineData(@"\(total 2\)...\n[0-9.]+\n[0-9.]+\n$", Kit, "Demo.Ramp", "-v", "multiple", "-r", "2")]
    public void ReadItemShowsValueTimestampAndQuality(string pattern, params string[] args)
    {
        var (exitCode, output) = Cli.Run(["daClient", "readItem", .. args]);
        Assert.Equal(0, exitCode);
        Assert.Matches(pattern, output);
    }

    [Theory]
    [InlineData("OPC_E_UNKNOWNITEMID", "readItem", Kit, "Demo.NoSuchItem")]
    [InlineData("RPC_S_SERVER_UNAVAILABLE", "readItem", "-mn", "otherhost", Kit, "Demo.Ramp")]
    [InlineData("RPC_S_SERVER_UNAVAILABLE", "browseServers", "otherhost")]
    [InlineData("E_NOINTERFACE", "browseNodes", Kit, "-sca", "XmlDA10")]
    [InlineData("E_INVALIDARG", "browseNodes", Kit, "-np", "Demo")]
    [InlineData("OPC_E_UNKNOWNPATH", "readItem", Kit, "Simulation.Random", "-ap", "NoSuchPath")]
    [InlineData("OPC_E_BADTYPE", "readItem", Kit, "Demo.Ramp", "Date")]
    [InlineData("OPC_E_BADTYPE", "writeItem", Kit, "Simulation.Register_I4", "[String]abc")]
    [InlineData("OPC_E_INVALID_PID", "getProperty", Kit, "Demo.Single", "-pi", "HighEU")]
    [InlineData("OPC_E_UNKNOWNITEMID", "waitForItemValue", Kit, "Demo.NoSuchItem")]
    public void FailuresAreReportedAsTheServerGivesThem(string symbol, params string[] args)
    {
        var (_, output) = Cli.Run(["daClient", .. args]);
        // The symbol is escaped. The optional "Failure: " prefix covers both ways errors are
        // printed.
        Assert.Matches(@"\*\*\* (Failure: )?.*" + Regex.Escape(symbol), output);
    }

    [Fact]
    public void WrittenValueIsReadBackInTheSession()
    {
        // A single interactive session keeps the written values in place for the reads that
        // follow. A Double written to the BSTR register reads back as "2.5".
        var (_, output) = Cli.RunWithInput(
            $"daClient writeItem {Kit} Simulation.Register_I4 [Int32]42\ndaClient readItem {Kit} Simulation.Register_I4\n" +
            $"daClient writeItem {Kit} Simulation.Register_BSTR [Double]2.5\ndaClient readItem {Kit} Simulation.Register_BSTR -v\nexit\n",
            "-i", "-as", "false");
        Assert.Contains("\n42 {Int32} @", output.Replace("OpcCmd> ", "\n"));
        Assert.Contains("\n2.5\n", output.Replace("OpcCmd> ", "\n"));
    }

    [Fact]
    public void SubscribeItemPrintsChangesUntilTheTimeIsUp()
    {
        var (exitCode, output) = Cli.Run("daClient", "subscribeItem", Kit, "Demo.Ramp", "200", "!wait", "00:00:02");
        Assert.Equal(0, exitCode);
        // 2000 / 200 gives about ten changes. The range 3 to 13 leaves slack for start-up and
        // timing.
        Assert.InRange(Count(output, @"ItemChanged: Demo\.Ramp: [0-9.]+ \{Double\}"), 3, 13);
        Assert.EndsWith("Unsubscribing item (item handle 1)...\n", output);
    }

    /// <summary>
    /// With "-ii", an unknown item must report its failure exactly once.
    /// </summary>
    [Theory]
    [InlineData(@"ItemChanged: Demo\.Ramp: ", 1, 2, "100", "-pd", "50")]
    [InlineData(@"ItemChanged: \(1\) Demo\.Ramp: ", 2, 6, "300", "multiple", "-r", "2")]
    [InlineData(@"ItemChanged: Demo\.NoSuchItem: \*\*\* .*OPC_E_UNKNOWNITEMID", 1, 1, "-ii", "Demo.NoSuchItem")]
    public void SubscriptionsReportOnlyChanges(string pattern, int minimum, int maximum, params string[] args)
    {
        var (_, output) = Cli.Run(["daClient", "subscribeItem", Kit, "Demo.Ramp", .. args, "!wait", "00:00:01"]);
        Assert.InRange(Count(output, pattern), minimum, maximum);
    }

    [Theory]
    [InlineData(@"value...\n[0-9.]+\n$", "Demo.Unreliable", "--timeout", "5000")]
    [InlineData(@"\(total 3\)...\n[0-9.]+\n[0-9.]+\n[0-9.]+\n$", "Demo.Unreliable", "multiple", "-r", "3")]
    public void WaitForItemValueGivesTheFirstGoodValue(string pattern, params string[] args)
    {
        var (_, output) = Cli.Run(["daClient", "waitForItemValue", Kit, .. args]);
        Assert.Matches(pattern, output);
    }
}
