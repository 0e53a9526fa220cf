using System.Text.RegularExpressions;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>The OPC A&amp;E client against the simulated server (E1–E3).</summary>
public class AEClientTests
{
    private const string Kit = "OPCLabs.KitEventServer.2";
    private const string Condition = "Simulation.ConditionState1";

    /// <summary>
    /// A leading "\n" in an expected string pins the text to the start of an output line.
    /// </summary>
    [Theory]
    [InlineData("\nOPCLabs.KitEventServer.2 {", "browseServers")]
    [InlineData("Classic\n", "supportedTechnologies?")]
    [InlineData("\nSimulation (area, qualified name \"Simulation\")\n", "browseNodes", Kit)]
    [InlineData("\n  Regular (1 s) (source, qualified name \"Simulation.Regular (1 s)\")", "browseNodes", Kit, "--tree")]
    [InlineData("\nConditionState1 (source", "browseNodes", Kit, "Simulation", "--browseFilter", "Sources")]
    [InlineData("\n(none)", "browseNodes", Kit, "Simulation", "Areas")]
    [InlineData("\n2 Operator actions (Tracking); attributes: 0xEB0002", "queryEventCategories", Kit, "-et", "Condition,Tracking")]
    [InlineData("\n3 Simulated conditions (Condition); attributes: 0xEB0003 Activation count (I4), 0xEB0008 Last state change (Date); conditions: Simulated", "queryEventCategories", Kit)]
    [InlineData("\nSimulated (subconditions: Simulated)", "querySourceConditions", Kit, Condition)]
    [InlineData("\nSeverity                                 500", "getConditionState", Kit, Condition, "Simulated", "0xEB0003,15400968")]
    public void QueriesShowTheSimulatedServer(string expected, params string[] args)
    {
        // The subcommand is put in front here, so each data row lists only what follows it.
        var (exitCode, output) = Cli.Run(["aeClient", .. args]);
        Assert.Equal(0, exitCode);
        Assert.Contains(expected, output);
    }

    /// <summary>
    /// These strings are regular expressions. "^" in one of them needs the error to begin the whole
    /// output.
    /// </summary>
    [Theory]
    [InlineData(@"E_INVALIDARG.*", "getConditionState", Kit, "Simulation.NoSuchSource", "Simulated")]
    [InlineData(@"\{[0-9]+, \*\*\* Failure: .*0x7 is not an attribute of category 3", "getConditionState", Kit, Condition, "Simulated", "0xEB0003,7")]
    [InlineData(@"OPC_E_INVALIDBRANCHNAME", "browseNodes", Kit, "NoSuchArea")]
    [InlineData(@"Notification: \*\*\* Invalid class string", "subscribeEvents", "Example.NoSuchServer.1", "!wait", "00:00:01")]
    [InlineData(@"^\*\*\* Event index must be specified\.", "acknowledgeCondition")]
    [InlineData(@"Event index \(0\) must be less than the event list length \(0\)", "acknowledgeCondition", "-ei", "0")]
    public void FailuresAreReported(string pattern, params string[] args)
    {
        // Only the printed message is checked, not the exit code.
        var (_, output) = Cli.Run(["aeClient", .. args]);
        Assert.Matches(pattern, output);
    }

    [Fact]
    public void SubscribeEventsPrintsEventsUntilTheTimeIsUp()
    {
        var (exitCode, output) = Cli.Run("aeClient", "subscribeEvents", Kit, "!wait", "00:00:03");
        Assert.Equal(0, exitCode);
        Assert.Matches(@"Notification: [0-9:.]+ Simulation\.ConditionState1 \(Condition, category 3, severity 500\): .*\[Simulated: Enabled", output);
        // A source that fires every second should give at least two notifications in three
        // seconds. The full output is the failure message.
        Assert.True(Regex.Matches(output, @"Notification: .* Simulation\.Regular \(1 s\) \(Simple").Count >= 2, output);
        // Nothing may be printed after the unsubscription that ends the wait.
        Assert.EndsWith("Unsubscribing events (handle 1)...\n", output);
    }

