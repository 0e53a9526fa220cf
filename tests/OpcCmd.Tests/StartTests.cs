using Xunit;

namespace OpcCmd.Tests;

/// <summary>The start, the command framework and the static UA commands (S1–S5, U1–U3).</summary>
public class StartTests
{
    [Fact]
    public void NoArgumentsPrintsUsageExamples()
    {
        // Running with no arguments is not an error: exit code 0 plus examples.
        var (exitCode, output) = Cli.Run();
        Assert.Equal(0, exitCode);
        Assert.Contains("Usage examples", output);
        Assert.Contains("OpcCmd ua statusCode 0x80010000", output);
    }

    [Fact]
    public void HelpShowsCommandsAndUsageExamples()
    {
        var (exitCode, output) = Cli.Run("-?");
        Assert.Equal(0, exitCode);
        Assert.Contains("Commands:", output);
        Assert.Contains("Use 'OpcCmd @<file>'", output);
        (exitCode, output) = Cli.Run("ua", "statusCode", "-?");
        Assert.Equal(0, exitCode);
        Assert.Contains("--CodeBitsSymbol", output);
        Assert.Contains("OpcCmd ua statusCode -cbs BadNodeIdUnknown", output);
    }

    [Theory]
    [InlineData("nonsense")]
    [InlineData("ua", "statusCode", "--noSuchOption")]
    [InlineData("ua", "statusCode", "1", "2")]
    public void WrongCommandLineFails(params string[] args)
    {
        // An unknown command, an unknown option and an extra positional argument all fail the same
        // way.
        var (exitCode, output) = Cli.Run(args);
        Assert.NotEqual(0, exitCode);
        Assert.Contains("*** Unrecognized", output);
    }

    /// <summary>
    /// The value may be hex or decimal: 2147614720 = 0x80000000 + 0x20000 = 0x80020000.
    /// </summary>
    [Theory]
    [InlineData("0x80010000", "BadUnexpectedError", "2147549184 (0x80010000)")]
    [InlineData("2147614720", "BadInternalError", "(0x80020000)")]
    public void StatusCodeIsDecoded(string value, string symbol, string internalValue)
    {
        var (exitCode, output) = Cli.Run("ua", "sc", value);
        Assert.Equal(0, exitCode);
        Assert.Contains("Status code: " + symbol, output);
        Assert.Contains(internalValue, output);
    }

    [Fact]
    public void StatusCodeIsEncodedFromSymbol()
    {
        // Option names are case-insensitive in subcommands too.
        var (_, output) = Cli.Run("ua", "statusCode", "--codebitssymbol", "BadNodeIdUnknown");
        Assert.Contains("(0x80340000)", output);
        Assert.Contains("does not exist in the server address space", output);
    }

    /// <summary>
    /// These fail as a non-number, a value needing 33 bits (0x1FFFFFFFF), an unknown symbol, node
    /// ID text that does not parse, and an unknown standard name.
    /// </summary>
    [Theory]
    [InlineData("ua", "statusCode", "zz")]
    [InlineData("ua", "statusCode", "0x1FFFFFFFF")]
    [InlineData("ua", "statusCode", "-cbs", "BadNoSuchThing")]
    [InlineData("ua", "nodeId", "x=12")]
    [InlineData("ua", "nodeId", "-sn=NoSuchStandardName")]
    public void BadStaticValuesFailCleanly(params string[] args)
    {
        var (exitCode, output) = Cli.Run(args);
        Assert.NotEqual(0, exitCode);
        // "*** " marks an error message, as opposed to a crash without one.
        Assert.Contains("*** ", output);
    }

    [Fact]
    public void NodeIdIsNamedBothWays()
    {
        Assert.Contains("Standard name: Server", Cli.Run("ua", "nodeId", "i=2253").Output);
        Assert.Contains("Expanded text: i=2255", Cli.Run("ua", "nodeId", "-sn=Server_NamespaceArray").Output);
        Assert.Contains("Expanded text: nsu=http://test.org/UA/Data/;i=10221",
            Cli.Run("ua", "ni", "nsu=http://test.org/UA/Data/;i=10221").Output);
    }

    [Fact]
    public void NodeIdListsAreFiltered()
    {
        var output = Cli.Run("ua", "nodeId", "listNames?", "-c", "Namespace").Output;
        Assert.Contains("Server_NamespaceArray", output);
        Assert.DoesNotContain("Server_ServerStatus_CurrentTime", output);
        output = Cli.Run("ua", "nodeId", "listValues?", "-m", "Server_ServerStatus_*Time").Output;
        Assert.Contains("Server_ServerStatus_CurrentTime", output);
        Assert.DoesNotContain("Server_NamespaceArray", output);
        Assert.Contains("ServerDiagnosticsSummary_CurrentSubscriptionCount i=2285",
            Cli.Run("ua", "nodeId", "listValues?", "--contains", "SubscriptionCount").Output);
    }

    [Fact]
    public void ListsAreLimitedUnlessTheViewSaysOtherwise()
    {
        // By default the list is cut and ends with a hint. With the view setting given here the
        // list is not cut, so the hint is absent.
        Assert.Contains("more; use -!vs", Cli.Run("ua", "nodeId", "listValues?").Output);
        Assert.DoesNotContain("more; use -!vs", Cli.Run("ua", "nodeId", "listValues?", "-!vs=::N99999").Output);
    }

