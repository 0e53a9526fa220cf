// Stand-in for the SDK's OpcLabs.BaseLib.Deployment.Application (ClickOnce detection and activation arguments).
using System.Text.RegularExpressions;

namespace OpcLabs.BaseLib.Deployment.Application
{
    /// <summary>ClickOnce on .NET passes its state in environment variables; elsewhere the program is not network deployed.</summary>
    public static class ApplicationDeploymentUtilities
    {
        public static bool PortableIsNetworkDeployed =>
            string.Equals(Environment.GetEnvironmentVariable("ClickOnce_IsNetworkDeployed"), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The whole new argument array: when the first activation data item is a file whose extension has a command
        /// line template, the template (<c>%1</c> = the file, <c>%*</c> = the other items); otherwise the default arguments.
        /// </summary>
        public static string[] GetSetupCommandArguments(this AppDomain appDomain, string defaultArguments,
            IReadOnlyDictionary<string, string> extensionCommandLines)
        {
            int.TryParse(Environment.GetEnvironmentVariable("ClickOnce_ActivationData_Count"), out int count);
            var items = Enumerable.Range(0, count)
                .Select(i => Environment.GetEnvironmentVariable($"ClickOnce_ActivationData_{i}")).OfType<string>().ToList();
            if (items.Count > 0)
            {
                var file = Uri.TryCreate(items[0], UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : items[0];
                if (extensionCommandLines.TryGetValue(Path.GetExtension(file), out var template))
                    return Tokenize(template.Replace("%1", file)
                        .Replace("%*", string.Join(" ", items.Skip(1).Select(s => s.Contains(' ') ? $"\"{s}\"" : s))));
            }
            return Tokenize(defaultArguments ?? "");
        }

        /// <summary>Splits a command line at white space; double quotes group (and are removed).</summary>
        private static string[] Tokenize(string commandLine) =>
            Regex.Matches(commandLine, @"(?:""[^""]*""|[^\s""])+").Select(m => m.Value.Replace("\"", "")).ToArray();
    }
}
