// Stand-in for the SDK's OpcLabs.BaseLib.Extensions.Hosting.ApplicationInstance (user stores and application configuration file).
using System.Reflection;
using Microsoft.Extensions.FileProviders;
using OpcLabs.BaseLib.OperationModel;

namespace OpcLabs.BaseLib.Extensions.Hosting
{
    public sealed record StandardConfigurationMetadata(string? DisplayName, string? Description, bool Browsable = true);

    /// <summary>
    /// The running application's stores: user store = LocalApplicationData/&lt;product&gt;, roaming user store =
    /// ApplicationData/&lt;product&gt; (product = entry assembly name, e.g. OpcCmd). The application configuration is the
    /// INI file &lt;product&gt;.config.ini in the roaming user store, a configuration source of the host
    /// (ConfigureConfigurationInRoamingUserStoreForApplication).
    /// </summary>
    public sealed class ApplicationInstance
    {
        private static readonly Lazy<ApplicationInstance> LazyRunning =
            new(() => new ApplicationInstance(Assembly.GetEntryAssembly()?.GetName().Name is { Length: > 0 } name ? name : "OpcCmd"));

        // Presets of the application configuration: metadata and INI text.
        private static readonly Dictionary<string, (StandardConfigurationMetadata Metadata, string Content)> StandardConfigurations = new()
        {
            ["OpcCompliance"] = (new("OPC compliance", "Follow the OPC specifications strictly."),
                "[Application]\nStandardConfiguration=OpcCompliance\nStrictCompliance=true\n"),
            ["Interoperability"] = (new("Interoperability", "Tolerate deviations of other OPC software from the specifications."),
                "[Application]\nStandardConfiguration=Interoperability\nStrictCompliance=false\n"),
            ["Diagnostics"] = (new("Diagnostics", "Detailed logging, for troubleshooting.", Browsable: false),
                "[Application]\nStandardConfiguration=Diagnostics\nStrictCompliance=true\n\n[Logging:LogLevel]\nDefault=Debug\n"),
        };

        /// <remarks>
        /// Creating the stores also creates LocalApplicationData when missing: ApplicationSettingsBase (Properties.Settings)
        /// cannot save if that folder was missing at its first access. Program.Main gets here through
        /// StaticHost.GetHostBuilder(), before it first reads Properties.Settings.Default.
        /// </remarks>
        private ApplicationInstance(string productName)
        {
            UserStoreFileProvider = CreateStore(Environment.SpecialFolder.LocalApplicationData, productName);
            RoamingUserStoreFileProvider = CreateStore(Environment.SpecialFolder.ApplicationData, productName);
            AppConfigurationFileName = productName + ".config.ini";
            AppConfigurationPath = Path.Combine(RoamingUserStoreFileProvider?.Root ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                productName), AppConfigurationFileName);
        }

        public static ApplicationInstance Running => LazyRunning.Value;

        public PhysicalFileProvider? UserStoreFileProvider { get; }

        public PhysicalFileProvider? RoamingUserStoreFileProvider { get; }

        /// <summary>File name of the application configuration in the roaming user store.</summary>
        public string AppConfigurationFileName { get; }

        public string AppConfigurationPath { get; }

        public bool AppConfigurationPresent() => File.Exists(AppConfigurationPath);

        public Exception? TryCreateAppConfigurationStream(bool writable, out Stream? stream)
        {
            stream = null;
            try
            {
                if (writable)
                    Directory.CreateDirectory(Path.GetDirectoryName(AppConfigurationPath)!);
                stream = writable
                    ? new FileStream(AppConfigurationPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)
                    : new FileStream(AppConfigurationPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return null;
            }
            catch (Exception exception)
            {
                return exception;
            }
        }

        public Exception? TryGetStandardConfigurationMetadataDictionary(
            out IReadOnlyDictionary<string, ValueResult<StandardConfigurationMetadata?>>? dictionary)
        {
            dictionary = StandardConfigurations.ToDictionary(pair => pair.Key,
                pair => new ValueResult<StandardConfigurationMetadata?>(pair.Value.Metadata));
            return null;
        }

        /// <summary>Writes the named standard configuration as the application configuration; "" deletes it.</summary>
        public Exception? TrySetStandardConfiguration(string name, IProgress<string>? stringProgress, IProgress<string[]>? stringArrayProgress)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(name);
                if (name.Length == 0)
                {
                    if (File.Exists(AppConfigurationPath))
                    {
                        stringProgress?.Report($"Deleting the application configuration \"{AppConfigurationPath}\"...");
                        File.Delete(AppConfigurationPath);
                    }
                    return null;
                }
                if (!StandardConfigurations.TryGetValue(name, out var configuration))
                    throw new ArgumentException($"There is no standard configuration named \"{name}\" (known: {string.Join(", ", StandardConfigurations.Keys)}).");
                stringArrayProgress?.Report(new[] { "Writing standard configuration ", name, " to ", AppConfigurationPath, "..." });
                Directory.CreateDirectory(Path.GetDirectoryName(AppConfigurationPath)!);
                File.WriteAllText(AppConfigurationPath, $"; Standard configuration \"{name}\", written by application setup.\n" + configuration.Content);
                return null;
            }
            catch (Exception exception)
            {
                return exception;
            }
        }

        private static PhysicalFileProvider? CreateStore(Environment.SpecialFolder folder, string productName)
        {
            try
            {
                var baseDirectory = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create);
                return baseDirectory.Length == 0 ? null
                    : new PhysicalFileProvider(Directory.CreateDirectory(Path.Combine(baseDirectory, productName)).FullName);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }
    }
}
