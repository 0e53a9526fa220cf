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
/// Exports the client application's configuration to a file; the single argument is the target file
/// path.
/// </summary>
internal class ExportApplicationConfigurationCommand : ArgumentsActionCommand<string>
{
    public ExportApplicationConfigurationCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, -1, () => "Application.Config.xml")
    {
        application.Description = "Export application configuration data to XML file (.NET SDK format; not in OPC UA standard)";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("exportApplicationConfiguration|eac", app => new ExportApplicationConfigurationCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "MyApplication";

    protected override bool ExecuteCommand()
    {
        ExportApplicationConfiguration(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddArgument("file", "Application configuration file name (default extension .Config.xml)",
            (_, argument) => { CurrentArguments = argument.ValueNotNull().WeakChangeExtension(".Config.xml"); });

        AddUsageExample(BasicUsageExample);
    }

    private void ExportApplicationConfiguration([NotNull] IEasyUAClientApplication clientApplication, [NotNull] string filePath)
    {
        // Failures are handled by TryOperation and not rethrown, so ExecuteCommand still returns
        // true after a failed export.
        TryOperation("Exporting application configuration to file...",
            () => IEasyUAApplicationExtension.ExportApplicationConfigurationToFile(clientApplication, filePath));
    }
}
