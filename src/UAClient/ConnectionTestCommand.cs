using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Utilities.Internal;

namespace OpcCmd.Commands.UAClient
{
    public class ConnectionTestCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {
        public const string BasicUsageExample = "opc.tcp://opcua.demo-this.com:51210/UA/SampleServer";

        public ConnectionTestCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Always.PassThroughNonNull(application), parentCommand, -1, () => new UAEndpointDescriptor())
        {
            application.Description = "Test whether an operational connection can be established to the specified endpoint of an OPC UA server";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("connectionTest|ct", app => new ConnectionTestCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            // The cast holds because this command is only added under UAClientCommand.
            EndpointConnectionTest(((UAClientCommand)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            UACommandParts.EndpointDescriptor(this, () => CurrentArguments, descriptor => CurrentArguments = descriptor);
            // Allows the test to be repeated as a chained subcommand.
            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
        }

        private void EndpointConnectionTest(IEasyUAClient client, UAEndpointDescriptor endpointDescriptor)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(endpointDescriptor, nameof(endpointDescriptor));

            // Perform the operation.
            InteractionProvider.Information(ServiceProvider, "Performing OPC UA endpoint connection test to: ", endpointDescriptor.ToString(), " ...");
            // The final true is passed to the utility; the boolean result is reported as "Success"
            // rather than thrown as an error.
            bool result = EasyUAClientUtilities.EndpointConnectionTest(InteractionProvider, ServiceProvider, client, endpointDescriptor, true);
            // A failed connection is reported as a false result, not as an exception, so
            // ExecuteCommand still returns true.
            SetResultObject(result, "Success");
        }
    }
}
