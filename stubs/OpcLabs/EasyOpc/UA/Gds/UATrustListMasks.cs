// Stand-in for the SDK's UATrustListMasks (the TrustListMasks of OPC UA Part 12: which parts of a trust list).
namespace OpcLabs.EasyOpc.UA.Gds;

[Flags]
public enum UATrustListMasks
{
    None = 0,
    TrustedCertificates = 1,
    TrustedCrls = 2,
    IssuerCertificates = 4,
    IssuerCrls = 8,
    All = 15,
}
