using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands.UAClientServerApplication;

/// <summary>
/// The positional argument is the GDS endpoint; the user credentials in the usage example come from
/// options added by the shared endpoint descriptor part.
/// </summary>
internal class UpdateGdsRegistrationCommand : ArgumentsActionCommand<UAEndpointDescriptor>
{
    public const string BasicUsageExample = "opc.tcp://opcua.gds.example:58810/GlobalDiscoveryServer -eu appadmin:<password>";

    public UpdateGdsRegistrationCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(
            application: application.PassThroughNonNull(nameof(application)),
            parentCommand: parentCommand,
            interactiveUsage: -1,
            createArgumentsFunction: () => new UAEndpointDescriptor()
        )
    {
        application.Description = "[GDS] Update application registration in GDS (keeps application ID)";
    }

    public static void AddToParent(CommandBase parentCommand)
    {
        // Sanity
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));

        parentCommand.AddCommand("updateGdsRegistration|ugr", app => new UpdateGdsRegistrationCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        UpdateGdsRegistration(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);
        UACommandParts.EndpointDescriptor(this, () => CurrentArguments, descriptor => CurrentArguments = descriptor);
        // Adding the repeat subcommand lets the update run again with the same endpoint and
        // credentials.
        RepeatCommand.AddToParent(this);
        AddUsageExample(BasicUsageExample);
    }

    private void UpdateGdsRegistration(IEasyUAClientServerApplication clientApplication, UAEndpointDescriptor gdsEndpointDescriptor)
    {
        // Sanity
        Check.RequiresNotNull(clientApplication, nameof(clientApplication));
        Check.RequiresNotNull(gdsEndpointDescriptor, nameof(gdsEndpointDescriptor));

        UANodeId? applicationId = null;
        // When the operation fails, TryOperation has already reported it, so returning skips
        // setting a result that would otherwise be the null application ID.
        if (!TryOperation(
            "Updating GDS registration...",
            () => applicationId = clientApplication
                .UpdateGdsRegistration(gdsEndpointDescriptor: gdsEndpointDescriptor)))
            return;

        // The registration keeps its existing application ID, and the GDS returns it here.
        SetResultObject(applicationId, "Application ID");
    }
}