    [Fact]
    public void QualifiedNameIsNamedAndListed()
    {
        Assert.Contains("Expanded text: Default Binary", Cli.Run("ua", "qualifiedName", "-sn=DefaultBinary").Output);
        Assert.Contains("Standard name: DefaultXml", Cli.Run("ua", "qn", "Default XML").Output);
        Assert.Contains("DefaultJson", Cli.Run("ua", "qn", "listNames?", "-c", "Default").Output);

        // In a session, a filter given to one run does not hold for the next.
        var output = Cli.RunWithInput("ua qn listValues? -c DefaultJson\nua qn listValues? -m DefaultX*\nexit\n", "-i", "-as", "false").Output;
        // Had the -c filter carried over, DefaultXml would not contain DefaultJson and the second
        // run would list nothing.
        Assert.Matches(@"OpcCmd> DefaultJson +Default JSON\s+OpcCmd> DefaultXml +Default XML\s+OpcCmd> $", output);
    }

    [Fact]
    public void ResponseFileSuppliesArguments()
    {
        var file = Path.Combine(Cli.Home, "args.txt");
        // The file's single line is split into the arguments of the run.
        File.WriteAllText(file, "ua statusCode 0x80340000");
        Assert.Contains("BadNodeIdUnknown", Cli.Run("@" + file).Output);
    }

    [Fact]
    public void InteractiveSessionEntersGroupsAndKeepsGoing()
    {
        // "ua" makes that group the prompt's context and ".." leaves it again. The error for "zz"
        // does not end the session.
        var (exitCode, output) = Cli.RunWithInput("ua statusCode 0\nua\nnodeId i=85\nstatusCode zz\n..\nexit\n", "-i", "-as", "false");
        Assert.Equal(0, exitCode);
        Assert.Contains("OpcCmd> Status code: Good", output);
        Assert.Contains("ua> Standard name: ObjectsFolder", output);
        Assert.Contains("*** The input string 'zz'", output);
        Assert.EndsWith("OpcCmd> ", output);
    }

    [Fact]
    public void CommandScriptRunsItsLines()
    {
        var file = Path.Combine(Cli.Home, "script.opccmd");
        // %1 and %2 are replaced by the arguments given after the file name.
        File.WriteAllText(file, "ua statusCode %1\nua nodeId -sn=%2\n");
        var output = Cli.Run("!execute", file, "0x80340000", "Server").Output;
        Assert.Contains("BadNodeIdUnknown", output);
        Assert.Contains("Expanded text: i=2253", output);
    }

    [Fact]
    public void ApplicationSetupAndConfiguration()
    {
        // Without a configuration, the interactive session runs the setup first; its questions are answered here.
        Cli.Run("!application", "setup", "-sc=");
        // Answers "n" to the telemetry consent and "1" to the next question, then ends the
        // session.
        var (_, output) = Cli.RunWithInput("n\n1\nexit\n", "-i");
        Assert.Contains("Consent to anonymous usage data collection?", output);
        Assert.Contains("Usage data telemetry enabled: No", output);
        Assert.Contains("The current configuration has been overwritten", output);

        // With options given, setup asks no questions.
        Assert.Equal(0, Cli.Run("!application", "setup", "-at", "true", "-sc=OpcCompliance").ExitCode);
        output = Cli.Run("!a", "c").Output;
        Assert.Contains("StandardConfiguration=OpcCompliance", output);
        Assert.Contains("Roaming user store file provider", output);
        Assert.Contains("Usage data telemetry enabled: Yes", Cli.Run("!a", "s", "-at", "true").Output);

        Cli.Run("!application", "setup", "-sc=");
        Assert.Contains("Failure reading configuration", Cli.Run("!a", "c").Output);
        // An unknown standard configuration name fails with a nonzero exit code.
        Assert.NotEqual(0, Cli.Run("!application", "setup", "-sc=NoSuchConfiguration").ExitCode);
    }

    [Fact]
    public void SetupWithoutOptionsAsksAgain()
    {
        var (_, output) = Cli.RunWithInput("!application setup\nn\n1\nexit\n", "-i", "-as", "false");
        Assert.Contains("Consent to anonymous usage data collection?", output);
        Assert.Contains("The current configuration has been overwritten", output);
        Assert.EndsWith("OpcCmd> ", output);
        Cli.Run("!application", "setup", "-sc=");
    }

    [Fact]
    public void FlagOfOneRunInASessionDoesNotHoldForTheNext()
    {
        const string read = "daClient readItem OPCLabs.KitServer.2 Simulation.Register_I4";
        // With -v the first read prints only the value. The second read, without the flag, prints
        // type, timestamp and status as well.
        var output = Cli.RunWithInput($"{read} -v\n{read}\nexit\n", "-i", "-as", "false").Output;
        Assert.Matches(@"Reading item value...\s+-?\d+\s+OpcCmd> Reading item...\s+-?\d+ \{Int32\} @.* Good", output);
    }
}
