// Stand-in for the SDK's OpcLabs.BaseLib.ComponentModel (licensing: registration of licence key resources).
using System.Reflection;
using OpcLabs.BaseLib.Extensions.Internal;

namespace OpcLabs.BaseLib.ComponentModel
{
    /// <summary>One registration: the manifest resources of an assembly that matched the pattern when looked up.</summary>
    public sealed record LicenseRegistration(string ProductName, string LicenseKind, string AssemblyName, string ResourceNamePattern,
        IReadOnlyList<string> FoundResourceNames)
    {
        public bool KeyResourceFound => FoundResourceNames.Count > 0;

        public override string ToString() => KeyResourceFound
            ? $"{ProductName} ({LicenseKind}): licence key resource found in assembly {AssemblyName}: {string.Join(", ", FoundResourceNames)} (content not validated)"
            : $"{ProductName} ({LicenseKind}): no licence found (no manifest resource of assembly {AssemblyName} matches \"{ResourceNamePattern}\")";
    }

    /// <summary>
    /// Registry of licence key resources. A product counts as licensed only if a registered assembly really carries a
    /// manifest resource matching the pattern; nothing here ever assumes a licence.
    /// </summary>
    public sealed class LicensingManagement
    {
        private readonly List<LicenseRegistration> _registrations = new();

        public static LicensingManagement Instance { get; } = new();

        public IReadOnlyList<LicenseRegistration> Registrations { get { lock (_registrations) return _registrations.ToList(); } }

        public void RegisterManagedResourceWithExistenceCheck(string productName, string licenseKind, Assembly assembly,
            string resourceNamePattern)
        {
            ArgumentNullException.ThrowIfNull(productName);
            ArgumentNullException.ThrowIfNull(licenseKind);
            ArgumentNullException.ThrowIfNull(assembly);
            ArgumentNullException.ThrowIfNull(resourceNamePattern);
            var found = assembly.GetManifestResourceNames().Where(name => name.MatchPattern(resourceNamePattern, ignoreCase: true)).ToList();
            var registration = new LicenseRegistration(productName, licenseKind, assembly.GetName().Name ?? "", resourceNamePattern, found);
            lock (_registrations)
            {
                // A repeated registration (e.g. a second start in one process) replaces the earlier one.
                _registrations.RemoveAll(r => r with { FoundResourceNames = found } == registration);
                _registrations.Add(registration);
            }
        }

        /// <summary>One line per registration describing the licence state.</summary>
        public string GetLicenseStateText()
        {
            var registrations = Registrations;
            return registrations.Count == 0
                ? "No licence found (no licence key resource is registered)."
                : string.Join(Environment.NewLine, registrations);
        }
    }
}
