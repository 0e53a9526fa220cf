// Stand-in for the SDK's exports of an OPC UA application to XML files (and the reading of its configuration file).
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.EasyOpc.UA.AddressSpace;

namespace OpcLabs.EasyOpc.UA.Application.Extensions
{
    public static class IEasyUAApplicationExtension
    {
        /// <summary>The application configuration in the schema of the OPC Foundation .NET stack ("Configuration.xsd").</summary>
        public static void ExportApplicationConfigurationToFile(this IEasyUAApplication application, string filePath)
        {
            var a = Implementation(application);
            XNamespace ns = UAApplicationConfigurationFile.Namespace;
            Save(filePath, new XElement(ns + "ApplicationConfiguration",
                Identity(ns, a, "ProductUri"),
                new XElement(ns + "ApplicationType", a.ApplicationType + "_2"),
                new XElement(ns + "SecurityConfiguration",
                    Store(ns, "ApplicationCertificate", a, PkiApplicationStoreKind.Own, new XElement(ns + "SubjectName", a.GetCertificateSubjectName())),
                    Store(ns, "TrustedIssuerCertificates", a, PkiApplicationStoreKind.Issuers),
                    Store(ns, "TrustedPeerCertificates", a, PkiApplicationStoreKind.ServerTrusted),
                    Store(ns, "RejectedCertificateStore", a, PkiApplicationStoreKind.Rejected))));
        }

        /// <summary>The effective application manifest (a format of this program; not in the OPC UA standard).</summary>
        public static void ExportApplicationManifestToFile(this IEasyUAApplication application, string filePath)
        {
            var m = Implementation(application).GetEffectiveApplicationManifest();
            Save(filePath, new XElement("ApplicationManifest",
                m.GetType().GetProperties().Select(p => new XElement(p.Name, p.GetValue(m) is StringCollection list
                    ? (object)list.Select(item => new XElement(p.Name.TrimEnd('s'), item)) : p.GetValue(m)))));
        }

        /// <summary>The registration data, as GDS client tools keep it (RegisteredApplication; not in the OPC UA standard).</summary>
        public static void ExportRegisteredApplicationToFile(this IEasyUAApplication application, string filePath)
        {
            var a = Implementation(application);
            XNamespace ns = "http://opcfoundation.org/UA/GDS/Configuration.xsd";
            Save(filePath, new XElement(ns + "RegisteredApplication",
                Identity(ns, a, "ProductUri"),
                new XElement(ns + "ConfigurationFile", a.ConfigurationFilePath),
                new XElement(ns + "RegistrationType", "ServerPull"),
                new XElement(ns + "CertificateStorePath", a.Group.GetStorePath(PkiApplicationStoreKind.Own)),
                new XElement(ns + "CertificateSubjectName", a.GetCertificateSubjectName()),
                new XElement(ns + "TrustListStorePath", a.Group.GetStorePath(PkiApplicationStoreKind.ServerTrusted)),
                new XElement(ns + "IssuerListStorePath", a.Group.GetStorePath(PkiApplicationStoreKind.Issuers)),
                new XElement(ns + "Domains", string.Join(",", a.GetEffectiveHostNames(null)))));
        }

        /// <summary>The security settings in the SecuredApplication schema of OPC UA Part 6 (Annex "Security settings management").</summary>
        public static void ExportSecuredApplicationToFile(this IEasyUAApplication application, string filePath)
        {
            var a = Implementation(application);
            XNamespace ns = "http://opcfoundation.org/UA/2011/03/SecuredApplication.xsd";
            var certificate = a.FindOwnCertificate("", UANodeId.Null)?.X509Certificate;
            Save(filePath, new XElement(ns + "SecuredApplication",
                Identity(ns, a, null),
                new XElement(ns + "ApplicationType", a.ApplicationType + "_2"),
                new XElement(ns + "ProductName", a.ApplicationName),
                new XElement(ns + "LastExportTime", DateTime.UtcNow.ToString("o")),
                new XElement(ns + "ConfigurationFile", a.ConfigurationFilePath),
                Store(ns, "ApplicationCertificate", a, PkiApplicationStoreKind.Own,
                    new XElement(ns + "SubjectName", certificate?.Subject ?? a.GetCertificateSubjectName()),
                    certificate is null ? null : new XElement(ns + "Thumbprint", certificate.Thumbprint)),
                Store(ns, "IssuerCertificateStore", a, PkiApplicationStoreKind.Issuers),
                Store(ns, "TrustedCertificateStore", a, PkiApplicationStoreKind.ServerTrusted),
                Store(ns, "RejectedCertificatesStore", a, PkiApplicationStoreKind.Rejected)));
        }

        private static EasyUAApplication Implementation(IEasyUAApplication application) =>
            application as EasyUAApplication ?? throw new NotSupportedException("Only applications of this library can be exported.");

        private static IEnumerable<XElement> Identity(XNamespace ns, EasyUAApplication a, string? productUriElement) => new[]
        {
            new XElement(ns + "ApplicationName", a.ApplicationName), new XElement(ns + "ApplicationUri", a.ApplicationUri),
        }.Concat(productUriElement is null ? Array.Empty<XElement>() : new[] { new XElement(ns + productUriElement, a.ProductUri) });

        private static XElement Store(XNamespace ns, string name, EasyUAApplication a, PkiApplicationStoreKind kind, params XElement?[] more) =>
            new(ns + name, new XElement(ns + "StoreType", "Directory"), new XElement(ns + "StorePath", a.Group.GetStorePath(kind)), more);

        private static void Save(string filePath, XElement root)
        {
            using var writer = XmlWriter.Create(filePath, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) });
            new XDocument(root).Save(writer);
        }
    }

    /// <summary>Reads what <see cref="IEasyUAApplicationExtension.ExportApplicationConfigurationToFile"/> writes (and the same
    /// elements of other files in that schema; "%SpecialFolder%" and "%VARIABLE%" in store paths are expanded).</summary>
    internal static class UAApplicationConfigurationFile
    {
        public const string Namespace = "http://opcfoundation.org/UA/SDK/Configuration.xsd";

        public static EasyUAApplication Read(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("The application configuration file must be given.");
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"The application configuration file \"{filePath}\" does not exist.", filePath);
            XNamespace ns = Namespace;
            var root = XDocument.Load(filePath).Root!;
            string Value(XElement? parent, string name) => parent?.Element(ns + name)?.Value.Trim() is { Length: > 0 } value ? value
                : throw new FormatException($"The application configuration file \"{filePath}\" has no {name}.");
            if (root.Name != ns + "ApplicationConfiguration")
                throw new FormatException($"The file \"{filePath}\" is not an application configuration (its root is {root.Name.LocalName}).");
            var ownStore = Expand(Value(root.Element(ns + "SecurityConfiguration")?.Element(ns + "ApplicationCertificate"), "StorePath"));
            return new EasyUAApplication(Value(root, "ApplicationName"), Value(root, "ApplicationUri"),
                root.Element(ns + "ProductUri")?.Value.Trim() ?? "", Path.GetDirectoryName(Path.GetFullPath(ownStore))!, Path.GetFullPath(filePath),
                applicationType: root.Element(ns + "ApplicationType")?.Value.Trim().Split('_')[0]);
        }

        private static string Expand(string path) => Regex.Replace(path, "%([A-Za-z]+)%", match =>
            Enum.TryParse<Environment.SpecialFolder>(match.Groups[1].Value, true, out var folder)
                ? Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify)
                : Environment.GetEnvironmentVariable(match.Groups[1].Value) ?? match.Value);
    }
}
