using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Diagnostics;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.AddressSpace.Extensions;

namespace OpcCmd.Commands.UA.QualifiedName
{
    /// <summary>
    /// Command to work with OPC UA qualified names.
    /// </summary>
    internal class QualifiedNameCommand : CommonCommand
    {
        #region Static parts

        /// <summary>
        /// Usage example displayed in the basic help.
        /// </summary>
        public const string BasicUsageExample = "listValues?";

        /// <summary>
        /// Adds this command to the given <paramref name="parentCommand" />.
        /// </summary>
        /// <param name="parentCommand"></param>
        public static void AddToParent(CommandBase parentCommand)
        {
            // A null parent would have nowhere to register the command, so it is rejected before
            // any registration happens.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Both "qualifiedName" and the short form "qn" select this command.
            parentCommand.AddCommand(
                "qualifiedName|qn",
                app => new QualifiedNameCommand(app, parentCommand));
        }

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// The Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public QualifiedNameCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider, null, -1)
        {
            // This text is what the help output shows for the qualified name command.
            application.Description = "Decode and encode OPC UA qualified names";
        }

        #endregion

        #region Overridden Implementation
        
        /// <summary>
        /// Evaluates the command.
        /// </summary>
        protected override void Evaluate()
        {
            // The base evaluation runs first, which is where the parsed argument, if any, is
            // stored; a given standard name then overrides it.
            base.Evaluate();
            //
            if (StandardNameCommandOption.HasValue())
                _qualifiedName.StandardName = StandardNameCommandOption.ValueNotNull();
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <returns>
        /// True if the command is to be considered successfully executed (whereupon exit code of '0' is returned).
        /// </returns>
        protected override bool ExecuteCommand()
        {
            // The standard name is printed first, then the expanded text formatted from the same
            // qualified name.
            GenericInteraction.Information(ServiceProvider, "Standard name: ", _qualifiedName.StandardName);
            string expandedText = _qualifiedName.Format();
            GenericInteraction.Information(ServiceProvider, "Expanded text: ", expandedText);
            return true;
        }

        /// <summary>
        /// Resets the command to as it was at the construction.
        /// </summary>
        /// <param name="parentCommand"></param>
        protected override void Reset(CommandBase parentCommand)
        {
            // The base reset runs first, so the argument, option and subcommands below are
            // registered on a freshly reset command.
            base.Reset(parentCommand);

            // Arguments
            AddArgument("string", "Expanded text",
                (_, argument) => _qualifiedName = new UAQualifiedName(),
                (_, argument) => _qualifiedName = UAQualifiedName.Parse(argument.ValueNotNull()));

            // Options
            StandardNameCommandOption = Application.OptionNotNull(
                "--standardName|-sn <name>", "Standard name", CommandOptionType.SingleValue);

            //
            _qualifiedName = new UAQualifiedName();

            // Subcommands
            ListNamesQCommand.AddToParent(this);
            // Both list subcommands are added again on every reset, together with this command's
            // own argument and option.
            ListValuesQCommand.AddToParent(this);

            // Help
            AddUsageExample(BasicUsageExample);
            // This example looks up the qualified name whose standard name is DefaultBinary.
            AddUsageExample("-sn=DefaultBinary");
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Set in Reset and read in Evaluate, so Reset must run before Evaluate.
        /// </summary>
        private CommandOption StandardNameCommandOption { get; set; }

        #endregion

        #region Private Fields

        /// <summary>
        /// This is never null after Reset; it is replaced when an expanded text argument is parsed.
        /// </summary>
        private UAQualifiedName _qualifiedName;

        #endregion
    }
}
