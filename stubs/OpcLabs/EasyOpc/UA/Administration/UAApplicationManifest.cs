// Stand-in for the SDK's OPC UA application manifest (what the application is and where its configuration and PKI are).
using OpcLabs.BaseLib.Collections.Specialized;

namespace OpcLabs.EasyOpc.UA.Administration
{
    public interface IUAReadOnlyApplicationManifest
    {
        string ApplicationName { get; }
        string ApplicationUriString { get; }
        string ProductUriString { get; }
        string ApplicationType { get; }
        StringCollection HostNames { get; }
        string ConfigurationFilePath { get; }
        string PkiDirectoryPath { get; }
        string CertificateTypes { get; }
    }

    public class UAApplicationManifest : IUAReadOnlyApplicationManifest
    {
        public string ApplicationName { get; set; } = "";
        public string ApplicationUriString { get; set; } = "";
        public string ProductUriString { get; set; } = "";
        public string ApplicationType { get; set; } = "";
        public StringCollection HostNames { get; set; } = new();
        public string ConfigurationFilePath { get; set; } = "";
        public string PkiDirectoryPath { get; set; } = "";
        /// <summary>The certificate types of the own certificate pack.</summary>
        public string CertificateTypes { get; set; } = "";
    }
}
