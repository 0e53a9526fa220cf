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
/// Exports the application's registration data to a file; the single argument is the target file
/// path.
/// </summary>
internal class ExportRegisteredApplicationCommand : ArgumentsActionCommand<string>
{
    public ExportRegisteredApplicationCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, -1, () => "RegisteredApplication.xml")
    {
        application.Description = "Export registration data to XML file (RegisteredApplication schema; not in OPC UA standard)";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("exportRegisteredApplication|era", app => new ExportRegisteredApplicationCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "MyRegistered";

    protected override bool ExecuteCommand()
    {
        ExportRegisteredApplication(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddArgument("file", "Registered application file name (default extension .xml)",
            (_, argument) => { CurrentArguments = argument.ValueNotNull().WeakChangeExtension(".xml"); });

        AddUsageExample(BasicUsageExample);
    }

    private void ExportRegisteredApplication([NotNull] IEasyUAClientApplication clientApplication, [NotNull] string filePath)
    {
        // TryOperation handles export failures itself; the command still reports completion by
        // returning true.
        TryOperation("Exporting registered application to file...",
            () => IEasyUAApplicationExtension.ExportRegisteredApplicationToFile(clientApplication, filePath));
    }
}
