// Stand-in for the SDK's OpcLabs.BaseLib.Security.Cryptography.PkiCertificates (certificates, PKI stores and store groups).
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace OpcLabs.BaseLib.Security.Cryptography.PkiCertificates
{
    public enum PkiFileFormat { Der, Pem, Pkcs12 }

    /// <summary>The stores of an application store group. In a directory group both trusted kinds are the "trusted" store.</summary>
    public enum PkiApplicationStoreKind { Own, Issuers, ServerTrusted, ClientTrusted, Rejected }

    /// <summary>A certificate, possibly with its private key.</summary>
    public interface IPkiCertificate
    {
        X509Certificate2 X509Certificate { get; }
    }

    internal sealed class PkiCertificate : IPkiCertificate
    {
        public PkiCertificate(X509Certificate2 certificate) => X509Certificate = certificate;
        public X509Certificate2 X509Certificate { get; }
    }

    /// <summary>What is shown about a certificate.</summary>
    public class PkiCertificateInfo : Info
    {
        public PkiCertificateInfo(IPkiCertificate certificate)
        {
            var x = (certificate ?? throw new ArgumentNullException(nameof(certificate))).X509Certificate;
            (Subject, Issuer, Thumbprint, SerialNumber) = (x.Subject, x.Issuer, x.Thumbprint, x.SerialNumber);
            (NotBefore, NotAfter, HasPrivateKey) = (x.NotBefore.ToUniversalTime(), x.NotAfter.ToUniversalTime(), x.HasPrivateKey);
            KeyAlgorithm = x.GetRSAPublicKey() is { } rsa ? $"RSA {rsa.KeySize}"
                : x.GetECDsaPublicKey() is { } ec ? $"ECC {ec.KeySize}" : x.PublicKey.Oid.FriendlyName ?? x.PublicKey.Oid.Value ?? "";
            SignatureAlgorithm = x.SignatureAlgorithm.FriendlyName ?? x.SignatureAlgorithm.Value ?? "";
            var san = x.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
            ApplicationUri = san is null ? "" : PkiCertificateUtilities.SanUris(san).FirstOrDefault() ?? "";
            DomainNames = san is null ? "" : string.Join(", ", san.EnumerateDnsNames().Concat(san.EnumerateIPAddresses().Select(a => a.ToString())));
        }

        public string Subject { get; }
        public string Issuer { get; }
        public string Thumbprint { get; }
        public string SerialNumber { get; }
        public DateTime NotBefore { get; }
        public DateTime NotAfter { get; }
        public string KeyAlgorithm { get; }
        public string SignatureAlgorithm { get; }
        public string ApplicationUri { get; }
        public string DomainNames { get; }
        public bool HasPrivateKey { get; }

        public override string ToString() =>
            $"\"{Subject}\" [{Thumbprint}], valid {NotBefore:yyyy-MM-dd HH:mm} to {NotAfter:yyyy-MM-dd HH:mm} UTC, {KeyAlgorithm}, " +
            $"URI {(ApplicationUri.Length == 0 ? "(none)" : ApplicationUri)}, DNS {(DomainNames.Length == 0 ? "(none)" : DomainNames)}" +
            (HasPrivateKey ? ", with private key" : "") + (Issuer == Subject ? ", self-signed" : $", issued by \"{Issuer}\"");
    }

    /// <summary>A certificate revocation list, as shown.</summary>
    public class PkiCrlInfo : Info
    {
        public string Issuer { get; init; } = "";
        public DateTime ThisUpdate { get; init; }
        public DateTime? NextUpdate { get; init; }
        public IReadOnlyList<string> RevokedSerialNumbers { get; init; } = Array.Empty<string>();
        public string FileName { get; init; } = "";

        public override string ToString() =>
            $"\"{Issuer}\" updated {ThisUpdate:yyyy-MM-dd HH:mm} UTC" + (NextUpdate is { } next ? $", next {next:yyyy-MM-dd HH:mm} UTC" : "") +
            $", {RevokedSerialNumbers.Count} revoked" + (RevokedSerialNumbers.Count == 0 ? "" : $" ({string.Join(", ", RevokedSerialNumbers)})") +
            $" ({FileName})";

        /// <summary>Reads the TBSCertList of a DER (or PEM "X509 CRL") file; the signature is not verified.</summary>
        public static PkiCrlInfo Load(string path)
        {
            var data = File.ReadAllBytes(path);
            if (data.Length > 0 && data[0] != 0x30)
            {
                var text = System.Text.Encoding.ASCII.GetString(data);
                data = PemEncoding.TryFind(text, out var pem)
                    ? Convert.FromBase64String(text[pem.Base64Data])
                    : throw new CryptographicException($"The file \"{path}\" holds no CRL.");
            }
            var tbs = new AsnReader(data, AsnEncodingRules.DER).ReadSequence().ReadSequence();
            if (tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
                tbs.ReadInteger();
            tbs.ReadSequence();
            var issuer = new X500DistinguishedName(tbs.ReadEncodedValue().Span).Name;
            var thisUpdate = ReadTime(tbs);
            DateTime? nextUpdate = tbs.HasData && IsTime(tbs.PeekTag()) ? ReadTime(tbs) : null;
            var revoked = new List<string>();
            if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                for (var entries = tbs.ReadSequence(); entries.HasData;)
                    revoked.Add(ToHex(entries.ReadSequence().ReadIntegerBytes().Span));
            return new PkiCrlInfo { Issuer = issuer, ThisUpdate = thisUpdate, NextUpdate = nextUpdate, RevokedSerialNumbers = revoked, FileName = Path.GetFileName(path) };
        }

        private static bool IsTime(Asn1Tag tag) => tag.HasSameClassAndValue(Asn1Tag.UtcTime) || tag.HasSameClassAndValue(Asn1Tag.GeneralizedTime);

        private static DateTime ReadTime(AsnReader reader) => (reader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime)
            ? reader.ReadUtcTime() : reader.ReadGeneralizedTime()).UtcDateTime;

        private static string ToHex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes.Length > 1 && bytes[0] == 0 ? bytes[1..] : bytes);
    }

    /// <summary>A single PKI store: a directory (certificates in it or in "certs", CRLs in "crl"), or an X509 store
    /// given as "CurrentUser\&lt;name&gt;" or "LocalMachine\&lt;name&gt;".</summary>
    public class PkiStoreInfo
    {
        private static readonly string[] CertificateExtensions = { ".der", ".cer", ".crt", ".pem" };

        public PkiStoreInfo(string storePath)
        {
            StorePath = string.IsNullOrEmpty(storePath) ? throw new ArgumentException("The store path must not be empty.", nameof(storePath)) : storePath;
            var parts = storePath.Split('\\', '/');
            IsX509Store = parts.Length == 2 && Enum.TryParse<StoreLocation>(parts[0], true, out _) && !Directory.Exists(storePath);
        }

        public string StorePath { get; }
        public bool IsX509Store { get; }

        public override string ToString() => (IsX509Store ? "X509 store " : "Directory store ") + StorePath;

        public IReadOnlyList<IPkiCertificate> GetCertificates()
        {
            if (IsX509Store)
            {
                var parts = StorePath.Split('\\', '/');
                using var store = new X509Store(parts[1], Enum.Parse<StoreLocation>(parts[0], true));
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Select(c => (IPkiCertificate)new PkiCertificate(c)).ToList();
            }
            return Files("certs", CertificateExtensions).Select(f => (IPkiCertificate)new PkiCertificate(PkiCertificateUtilities.LoadCertificate(f))).ToList();
        }

        public IReadOnlyList<PkiCrlInfo> GetCrls() => IsX509Store ? Array.Empty<PkiCrlInfo>() : Files("crl", new[] { ".crl" }).Select(PkiCrlInfo.Load).ToList();

        private IEnumerable<string> Files(string subdirectory, string[] extensions)
        {
            if (!Directory.Exists(StorePath))
                throw new DirectoryNotFoundException($"The PKI store directory \"{StorePath}\" does not exist.");
            var sub = Path.Combine(StorePath, subdirectory);
            return Directory.EnumerateFiles(StorePath).Concat(Directory.Exists(sub) ? Directory.EnumerateFiles(sub) : Array.Empty<string>())
                .Where(f => extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).Order(StringComparer.Ordinal);
        }
    }

    /// <summary>The stores (own, trusted, issuers, rejected) that an application uses.</summary>
    public interface IPkiApplicationStoreGroup
    {
        PkiStoreInfo GetStoreInfo(PkiApplicationStoreKind kind);
    }

    /// <summary>A group of directory stores: the OPC UA Part 12 layout ("own", "trusted", "issuer", "rejected"), or the
    /// legacy layout of older applications ("MachineDefault", "UA Applications", "UA Certificate Authorities",
    /// "RejectedCertificates").</summary>
    internal sealed class PkiDirectoryApplicationStoreGroup : IPkiApplicationStoreGroup
    {
        public PkiDirectoryApplicationStoreGroup(string directory, bool legacy = false)
        {
            Location = Path.GetFullPath(string.IsNullOrEmpty(directory) ? throw new ArgumentException("The directory must not be empty.", nameof(directory)) : directory);
            Legacy = legacy;
        }

        public string Location { get; }
        public bool Legacy { get; }

        public string GetStorePath(PkiApplicationStoreKind kind) => Path.Combine(Location, kind switch
        {
            PkiApplicationStoreKind.Own => Legacy ? "MachineDefault" : "own",
            PkiApplicationStoreKind.Issuers => Legacy ? "UA Certificate Authorities" : "issuer",
            PkiApplicationStoreKind.Rejected => Legacy ? "RejectedCertificates" : "rejected",
            _ => Legacy ? "UA Applications" : "trusted",
        });

        public PkiStoreInfo GetStoreInfo(PkiApplicationStoreKind kind) => new(GetStorePath(kind));

        public override string ToString() => (Legacy ? "Legacy directory store group " : "Directory store group ") + Location;
    }

    internal static class PkiCertificateUtilities
    {
        /// <summary>Loads a DER or PEM certificate file.</summary>
        public static X509Certificate2 LoadCertificate(string path) =>
            string.Equals(Path.GetExtension(path), ".pem", StringComparison.OrdinalIgnoreCase) || File.ReadAllBytes(path) is [not 0x30, ..]
                ? X509Certificate2.CreateFromPem(File.ReadAllText(path))
                : X509CertificateLoader.LoadCertificateFromFile(path);

        /// <summary>The URIs of a subject alternative name extension (tag [6]).</summary>
        public static IEnumerable<string> SanUris(X509SubjectAlternativeNameExtension extension)
        {
            var names = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            var uriTag = new Asn1Tag(TagClass.ContextSpecific, 6);
            while (names.HasData)
            {
                if (names.PeekTag().HasSameClassAndValue(uriTag))
                    yield return names.ReadCharacterString(UniversalTagNumber.IA5String, uriTag);
                else
                    names.ReadEncodedValue();
            }
        }

        /// <summary>Whether a CRL file in the directories, of the certificate's issuer, revokes its serial number.</summary>
        public static bool IsRevoked(X509Certificate2 certificate, IEnumerable<string> crlDirectories) =>
            crlDirectories.Where(Directory.Exists).SelectMany(d => Directory.EnumerateFiles(d, "*.crl")).Select(PkiCrlInfo.Load)
                .Any(crl => crl.Issuer == certificate.Issuer &&
                            crl.RevokedSerialNumbers.Any(s => s.TrimStart('0') == certificate.SerialNumber.TrimStart('0')));
    }
}
