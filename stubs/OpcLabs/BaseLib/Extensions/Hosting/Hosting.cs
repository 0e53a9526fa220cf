// Stand-in for the SDK's OpcLabs.BaseLib.Extensions.Hosting (static host and configuration sources of the host builder).
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace OpcLabs.BaseLib.Extensions.Hosting
{
    public static class IHostBuilderExtension
    {
        /// <summary>Adds the optional INI files appsettings.ini and appsettings.{Environment}.ini of the content root.</summary>
        public static IHostBuilder ConfigureIniConfiguration(this IHostBuilder hostBuilder) =>
            hostBuilder.ConfigureAppConfiguration((context, builder) => builder
                .AddIniFile("appsettings.ini", optional: true, reloadOnChange: false)
                .AddIniFile($"appsettings.{context.HostingEnvironment.EnvironmentName}.ini", optional: true, reloadOnChange: false));

        /// <summary>Adds the optional XML files appsettings.xml and appsettings.{Environment}.xml of the content root.</summary>
        public static IHostBuilder ConfigureXmlConfiguration(this IHostBuilder hostBuilder) =>
            hostBuilder.ConfigureAppConfiguration((context, builder) => builder
                .AddXmlFile("appsettings.xml", optional: true, reloadOnChange: false)
                .AddXmlFile($"appsettings.{context.HostingEnvironment.EnvironmentName}.xml", optional: true, reloadOnChange: false));

        /// <summary>Adds the application configuration (an optional INI file in the roaming user store, see ApplicationInstance).</summary>
        public static IHostBuilder ConfigureConfigurationInRoamingUserStoreForApplication(this IHostBuilder hostBuilder) =>
            hostBuilder.ConfigureAppConfiguration(builder =>
            {
                var instance = ApplicationInstance.Running;
                if (instance.RoamingUserStoreFileProvider is { } store)
                    builder.AddIniFile(store, instance.AppConfigurationFileName, optional: true, reloadOnChange: false);
            });
    }

    /// <summary>A process-wide host for library components, built on first use of <see cref="Host"/>.</summary>
    public static class StaticHost
    {
        private static readonly object Lock = new();
        private static IHostBuilder? _hostBuilder;
        private static IHost? _host;
        private static volatile bool _isHostBuilt;

        /// <summary>
        /// The (single) builder of the static host. Touching ApplicationInstance.Running here creates LocalApplicationData
        /// early: Program.Main calls this before it first reads Properties.Settings.Default (see ApplicationInstance).
        /// </summary>
        public static IHostBuilder GetHostBuilder()
        {
            _ = ApplicationInstance.Running;
            lock (Lock)
                return _hostBuilder ??= Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
                    .ConfigureServices(_ => _isHostBuilt = true);
        }

        /// <summary>True once the static host's builder has been built.</summary>
        public static bool IsHostBuilt => _isHostBuilt;

        public static IHost Host
        {
            get
            {
                var hostBuilder = GetHostBuilder();
                lock (Lock)
                    return _host ??= hostBuilder.Build();
            }
        }

        public static IServiceProvider Services => Host.Services;
    }
}
