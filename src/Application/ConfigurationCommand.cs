// ReSharper disable All

using System;
using System.IO;
using Microsoft.Extensions.FileProviders;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.FileProviders;
using OpcLabs.BaseLib.Extensions.FileProviders.Internal;
using OpcLabs.BaseLib.Extensions.Hosting;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.IO.Extensions;
using OpcLabs.CommandLine.Commands;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.Opc;
using JetBrains.Annotations;
using OpcLabs.CommandLine;
// ReSharper enable All

namespace OpcCmd.Commands.Application
{
    /// <summary>
    /// Shows information about the configuration.
    /// </summary>
    [PublicAPI]
    public class ConfigurationCommand : CommonCommandBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application">Command line application object.</param>
        /// <param name="parentCommand">Parent command.</param>
        public ConfigurationCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)),
                parentCommand, Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider)
        {
            // The description set here is the help text shown for this command.
            application.Description = @"Show information about the configuration";
        }

        #endregion // Constructors and Destructors

        #region Public Class Methods

        /// <summary>
        /// Add an instance of the command to the parent command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Add the command
            parentCommand.AddCommand(
                "configuration|c", app => new ConfigurationCommand(app, parentCommand));
        }

        #endregion

        #region Protected Overrides

        protected override bool ExecuteCommand()
        {
            Dump();
            return true;
        }

        #endregion

        #region Private Methods

        private void Dump()
        {
            // Reads from the running application instance, not from a copy held by this command.
            ApplicationInstance applicationInstance = ApplicationInstance.Running;

            // The null-conditional operator prints an empty value when no user store file provider
            // exists.
            GenericInteraction.Information(ServiceProvider, @"User store file provider: ",
                applicationInstance.UserStoreFileProvider?.ToStringBetter());

            GenericInteraction.Information(ServiceProvider, @"Roaming user store file provider: ",
                applicationInstance.RoamingUserStoreFileProvider?.ToStringBetter());

            GenericInteraction.Information(ServiceProvider, @"Application configuration path: ",
                applicationInstance.AppConfigurationPath);

            string configurationString;
            // A read failure is reported as a warning rather than thrown, so the paths shown above
            // still appear.
            Exception exception = ReadConfigurationToString(out configurationString);
            if (exception != null)
            {
                GenericInteraction.Warning(ServiceProvider, "Failure reading configuration to string", exception);
            }
            else
            {
                GenericInteraction.Information(ServiceProvider, @"Current application configuration:");
                // Printed with an empty label so that the configuration text appears by itself on
                // its own line.
                GenericInteraction.Information(ServiceProvider, @"", configurationString);
            }
        }

        /// <summary>
        /// Returns the exception instead of throwing; configurationString is non-null only when the
        /// result is null.
        /// </summary>
        private Exception ReadConfigurationToString(out string configurationString)
        {
            // Assigned first because an out parameter must be set on every return path, including
            // early failures.
            configurationString = null;

            ApplicationInstance applicationInstance = ApplicationInstance.Running;
            Stream stream = null;
            try
            {
                // The stream may have been set even when an exception is returned, and the finally
                // block disposes it in either case.
                Exception exception = applicationInstance.TryCreateAppConfigurationStream(false, out stream);
                if (exception != null)
                    return exception;

                Check.AssertNotNull(stream);
                
                exception = stream.TryReadToString(out configurationString);
                if (exception != null)
                    return exception;

            }
            finally
            {
                // The null-conditional call handles the case where no stream was ever created.
                stream?.Dispose();
            }

            return null;
        }
        #endregion

    }
}
