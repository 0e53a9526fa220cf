// Stand-in for the SDK's OpcLabs.BaseLib.Extensions, .Extensions.Configuration and .Extensions.FileProviders helpers.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.FileProviders;

namespace OpcLabs.BaseLib.Extensions
{
    public static class IServiceProviderExtension
    {
        /// <summary>The service of type T; throws InvalidOperationException when it is not registered.</summary>
        public static T GetRequiredServiceNonNull<T>(this IServiceProvider serviceProvider) where T : notnull
        {
            return serviceProvider.GetService(typeof(T)) is T service
                ? service
                : throw new InvalidOperationException($"No service of type {typeof(T).FullName} is registered.");
        }
    }
}

namespace OpcLabs.BaseLib.Extensions.Configuration
{
    public static class IConfigurationBuilderExtension
    {
        /// <summary>Removes every command-line configuration source from the builder.</summary>
        public static IConfigurationBuilder RemoveCommandLine(this IConfigurationBuilder builder)
        {
            foreach (var source in builder.Sources.OfType<CommandLineConfigurationSource>().ToList())
                builder.Sources.Remove(source);
            return builder;
        }
    }
}

namespace OpcLabs.BaseLib.Extensions.FileProviders
{
    public static class IFileProviderExtension
    {
        /// <summary>Like ToString(), but a physical file provider shows its root directory.</summary>
        public static string ToStringBetter(this IFileProvider fileProvider)
            => fileProvider is PhysicalFileProvider physical
                ? $"{nameof(PhysicalFileProvider)}(\"{physical.Root}\")"
                : fileProvider.ToString() ?? fileProvider.GetType().Name;
    }
}
