using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.IO.Utilities;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

using JetBrains.Annotations;
using static System.FormattableString;

using static OpcLabs.BaseLib.RedundantQualifierMethods;

namespace OpcCmd.Commands.UAClientApplication;

/// <summary>
/// Exports the application manifest to a file; the single argument is the target file path.
/// </summary>
internal class ExportApplicationManifestCommand : ArgumentsActionCommand<string>
{
    public ExportApplicationManifestCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, -1, () => "Application.Manifest.xml")
    {
        application.Description = "Export application manifest to XML file (not in OPC UA standard)";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("exportApplicationManifest|eam", app => new ExportApplicationManifestCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "MyApplication";

    protected override bool ExecuteCommand()
    {
        ExportApplicationManifest(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddArgument("file", "Application manifest file name (default extension .Manifest.xml)",
            (_, argument) => { CurrentArguments = argument.ValueNotNull().WeakChangeExtension(".Manifest.xml"); });

        AddUsageExample(BasicUsageExample);
    }

    private void ExportApplicationManifest([NotNull] IEasyUAClientApplication clientApplication, [NotNull] string filePath)
    {
        // TryOperation handles export failures itself; the command still reports completion by
        // returning true.
        TryOperation("Exporting application manifest to file...",
            () => IEasyUAApplicationExtension.ExportApplicationManifestToFile(clientApplication, filePath));
    }
}
