using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using OpcLabs.BaseLib.Aliasing;
using OpcLabs.BaseLib.Aliasing.Extensions;
using OpcLabs.BaseLib.Collections.Generic.Internal;
using OpcLabs.BaseLib.ComponentModel;
using OpcLabs.BaseLib.Console;
using OpcLabs.BaseLib.Deployment.Application;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Diagnostics.Managed;
using OpcLabs.BaseLib.Extensions.Configuration;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Extensions.Hosting;

using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;

using OpcLabs.EasyOpc.UA;

using OpcLabs.Telemetry;

namespace OpcCmd
{
    /// <summary>
    /// Entry point of the tool: registers licensing, prepares aliasing and tracing, then builds a
    /// generic host and hands the arguments to the root command.
    /// </summary>
    internal static class Program
    {
        #region Private Methods

        /// <summary>
        /// Shared by the static analysis host and the main host, so both see the same configuration
        /// sources and the same trace recording service.
        /// </summary>
        private static IHostBuilder Configure(this IHostBuilder hostBuilder,
            ITraceRecordingControl traceRecordingControl)
        {
            // Command-line arguments are removed from configuration because they are parsed by the
            // command objects, not read as configuration keys (host configuration included, which
            // would reject options such as "-sn=name").
            return hostBuilder.ConfigureHostConfiguration(builder => builder.RemoveCommandLine())
                .ConfigureAppConfiguration(builder => builder.RemoveCommandLine())
                .ConfigureIniConfiguration()
                .ConfigureXmlConfiguration()
                .ConfigureConfigurationInRoamingUserStoreForApplication()
                .ConfigureServices(collection =>
                {
                    // The service is registered only when the trace listener implements the
                    // interface; otherwise consumers must cope with its absence.
                    if (traceRecordingControl is not null)
                        collection.Add(ServiceDescriptor.Singleton(traceRecordingControl));
                });
        }

        private static IHostBuilder CreateHostBuilder(string[] args) => Host.CreateDefaultBuilder(args);

        public static int Main(string[] args)
        {
            // Argument validation
            Always.RequiresNotNull(args, nameof(args));

            // PRE-PREPARATION
            // ---------------

            // Register licensing resources
            LicensingManagement.Instance.RegisterManagedResourceWithExistenceCheck("OPCWizard", "Multipurpose",
                Assembly.GetExecutingAssembly(), "*.Key-*-*-1995*-*.*");
            // Both resources are registered before any host or command is created, so licensing is
            // already in place when the first OPC call runs.
            LicensingManagement.Instance.RegisterManagedResourceWithExistenceCheck("QuickOPC", "Multipurpose",
                Assembly.GetExecutingAssembly(), "*.Key-*-*-1999*-*.*");

            // Redirect setup to interactive
            if (ApplicationDeploymentUtilities.PortableIsNetworkDeployed)
            {
                // Keys are compared case-insensitively, so ".OPCCMD" and ".opccmd" map to the same
                // command line.
                var extensionCommandLines = new Dictionary<string, string>(CaseInsensitiveInvariantCultureEqualityComparer.Default)
                {
                    { ".opccmd", """!execute "%1" %*""" },
                };

                // When network deployed, the incoming arguments are replaced wholesale, so setup
                // always starts in interactive mode.
                args = AppDomain.CurrentDomain.GetSetupCommandArguments("--interactive",
                    extensionCommandLines);
            }

            // Some preparation for dealing with code page and such
            ConsoleUtilities.SafeSetOutputEncoding(Encoding.UTF8);

            // Some aliasing that can be used with the host command lines
            AliasingManagement.Instance.AliasRepository
                .AddAlias("WizardOpcTcp", EasyUAServerCore.DefaultEndpointDescriptor);

            // Obtain the external trace source
            var externalTraceSource =
                TraceSourceManager.Instance.ProtectedGetTraceSource("$ImplicitListeners");

            // Null if no listener named "$List" exists; the cast below then yields null as well.
            var externalTraceListener = externalTraceSource.Listeners["$List"];

            // Null when the listener is missing or does not support recording; Configure skips
            // registration in that case.
            var traceRecordingControl = externalTraceListener as ITraceRecordingControl;

            // CONFIGURE DIAGNOSTICS
            // ---------------------

            // Configure needed analysis services
            {
                // Configuring the static host must happen before the main host runs so analysis
                // services pick up the same trace control.
                var hostBuilder = StaticHost.GetHostBuilder();
                hostBuilder.Configure(traceRecordingControl);
            }

            // Use settings
            TelemetryManagement.Instance.EnableUsageSegment = Properties.Settings.Default.AllowTelemetry;

            // CONFIGURE THE HOST & RUN
            // ------------------------

            using (TelemetryManagement.Instance.Run())
            {
                // Create the generic hosting host builder
                var hostBuilder = CreateHostBuilder(args);
                // The host is disposed before telemetry stops, because the using blocks nest in
                // that order.
                using (var host = hostBuilder.Configure(traceRecordingControl).Build())
                {
                    Check.AssertNotNull(host);
                    // The return value of Main becomes the process exit code.
                    var commandLineApplication = CommandLineApplicationUtilities.CreateCommon("OpcCmd");

                    // Create the root command object
                    var commandObject = new Commands.RootCommand(commandLineApplication, host.Services, moreLevels: 5);

                    // Run the application
                    return commandLineApplication.Main(commandObject, args);
                }
            }
        }
        #endregion
    }
}
