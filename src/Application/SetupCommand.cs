using System;
using System.Linq;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Collections.Generic;
using OpcLabs.BaseLib.Collections.Generic.Extensions;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.Hosting;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.Telemetry;

using OpcCmd.Properties;

namespace OpcCmd.Commands.Application
{
    /// <summary>
    /// Command for setup of an initial application configuration.
    /// </summary>
    // ReSharper disable once RedundantNameQualifier
    internal class SetupCommand : CommonCommandBase
    {
        public SetupCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand, Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider)
        {
            application.Description = "Perform initial application setup";
        }

        //
        // Options
        //

        /// <summary>
        /// Allow anonymous usage data collection
        /// </summary>
        private static bool? _allowTelemetry;

        /// <summary>
        /// Show hidden setup choices
        /// </summary>
        private static bool _showHidden = false;

        /// <summary>
        /// Standard configuration name
        /// </summary>
        private static string? _standardConfigurationName = null;

        //
        // Methods
        //

        /// <summary>
        /// Adds this command as a sub-command to a parent command.
        /// </summary>
        /// <param name="parentCommand">Parent command to add this command to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("setup|s", app => new SetupCommand(app, parentCommand));
        }

        /// <summary>
        /// Executes the command in interactive scenario.
        /// </summary>
        /// <returns>Return code (0 for success, 1 for failure).</returns>
        // ReSharper disable once RedundantNameQualifier
        public override int RunInteractively()
        {
            Application.ShowPlacard();

            GenericInteraction.Information(ServiceProvider, "Application Setup.");
            GenericInteraction.Information(ServiceProvider);

            GenericInteraction.Information(ServiceProvider, "Allow anonymous usage data collection?");
            GenericInteraction.Information(ServiceProvider, $"We use the collected data to improve the functionality of the software.{Environment.NewLine}You can withdraw your consent at any time using the \"!application setup\" (\"!a s\") command.");
            // ReSharper disable once StringLiteralTypo
            GenericInteraction.Information(ServiceProvider, "Privacy policy: https://docs.example/Telemetry_Privacy_Policy");
            // The answer is awaited synchronously with .Result, so setup blocks until the user
            // replies.
            var allowTelemetry = GenericInteraction.AskYesNo(ServiceProvider, "",
                "Consent to anonymous usage data collection?", context: "OpcLabs.{E76DFFC0}", isSensitive: true
            ).Result;
            // Consent is applied and saved before the configuration step, so it is kept even if
            // getting or setting the configuration fails below.
            SetAllowTelemetry(allowTelemetry);

            GenericInteraction.Information(ServiceProvider);

            StringProgress.Report("Getting standard configurations and their metadata...");
            // Returns the failure instead of throwing; on success the out dictionary is expected
            // to be non-null, which the assert after the check relies on.
            var exception = ApplicationInstance.Running.TryGetStandardConfigurationMetadataDictionary(out var metadataDictionary);
            // Leaving here skips the configuration choice, but the telemetry answer has already
            // been saved.
            if (exception != null)
            {
                GenericInteraction.Warning(ServiceProvider, "Failure getting standard configurations", exception);
                return 1;
            }
            Check.AssertNotNull(metadataDictionary);
            // Order alphabetically while optionally filtering for "browsable" configurations
            var pairs = metadataDictionary
                .Where(pair => _showHidden || pair.Value.Value?.Browsable != false)
                .OrderBy(pair => pair.Key)
                .ToList();
            // The three arrays are index-aligned: entry i of each describes the same choice, and
            // the appended last entry is the "None" choice. With two configurations, index 2 maps
            // to "", "None" and the delete description.
            var internalValues = pairs
                .Select(pair => pair.Key)
                .AppendOne("")
                .ToArray();
            var displayValues = pairs
                .Select(pair => pair.Value.Value?.DisplayName ?? pair.Key)
                .AppendOne("None")
                .ToArray();
            // A configuration without metadata still gets a row, showing its key as the name and
            // an empty description.
            var descriptions = pairs
                .Select(pair => pair.Value.Value?.Description ?? "")
                .AppendOne("Deletes the application configuration.")
                .ToArray();

            // IndexOf gives -1 when "OpcCompliance" is absent or hidden, and Math.Max turns that
            // into 0, so focus falls on the first listed choice.
            var initiallyFocusedFoundValueIndex = Math.Max(internalValues.IndexOf("OpcCompliance"), 0);

            GenericInteraction.Information(ServiceProvider);
            GenericInteraction.Information(ServiceProvider, "Select a standard initial configuration.");

            for (var i = 0; i < displayValues.Length; i++)
                GenericInteraction.Information(ServiceProvider, textBlocks: new[] { "  ", displayValues[i], ": " + descriptions[i] });

            GenericInteraction.Information(ServiceProvider);
            var resultIndex = GenericInteraction.ChooseSingle(ServiceProvider, "",
                "Which standard configuration do you want to use?", displayValues, context: "OpcLabs.{2CD95013}",
                isSensitive: true,
                initiallyFocusedFoundValueIndex: initiallyFocusedFoundValueIndex).Result;
            GenericInteraction.Information(ServiceProvider);

            // The chosen index refers to displayValues and is used directly on internalValues,
            // which only works because both arrays share one order and length.
            var standardConfigurationName = internalValues[resultIndex];
            Check.AssertNotNull(standardConfigurationName);

            // Choosing "None" passes an empty name, which the description shown to the user
            // presents as deleting the configuration.
            var result = SetStandardConfiguration(standardConfigurationName);
            GenericInteraction.Information(ServiceProvider);
            return result ? 0 : 1;
        }

        /// <summary>
        /// Executes the command in non-interactive scenario.
        /// </summary>
        /// <returns>True for success, False for failure.</returns>
        protected override bool ExecuteCommand()
        {
            var result = true;
            // The configuration is applied before telemetry, and a telemetry option is still
            // applied when setting the configuration failed.
            if (_standardConfigurationName != null)
                result = SetStandardConfiguration(_standardConfigurationName);
            // Null means the option was not given, so the saved consent is left unchanged.
            if (_allowTelemetry != null)
                SetAllowTelemetry(_allowTelemetry.Value);

            return result;
        }

        /// <summary>
        /// Resets options and non-required arguments of this command to their initial state.
        /// </summary>
        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);

            // bool.Parse accepts only "true" or "false" in any case, ignoring surrounding spaces;
            // any other text throws a FormatException.
            AddOption("--allowTelemetry|-at <bool>", "Allow anonymous usage data collection", CommandOptionType.SingleValue, _ => { _allowTelemetry = null; }, option => { if (option.HasValue()) _allowTelemetry = bool.Parse(option.ValueNotNull()); });
            AddOption("--showHidden|-sh", "Show hidden setup choices", CommandOptionType.NoValue, _ => _showHidden = false, option => _showHidden = true);
            // The option may appear without a value, in which case the name stays null and no
            // configuration is set.
            AddOption("--standardConfiguration|-sc <name>", "Standard configuration name", CommandOptionType.SingleOrNoValue, _ => { _standardConfigurationName = null; }, option => { if (option.HasValue()) _standardConfigurationName = option.ValueNotNull(); });
        }
        private void SetAllowTelemetry(bool allowTelemetry)
        {
            // The running telemetry switch and the persisted setting are both updated, so the
            // choice takes effect now and also carries over to later runs.
            TelemetryManagement.Instance.EnableUsageSegment = allowTelemetry;

            Settings.Default.AllowTelemetry = allowTelemetry;
            Settings.Default.Save();

            GenericInteraction.Information(ServiceProvider, "Usage data telemetry enabled: ", allowTelemetry.ToYesOrNoStringCapitalized());
        }

        private bool SetStandardConfiguration(string standardConfigurationName)
        {
            // Set the standard configuration
            var exception = ApplicationInstance.Running.TrySetStandardConfiguration(standardConfigurationName,
                StringProgress, StringArrayProgress);
            if (exception != null)
            {
                GenericInteraction.Warning(ServiceProvider, "Failure setting standard configuration", exception);
                return false;
            }
            GenericInteraction.Information(ServiceProvider,
                "The current configuration has been overwritten. You can use the \"!application setup\" (\"!a s\") command to run the setup again.");
            // The restart caution is shown only in an interactive session whose host has already
            // been built.
            if (InteractiveCommand != null && StaticHost.IsHostBuilt)
            {
                GenericInteraction.Warning(ServiceProvider,
                    "Caution: It may be necessary to restart the application for the new settings to take effect.");
            }

            return true;
        }
    }
}
