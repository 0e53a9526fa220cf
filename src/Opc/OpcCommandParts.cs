using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using System;

namespace OpcCmd.Commands.Opc
{
    /// <summary>
    /// Provides command parts related to OPC in general.
    /// </summary>
    internal static class OpcCommandParts
    {
        #region Object Descriptors
        /// <summary>
        /// Adds argument and options to specify the server descriptor.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="getServerDescriptorFunction">The function to get the server descriptor currently.</param>
        /// <param name="setServerDescriptorAction">The action to set the server descriptor.</param>
        public static void ServerDescriptor(this CommandBase parentCommand, Func<ServerDescriptor> getServerDescriptorFunction,
            Action<ServerDescriptor> setServerDescriptorAction)
        {
            // All three are required. The getter and setter run inside the handlers, at parse
            // time, not here.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            Check.RequiresNotNull(getServerDescriptorFunction, nameof(getServerDescriptorFunction));
            Check.RequiresNotNull(setServerDescriptorAction, nameof(setServerDescriptorAction));

            #region Server Descriptor
            // The argument replaces the whole descriptor. The options below modify whatever
            // instance the getter returns when they are handled.
            parentCommand.AddArgument("serverDescriptor", "Server descriptor",
                (_, argument) => setServerDescriptorAction(new ServerDescriptor(argument.ValueNotNull())));
            #endregion

            #region "machineName" option
            parentCommand.AddOption("--machineName|-mn <string>", "Name of the machine",
                (_, option) => getServerDescriptorFunction().MachineName = option.ValueNotNull());
            #endregion

            #region "serverCategories" option
            // Builds the syntax text from a parameter registered on this command. ParseFlags
            // updates the existing ServerCategories of the current descriptor in place.
            parentCommand.AddOption(
                $"--serverCategories|-sca {OpcStockParameters.ServerCategories(parentCommand)}",
                "OPC specifications allowed",
                (_, option) =>
                    parentCommand.ParseFlags(option.ValueNotNull(), getServerDescriptorFunction().ServerCategories));
            #endregion

            #region "serverClass" option
            parentCommand.AddOption("--serverClass|-sc <serverClass>", "ProgID or {CLSID} of the object",
                (_, option) => getServerDescriptorFunction().ServerClass = option.ValueNotNull());
            #endregion
        }
        #endregion
    }
}
