using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.AlarmsAndEvents;

namespace OpcCmd.Commands.AE
{
    /// <summary>
    /// Registers named parameters whose syntax string lists the enum's choices, for use in option
    /// templates.
    /// </summary>
    internal static class AEStockParameters
    {
        public static CommandParameter AEBrowseFilter(CommandBase commandBase)
        {
            return commandBase.AddParameter("aeBrowseFilter",
                EnumUtilities.NameChoiceSyntaxString(typeof(AEBrowseFilter)));
        }

        public static CommandParameter AEEventType(CommandBase commandBase)
        {
            return commandBase.AddParameter("aeEventType",
                EnumUtilities.NameChoiceSyntaxString(typeof(AEEventTypes)));
        }

        /// <summary>
        /// The multiple-choice syntax is built from the single-choice parameter's text, so calling
        /// this also registers "aeEventType" on the same command.
        /// </summary>
        public static CommandParameter AEEventTypes(CommandBase commandBase)
        {
            return commandBase.AddParameter("aeEventTypes",
                EnumUtilities.MultipleChoiceSyntaxString(AEEventType(commandBase).ToString()));
        }
    }
}
