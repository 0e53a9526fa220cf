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
/// Exports the application's security settings to a file; the single argument is the target file
/// path.
/// </summary>
internal class ExportSecuredApplicationCommand : ArgumentsActionCommand<string>
{
    public ExportSecuredApplicationCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, -1, () => "SecuredApplication.xml")
    {
        application.Description = "Export security settings to XML file ([UA] Part 6, Annex \"Security settings management\")";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("exportSecuredApplication|esa", app => new ExportSecuredApplicationCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "MySecured";

    protected override bool ExecuteCommand()
    {
        ExportSecuredApplication(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddArgument("file", "Secured application file name (default extension .xml)",
            (_, argument) => { CurrentArguments = argument.ValueNotNull().WeakChangeExtension(".xml"); });

        AddUsageExample(BasicUsageExample);
    }

    private void ExportSecuredApplication([NotNull] IEasyUAClientApplication clientApplication, [NotNull] string filePath)
    {
        // TryOperation handles export failures itself; the command still reports completion by
        // returning true.
        TryOperation("Exporting secured application to file...",
            () => IEasyUAApplicationExtension.ExportSecuredApplicationToFile(clientApplication, filePath));
    }
}
