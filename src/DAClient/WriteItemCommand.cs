using McMaster.Extensions.CommandLineUtils;

using OpcCmd.Commands.DA;
using OpcCmd.Commands.Opc;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.OperationModel;

namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Command that writes a single typed value to an item. Nothing is set as a result object, so a
    /// successful write produces no output value.
    /// </summary>
    internal class WriteItemCommand: ArgumentsActionCommand<DAItemValueArguments>
    {
        public WriteItemCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => new DAItemValueArguments())
        {
            application.Description = "Write value into an item";
        }

        public const string BasicUsageExample = "OPCLabs.KitServer.2 Simulation.Register_I4 [Int32]42";

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("writeItem|wi",
                app => { new WriteItemCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // The parent must be a DAClientCommand, or this cast throws.
            WriteItem(((DAClientCommand)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected virtual void WriteItem(OpcLabs.EasyOpc.DataAccess.IEasyDAClient client, DAItemValueArguments itemValueArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(itemValueArguments, nameof(itemValueArguments));

            // The return value of TryOperation is ignored because nothing follows the write that
            // depends on success.
            TryOperation("Writing item...", delegate
            {
                client.WriteItemValue(itemValueArguments);
            });
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            Opc.OpcCommandParts.ServerDescriptor(this, () => CurrentArguments.ServerDescriptor, descriptor => CurrentArguments.ServerDescriptor = descriptor);
            // Writes the item descriptor directly into CurrentArguments. The false flag is passed
            // through to ItemDescriptor unchanged.
            DACommandParts.ItemDescriptor(this, false, () => CurrentArguments.ItemDescriptor, descriptor => CurrentArguments.ItemDescriptor = descriptor);
            // The argument text is evaluated as a typed object. For example, [Int32]42 writes 42
            // as an Int32 rather than as a string.
            AddArgument(StockParameters.TypedValue(this).Name, "Typed value to be written",
                (_, argument) => CurrentArguments.Value = EvaluateObject(argument.ValueNotNull()));
            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
            AddUsageExample("OPCLabs.KitServer.2 SimulateEvents.ConditionState1.Activate [Boolean]True");
            AddUsageExample("http://opcxml.demo-this.com/XmlDaSampleServer/Service.asmx \"Static/Analog Types/Int\" [Int32]100");
        }
    }
}
