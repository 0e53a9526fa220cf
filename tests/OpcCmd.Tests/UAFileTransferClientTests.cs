using Microsoft.Extensions.Configuration;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.FileTransfer;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>A server whose FileSystem object is a directory of two files and a subdirectory.</summary>
public sealed class FileSystemServerFixture : IDisposable
{
    public FileSystemServerFixture()
    {
        Directory.CreateDirectory(Path.Combine(Root, "docs"));
        // WriteAllText keeps "\n" as written and adds no BOM, so the sizes do not depend on the
        // platform. The readme is 22 + 12 = 34 bytes, and data.csv and notes.txt are 6 bytes each,
        // as the listings expect.
        File.WriteAllText(Path.Combine(Root, "readme.txt"), "Hello from the server\nsecond line\n");
        File.WriteAllText(Path.Combine(Root, "data.csv"), "1,2,3\n");
        File.WriteAllText(Path.Combine(Root, "docs", "notes.txt"), "inner\n");
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["FileTransfer:RootDirectory"] = Root }).Build();
        Server = new EasyUAServer(configuration) { EndpointUrlString = Url };
        Server.Start();
    }

    /// <summary>
    /// A new GUID per fixture keeps concurrent or leftover runs from sharing a directory. Dispose
    /// deletes it recursively.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "opccmd-ft-" + Guid.NewGuid().ToString("N"));
    public string Url { get; } = $"opc.tcp://localhost:{UAServerTests.FreePort()}";
    public EasyUAServer Server { get; }

    public void Dispose()
    {
        Server.Stop();
        Directory.Delete(Root, true);
    }
}

/// <summary>The OPC UA file transfer client (F1) against the server's FileSystem object.</summary>
public class UAFileTransferClientTests(FileSystemServerFixture server) : IClassFixture<FileSystemServerFixture>
{
    /// <summary>
    /// The first argument is the subcommand, and the server's endpoint is always inserted as the
    /// second argument.
    /// </summary>
    private (int ExitCode, string Output) Run(params string[] args) => Cli.Run(["uaFileTransferClient", args[0], server.Url, .. args[1..]]);

    [Theory]
    [InlineData(null, true)]
    [InlineData("--includeFiles:False", false)]
    [InlineData("--includeFiles", true)]
    public void BrowseTreeShowsTheDirectoriesAndTheFilesIfIncluded(string? option, bool filesShown)
    {
        // Without the option, files are expected to be shown.
        var (exitCode, output) = Run(option is null ? ["browseTree", "i=16314"] : ["browseTree", "i=16314", option]);
        Assert.Equal(0, exitCode);
        // The data.csv line is optional in the pattern, and \r? accepts either line ending. The
        // pattern fixes only the root line and the docs line right after it.
        Assert.Matches(@"\nFileSystem/  \(i=16314\)\r?\n(  data\.csv .*\n)?  docs/  \(ns=1;s=FileSystem/docs\)\r?\n", output);
        Assert.Equal(filesShown, output.Contains("\n    notes.txt  (ns=1;s=FileSystem/docs/notes.txt)"));
        Assert.Equal(filesShown, output.Contains("\n  readme.txt  (ns=1;s=FileSystem/readme.txt)"));
    }

    [Fact]
    public void GetDirectoryContentsListsTheTopDirectoryOrASubdirectory()
    {
        var (exitCode, output) = Run("getDirectoryContents", "i=16314");
        Assert.Equal(0, exitCode);
        Assert.Matches(@"data\.csv +6 bytes, modified \d{4}-\d\d-\d\d [\d:]+Z\s+docs/ +directory\s+readme\.txt +34 bytes", output);
        Assert.Matches(@"^notes\.txt +6 bytes", Run("gdc", "i=16314", "docs").Output);
    }

    [Fact]
    public void GetFileInfoGivesTheSizeAndTimeOfTheFile()
    {
        var (exitCode, output) = Run("getFileInfo", "i=16314", "docs/notes.txt");
        Assert.Equal(0, exitCode);
        Assert.Matches(@"Name +notes\.txt\s+IsDirectory +False\s+Length +6\s+", output);
        // The time must match the file's own last write time in UTC to the second.
        Assert.Contains($"{File.GetLastWriteTimeUtc(Path.Combine(server.Root, "docs", "notes.txt")):yyyy-MM-dd HH:mm:ss}Z", output);
    }

    [Fact]
    public void GetFileProviderReadsTheContentOfAFile()
    {
        var (exitCode, output) = Run("getFileProvider", "i=16314", "readFile", "readme.txt");
        Assert.Equal(0, exitCode);
        // Output is compared after normalizing line endings, so it must equal the file content
        // exactly.
        Assert.Equal("Hello from the server\nsecond line\n", output.ReplaceLineEndings("\n"));
        Assert.Contains("inner", Run("gfp", "i=16314", "getDirectoryContents", "docs").Output + Run("gfp", "ns=1;s=FileSystem/docs", "rf", "notes.txt").Output);
    }

    [Theory]
    [InlineData("getDirectoryContents|i=16314|readme.txt", "The directory \"readme.txt\" does not exist.")]
    [InlineData("getFileInfo|i=16314|docs/nope.txt", "The file or directory \"docs/nope.txt\" does not exist.")]
    [InlineData("getFileProvider|i=16314|readFile|docs", "The file \"docs\" does not exist.")]
    [InlineData("getFileInfo|i=85|data.csv", "The node i=85 is neither a file directory nor a file (its type definition is i=61).")]
    [InlineData("getDirectoryContents|ns=1;s=FileSystem/nope", "BadNodeIdUnknown")]
    public void WhatDoesNotExistGivesItsError(string args, string message)
    {
        // Arguments are joined with '|' because some of them contain no spaces but the node ids
        // contain ';'. Every failure must give exit code 1 and a "*** " message.
        var (exitCode, output) = Run(args.Split('|'));
        Assert.Equal(1, exitCode);
        Assert.Contains("*** " + message, output);
    }

    [Fact]
    public async Task TheServerCommandTakesTheDirectoryFromItsSetting()
    {
        var url = $"opc.tcp://localhost:{UAServerTests.FreePort()}";
        // The double underscore maps to the FileTransfer:RootDirectory key in .NET configuration.
        // The variable is process-wide, so the finally block clears it.
        Environment.SetEnvironmentVariable("FileTransfer__RootDirectory", server.Root);
        try
        {
            // A long-running task gives the blocking server command its own thread for its
            // two-second wait.
            var run = Task.Factory.StartNew(() => Cli.Run("uaServer", url, "start", "!wait", "00:00:02"), TaskCreationOptions.LongRunning);
            // This only waits until the server accepts a session.
            UAServerTests.Connect(url).Dispose();
            var provider = new EasyUAFileTransferClient().GetWritableFileProvider(new UAEndpointDescriptor(url), new UANodeDescriptor("i=16314"));
            Assert.Equal(6, provider.GetFileInfo("data.csv").Length);
            // Awaiting here lets the first server end before the same URL is started again.
            Assert.Equal(0, (await run).ExitCode);

            Environment.SetEnvironmentVariable("FileTransfer__RootDirectory", Path.Combine(server.Root, "nope"));
            // With a missing directory the start fails at once, so no wait is given.
            var (exitCode, output) = Cli.Run("uaServer", url, "start");
            Assert.Equal(1, exitCode);
            Assert.Contains("given by the setting FileTransfer:RootDirectory does not exist", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FileTransfer__RootDirectory", null);
        }
    }
}
