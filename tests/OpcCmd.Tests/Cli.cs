using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpcCmd.Tests;

/// <summary>Runs the program in-process as a user runs it, with its own home folder, and returns what it printed.</summary>
internal static class Cli
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "opccmd-tests-" + Environment.ProcessId);

    /// <summary>Runs before any test, so that everything the program keeps per user goes to the tests' own home.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
    }

    /// <summary>Runs "OpcCmd args" with the given console input.</summary>
    public static (int ExitCode, string Output) RunWithInput(string input, params string[] args) =>
        RunWithInput(new StringReader(input), args);

    /// <summary>Runs "OpcCmd args" reading the console input from the reader.</summary>
    public static (int ExitCode, string Output) RunWithInput(TextReader input, params string[] args)
    {
        var output = new StringWriter();
        var (oldOut, oldIn) = (Console.Out, Console.In);
        Console.SetOut(TextWriter.Synchronized(output));
        Console.SetIn(input);
        var (ownOut, ownIn) = (Console.Out, Console.In);
        try
        {
            var exitCode = Program.Main(args);
            return (exitCode, output.ToString());
        }
        finally
        {
            // A run on another thread (a server in the background) that ends later leaves the console to the run
            // that took it meanwhile.
            if (Console.Out == ownOut)
                Console.SetOut(oldOut);
            if (Console.In == ownIn)
                Console.SetIn(oldIn);
        }
    }

    public static (int ExitCode, string Output) Run(params string[] args) => RunWithInput("", args);

    /// <summary>Runs "OpcCmd args", asserts that it succeeds (exit code 0), and returns what it printed.</summary>
    public static string RunOk(params string[] args)
    {
        var (exitCode, output) = Run(args);
        Assert.Equal(0, exitCode);
        return output;
    }
}

/// <summary>Console input that pauses before each line for the milliseconds given with it, as a user types.</summary>
internal sealed class DelayedInput(params (int DelayMilliseconds, string Line)[] lines) : TextReader
{
    private int _next;

    public override string? ReadLine()
    {
        if (_next == lines.Length)
            return null;
        Thread.Sleep(lines[_next].DelayMilliseconds);
        return lines[_next++].Line;
    }
}
