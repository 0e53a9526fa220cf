using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.IO.Utilities;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication;

/// <summary>
/// Subcommand of the client/server application command; it casts its parent to
/// TargetObjectCommand&lt;IEasyUAClientServerApplication&gt; at execution, so it only works when
/// registered under such a parent.
/// </summary>
internal class ExportApplicationManifestCommand : ArgumentsActionCommand<string>
{
    public const string BasicUsageExample = "MyApplication";

    public ExportApplicationManifestCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(
            application: application.PassThroughNonNull(nameof(application)),
            parentCommand: parentCommand,
            interactiveUsage: -1,
            createArgumentsFunction: () => "Application.Manifest.xml"
        )
    {
        application.Description = "Export application manifest to XML file (not in OPC UA standard)";
    }

    public static void AddToParent(CommandBase parentCommand)
    {
        // Sanity
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));

        parentCommand.AddCommand("exportApplicationManifest|eam", app => new ExportApplicationManifestCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        // CurrentArguments holds the file path, either the default or the value the argument
        // handler set in Reset.
        ExportApplicationManifest(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);
        AddArgument("file", "Application manifest file name (default extension .Manifest.xml)",
           (_, argument) => CurrentArguments = argument.ValueNotNull().WeakChangeExtension(".Manifest.xml"));
        AddUsageExample(BasicUsageExample);
    }

    private void ExportApplicationManifest(IEasyUAClientServerApplication clientApplication, string filePath)
    {
        // Sanity
        Check.RequiresNotNull(clientApplication, nameof(clientApplication));
        Check.RequiresNotNull(filePath, nameof(filePath));

        TryOperation(
            "Exporting application manifest to file...",
            () => clientApplication
                .ExportApplicationManifestToFile(filePath: filePath));
    }
}
