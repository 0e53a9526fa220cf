using System.Collections.Generic;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Collections.Generic;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Surveying;

namespace OpcCmd.Commands.UAClient
{
    //#############################################################################################################################
    // opcCmd uac collectSoftwareInfo
    //#############################################################################################################################

    internal class CollectSoftwareInfoCommand : ArgumentsActionCommand<UAEndpointDescriptor>
    {
        public const string BasicUsageExample = "//opcua.demo-this.com:51210/UA/SampleServer";

        //-----------------------------------------
        // Initialization

        public CollectSoftwareInfoCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application), parentCommand, -1, () => new UAEndpointDescriptor())
        {
            application.Description = "Collect information about the server software running on a specified endpoint";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("collectSoftwareInfo|csi", app => new CollectSoftwareInfoCommand(app, parentCommand));
        }

        //-----------------------------------------
        // Overridable implementation

        protected override bool ExecuteCommand()
        {
            // The cast holds because AddToParent is only called from UAClientCommand.
            ExecuteCollectSoftwareInfo(((UAClientCommand) ParentCommand).Target, CurrentArguments);
            return true;
        }


        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            UACommandParts.EndpointDescriptor(this, () => CurrentArguments, descriptor => CurrentArguments = descriptor);
            AddUsageExample(BasicUsageExample);
        }

        private void ExecuteCollectSoftwareInfo(IEasyUAClient client, UAEndpointDescriptor endpointDescriptor)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(endpointDescriptor, nameof(endpointDescriptor));

            // Stays null if the operation is cancelled or fails; the early return below keeps
            // Flatten from running on null.
            StringObjectDictionary softwareInfo = null;

            //--- Run the operation with cancellation.
            if (!TryCancellableOperation("Collecting OPC UA software info...", cancellationToken =>
            {
                // Progress is reported as text while collecting; the token lets the user cancel a
                // slow survey.
                softwareInfo = UASurveying.CollectSoftwareInfo(client, endpointDescriptor, cancellationToken, StringProgress);
            })) return;

            //--- Format the result.
            IDictionary<string, object> flatDictionary = softwareInfo.Flatten((a, b) => $"{a}.{b}");
            // Each value is wrapped in ValueInfo so the result formatter treats every entry as a
            // plain value.
            SetResultObject(flatDictionary.ToDictionary(pair => pair.Key, pair => new ValueInfo(pair.Value)));
        }
    }
}
