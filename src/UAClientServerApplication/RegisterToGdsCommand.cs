using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands.UAClientServerApplication;

/// <summary>
/// Creating a registration makes the GDS assign a new application ID, which is shown as the result.
/// </summary>
internal class RegisterToGdsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
{
    public const string BasicUsageExample = "opc.tcp://opcua.gds.example:58810/GlobalDiscoveryServer -eu appadmin:<password>";

    public RegisterToGdsCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(
            application: application.PassThroughNonNull(nameof(application)),
            parentCommand: parentCommand,
            interactiveUsage: -1,
            createArgumentsFunction: () => new UAEndpointDescriptor()
        )
    {
        application.Description = "[GDS] Create application registration in GDS (assigns application ID)";
    }

    public static void AddToParent(CommandBase parentCommand)
    {
        // Sanity
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));

        parentCommand.AddCommand("registerToGds|rtg", app => new RegisterToGdsCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        RegisterToGds(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);
        UACommandParts.EndpointDescriptor(this, () => CurrentArguments, descriptor => CurrentArguments = descriptor);
        RepeatCommand.AddToParent(this);
        AddUsageExample(BasicUsageExample);
    }

    private void RegisterToGds(IEasyUAClientServerApplication clientApplication, UAEndpointDescriptor gdsEndpointDescriptor)
    {
        // Sanity
        Check.RequiresNotNull(clientApplication, nameof(clientApplication));
        Check.RequiresNotNull(gdsEndpointDescriptor, nameof(gdsEndpointDescriptor));

        UANodeId? applicationId = null;
        // Returning on failure stops a null ID from being shown as though it were the result.
        if (!TryOperation(
            "Registering to GDS...",
            () => applicationId = clientApplication
                .RegisterToGds(gdsEndpointDescriptor: gdsEndpointDescriptor)))
            return;

        // The ID is also stored in the application's dictionary of application IDs, which the aid?
        // command displays.
        SetResultObject(applicationId, "Application ID");
    }
}
