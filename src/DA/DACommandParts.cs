using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.ComInterop;
using OpcLabs.BaseLib.Threading.Utilities;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.DataAccess;
using System;

namespace OpcCmd.Commands.DA
{
    /// <summary>
    /// Provides command parts related to DA.
    /// </summary>
    internal static class DACommandParts
    {
        #region Group Parameters
        /// <summary>
        /// Adds argument and options to read the group parameters.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getGroupParametersFunction">The function to get group parameters currently.</param>
        /// <param name="setGroupParametersAction">The action to set group parameters.</param>
        public static void GroupParameters(this CommandBase parentCommand,
            Func<DAGroupParameters> getGroupParametersFunction, Action<DAGroupParameters> setGroupParametersAction)
        {
            // Unlike the handlers, the help texts below call the getter right away. It must
            // therefore return a non-null instance at registration, and the defaults shown are the
            // values at that moment.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getGroupParametersFunction, nameof(getGroupParametersFunction));
            Check.RequiresNotNull(setGroupParametersAction, nameof(setGroupParametersAction));

            #region Group Parameters argument
            // Sets the same property as --requestedUpdateRate. int.Parse throws on non-numeric
            // text and on values outside Int32.
            parentCommand.AddArgument("daGroupParameters", "Group parameters (requested update rate)",
                (_, argument) =>
                    getGroupParametersFunction().RequestedUpdateRate = int.Parse(argument.ValueNotNull())
            );
            #endregion
            #region "locale" option
            // uint.Parse rejects negative values.
            parentCommand.AddOption("--locale|-l <uint32>",
                $"Locale (language to be used by the server; default {getGroupParametersFunction().Locale})",
                (_, option) => getGroupParametersFunction().Locale = uint.Parse(option.ValueNotNull()));
            #endregion
            #region "requestedUpdateRate" option
            // The default is formatted by TimeoutUtilities rather than shown as a plain number.
            parentCommand.AddOption("--requestedUpdateRate|-rur <int32>",
                "Requested update rate (milliseconds;" + 
                $" default {TimeoutUtilities.TimeoutToString(getGroupParametersFunction().RequestedUpdateRate)})",
                (_, option) =>
                    getGroupParametersFunction().RequestedUpdateRate = int.Parse(option.ValueNotNull()));
            #endregion
            #region "percentDeadband" option
            // float.Parse uses the current culture, so the accepted decimal separator depends on
            // it, for example "2.5" versus "2,5".
            parentCommand.AddOption("--percentDeadband|-pd <single>",
                $"Percent deadband (default {getGroupParametersFunction().PercentDeadband})",
                (_, option) =>
                    getGroupParametersFunction().PercentDeadband = float.Parse(option.ValueNotNull()));
            #endregion
        }
        #endregion

        #region Item Descriptor
        /// <summary>
        /// Adds argument and options to specify DA item.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="withRequestedDataTypeArgument">If <b>true</b>, processes also argument for requested data type.
        /// </param>
        /// <param name="getItemDescriptorFunction">The function to get item descriptor currently.</param>
        /// <param name="setItemDescriptorAction">The action to set item descriptor.</param>
        public static void ItemDescriptor(this CommandBase parentCommand, bool withRequestedDataTypeArgument,
            Func<DAItemDescriptor> getItemDescriptorFunction, Action<DAItemDescriptor> setItemDescriptorAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getItemDescriptorFunction, nameof(getItemDescriptorFunction));
            Check.RequiresNotNull(setItemDescriptorAction, nameof(setItemDescriptorAction));

            // The item getter is passed where a node getter is expected, so the node options
            // modify the item descriptor itself. The node argument's value is wrapped into a new
            // DAItemDescriptor before it reaches the item setter.
            NodeDescriptor(parentCommand, getItemDescriptorFunction,
                descriptor => setItemDescriptorAction(new DAItemDescriptor(descriptor)));
            #region "accessPath" option
            parentCommand.AddOption("--accessPath|-ap <string>", "Access path",
                (_, option) => getItemDescriptorFunction().AccessPath = option.ValueNotNull());
            #endregion
            // Registered after the node argument, so the requested data type argument comes second
            // positionally.
            RequestedDataType(parentCommand, withRequestedDataTypeArgument, getItemDescriptorFunction,
                setItemDescriptorAction);
        }
        #endregion

        #region Node Descriptor
        /// <summary>
        /// Adds argument and options to specify DA node.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getNodeDescriptorFunction">The function to get node descriptor currently.</param>
        /// <param name="setNodeDescriptorAction">The action to set node descriptor.</param>
        public static void NodeDescriptor(CommandBase parentCommand, Func<DANodeDescriptor> getNodeDescriptorFunction,
            Action<DANodeDescriptor> setNodeDescriptorAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getNodeDescriptorFunction, nameof(getNodeDescriptorFunction));
            Check.RequiresNotNull(setNodeDescriptorAction, nameof(setNodeDescriptorAction));

