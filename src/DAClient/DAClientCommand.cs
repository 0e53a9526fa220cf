using System.Collections.Generic;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.BaseLib.Extensions;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.Plugins;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.Engine;
using OpcCmd.Commands.Opc;

namespace OpcCmd.Commands.DAClient
{
    #region Classes

    /// <summary>
    /// Implements a command operating on the <see cref="EasyDAClient"/>.
    /// </summary>
    internal class DAClientCommand : TargetObjectCommand<EasyDAClient>
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public DAClientCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)),
                command => new EasyDAClient(command.ServiceProvider.GetRequiredServiceNonNull<IConfiguration>())
                {
                    Isolated = true
                },
                parentCommand, null, 0)
        {
            // The Isolated client built in the base call is the one every subcommand uses as
            // Target, so settings applied through this command do not reach other client
            // instances.
            application.Description = "Perform OPC DA client operations";
        }

        #endregion

        #region Public Types Methods

        /// <summary>
        /// Adds this command into a command parent.
        /// </summary>
        /// <param name="parentCommand">The parent command to add this command to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            // Fails before registration, so an invalid parent never gets a half-built "daClient"
            // entry.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Both spellings, "daClient" and "dac", select this command; the constructor runs only
            // when the console application asks for the command.
            parentCommand.AddCommand("daClient|dac",
                app => { new DAClientCommand(app, parentCommand); });
        }

        /// <summary>
        /// Gets or sets the <see cref="EasyDAClientCore.SharedParameters"/> property.
        /// </summary>
        public EasyDASharedParameters ClientSharedParameters
        {
            // SharedParameters is static on EasyDAClientCore, so getting or setting it here
            // affects every client in the process, not only Target.
            get { return EasyDAClientCore.SharedParameters; }
            // A null value is rejected before assignment, so the shared parameters are never left
            // null.
            set { EasyDAClientCore.SharedParameters = Always.PassThroughNonNull(value, nameof(value)); }
        }

        #endregion

        #region Nonpublic Methods

        /// <inheritdoc/>
        protected override IEnumerable<string> GetEnterMessageParts()
        {
            var baseParts = base.GetEnterMessageParts();
            // A null base result stays null rather than becoming a message that holds only the
            // technology suffix.
            return baseParts?.Concat(new [] { "", ", supported technologies: ",
                Target.SupportedTechnologies.ToString(), "."});
        }

        /// <inheritdoc/>
        protected override void Reset(CommandBase parentCommand)
        {
            // The base reset comes first so the subcommands below are registered on top of its
            // state and are not lost to it.
            base.Reset(parentCommand);

            GetServiceCommand.AddToParent(this);
            ManageCommand.AddToParent(this);
            // The plugin manager is looked up from Target only when the plugins command needs it,
            // not at registration time.
            PluginsCommand.AddToParent(this, _ => Target.GetService<IPluginManagement>());
            SupportedTechnologiesQCommand.AddToParent(this);

            BrowseAccessPathsCommand.AddToParent(this);
            BrowseNodesCommand.AddToParent(this);
            BrowsePropertiesCommand.AddToParent(this);
            BrowseServersCommand.AddToParent(this);
            GetPropertyCommand.AddToParent(this);
            ReadItem.ReadItemCommand.AddToParent(this);
            SubscribeItem.SubscribeItemCommand.AddToParent(this);
            WaitForItemValue.WaitForItemValueCommand.AddToParent(this);
            WriteItemCommand.AddToParent(this);
        }

        #endregion
    }

    #endregion
}
