using System;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Threading.Utilities;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.AlarmsAndEvents;

namespace OpcCmd.Commands.AE
{
    /// <summary>
    /// Helpers that register alarm-and-event arguments and options on a command; each takes a
    /// getter for the current value and a setter that stores what the user typed.
    /// </summary>
    internal static class AECommandParts
    {
        public static void Attributes(CommandBase parentCommand, Func<long[]> getAttributesFunction, Action<long[]> setAttributesAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getAttributesFunction, nameof(getAttributesFunction));
            Check.RequiresNotNull(setAttributesAction, nameof(setAttributesAction));

            var description = "Attributes";
            if (getAttributesFunction().Length != 0)
                description += $" (default {string.Join(",", getAttributesFunction())})";

            // A comma-separated list is split and each entry parsed as an unsigned 32-bit number,
            // hex allowed, then widened to long. An entry that does not parse throws, and the
            // setter is not called.
            parentCommand.AddArgument("aeAttributes", description,
                (a, argument) =>
                {
                    var attributes = argument.ValueNotNull().Split(',')
                        .Select(s => (long)UInt32Utilities.ParseAllowHex(s)).ToArray();
                    setAttributesAction(attributes);
                }
            );
        }

        public static void ConditionName(CommandBase parentCommand, Func<string> getConditionNameFunction, Action<string> setConditionNameAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getConditionNameFunction, nameof(getConditionNameFunction));
            Check.RequiresNotNull(setConditionNameAction, nameof(setConditionNameAction));

            var description = "Condition name";
            if (!string.IsNullOrEmpty(getConditionNameFunction()))
                description += $" (default \"{getConditionNameFunction()}\")";

