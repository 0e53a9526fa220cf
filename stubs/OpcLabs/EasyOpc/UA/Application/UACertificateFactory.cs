// Stand-in for the SDK's making of OPC UA application instance certificates (Part 12 certificate types, Part 6 contents).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;

namespace OpcLabs.EasyOpc.UA.Application
{
    /// <summary>A concrete application certificate type: RSA (key size range, hash) or ECC (named curve); null curve and
    /// not RSA means .NET cannot make it.</summary>
    internal sealed record UACertificateType(UANodeId Id, bool Rsa, HashAlgorithmName Hash, string? Curve, int MinimumKeySize = 0, int MaximumKeySize = 0)
    {
        public string Name => Id.StandardName;
        public bool Supported => Rsa || Curve is not null;
    }

    internal static class UACertificateFactory
    {
        public static readonly IReadOnlyList<UACertificateType> Types = new UACertificateType[]
        {
            new(UAObjectTypeIds.RsaSha256ApplicationCertificateType, true, HashAlgorithmName.SHA256, null, 2048, 4096),
            new(UAObjectTypeIds.RsaMinApplicationCertificateType, true, HashAlgorithmName.SHA1, null, 1024, 2048),
            new(UAObjectTypeIds.EccNistP256ApplicationCertificateType, false, HashAlgorithmName.SHA256, "nistP256"),
            new(UAObjectTypeIds.EccNistP384ApplicationCertificateType, false, HashAlgorithmName.SHA384, "nistP384"),
            new(UAObjectTypeIds.EccBrainpoolP256r1ApplicationCertificateType, false, HashAlgorithmName.SHA256, "brainpoolP256r1"),
            new(UAObjectTypeIds.EccBrainpoolP384r1ApplicationCertificateType, false, HashAlgorithmName.SHA384, "brainpoolP384r1"),
            new(UAObjectTypeIds.EccCurve25519ApplicationCertificateType, false, default, null),
            new(UAObjectTypeIds.EccCurve448ApplicationCertificateType, false, default, null),
        };

        public static UACertificateType Get(UANodeId id) => Types.FirstOrDefault(t => t.Id.Equals(id)) ??
            throw new ArgumentException($"The node ID \"{id}\" is not a concrete application certificate type (known: " +
                                        string.Join(", ", Types.Select(t => t.Name)) + ").");

        /// <summary>The type of a certificate, from its key (and for RSA, its signature hash).</summary>
        public static UACertificateType TypeOf(X509Certificate2 certificate)
        {
            if (certificate.GetRSAPublicKey() is { } rsa)
            {
                rsa.Dispose();
                return certificate.SignatureAlgorithm.FriendlyName?.StartsWith("sha1", StringComparison.OrdinalIgnoreCase) == true ? Types[1] : Types[0];
            }
            using var ecdsa = certificate.GetECDsaPublicKey() ?? throw new NotSupportedException(
                $"The key algorithm {certificate.PublicKey.Oid.FriendlyName} of the certificate is not one of an OPC UA application certificate type.");
            var curve = ecdsa.ExportParameters(false).Curve.Oid;
            return Types.FirstOrDefault(t => t.Curve is { } c && (c == curve.FriendlyName || ECCurve.CreateFromFriendlyName(c).Oid.Value == curve.Value))
                   ?? throw new NotSupportedException($"The curve {curve.FriendlyName ?? curve.Value} is not one of an OPC UA application certificate type.");
        }

        /// <summary>A self-signed application instance certificate: the application URI and host names in the subject
        /// alternative name, key usages for signing and encryption, server and client authentication.</summary>
        public static X509Certificate2 CreateSelfSigned(UACertificateType type, string subjectName, string applicationUri,
            IEnumerable<string> hostNames, int keySize, int lifetimeInMonths)
        {
            if (!type.Supported)
                throw new NotSupportedException($"The certificate type {type.Name} is not supported: .NET cannot make its keys on this machine.");
            if (type.Hash == HashAlgorithmName.SHA1)
                throw new NotSupportedException($"The certificate type {type.Name} is not supported: .NET cannot sign certificates with SHA-1.");
            if (type.Rsa && (keySize < type.MinimumKeySize || keySize > type.MaximumKeySize))
                throw new ArgumentException($"The key size {keySize} is not allowed for {type.Name} ({type.MinimumKeySize} to {type.MaximumKeySize}).");
            if (lifetimeInMonths <= 0)
                throw new ArgumentException("The certificate lifetime must be at least one month.");
            using AsymmetricAlgorithm key = type.Rsa ? RSA.Create(keySize) : CreateEcdsa(type);
            var request = NewRequest(key, type, subjectName, applicationUri, hostNames);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation |
                X509KeyUsageFlags.KeyCertSign | (type.Rsa ? X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment : X509KeyUsageFlags.KeyAgreement), true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") }, false));
            var subjectKeyIdentifier = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
            request.CertificateExtensions.Add(subjectKeyIdentifier);
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(subjectKeyIdentifier));
            var now = DateTimeOffset.UtcNow;
            try
            {
                return request.CreateSelfSigned(now.AddDays(-1), now.AddMonths(lifetimeInMonths));
            }
            catch (CryptographicException exception)
            {
                throw new NotSupportedException($"The certificate type {type.Name} is not supported on this machine: {exception.Message}", exception);
            }
        }

        /// <summary>A certificate request for the key (RSA or ECDSA), with the application URI and the host names (each an IP
        /// address or a DNS name) as subject alternative name.</summary>
        public static CertificateRequest NewRequest(AsymmetricAlgorithm key, UACertificateType type, string subjectName, string applicationUri,
            IEnumerable<string> hostNames)
        {
            var request = key is RSA rsa
                ? new CertificateRequest(subjectName, rsa, type.Hash, RSASignaturePadding.Pkcs1)
                : new CertificateRequest(subjectName, (ECDsa)key, type.Hash);
            var san = new SubjectAlternativeNameBuilder();
            san.AddUri(new Uri(applicationUri));
            foreach (var host in hostNames)
                if (IPAddress.TryParse(host, out var address)) san.AddIpAddress(address); else san.AddDnsName(host);
            request.CertificateExtensions.Add(san.Build());
            return request;
        }

        /// <summary>A copy of the certificate with the private key (RSA or ECDSA).</summary>
        public static X509Certificate2 CopyWithPrivateKey(X509Certificate2 certificate, AsymmetricAlgorithm key) =>
            key is RSA rsa ? certificate.CopyWithPrivateKey(rsa) : certificate.CopyWithPrivateKey((ECDsa)key);

        private static ECDsa CreateEcdsa(UACertificateType type)
        {
            try
            {
                return ECDsa.Create(ECCurve.CreateFromFriendlyName(type.Curve!));
            }
            catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
            {
                throw new NotSupportedException($"The certificate type {type.Name} is not supported: the curve {type.Curve} is not available on this machine.", exception);
            }
        }
    }
}
