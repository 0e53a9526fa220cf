// ReSharper disable All

using System;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.OperationModel;
using OpcLabs.EasyOpc.OperationModel;
using OpcCmd.Commands.DA;
using OpcCmd.Commands.Opc;
using JetBrains.Annotations;
using OpcLabs.BaseLib.Collections.Generic;
using OpcLabs.CommandLine;
// ReSharper enable All

namespace OpcCmd.Commands.DAClient.ReadItem
{
    /// <summary>
    /// Reads one item.
    /// </summary>
    [PublicAPI]
    internal class ReadItemCommand : ArgumentsActionCommand<DAReadItemArguments>
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application">Command line application object.</param>
        /// <param name="parentCommand">Parent command.</param>
        public ReadItemCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => new DAReadItemArguments())
        {
            // The description set here is the help text shown for this command.
            application.Description = "Read item and display the result";
        }

        #endregion // Constructors and Destructors

        #region Public Class Methods

        /// <summary>
        /// Add an instance of the command to the parent command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Registers the command under the name "readItem" with the alias "ri".
            parentCommand.AddCommand("readItem|ri", app => new ReadItemCommand(app, parentCommand));
        }

        #endregion // Public Class Methods

        #region Public Properties

        /// <summary>
        /// Assumes the parent is always a DAClientCommand; the multiple subcommand reads this
        /// client through its parent.
        /// </summary>
        public IEasyDAClient Client => ((DAClientCommand) ParentCommand).Target;

        public const string BasicUsageExample = "OPCLabs.KitServer.2 Demo.Ramp";

        /// <summary>
        /// Set by the --value option, and also read by the multiple subcommand.
        /// </summary>
        public bool ValueOnly { get; private set; }

        #endregion // Public Properties

        #region Protected Overrides

        /// <summary>
        /// Uses the parent's Target directly, which is the same client that Client returns.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            ReadItem(((DAClientCommand) ParentCommand).Target, CurrentArguments, ValueOnly);
            return true;
        }

        #endregion

        #region ProtectedMethods

        /// <summary>
        /// Read item
        /// </summary>
        protected virtual void ReadItem(IEasyDAClient client, DAReadItemArguments readItemArguments,
            bool valueOnly)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(readItemArguments, nameof(readItemArguments));

            // When valueOnly is set, only the value is read; otherwise a DAVtq is read, carrying
            // value, timestamp and quality.
            if (valueOnly)
            {
                object value = null;
                // If the operation fails, TryOperation returns false and no result object is set.
                if (!TryOperation(
                    @"Reading item value...",
                    () => { value = client.ReadItemValue(readItemArguments); }))
                    return;

                SetResultObject(value);
            }
            else
            {
                DAVtq vtq = null;
                if (!TryOperation(
                    @"Reading item...",
                    () => { vtq = client.ReadItem(readItemArguments); }))
                    return;

                SetResultObject(vtq);
            }
        }
        #endregion

        #region Protected Overrides

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            OpcCommandParts.ServerDescriptor(this,
                () => CurrentArguments.ServerDescriptor, descriptor => CurrentArguments.ServerDescriptor = descriptor);

            // The requested data type can also be given as an argument here, unlike in subscribeItem.
            DACommandParts.ItemDescriptor(this, withRequestedDataTypeArgument: true,
                () => CurrentArguments.ItemDescriptor, descriptor => CurrentArguments.ItemDescriptor = descriptor);

            AddOption($"--dataSource|-ds {DAStockParameters.DADataSource(this)}",
                "Data source",
                (_, option) => CurrentArguments.ReadParameters.DataSource = ParseEnum<DADataSource>(option.ValueNotNull()));

            AddOption($"--value|-v", "Return value only",
                CommandOptionType.NoValue,
                (_, option) => ValueOnly = option.HasValue());

            // Value age
            AddOption(@"--valueAge|-va <int32>", "Value age (in milliseconds)",
                (_, option) =>
                {
                    // int.Parse throws on text that is not a 32-bit integer, for example "abc" or
                    // "3000000000".
                    CurrentArguments.ReadParameters.ValueAge = int.Parse(option.ValueNotNull());

                    // A value age only takes effect when reading from the cache, so the data
                    // source is forced to Cache here.
                    CurrentArguments.ReadParameters.DataSource = DADataSource.Cache;
                    // NOTE: If command-line option -dataSource follows -valueAge,
                    // it would override this selection.

                    // NOTE: Cannot make the option exclusive due to that.
                });

            // The repeat and multiple subcommands are registered on every reset, alongside the
            // options.
            RepeatCommand.AddToParent(this);

            MultipleCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
            AddUsageExample($@"{BasicUsageExample} I4");
            AddUsageExample($@"{BasicUsageExample} --dataSource Device");
            // This shows that a server can also be given by its class ID in braces.
            AddUsageExample(@"{c8a12f17-1e03-401e-b53d-6c654dd576da} Demo.Ramp");
            AddUsageExample(@"opcda://localhost/OPCLabs.KitServer.2 Demo.Ramp");
            AddUsageExample(
                $@"-mn localhost -sc OPCLabs.KitServer.2 -ii Demo.Ramp");
            AddUsageExample(@"http://opcxml.demo-this.com/XmlDaSampleServer/Service.asmx ""Dynamic/Analog Types/Double""");
        }

        #endregion // Protected Overrides
    }
}
