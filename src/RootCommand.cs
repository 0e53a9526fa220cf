using System;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Extensions.Hosting;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;

using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.Internal;

namespace OpcCmd.Commands
{
    /// <summary>
    /// Represents the root command object.
    /// </summary>
    internal class RootCommand : CommonRootCommand
    {
        #region Private Fields

        /// <summary>
        /// Null when the option was not given; then the presence of the application configuration
        /// decides.
        /// </summary>
        private bool? _applicationSetup;
        /// <summary>
        /// Computed once, on the first non-setup interactive command, and then cached for the rest
        /// of the session.
        /// </summary>
        private bool? _needsSetup;
        #endregion

        #region Construction

        /// <summary>
        /// moreLevels is passed as the usage prefix and must be zero or greater.
        /// </summary>
        public RootCommand(CommandLineApplication application, IServiceProvider serviceProvider, int moreLevels)
            : base(
                application: Check.PassThroughNonNull(application, nameof(application)),
                parentCommand: null,
                serviceProvider: Always.PassThroughNonNull(serviceProvider, nameof(serviceProvider)),
                usagePrefix: moreLevels)
        {
            Check.Requires(moreLevels >= 0);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Re-evaluated on each access, since the "-i" line depends on whether the session is
        /// already interactive.
        /// </summary>
        public string UsageExamples =>
            "\nObtain help for the application:\t\t" + UsagePrefix + "-?" +
            "\nObtain help for the uaSubscriber command:\t" + UsagePrefix + "uaSubscriber -?" +
            "\nObtain help for the subscribeDataSet command:\t" + UsagePrefix + "uaSubscriber subscribeDataSet -?\n" +
            (IsInteractive ? "" : "Run the application interactively:\t\t" + UsagePrefix + "-i\n") +
            "\nBrowse for OPC DA servers:\t\t\t" + UsagePrefix + "daClient browseServers" +
            "\nSubscribe to OPC A&E events:\t\t\t" + UsagePrefix + "aeClient subscribeEvents OPCLabs.KitEventServer.2" +
            "\nDecode an OPC UA status code (hexadecimal):\t" + UsagePrefix + "ua statusCode 0x80010000" +
            "\nRead an OPC UA node and display the result:\t" + UsagePrefix +
            "uaClient read //uaserver.example:51210/UA/SampleServer i=2255" +
            "\nSubscribe to an OPC UA PubSub dataset:\t\t" + UsagePrefix +
            "uaSubscriber subscribeDataSet opc.udp://239.0.0.1:4840\n";
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Runs the setup at most once per session, before the first interactive command that is
        /// not itself the setup command.
        /// </summary>
        public override int RunInteractiveCommand(CommonCommandBase interactiveCommand)
        {
            Always.RequiresNotNull(interactiveCommand, nameof(interactiveCommand));

            // Determine whether applicationSetup is needed
            bool needsSetupNow = false;
            // Running setup explicitly does not consume the pending automatic setup.
            if (!(interactiveCommand is OpcCmd.Commands.Application.SetupCommand))
            {
                // Perform application setup if needed
                _needsSetup ??= _applicationSetup ?? !ApplicationInstance.Running.AppConfigurationPresent();

                if (_needsSetup.Value)
                {
                    // Cleared before the setup runs, so a failing or repeated setup is not
                    // attempted again for later commands.
                    _needsSetup = false;
                    needsSetupNow = true;
                }
            }

            // Run setup
            if (needsSetupNow)
                new OpcCmd.Commands.Application.SetupCommand(Application, parentCommand: this).RunInteractively();

            // Now run the command
            return base.RunInteractiveCommand(interactiveCommand);
        }

        #endregion


        #region Overridden Methods

        protected override void Evaluate()
        {
            // Window size
            if (ShouldRunInteractively)
            {
                // Set before base.Evaluate so the base can apply the minimum console size for
                // interactive mode.
                MinimumWindowHeight = 50;
                MinimumWindowWidth = 198;
            }

            // Base
            base.Evaluate();
        }
        /// <summary>
        /// The custom lines come before the base text, so they appear first in the help output.
        /// </summary>
        protected override string MakeExtendedHelpText()
        {
            return "For example, you may use \"OpcCmd uaSubscriber subscribeDataSet --help\".\n" +
                   "Use 'OpcCmd @<file>' to read arguments from a response file.\n" +
                   base.MakeExtendedHelpText();
        }

        /// <summary>
        /// The base examples come first, followed by the tool-specific ones and closing hints.
        /// </summary>
        protected override string MakeUsageExamples(string prefix)
        {
            Always.RequiresNotNull(prefix, nameof(prefix));

            return base.MakeUsageExamples(prefix) + UsageExamples +
                   "\nIndividual commands have their own options and arguments, and possibly subcommands." +
                   "\nInvoke the application without any arguments in order to see basic usage examples.\n";
        }

        /// <summary>
        /// Options and subcommands are added here, so they are re-registered on every reset; the
        /// order of the calls sets the order of the subcommands.
        /// </summary>
        protected override void Reset(CommandBase parentCommand)
        {
            // Base
            base.Reset(parentCommand);

            // Add custom option
            AddOption("--applicationSetup|-as <bool>",
                "Specify whether the application setup should be run first" +
                " (before interactive commands)", CommandOptionType.SingleValue, 
                (_, option) => { _applicationSetup = null; },
                (_, option) => _applicationSetup = Boolean.Parse(option.ValueNotNull()));

            // Add own subcommands

            // Application setup
            OpcCmd.Commands.Application.ApplicationCommand.AddToParent(this);

            // OPC A&E client
            OpcCmd.Commands.AEClient.AEClientCommand.AddToParent(this);

            // OPC DA client
            OpcCmd.Commands.DAClient.DAClientCommand.AddToParent(this);

            // UA Administration
            OpcCmd.Commands.UAAdministration.UAAdministrationCommand.AddToParent(this);

            // UA application
            UAApplicationCommand.AddToParent(this);

            // UA
            OpcCmd.Commands.UA.UACommand.AddToParent(this);

            // UA client
            OpcCmd.Commands.UAClient.UAClientCommand.AddToParent(this);

            // UA File Transfer client
            // OpcCmd.Commands.UAFileTransferClient.UAFileTransferClientCommand.AddToParent(this); // joined by issue 12

            // UA PubSub client (publisher/subscriber)
            OpcCmd.Commands.UAPublishSubscribeClient.UAPublishSubscribeClientCommand.AddToParent(this);

            // UA server
            OpcCmd.Commands.UAServer.UAServerCommand.AddToParent(this);

            // UA subscriber
            OpcCmd.Commands.UASubscriber.UASubscriberCommand.AddToParent(this);
        }

        /// <summary>
        /// Runs when no subcommand is given: shows usage examples and returns 0 rather than an
        /// error code.
        /// </summary>
        protected override int RunCommand()
        {
            GenericInteraction.Information(ServiceProvider);
            GenericInteraction.Information(ServiceProvider, "Usage examples");
            GenericInteraction.Information(ServiceProvider, UsageExamples);
            return 0;
        }
        #endregion
    }
}