            // The raw argument text is stored as it is, including an empty string.
            parentCommand.AddArgument("aeConditionName", description,
                (a, argument) => setConditionNameAction(argument.ValueNotNull())
            );
        }

        public static void EventTypes(CommandBase parentCommand, Func<AEEventType> getEventTypesFunction, Action<AEEventType> setEventTypesAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getEventTypesFunction, nameof(getEventTypesFunction));
            Check.RequiresNotNull(setEventTypesAction, nameof(setEventTypesAction));

            // The typed value is parsed as a name of the AEEventTypes enum and cast to
            // AEEventType; the getter is never called here.
            parentCommand.AddOption($"--eventTypes|-et {AEStockParameters.AEEventTypes(parentCommand)}", "One or more event types",
                (a, option) => setEventTypesAction((AEEventType)parentCommand.ParseEnum<AEEventTypes>(option.ValueNotNull()))
            );
        }

        public static void NodeDescriptor(CommandBase parentCommand,
            Func<AENodeDescriptor> getNodeDescriptorFunction, Action<AENodeDescriptor> setNodeDescriptorAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getNodeDescriptorFunction, nameof(getNodeDescriptorFunction));
            Check.RequiresNotNull(setNodeDescriptorAction, nameof(setNodeDescriptorAction));

            var description = "Node descriptor";
            // The default is appended to the help text only when the current descriptor is not
            // null.
            if (! getNodeDescriptorFunction().IsNull)
                description +=$" (default {getNodeDescriptorFunction()})";

            parentCommand.AddArgument("aeNodeDescriptor", description,
                (a, argument) => { setNodeDescriptorAction(new AENodeDescriptor(argument.ValueNotNull())); }
            );

            // This mutates the descriptor the getter returns rather than calling the setter. If
            // the positional argument creates a new descriptor after this option has run, the
            // qualified name set here is lost.
            parentCommand.AddOption("--qualifiedName|-qn <string>", "Qualified name",
                (a, option) => getNodeDescriptorFunction().QualifiedName = option.ValueNotNull()
            );
        }

        /// <summary>
        /// Options for a subscription all write into the object the getter returns, so the getter
        /// must hand back the same live instance each time.
        /// </summary>
        public static void SubscriptionParameters(CommandBase parentCommand,
            Func<AESubscriptionParameters> getSubscriptionParametersFunction, Action<AESubscriptionParameters> setSubscriptionParametersAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getSubscriptionParametersFunction, nameof(getSubscriptionParametersFunction));
            Check.RequiresNotNull(setSubscriptionParametersAction, nameof(setSubscriptionParametersAction));

            parentCommand.AddOption("--active|-a <bool>",
                $"Active (default {getSubscriptionParametersFunction().Active})",
                (a, option) => getSubscriptionParametersFunction().Active = bool.Parse(option.ValueNotNull())
            );

            // The browse-path and qualified-name options both assign Filter.Areas, so whichever
            // runs last replaces the other's list. The same applies to the two source options.
            parentCommand.AddOption("--areaBrowsePath|-abp <string>", "Area browse path (*)",
                CommandOptionType.MultipleValue,
                (a, option) =>
                {
                    var parameters = getSubscriptionParametersFunction();
                    Check.AssertNotNull(parameters);
                    parameters.Filter.Areas = option.ValuesNotNull()
                        .Select(s => new AENodeDescriptor { BrowsePath = s }).ToArray();
                }
            );

            parentCommand.AddOption("--areaQualifiedName|-aqn <string>", "Area qualified name (*)",
                CommandOptionType.MultipleValue,
                (a, option) =>
                {
                    var parameters = getSubscriptionParametersFunction();
                    Check.AssertNotNull(parameters);
                    parameters.Filter.Areas = option.ValuesNotNull().Select(s => new AENodeDescriptor(s))
                        .ToArray();
                }
            );

            parentCommand.AddOption("--category|-c <uint32>", "Category ID (*)", CommandOptionType.MultipleValue,
                (a, option) =>
                {
                    var parameters = getSubscriptionParametersFunction();
                    Check.AssertNotNull(parameters);
                    // Categories are parsed as UInt32, so negative or oversized values throw, then
                    // widened to long to match the filter's type.
                    parameters.Filter.Categories =
                        option.ValuesNotNull().Select(s => (long)UInt32.Parse(s)).ToArray();
                }
            );

            // Event types are bound to the filter through lambdas, so they always reach the
            // current parameters object.
            EventTypes(parentCommand,
                () => getSubscriptionParametersFunction().Filter.EventTypes,
                type => getSubscriptionParametersFunction().Filter.EventTypes = type);

            parentCommand.AddOption("--highSeverity|-hs <int32>", "High severity",
                (a, option) => getSubscriptionParametersFunction().Filter.HighSeverity =
                    int.Parse(option.ValueNotNull())
            );

            parentCommand.AddOption("--lowSeverity|-ls <int32>", "Low severity",
                (a, option) => getSubscriptionParametersFunction().Filter.LowSeverity =
                    int.Parse(option.ValueNotNull())
            );

            parentCommand.AddOption("--notificationRate|-nr <int32>",
                $"Notification rate (milliseconds; default {TimeoutUtilities.TimeoutToString(getSubscriptionParametersFunction().NotificationRate)})",
                (a, option) => getSubscriptionParametersFunction().NotificationRate =
                    int.Parse(option.ValueNotNull())
            );

            parentCommand.AddOption("--sourceBrowsePath|-sbp <string>", "Source browse path (*)",
                CommandOptionType.MultipleValue,
                (a, option) =>
                {
                    var parameters = getSubscriptionParametersFunction();
                    Check.AssertNotNull(parameters);
                    parameters.Filter.Sources = option.ValuesNotNull()
                        .Select(s => new AENodeDescriptor { BrowsePath = s }).ToArray();
                }
            );

            parentCommand.AddOption("--sourceQualifiedName|-sqn <string>", "Source qualified name (*)",
                CommandOptionType.MultipleValue,
                (a, option) =>
                {
                    var parameters = getSubscriptionParametersFunction();
                    Check.AssertNotNull(parameters);
                    parameters.Filter.Sources = option.ValuesNotNull().Select(s => new AENodeDescriptor(s))
                        .ToArray();
                }
            );
        }
    }
}
