using System;
using System.Collections.Generic;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.PkiApplicationStoreGroup;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication;

/// <summary>
/// Navigation level whose target is the application object; every subcommand registered in Reset
/// reads Target from here.
/// </summary>
internal class UAClientServerApplicationCommand : TargetObjectCommand<IEasyUAClientServerApplication>
{
    public UAClientServerApplicationCommand(CommandLineApplication application, Func<CommandBase, IEasyUAClientServerApplication> createTargetFunction, CommandBase parentCommand, int? interactiveUsage = null)
        : base(
            application: application.PassThroughNonNull(nameof(application)),
            createTargetFunction: createTargetFunction,
            parentCommand: parentCommand,
            interactiveUsage: interactiveUsage
        )
    {
        application.Description = "Manage OPC UA client or server application";
    }

    public static void AddToParent(CommandBase parentCommand)
    {
        // Sanity
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));

        parentCommand.AddCommand("uaClientServerApplication|uacsa", app =>
            new UAClientServerApplicationCommand(app,
                command => ((TargetObjectCommand)parentCommand.ParentCommand).GetTargetService<IEasyUAClientServerApplication>(), parentCommand, 0));
    }

    protected override IEnumerable<string> GetEnterMessageParts()
    {
        // Getting the application element can throw, so it is wrapped and the enter message still
        // shows, with the exception message marked by asterisks instead of the element.
        var applicationElementResult = ValueResult.PerformOperation(() => Target.GetApplicationElement());
        var applicationElementMessage = applicationElementResult.Succeeded
            ? applicationElementResult.Value.ToString()
            : "*** " + applicationElementResult.Exception.Message;
        return base.GetEnterMessageParts()
            ?.Concat(new[] { "", ": ", applicationElementMessage });
    }

    protected override void Reset(CommandBase parentCommand)
    {
        // Base reset runs first so the inherited subcommands and options exist before the
        // application-specific ones are added.
        base.Reset(parentCommand);
        // The store group is read lazily through Target each time, so it follows whatever target
        // is current rather than one captured at reset.
        PkiApplicationStoreGroupCommand.AddToParent(this, _ => Target.ApplicationStoreGroup);
        ApplicationIdDictionaryQCommand.AddToParent(this);
        AssureOwnCertificateOrCertificatePackCommand.AddToParent(this);
        AssureOwnTrustedPeersCertificateOrCertificatePackCommand.AddToParent(this);
        CreateOwnCertificateOrCertificatePackCommand.AddToParent(this);
        ExportApplicationConfigurationCommand.AddToParent(this);
        ExportApplicationManifestCommand.AddToParent(this);
        ExportOwnCertificateOrCertificatePackCommand.AddToParent(this);
        ExportRegisteredApplicationCommand.AddToParent(this);
        ExportSecuredApplicationCommand.AddToParent(this);
        FindGdsRegistrationsCommand.AddToParent(this);
        FindOwnCertificateCommand.AddToParent(this);
        GetApplicationElementCommand.AddToParent(this);
        GetCertificateSubjectNameCommand.AddToParent(this);
        GetCertificateSubjectNameDictionaryCommand.AddToParent(this);
        GetEffectiveApplicationManifestCommand.AddToParent(this);
        GetEffectiveHostNamesCommand.AddToParent(this);
        GetOwnCertificatePackCommand.AddToParent(this);
        HasPrivateKeyPasswordCommand.AddToParent(this);
        ImportOwnCertificateOrCertificatePackCommand.AddToParent(this);
        ListCertificateSubIdsCommand.AddToParent(this);
        ListCertificateTypeElementsCommand.AddToParent(this);
        ObtainNewCertificateOrCertificatePackCommand.AddToParent(this);
        ProtectOwnCertificateOrCertificatePackCommand.AddToParent(this);
        RefreshTrustListsCommand.AddToParent(this);
        RegisterToGdsCommand.AddToParent(this);
        RemoveOwnCertificatesOrCertificatePackCommand.AddToParent(this);
        RemovePrivateKeyPasswordCommand.AddToParent(this);
        SetPrivateKeyPasswordCommand.AddToParent(this);
        UnprotectOwnCertificateOrCertificatePackCommand.AddToParent(this);
        UnregisterFromGdsCommand.AddToParent(this);
        UpdateGdsRegistrationCommand.AddToParent(this);
        ValidateOwnCertificateOrCertificatePackCommand.AddToParent(this);
    }
}
