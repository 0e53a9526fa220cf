using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Discovery;

using JetBrains.Annotations;
using static System.FormattableString;

using OpcCmd.Commands.UA;
using static OpcLabs.BaseLib.RedundantQualifierMethods;

namespace OpcCmd.Commands.UAClientApplication;

/// <summary>
/// Queries a GDS for this application's registrations; the argument is the GDS endpoint, starting
/// from an empty descriptor.
/// </summary>
internal class FindGdsRegistrationsCommand : ArgumentsActionCommand<UAEndpointDescriptor>
{
    public FindGdsRegistrationsCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, -1, () => new UAEndpointDescriptor())
    {
        application.Description = "[GDS] Find and display registrations for this application URI in GDS";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("findGdsRegistrations|fgr", app => new FindGdsRegistrationsCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "opc.tcp://gds.example:58810/GlobalDiscoveryServer -eu appadmin:demo";

    protected override bool ExecuteCommand()
    {
        FindGdsRegistrations(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        // The endpoint options read and replace CurrentArguments through these callbacks, so
        // parsed values land in the descriptor used by ExecuteCommand.
        UACommandParts.EndpointDescriptor(this, () => CurrentArguments, descriptor => { CurrentArguments = descriptor; });

        // Registers a repeat subcommand under this one, so the GDS query can be rerun.
        RepeatCommand.AddToParent(this);

        AddUsageExample(BasicUsageExample);
    }

    private void FindGdsRegistrations([NotNull] IEasyUAClientApplication clientApplication,
        [NotNull] UAEndpointDescriptor gdsEndpointDescriptor)
    {
        IReadOnlyDictionary<UANodeId, UAApplicationElement>? registrations = null;

        // On failure nothing is set as the result, so a stale or null dictionary is never shown.
        if (!TryOperation("Finding GDS registrations...",
            () => registrations = clientApplication.FindGdsRegistrations(gdsEndpointDescriptor)))
        {
            return;
        }

        // The result maps registration node IDs to application elements; an empty dictionary means
        // no registrations were found.
        SetResultObject(registrations);
    }
}