            #region Node Descriptor
            var description = "Node descriptor";
            // The current descriptor is shown as the default only when it is not null. Both getter
            // calls happen at registration.
            if (!getNodeDescriptorFunction().IsNull)
                description += $" (default {getNodeDescriptorFunction()})";
            parentCommand.AddArgument("daNodeDescriptor", description,
                (_, argument) => setNodeDescriptorAction(new DANodeDescriptor(argument.ValueNotNull())));
            #endregion
            #region "browsePath" option
            parentCommand.AddOption("--browsePath|-bp <browsePath>", "Browse path (absolute)",
                (_, option) => getNodeDescriptorFunction().BrowsePath = option.ValueNotNull());
            #endregion
            #region "itemId" option
            parentCommand.AddOption("--ItemId|-ii <string>", "Item ID",
                (_, option) => getNodeDescriptorFunction().ItemId = option.ValueNotNull());
            #endregion
            #region "nodePath" option
            parentCommand.AddOption("--nodePath|-np <string>", "Node path (OPC XML only)",
                (_, option) => getNodeDescriptorFunction().NodePath = option.ValueNotNull());
            #endregion
        }
        #endregion

        #region Property Descriptor
        /// <summary>
        /// Adds argument and options to specify DA property.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getPropertyDescriptorFunction">The function to get property descriptor currently.</param>
        /// <param name="setPropertyDescriptorAction">The action to set property descriptor.</param>
        public static void PropertyDescriptor(CommandBase parentCommand,
            Func<DAPropertyDescriptor> getPropertyDescriptorFunction,
            Action<DAPropertyDescriptor> setPropertyDescriptorAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getPropertyDescriptorFunction, nameof(getPropertyDescriptorFunction));
            Check.RequiresNotNull(setPropertyDescriptorAction, nameof(setPropertyDescriptorAction));

            #region Property Descriptor
            parentCommand.AddArgument("daPropertyDescriptor", "Property descriptor",
                (_, argument) => setPropertyDescriptorAction(new DAPropertyDescriptor(argument.ValueNotNull())));
            #endregion
            #region "propertyId" option
            // The syntax parameter and ParseEnum both use DAPropertyIds, so the names shown in
            // help match those accepted.
            parentCommand.AddOption($"--propertyId|-pi {DAStockParameters.DAPropertyId(parentCommand)}",
                "Property ID",
                (_, option) => getPropertyDescriptorFunction().PropertyId = parentCommand.ParseEnum<DAPropertyIds>(
                    option.ValueNotNull()));
            #endregion
            #region "qualifiedName" option
            parentCommand.AddOption(
                $"--qualifiedName|-qn {StockParameters.XmlQualifiedName(parentCommand)}",
                "Qualified name",
                (_, option) => getPropertyDescriptorFunction().QualifiedNameString = option.ValueNotNull());
            #endregion
        }
        #endregion

        #region Requested DataType
        /// <summary>
        /// Adds argument and options to specify requested data type.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="withArgument">If <b>true</b>, argument to be added in addition to the option.</param>
        /// <param name="getItemDescriptorFunction">The function to get item descriptor currently.</param>
        /// <param name="setItemDescriptorAction">The action to set item descriptor.</param>
        public static void RequestedDataType(CommandBase parentCommand, bool withArgument,
            Func<DAItemDescriptor> getItemDescriptorFunction, Action<DAItemDescriptor> setItemDescriptorAction)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getItemDescriptorFunction, nameof(getItemDescriptorFunction));
            Check.RequiresNotNull(setItemDescriptorAction, nameof(setItemDescriptorAction));

            #region "requestedDataType" option and argument
            // Takes the argument name from the varType parameter. The option below is added
            // whether or not the argument is, and both set the same property.
            if (withArgument)
                parentCommand.AddArgument(Commands.Opc.OpcStockParameters.VarType(parentCommand).Name,
                    "Requested data type", (_, argument) => getItemDescriptorFunction().RequestedDataType =
                        parentCommand.ParseEnum<VarTypes>(argument.ValueNotNull()));
            parentCommand.AddOption(
                $"--requestedDataType|-rdt {Commands.Opc.OpcStockParameters.VarType(parentCommand)}",
                "Requested data type", (_, option) => getItemDescriptorFunction().RequestedDataType =
                    parentCommand.ParseEnum<VarTypes>(option.ValueNotNull()));
            #endregion
        }
        #endregion
    }
}
