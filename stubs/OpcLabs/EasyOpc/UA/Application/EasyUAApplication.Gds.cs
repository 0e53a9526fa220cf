// Stand-in for the SDK's GDS client side of EasyUAApplication (OPC UA Part 12 registration and certificate management pull).
using System.Text.Json;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Discovery;
using OpcLabs.EasyOpc.UA.Gds;

namespace OpcLabs.EasyOpc.UA.Application
{
    // Every operation that needs a Global Discovery Server is here, and reaches it only through ConnectGds.
    public partial class EasyUAApplication
    {
        /// <summary>GDS endpoint URL → application ID, as kept in applicationIds.json of the PKI directory.</summary>
        public IReadOnlyDictionary<string, UANodeId> ApplicationIdDictionary =>
            File.Exists(ApplicationIdsPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ApplicationIdsPath))!
                    .ToDictionary(pair => pair.Key, pair => UANodeId.Parse(pair.Value))
                : new Dictionary<string, UANodeId>();

        private string ApplicationIdsPath => Path.Combine(Group.Location, "applicationIds.json");

        public UANodeId RegisterToGds(UAEndpointDescriptor gdsEndpointDescriptor) => throw ConnectGds(gdsEndpointDescriptor);

        public UANodeId UpdateGdsRegistration(UAEndpointDescriptor gdsEndpointDescriptor) => throw ConnectGds(gdsEndpointDescriptor);

        public void UnregisterFromGds(UAEndpointDescriptor gdsEndpointDescriptor) => throw ConnectGds(gdsEndpointDescriptor);

        public IReadOnlyDictionary<UANodeId, UAApplicationElement> FindGdsRegistrations(UAEndpointDescriptor gdsEndpointDescriptor) =>
            throw ConnectGds(gdsEndpointDescriptor);

        public UATrustListMasks RefreshTrustLists(UAEndpointDescriptor gdsEndpointDescriptor, bool updateGdsRegistration = false) =>
            throw ConnectGds(gdsEndpointDescriptor);

        public UACertificateTypeElementCollection ListCertificateTypeElements(UAEndpointDescriptor gdsEndpointDescriptor,
            PkiApplicationStoreKind applicationStoreKind) => throw ConnectGds(gdsEndpointDescriptor);

        public UANodeIdPkiCertificateDictionary ObtainNewCertificateOrCertificatePack(UAObtainCertificateArguments obtainCertificateArguments,
            IProgress<string[]>? progress, CancellationToken cancellationToken) =>
            throw ConnectGds((obtainCertificateArguments ?? throw new ArgumentNullException(nameof(obtainCertificateArguments))).Parameters.GdsEndpointDescriptor);

        /// <summary>No GDS client exists yet: the failure that every GDS operation reports.</summary>
        private static Exception ConnectGds(UAEndpointDescriptor gdsEndpointDescriptor) =>
            (gdsEndpointDescriptor ?? throw new ArgumentNullException(nameof(gdsEndpointDescriptor))).IsNull
                ? new ArgumentException("The endpoint of the Global Discovery Server must be given.")
                : new InvalidOperationException($"No Global Discovery Server is reachable at {gdsEndpointDescriptor}.");
    }
}
