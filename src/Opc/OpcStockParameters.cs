using OpcLabs.BaseLib.ComInterop;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;

namespace OpcCmd.Commands.Opc
{
    /// <summary>
    /// Provides stock string parameters (for use in command line parsing) from OPC constants.
    /// </summary>
    internal static class OpcStockParameters
    {
        #region General
        /// <summary>
        /// The choice syntax comes from the single-category parameter, so both list the names of
        /// the ServerCategories enum. Calling this also registers "serverCategory" on the command.
        /// </summary>
        public static CommandParameter ServerCategories(CommandBase commandBase) => commandBase.AddParameter(
            "serverCategories",
            FlagsObjectUtilities.MultipleChoiceString($"{ServerCategory(commandBase)}"));

        public static CommandParameter ServerCategory(CommandBase commandBase) => commandBase.AddParameter(
            "serverCategory", FlagsObjectUtilities.NameChoiceString(typeof(ServerCategories)));

        /// <summary>
        /// RequestedDataType uses this for both the argument name and the option syntax.
        /// </summary>
        public static CommandParameter VarType(CommandBase commandBase) => commandBase.AddParameter("varType",
            EnumUtilities.NameChoiceSyntaxString(typeof(VarTypes)));
        #endregion
    }
}
