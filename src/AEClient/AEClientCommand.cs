using System.Collections.Generic;
using System.Linq;

using McMaster.Extensions.CommandLineUtils;

using Microsoft.Extensions.Configuration;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.AlarmsAndEvents;
using OpcLabs.EasyOpc.AlarmsAndEvents.Engine;

namespace OpcCmd.Commands.AEClient
{
    /// <summary>A command that performs OPC A&amp;E client operations.</summary>
    internal class AEClientCommand : TargetObjectCommand<EasyAEClient>
    {
        /// <summary>
        /// Creates a new instance of this command.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public AEClientCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)),
                command => new EasyAEClient(command.ServiceProvider.GetRequiredServiceNonNull<IConfiguration>()) { Isolated = true }, parentCommand, null, 0) { application.Description = "Perform OPC A&E client operations"; }

        /// <summary>
        /// Adds an instance of this command to a parent command.
        /// </summary>
        /// <param name="parentCommand"></param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("aeClient|aec", app => { new AEClientCommand(app, parentCommand); });
        }

        /// <summary>
        /// Shared parameters for the internal <see cref="EasyAEClient"/> class.
        /// </summary>
        public EasyAESharedParameters ClientSharedParameters
        {
            get { return EasyAEClient.SharedParameters; }
            // This setter replaces parameters shared by every EasyAEClient in the process, not
            // only this command's target.
            set { EasyAEClient.SharedParameters = Always.PassThroughNonNull(value, nameof(value)); }
        }

        /// <summary>
        /// Returns message parts for the 'enter' prompt. 
        /// </summary>
        protected override IEnumerable<string> GetEnterMessageParts()
        {
            // When the base returns null, the null-conditional makes the whole result null, so no
            // technologies text is added to a prompt that has none.
            return base.GetEnterMessageParts()?.Concat(
                new[] { @"", @", supported technologies: ", Target.SupportedTechnologies.ToString(), @"." });
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Child commands are registered on each reset so that every new command tree gets its
            // own instances.
            GetServiceCommand.AddToParent(this);
            ManageCommand.AddToParent(this);
            SupportedTechnologiesQCommand.AddToParent(this);
            AcknowledgeConditionCommand.AddToParent(this);
            BrowseNodesCommand.AddToParent(this);
            BrowseServersCommand.AddToParent(this);
            GetConditionStateCommand.AddToParent(this);
            SubscribeEventsCommand.AddToParent(this);
            QueryEventCategoriesCommand.AddToParent(this);
            QuerySourceConditionsCommand.AddToParent(this);
        }
    }
}
