using OpcLabs.EasyOpc.UA;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.BaseLib.Utilities.Internal;

namespace OpcCmd.Commands.UA
{
    /// <summary>
    /// Stock command-line parameters.
    /// </summary>
    internal static class UAStockParameters
    {
        #region Static parts

        /// <summary>
        /// Declares the attribute ID parameter, with its syntax listing the names of the
        /// UAAttributeId enumeration as choices.
        /// </summary>
        public static CommandParameter UAAttributeId(this CommandBase commandBase)
        {
            return commandBase.AddParameter("uaAttributeId",
                EnumUtilities.NameChoiceSyntaxString(typeof(UAAttributeId)));
        }

        /// <summary>
        /// Declares the built-in type parameter, with its syntax listing the names of the
        /// UABuiltInType enumeration as choices.
        /// </summary>
        public static CommandParameter UABuiltInType(CommandBase commandBase)
        {
            return commandBase.AddParameter("uaBuiltInType",
                EnumUtilities.NameChoiceSyntaxString(typeof(UABuiltInType)));
        }

        /// <summary>
        /// Declares a parameter that takes one index range or several, separated by commas.
        /// </summary>
        public static CommandParameter UAIndexRangeList(this CommandBase commandBase)
        {
            return commandBase.AddParameter("uaIndexRangeList", "<uaIndexRange>[,<uaIndexRange>]...");
        }

        public static CommandParameter UAValue(CommandBase commandBase)
        {
            // This also adds the built-in type parameter to the command, and its result is
            // embedded in the syntax as an optional type prefix before the value.
            return commandBase.AddParameter("uaValue", $"[{UABuiltInType(commandBase)}]<value>");
        }

        #endregion
    }
}
