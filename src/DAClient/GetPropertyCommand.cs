using McMaster.Extensions.CommandLineUtils;

using OpcCmd.Commands.DA;
using OpcCmd.Commands.Opc;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.OperationModel;

namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Command that reads one property value of a node. Server, node and property are gathered into
    /// a DAPropertyArguments instance.
    /// </summary>
    internal class GetPropertyCommand: ArgumentsActionCommand<DAPropertyArguments>
    {
        public GetPropertyCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => new DAPropertyArguments())
        {
            application.Description = "Get property value and display the result";
        }

        public const string BasicUsageExample = "OPCLabs.KitServer.2 Demo.Ramp -pi DataType";

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("getProperty|gp",
                app => { new GetPropertyCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // Unlike the browse commands, this one requires the parent to be a DAClientCommand, or
            // the cast throws.
            GetProperty(((DAClientCommand)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected virtual void GetProperty(OpcLabs.EasyOpc.DataAccess.IEasyDAClient client, DAPropertyArguments propertyArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(propertyArguments, nameof(propertyArguments));

            // A null value stays null if the server returns null. Unlike the browse commands,
            // there is no non-null assertion before the result is stored.
            object value = null;
            if (!TryOperation("Getting property...", delegate
            {
                value = client.GetPropertyValue(propertyArguments);
            }))
                return;
            SetResultObject(value);
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Each option callback writes straight into CurrentArguments, so no ToDefault or
            // FromDefault copying is needed here.
            Opc.OpcCommandParts.ServerDescriptor(this, () => CurrentArguments.ServerDescriptor, descriptor => CurrentArguments.ServerDescriptor = descriptor);
            DACommandParts.NodeDescriptor(this, () => CurrentArguments.NodeDescriptor, descriptor => CurrentArguments.NodeDescriptor = descriptor);
            DACommandParts.PropertyDescriptor(this, () => CurrentArguments.PropertyDescriptor, descriptor => CurrentArguments.PropertyDescriptor = descriptor);
            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
            // The property can be given by name or by numeric ID, as the two examples show.
            AddUsageExample("OPCLabs.KitServer.2 Demo.Ramp -pi 15000");
            AddUsageExample("http://opcxml.demo-this.com/XmlDaSampleServer/Service.asmx \"Dynamic/Analog Types/Double\" -pi DataType");
        }
    }
}
