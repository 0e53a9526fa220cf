// Stand-in for the SDK's OpcLabs.EasyOpc.UA.Application interfaces, certificate arguments and result collections.
using System.Collections.ObjectModel;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;
using OpcLabs.EasyOpc.UA.Administration;
using OpcLabs.EasyOpc.UA.Discovery;
using OpcLabs.EasyOpc.UA.Gds;

namespace OpcLabs.EasyOpc.UA.Application
{
    /// <summary>An OPC UA application: its identity, PKI stores and GDS registrations.</summary>
    public interface IEasyUAApplication
    {
        /// <summary>GDS endpoint URL → application ID that the GDS assigned.</summary>
        IReadOnlyDictionary<string, UANodeId> ApplicationIdDictionary { get; }
        IPkiApplicationStoreGroup ApplicationStoreGroup { get; }
        UAApplicationElement GetApplicationElement();
        IReadOnlyDictionary<UANodeId, UAApplicationElement> FindGdsRegistrations(UAEndpointDescriptor gdsEndpointDescriptor);
        UANodeId RegisterToGds(UAEndpointDescriptor gdsEndpointDescriptor);
        void UnregisterFromGds(UAEndpointDescriptor gdsEndpointDescriptor);
        UANodeId UpdateGdsRegistration(UAEndpointDescriptor gdsEndpointDescriptor);
        UATrustListMasks RefreshTrustLists(UAEndpointDescriptor gdsEndpointDescriptor, bool updateGdsRegistration = false);
        string GetCertificateSubjectName(string certificateSubId = "");
    }

    /// <summary>An application with its own certificates (one pack per certificate sub-id, one certificate per type).</summary>
    public interface IEasyUAClientServerApplication : IEasyUAApplication
    {
        UACertificateGenerationParameters CertificateGenerationParameters { get; }
        bool AssureOwnCertificateOrCertificatePack(UAAssureCertificateArguments assureCertificateArguments);
        void AssureOwnTrustedPeersCertificateOrCertificatePack(string certificateSubId, UANodeId certificateTypeId);
        void CreateOwnCertificateOrCertificatePack(UACreateCertificateArguments createCertificateArguments);
        void ExportOwnCertificateOrCertificatePackToFile(UAExportCertificateArguments exportCertificateArguments);
        IPkiCertificate? FindOwnCertificate(string certificateSubId, UANodeId certificateTypeId);
        IReadOnlyDictionary<string, string> GetCertificateSubjectNameDictionary();
        IUAReadOnlyApplicationManifest GetEffectiveApplicationManifest();
        StringCollection GetEffectiveHostNames(StringCollection? configuredHostNames);
        UANodeIdPkiCertificateDictionary GetOwnCertificatePack(string certificateSubId, bool allowIncomplete);
        bool HasPrivateKeyPassword(string certificateSubId);
        void ImportOwnCertificateOrCertificatePackFromFile(UAImportCertificateArguments importCertificateArguments);
        StringSet ListCertificateSubIds();
        UACertificateTypeElementCollection ListCertificateTypeElements(UAEndpointDescriptor gdsEndpointDescriptor, PkiApplicationStoreKind applicationStoreKind);
        UANodeIdPkiCertificateDictionary ObtainNewCertificateOrCertificatePack(UAObtainCertificateArguments obtainCertificateArguments,
            IProgress<string[]>? progress, CancellationToken cancellationToken);
        void ProtectOwnCertificateOrCertificatePack(string certificateSubId, UANodeId certificateTypeId, string newPrivateKeyPassword);
        int RemoveOwnCertificatesOrCertificatePack(string certificateSubIdPattern, UANodeId certificateTypeId, bool mustExist,
            bool updateTrustedPeerCertificates);
        void RemovePrivateKeyPassword(string certificateSubId);
        void SetPrivateKeyPassword(string certificateSubId, string privateKeyPassword);
        void UnprotectOwnCertificateOrCertificatePack(string certificateSubId, UANodeId certificateTypeId);
        void ValidateOwnCertificateOrCertificatePack(UAValidateCertificateArguments validateCertificateArguments);
    }

    /// <summary>How own certificates are made: the types of the pack, RSA key size, lifetime.</summary>
    public class UACertificateGenerationParameters : ICloneable
    {
        public UANodeIdCollection CertificateTypeIds { get; set; } = new() { UAObjectTypeIds.RsaSha256ApplicationCertificateType };
        public int KeySize { get; set; } = 2048;
        public int LifetimeInMonths { get; set; } = 24;