    /// <summary>
    /// A null for present means only the absence of text is checked. With "-a false" no
    /// notification at all may appear.
    /// </summary>
    [Theory]
    [InlineData("Simple, category 1", "Condition,", "-et", "Simple")]
    [InlineData("Condition, category 3", "Regular", "-sqn", Condition)]
    [InlineData("Simple, category 1", "Condition,", "-c", "1", "-aqn", "Simulation")]
    [InlineData("Simple, category 1", "Condition,", "-ls", "100", "-hs", "300")]
    [InlineData(null, "Notification", "-a", "false")]
    public void SubscriptionFilterSelectsEvents(string? present, string absent, params string[] args)
    {
        // The filter options go before "!wait" so that they apply to the subscription.
        var (_, output) = Cli.Run(["aeClient", "subscribeEvents", Kit, .. args, "!wait", "00:00:01"]);
        if (present is not null)
            Assert.Contains(present, output);
        Assert.DoesNotContain(absent, output);
    }

    [Fact]
    public void ARunThatFailsLeavesTheBrowseFilterAsItWas()
    {
        // The first command fails while parsing "-bf". The second, unfiltered browse must still
        // list areas rather than only sources.
        var (_, output) = Cli.RunWithInput($"aeClient browseNodes {Kit} \"\" Sources -bf Bogus\naeClient browseNodes {Kit}\nexit\n",
            "-i", "-as", "false");
        Assert.Contains("*** 'Bogus' is not a valid AEBrowseFilter", output);
        Assert.Contains("\nSimulation (area", output);
    }

    [Fact]
    public void AcknowledgingTheFirstEventChangesTheConditionState()
    {
        var state = $"aeClient getConditionState {Kit} {Condition} Simulated -!x State";
        // The 1500 ms pause lets the notification arrive before index 0 is queried and
        // acknowledged.
        var (_, output) = Cli.RunWithInput(new DelayedInput(
                (0, "daClient writeItem OPCLabs.KitServer.2 SimulateEvents.ConditionState1.Activate [Boolean]False"),
                (0, $"aeClient subscribeEvents {Kit}"), (1500, ""), (0, state),
                (0, "aeClient acknowledgeCondition -ei 0 -c checked"), (0, state),
                (0, "aeClient acknowledgeCondition -ei 1"), (0, "aeClient acknowledgeCondition -ei 99"), (0, "exit")),
            "-i", "-as", "false");
        Assert.Matches(@"Notification: .*ConditionState1 .*The condition is active \[Simulated: Enabled, Active, ack required\]", output);
        // Each prompt is replaced by a line break so that output after a prompt starts a line, as
        // the "\n" anchors need.
        Assert.Matches(@"\nEnabled, Active\n(.*\n)*Source descriptor: Simulation\.ConditionState1\nCondition name: Simulated\n" +
                       @"(.*\n)*Comment: checked\n(.*\n)*The condition has been successfully acknowledged\.\n(.*\n)*Enabled, Active, Acknowledged\n",
            output.Replace("OpcCmd> ", "\n"));
        // Index 1 is expected to be an event that carries no condition name.
        Assert.Contains("has no condition \"\"", output);
        Assert.Contains("Event index (99) must be less than the event list length", output);
    }

    [Fact]
    public void RefreshWhenActiveSendsTheConditionActivatedThroughTheDAServer()
    {
        // The condition is activated before subscribing, so the refresh asked for by "-rwa true"
        // reports it marked "(refresh)".
        var (_, output) = Cli.RunWithInput(
            "daClient writeItem OPCLabs.KitServer.2 SimulateEvents.ConditionState1.Activate [Boolean]True\n" +
            $"aeClient subscribeEvents {Kit} -rwa true\n\nexit\n", "-i", "-as", "false");
        Assert.Matches(@"Notification: \(refresh\) .*ConditionState1 .*\[Simulated: Enabled, Active, ack required\]", output);
    }

    [Fact]
    public void AcknowledgingANotificationWithoutEventDataWarns()
    {
        // A subscription to a server that does not exist yields a failure notification at index 0.
        // Acknowledging it must warn and not proceed.
        var (_, output) = Cli.RunWithInput("aeClient subscribeEvents Example.NoSuchServer.1\n\naeClient acknowledgeCondition -ei 0\nexit\n",
            "-i", "-as", "false");
        Assert.Contains("The event notification does not contain event data", output);
        Assert.DoesNotContain("Acknowledging condition", output);
    }
}
