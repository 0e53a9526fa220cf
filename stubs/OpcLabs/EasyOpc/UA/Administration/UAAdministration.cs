// Stand-in for the SDK's OPC UA administration of this computer (PKI stores, applications given by configuration files).
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcLabs.EasyOpc.UA.Administration.Internal
{
    /// <summary>Where a standard application store group is; the zero value selects none.</summary>
    public enum UAApplicationStoreGroupPlacement
    {
        None = 0,
        /// <summary>The PKI folder of this application (below its user store).</summary>
        Application,
    }

    public class EasyUAAdministration
    {
        public UAPkiAdministration PkiAdministration { get; } = new();
        public UAApplicationsAdministration ApplicationsAdministration { get; } = new();
    }

    public class UAPkiAdministration
    {
        public IPkiApplicationStoreGroup GetStandardApplicationStoreGroup(UAApplicationStoreGroupPlacement placement) =>
            placement == UAApplicationStoreGroupPlacement.Application
                ? EasyUAApplication.Instance.ApplicationStoreGroup
                : throw new ArgumentOutOfRangeException(nameof(placement), placement, "There is no standard application store group with this placement.");

        public IPkiApplicationStoreGroup GetDirectoryApplicationStoreGroup(string directory, bool legacy) =>
            new PkiDirectoryApplicationStoreGroup(directory, legacy);

        public PkiStoreInfo CreateSingleStoreInfo(string storePath) => new(storePath);
    }

    public class UAApplicationsAdministration
    {
        /// <summary>The application described by a configuration file as <c>exportApplicationConfiguration</c> writes it.</summary>
        public IEasyUAClientServerApplication FromApplicationConfigurationFile(string configurationFilePath) =>
            UAApplicationConfigurationFile.Read(configurationFilePath);
    }
}