        public object Clone() => new UACertificateGenerationParameters
        {
            CertificateTypeIds = (UANodeIdCollection)CertificateTypeIds.Clone(), KeySize = KeySize, LifetimeInMonths = LifetimeInMonths,
        };
    }

    /// <summary>Which own certificate: sub-id ("" normally) and type (the null ID: every type of the pack).</summary>
    public class UACertificateArguments : ICloneable
    {
        public string CertificateSubId { get; set; } = "";
        public UANodeId CertificateTypeId { get; set; } = UANodeId.Null;

        public virtual object Clone() => MemberwiseClone();
    }

    public class UAValidateCertificateArguments : UACertificateArguments
    {
        public UACertificateGenerationParameters Parameters { get; set; } = new();

        public override object Clone()
        {
            var clone = (UAValidateCertificateArguments)base.Clone();
            clone.Parameters = (UACertificateGenerationParameters)Parameters.Clone();
            return clone;
        }
    }

    public class UAAssureCertificateArguments : UAValidateCertificateArguments
    {
    }

    public class UACreateCertificateArguments : UAAssureCertificateArguments
    {
        public bool MustNotExist { get; set; }
        public string NewPrivateKeyPassword { get; set; } = "";
        /// <summary>Whether a non-empty <see cref="NewPrivateKeyPassword"/> (which protects the new private key) is kept as the
        /// password of the sub-id; without a new password, the kept one protects the new key.</summary>
        public bool SetNewPassword { get; set; } = true;
    }

    public class UAExportCertificateArguments : UACertificateArguments
    {
        public string FilePath { get; set; } = "";
        public string NewPrivateKeyPassword { get; set; } = "";
        public PkiFileFormat PkiFileFormat { get; set; } = PkiFileFormat.Der;
        public bool WithPrivateKey { get; set; }
    }

    /// <summary>Where a certificate that comes from outside (a file, a GDS) is put.</summary>
    public class UAIngestCertificateArguments : ICloneable
    {
        public string CertificateSubId { get; set; } = "";
        /// <summary>The password to protect the stored private key with (kept for the sub-id); "" for none.</summary>
        public string NewPrivateKeyPassword { get; set; } = "";
        public bool UpdateTrustedPeerCertificates { get; set; } = true;

        public virtual object Clone() => MemberwiseClone();
    }

    public class UAImportCertificateArguments : UAIngestCertificateArguments
    {
        public string FilePath { get; set; } = "";
        public string OldPrivateKeyPassword { get; set; } = "";
    }

    public class UAObtainCertificateArguments : UAIngestCertificateArguments
    {
        public UAObtainCertificateParameters Parameters { get; set; } = new();

        public override object Clone()
        {
            var clone = (UAObtainCertificateArguments)base.Clone();
            clone.Parameters = Parameters.Clone();
            return clone;
        }
    }

    /// <summary>How a certificate is requested from a GDS (OPC UA Part 12 pull management).</summary>
    public class UAObtainCertificateParameters
    {
        public UAEndpointDescriptor GdsEndpointDescriptor { get; set; } = new();
        /// <summary>The null ID: every type of the pack.</summary>
        public UANodeId CertificateTypeId { get; set; } = UANodeId.Null;
        public string FilePrivateKeyPassword { get; set; } = "";
        public string PrivateKeyFileName { get; set; } = "";
        /// <summary>"PFX" or "PEM".</summary>
        public string PrivateKeyFormat { get; set; } = "PFX";
        public bool TryReuseExistingPrivateKey { get; set; } = true;

        public UAObtainCertificateParameters Clone()
        {
            var clone = (UAObtainCertificateParameters)MemberwiseClone();
            clone.GdsEndpointDescriptor = new UAEndpointDescriptor(GdsEndpointDescriptor);
            return clone;
        }
    }

    /// <summary>Certificate type → certificate (null where a pack lacks the type).</summary>
    public class UANodeIdPkiCertificateDictionary : Dictionary<UANodeId, IPkiCertificate?>
    {
    }

    public class UACertificateTypeElement
    {
        public UANodeId CertificateTypeId { get; set; } = UANodeId.Null;
        public string Name { get; set; } = "";

        public override string ToString() => $"{Name} ({CertificateTypeId})";
    }

    public class UACertificateTypeElementCollection : Collection<UACertificateTypeElement>
    {
    }
}
