using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands.UAClientServerApplication;

/// <summary>
/// Same argument setup as registration; the endpoint names which GDS to remove the application
/// from.
/// </summary>
internal class UnregisterFromGdsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
{
    public const string BasicUsageExample = "opc.tcp://opcua.gds.example:58810/GlobalDiscoveryServer -eu appadmin:<password>";

    public UnregisterFromGdsCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(
            application: application.PassThroughNonNull(nameof(application)),
            parentCommand: parentCommand,
            interactiveUsage: -1,
            createArgumentsFunction: () => new UAEndpointDescriptor()
        )
    {
        application.Description = "[GDS] Remove application registration from GDS";
    }

    public static void AddToParent(CommandBase parentCommand)
    {
        // Sanity
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));

        parentCommand.AddCommand("unregisterFromGds|ufg", app => new UnregisterFromGdsCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        UnregisterFromGds(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);
        // The endpoint descriptor part fills CurrentArguments, replacing the empty default
        // descriptor.
        UACommandParts.EndpointDescriptor(this, () => CurrentArguments, descriptor => CurrentArguments = descriptor);
        RepeatCommand.AddToParent(this);
        AddUsageExample(BasicUsageExample);
    }

    private void UnregisterFromGds(IEasyUAClientServerApplication clientApplication, UAEndpointDescriptor gdsEndpointDescriptor)
    {
        // Sanity
        Check.RequiresNotNull(clientApplication, nameof(clientApplication));
        Check.RequiresNotNull(gdsEndpointDescriptor, nameof(gdsEndpointDescriptor));

        TryOperation(
            "Unregistering from GDS...",
            () => clientApplication
                .UnregisterFromGds(gdsEndpointDescriptor: gdsEndpointDescriptor));
    }
}
