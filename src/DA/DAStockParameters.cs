using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;

namespace OpcCmd.Commands.DA
{
    /// <summary>
    /// Provides stock string parameters (for use in command line parsing) from DA constants.
    /// </summary>
    internal static class DAStockParameters
    {
        #region Access Rights
        /// <summary>
        /// Each method registers a named parameter on the given command. Its syntax lists the names
        /// of the enum, so the method must be called with the command that owns the option.
        /// </summary>
        public static CommandParameter DAAccessRights(CommandBase commandBase) => commandBase.AddParameter(
            "daAccessRights", EnumUtilities.NameChoiceSyntaxString(typeof(DAAccessRights)));
        #endregion

        #region Browse Filter
        public static CommandParameter DABrowseFilter(CommandBase commandBase) => commandBase.AddParameter(
            "daBrowseFilter", EnumUtilities.NameChoiceSyntaxString(typeof(DABrowseFilter)));
        #endregion

        #region Data Source
        public static CommandParameter DADataSource(CommandBase commandBase) => commandBase.AddParameter(
            "daDataSource", EnumUtilities.NameChoiceSyntaxString(typeof(DADataSource)));
        #endregion

        #region Property ID
        /// <summary>
        /// Used by --propertyId, whose handler parses the same DAPropertyIds enum.
        /// </summary>
        public static CommandParameter DAPropertyId(CommandBase commandBase) => commandBase.AddParameter(
            "daPropertyId", EnumUtilities.NameChoiceSyntaxString(typeof(DAPropertyIds)));
        #endregion
    }
}
