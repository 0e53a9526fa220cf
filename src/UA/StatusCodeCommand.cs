using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Diagnostics;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.EasyOpc.UA;

namespace OpcCmd.Commands.UA
{
    /// <summary>
    /// Command to decode and encode OPC UA status codes.
    /// </summary>
    internal class StatusCodeCommand : CommonCommand
    {
        #region Static parts

        /// <summary>
        /// Usage example displayed in the basic help.
        /// </summary>
        public const string BasicUsageExample = "0x80010000";

        /// <summary>
        /// Usage examples.
        /// </summary>
        public static readonly string UsageExamples = @"
Decode a status code from its hexadecimal numerical value:
  OpcCmd ua sc 0x80010000

Decode a status code from its decimal numerical value:
  OpcCmd ua statusCode 2147614720

Encode a status code, given its code bits symbolically:
  OpcCmd ua statusCode -cbs BadNodeIdUnknown
";

        /// <summary>
        /// Adds this command to the given <paramref name="parentCommand" />.
        /// </summary>
        /// <param name="parentCommand"></param>
        public static void AddToParent(CommandBase parentCommand)
        {
            // A null parent would have nowhere to register the command, so it is rejected before
            // any registration happens.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Both "statusCode" and the short form "sc" select this command.
            parentCommand.AddCommand(
                "statusCode|sc",
                app => new StatusCodeCommand(app, parentCommand));
        }

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// The Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public StatusCodeCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider, null, -1)
        {
            // This text is what the help output shows for the status code command.
            application.Description = "Decode and encode OPC UA status codes";
        }

        #endregion

        #region Overridden Implementation

        /// <summary>
        /// Evaluates the command.
        /// </summary>
        protected override void Evaluate()
        {
            // The base evaluation runs first, which is where the numeric argument, if any, sets
            // _statusCode; the symbol option is then applied on top of it.
            base.Evaluate();
            //
            if (CodeBitsSymbolCommandOption.HasValue())
                _statusCode.CodeBitsSymbol = CodeBitsSymbolCommandOption.ValueNotNull();
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <returns>
        /// True if the command is to be considered successfully executed (whereupon exit code of '0' is returned).
        /// </returns>
        protected override bool ExecuteCommand()
        {
            // The status code is printed in three forms: its text form, its number in decimal and
            // in hexadecimal, and its description.
            GenericInteraction.Information(ServiceProvider, "Status code: ", _statusCode.ToString());
            // Zero-padded to eight hex digits, so 2147549184 prints as "2147549184 (0x80010000)".
            GenericInteraction.Information(ServiceProvider, "Internal value: ", $"{_statusCode.InternalValue} (0x{_statusCode.InternalValue:X8})");
            GenericInteraction.Information(ServiceProvider, "Description: ", _statusCode.Description);
            return true;
        }


        /// <summary>
        /// Makes usage examples part of the help.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        protected override string MakeUsageExamples(string prefix)
        {
            // A null prefix is rejected before the help text is built.
            Always.RequiresNotNull(prefix, nameof(prefix));

            // The command's own examples are appended after whatever the base help produces, under
            // a fixed "Usage examples:" heading.
            return base.MakeUsageExamples(prefix) + "\nUsage examples:\n" + UsageExamples;
        }

        /// <summary>
        /// Resets the command to as it was at the construction.
        /// </summary>
        /// <param name="parentCommand"></param>
        protected override void Reset(CommandBase parentCommand)
        {
            // The base reset runs first, so the argument and option below are registered on a
            // freshly reset command.
            base.Reset(parentCommand);

            // Parameters
            AddArgument("uint32", "Internal (numerical) value",
                (_, argument) => _statusCode = new UAStatusCode(),
                (_, argument) => _statusCode = new UAStatusCode(UInt32Utilities.ParseAllowHex(argument.ValueNotNull())));

            // Options
            CodeBitsSymbolCommandOption = Application.OptionNotNull(
                "--CodeBitsSymbol|-cbs <name>", "Code bits symbol", CommandOptionType.SingleValue);

            //
            _statusCode = new UAStatusCode();
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Set in Reset and read in Evaluate, so Reset must run before Evaluate.
        /// </summary>
        private CommandOption CodeBitsSymbolCommandOption { get; set; }

        #endregion

        #region Private Fields

        /// <summary>
        /// This is never null after Reset; without an argument it keeps the default status code.
        /// </summary>
        private UAStatusCode _statusCode;

        #endregion

    }
}
