// Stand-in for the SDK's EasyUAApplication: the application's identity and its own certificates in directory stores.
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using OpcLabs.BaseLib.Extensions.Internal;
using Microsoft.Extensions.Configuration;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Extensions.Hosting;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Administration;
using OpcLabs.EasyOpc.UA.Discovery;

namespace OpcLabs.EasyOpc.UA.Application
{
    /// <summary>
    /// The identity comes from the "UAApplication" section of the configuration (ApplicationName, ApplicationUri,
    /// ProductUri, HostNames, PkiDirectory, CertificateTypes, KeySize, LifetimeInMonths), or from an application
    /// configuration file. Own certificates are in the "own" store of the PKI directory: certs/&lt;type&gt;[.&lt;subId&gt;].der
    /// and private/&lt;type&gt;[.&lt;subId&gt;].pfx; the private key passwords kept for the sub-ids are in private/passwords.json,
    /// which only the user can read.
    /// </summary>
    public partial class EasyUAApplication : IEasyUAClientServerApplication
    {
        private static readonly Lazy<EasyUAApplication> LazyInstance = new(FromConfiguration);
        private static readonly Regex SubIdRegex = new("^[A-Za-z0-9_-]*$");
        private readonly UACertificateGenerationParameters _parameters;

        internal EasyUAApplication(string applicationName, string applicationUri, string productUri, string pkiDirectory,
            string configurationFilePath, StringCollection? hostNames = null, UACertificateGenerationParameters? parameters = null,
            string? applicationType = null)
        {
            (ApplicationName, ApplicationUri, ProductUri) = (applicationName, applicationUri, productUri);
            ApplicationType = applicationType ?? "ClientAndServer";
            (ConfigurationFilePath, ConfiguredHostNames) = (configurationFilePath, hostNames ?? new StringCollection());
            Group = new PkiDirectoryApplicationStoreGroup(pkiDirectory);
            _parameters = parameters ?? new UACertificateGenerationParameters();
        }

        /// <summary>This application (the program), as configured.</summary>
        public static EasyUAApplication Instance => LazyInstance.Value;

        internal string ApplicationName { get; }
        internal string ApplicationUri { get; }
        internal string ProductUri { get; }
        internal string ApplicationType { get; }
        internal string ConfigurationFilePath { get; }
        internal StringCollection ConfiguredHostNames { get; }
        internal PkiDirectoryApplicationStoreGroup Group { get; }

        public IPkiApplicationStoreGroup ApplicationStoreGroup => Group;

        /// <summary>A copy, so that changing it does not change the application's settings.</summary>
        public UACertificateGenerationParameters CertificateGenerationParameters => (UACertificateGenerationParameters)_parameters.Clone();

        private string OwnDirectory => Group.GetStorePath(PkiApplicationStoreKind.Own);
        private string TrustedCertsDirectory => Path.Combine(Group.GetStorePath(PkiApplicationStoreKind.ServerTrusted), "certs");
        private string PasswordsPath => Path.Combine(OwnDirectory, "private", "passwords.json");

        #region Identity

        public UAApplicationElement GetApplicationElement() => new()
        {
            ApplicationName = ApplicationName, ApplicationUriString = ApplicationUri, ProductUriString = ProductUri, ApplicationType = ApplicationType,
        };

        public IUAReadOnlyApplicationManifest GetEffectiveApplicationManifest() => new UAApplicationManifest
        {
            ApplicationName = ApplicationName, ApplicationUriString = ApplicationUri, ProductUriString = ProductUri,
            ApplicationType = ApplicationType, HostNames = GetEffectiveHostNames(null), ConfigurationFilePath = ConfigurationFilePath,
            PkiDirectoryPath = Group.Location, CertificateTypes = string.Join(", ", _parameters.CertificateTypeIds.Select(id => id.StandardName is { Length: > 0 } n ? n : id.ToString())),
        };

        /// <summary>The host names given, else those configured, else this computer's name (and its DNS name with the domain).</summary>
        public StringCollection GetEffectiveHostNames(StringCollection? configuredHostNames)
        {
            if ((configuredHostNames ?? ConfiguredHostNames).Count > 0)
                return new StringCollection(configuredHostNames ?? ConfiguredHostNames);
            var hostName = Dns.GetHostName();
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            return new StringCollection(string.IsNullOrEmpty(domainName) || hostName.Contains('.')
                ? new[] { hostName } : new[] { hostName, hostName + "." + domainName });
        }

        public string GetCertificateSubjectName(string certificateSubId = "") =>
            $"CN={ApplicationName}{(CheckSubId(certificateSubId).Length == 0 ? "" : "-" + certificateSubId)}, DC={GetEffectiveHostNames(null)[0]}";

        public IReadOnlyDictionary<string, string> GetCertificateSubjectNameDictionary() =>
            ListCertificateSubIds().Append("").Distinct().Order(StringComparer.Ordinal).ToDictionary(s => s, s => GetCertificateSubjectName(s));

        private static EasyUAApplication FromConfiguration()
        {
            var section = (StaticHost.Services.GetService(typeof(IConfiguration)) as IConfiguration)?.GetSection("UAApplication");
            string Get(string key, string fallback) => section?[key] is { Length: > 0 } value ? value : fallback;
            IEnumerable<string> List(string key) => Get(key, "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var running = ApplicationInstance.Running;
            var product = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(running.AppConfigurationFileName));
            var name = Get("ApplicationName", product);
            var userStore = running.UserStoreFileProvider?.Root ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), product);
            var parameters = new UACertificateGenerationParameters
            {
                KeySize = int.Parse(Get("KeySize", "2048")), LifetimeInMonths = int.Parse(Get("LifetimeInMonths", "24")),
            };
            if (List("CertificateTypes").ToList() is { Count: > 0 } types)
                parameters.CertificateTypeIds = new UANodeIdCollection(types.Select(t => t.Contains('=') ? UANodeId.Parse(t) : new UANodeId { StandardName = t }));
            return new EasyUAApplication(name, Get("ApplicationUri", $"urn:{Dns.GetHostName()}:{name}"), Get("ProductUri", "urn:" + product),
                Get("PkiDirectory", Path.Combine(userStore, "pki")), running.AppConfigurationPath, new StringCollection(List("HostNames")), parameters);
        }

        #endregion

        #region Own certificates

        public bool AssureOwnCertificateOrCertificatePack(UAAssureCertificateArguments assureCertificateArguments)
        {
            var arguments = assureCertificateArguments ?? throw new ArgumentNullException(nameof(assureCertificateArguments));
            var created = false;
            foreach (var type in TypesOf(arguments.CertificateTypeId, arguments.Parameters))
                if (ValidationError(arguments.CertificateSubId, type, arguments.Parameters) is not null)
                {
                    Create(arguments.CertificateSubId, type, arguments.Parameters, GetPassword(arguments.CertificateSubId));
                    created = true;
                }
            return created;
        }

        public void CreateOwnCertificateOrCertificatePack(UACreateCertificateArguments createCertificateArguments)
        {
            var arguments = createCertificateArguments ?? throw new ArgumentNullException(nameof(createCertificateArguments));
            var subId = CheckSubId(arguments.CertificateSubId);
            var types = TypesOf(arguments.CertificateTypeId, arguments.Parameters);
            if (arguments.MustNotExist && types.FirstOrDefault(t => File.Exists(CertificatePath(subId, t))) is { } existing)
                throw new InvalidOperationException($"The own certificate {Describe(subId, existing)} already exists.");
            var password = arguments.NewPrivateKeyPassword is { Length: > 0 } newPassword ? newPassword : GetPassword(subId);
            foreach (var type in types)
                Create(subId, type, arguments.Parameters, password);
            if (arguments.SetNewPassword && arguments.NewPrivateKeyPassword.Length > 0)
                SetPassword(subId, arguments.NewPrivateKeyPassword);
        }

        public void ValidateOwnCertificateOrCertificatePack(UAValidateCertificateArguments validateCertificateArguments)
        {
            var arguments = validateCertificateArguments ?? throw new ArgumentNullException(nameof(validateCertificateArguments));
            var errors = TypesOf(arguments.CertificateTypeId, arguments.Parameters)
                .Select(t => ValidationError(arguments.CertificateSubId, t, arguments.Parameters)).OfType<string>().ToList();
            if (errors.Count > 0)
                throw new CryptographicException(string.Join(" ", errors));
        }

        public IPkiCertificate? FindOwnCertificate(string certificateSubId, UANodeId certificateTypeId) =>
            ExistingTypes(certificateSubId, certificateTypeId).Select(t => new PkiCertificate(LoadForDisplay(certificateSubId, t))).FirstOrDefault();

        public UANodeIdPkiCertificateDictionary GetOwnCertificatePack(string certificateSubId, bool allowIncomplete)
        {
            var pack = new UANodeIdPkiCertificateDictionary();
            foreach (var type in TypesOf(UANodeId.Null, _parameters))
            {
                var exists = File.Exists(CertificatePath(CheckSubId(certificateSubId), type));
                if (!exists && !allowIncomplete)
                    throw new InvalidOperationException($"The own certificate pack is incomplete: there is no own certificate {Describe(certificateSubId, type)}.");
                pack[type.Id] = exists ? new PkiCertificate(LoadForDisplay(certificateSubId, type)) : null;
            }
            return pack;
        }

        public StringSet ListCertificateSubIds() => new(OwnCertificates().Select(c => c.SubId));

        public void ExportOwnCertificateOrCertificatePackToFile(UAExportCertificateArguments exportCertificateArguments)
        {
            var arguments = exportCertificateArguments ?? throw new ArgumentNullException(nameof(exportCertificateArguments));
            if (string.IsNullOrEmpty(arguments.FilePath))
                throw new ArgumentException("The file to export to must be given.");
            if (arguments.WithPrivateKey && arguments.PkiFileFormat == PkiFileFormat.Der)
                throw new ArgumentException("The DER format cannot hold a private key; use the Pkcs12 or Pem format.");
            var types = RequireExisting(arguments.CertificateSubId, arguments.CertificateTypeId);
            var password = arguments.NewPrivateKeyPassword.Length == 0 ? null : arguments.NewPrivateKeyPassword;
            foreach (var type in types)
            {
                // A pack of several certificates goes to one file per type, named with the type before the extension.
                var path = types.Count == 1 ? arguments.FilePath
                    : Path.ChangeExtension(arguments.FilePath, type.Name + Path.GetExtension(arguments.FilePath));
                using var certificate = arguments.WithPrivateKey ? LoadWithKey(arguments.CertificateSubId, type)
                    : X509CertificateLoader.LoadCertificateFromFile(CertificatePath(arguments.CertificateSubId, type));
                switch (arguments.PkiFileFormat)
                {
                    case PkiFileFormat.Der:
                        File.WriteAllBytes(path, certificate.RawData);
                        break;
                    case PkiFileFormat.Pem:
                        using (var key = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey())
                            File.WriteAllText(path, certificate.ExportCertificatePem() + "\n" + (key is null ? ""
                                : password is null ? key.ExportPkcs8PrivateKeyPem() + "\n"
                                : key.ExportEncryptedPkcs8PrivateKeyPem(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)) + "\n"));
                        break;
                    default:
                        File.WriteAllBytes(path, certificate.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password));
                        break;
                }
            }
        }

        public void ImportOwnCertificateOrCertificatePackFromFile(UAImportCertificateArguments importCertificateArguments)
        {
            var arguments = importCertificateArguments ?? throw new ArgumentNullException(nameof(importCertificateArguments));
            if (string.IsNullOrEmpty(arguments.FilePath))
                throw new ArgumentException("The file to import from must be given.");
            var oldPassword = arguments.OldPrivateKeyPassword.Length == 0 ? null : arguments.OldPrivateKeyPassword;
            using var certificate = string.Equals(Path.GetExtension(arguments.FilePath), ".pem", StringComparison.OrdinalIgnoreCase)
                ? oldPassword is null ? X509Certificate2.CreateFromPemFile(arguments.FilePath) : X509Certificate2.CreateFromEncryptedPemFile(arguments.FilePath, oldPassword)
                : X509CertificateLoader.LoadPkcs12FromFile(arguments.FilePath, oldPassword, X509KeyStorageFlags.Exportable);
            if (!certificate.HasPrivateKey)
                throw new CryptographicException($"The file \"{arguments.FilePath}\" holds no private key of the certificate.");
            var uris = SanUris(certificate);
            if (!uris.Contains(ApplicationUri))
                throw new CryptographicException($"The certificate is not for this application: its application URI is " +
                                                 $"{(uris.Count == 0 ? "missing" : string.Join(", ", uris))}, not {ApplicationUri}.");
            Ingest(arguments, certificate);
        }

        /// <summary>Stores a certificate with its private key as own certificate of its type (a GDS-issued one, too).</summary>
        internal void Ingest(UAIngestCertificateArguments arguments, X509Certificate2 certificate)
        {
            var subId = CheckSubId(arguments.CertificateSubId);
            var type = UACertificateFactory.TypeOf(certificate);
            if (arguments.UpdateTrustedPeerCertificates)
                RemoveTrusted(subId, type);
            Write(subId, type, certificate, arguments.NewPrivateKeyPassword is { Length: > 0 } newPassword ? newPassword : GetPassword(subId));
            if (arguments.NewPrivateKeyPassword.Length > 0)
                SetPassword(subId, arguments.NewPrivateKeyPassword);
            if (arguments.UpdateTrustedPeerCertificates)
                AddTrusted(certificate);
        }

        public int RemoveOwnCertificatesOrCertificatePack(string certificateSubIdPattern, UANodeId certificateTypeId, bool mustExist,
            bool updateTrustedPeerCertificates)
        {
            var removed = OwnCertificates().Where(c => c.SubId.MatchPattern(certificateSubIdPattern ?? "", ignoreCase: false) && (certificateTypeId.IsNull || c.Type.Id.Equals(certificateTypeId))).ToList();
            if (removed.Count == 0 && mustExist)
                throw new InvalidOperationException($"There is no own certificate with sub-id matching \"{certificateSubIdPattern}\"" +
                                                    (certificateTypeId.IsNull ? "." : $" of type {certificateTypeId}."));
            foreach (var (subId, type) in removed)
            {
                if (updateTrustedPeerCertificates)
                    RemoveTrusted(subId, type);
                File.Delete(CertificatePath(subId, type));
                File.Delete(KeyPath(subId, type));
            }
            // A password kept for a sub-id without certificates would not fit the next certificate made for it.
            foreach (var subId in removed.Select(c => c.SubId).Distinct().Except(ListCertificateSubIds()))
                SetPassword(subId, "");
            return removed.Count;
        }

        public void AssureOwnTrustedPeersCertificateOrCertificatePack(string certificateSubId, UANodeId certificateTypeId)
        {
            foreach (var type in RequireExisting(certificateSubId, certificateTypeId))
                AddTrusted(X509CertificateLoader.LoadCertificateFromFile(CertificatePath(certificateSubId, type)));
        }

        #endregion

        #region Private key protection

        public void ProtectOwnCertificateOrCertificatePack(string certificateSubId, UANodeId certificateTypeId, string newPrivateKeyPassword)
        {
            if (string.IsNullOrEmpty(newPrivateKeyPassword))
                throw new ArgumentException("The new private key password must not be empty.");
            Reprotect(certificateSubId, certificateTypeId, newPrivateKeyPassword);
            SetPassword(certificateSubId, newPrivateKeyPassword);
        }

        public void UnprotectOwnCertificateOrCertificatePack(string certificateSubId, UANodeId certificateTypeId)
        {
            Reprotect(certificateSubId, certificateTypeId, null);
            if (certificateTypeId.IsNull)
                SetPassword(certificateSubId, "");
        }

        public bool HasPrivateKeyPassword(string certificateSubId) => GetPassword(certificateSubId).Length > 0;

        /// <summary>Keeps the password for the sub-id, after checking that it opens the private keys of the sub-id.</summary>
        public void SetPrivateKeyPassword(string certificateSubId, string privateKeyPassword)
        {
            foreach (var (_, type) in OwnCertificates().Where(c => c.SubId == CheckSubId(certificateSubId)))
                try
                {
                    X509CertificateLoader.LoadPkcs12FromFile(KeyPath(certificateSubId, type), privateKeyPassword is { Length: > 0 } ? privateKeyPassword : null).Dispose();
                }
                catch (CryptographicException exception)
                {
                    throw new CryptographicException($"The password does not open the private key of the own certificate {Describe(certificateSubId, type)}.", exception);
                }
            SetPassword(certificateSubId, privateKeyPassword ?? "");
        }

        public void RemovePrivateKeyPassword(string certificateSubId) => SetPassword(certificateSubId, "");

        private void Reprotect(string subId, UANodeId typeId, string? password)
        {
            foreach (var type in RequireExisting(subId, typeId))
            {
                using var certificate = LoadWithKey(subId, type);
                WriteSecret(KeyPath(subId, type), certificate.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password));
            }
        }

        /// <summary>The password kept for the sub-id, else ""; the sub-id is checked only when passwords are kept.</summary>
        private string GetPassword(string subId) =>
            File.Exists(PasswordsPath) && ReadDictionary(PasswordsPath).TryGetValue(CheckSubId(subId), out var password) ? password : "";

        private void SetPassword(string subId, string password)
        {
            var passwords = ReadDictionary(PasswordsPath);
            if (password.Length == 0) passwords.Remove(CheckSubId(subId)); else passwords[CheckSubId(subId)] = password;
            if (passwords.Count == 0) File.Delete(PasswordsPath);
            else WriteSecret(PasswordsPath, JsonSerializer.SerializeToUtf8Bytes(passwords));
        }

        #endregion

        #region Store

        /// <summary>The string dictionary of a JSON file; empty when there is no file.</summary>
        private static Dictionary<string, string> ReadDictionary(string path) =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : new();

        private static string CheckSubId(string subId) => SubIdRegex.IsMatch(subId ?? throw new ArgumentNullException(nameof(subId)))
            ? subId : throw new ArgumentException($"The certificate sub-id \"{subId}\" may hold only letters, digits, '-' and '_'.");

        private static string Describe(string subId, UACertificateType type) => $"of type {type.Name}" + (subId.Length == 0 ? "" : $" with sub-id \"{subId}\"");

        private static string FileName(string subId, UACertificateType type) => CheckSubId(subId).Length == 0 ? type.Name : type.Name + "." + subId;

        private string CertificatePath(string subId, UACertificateType type) => Path.Combine(OwnDirectory, "certs", FileName(subId, type) + ".der");

        private string KeyPath(string subId, UACertificateType type) => Path.Combine(OwnDirectory, "private", FileName(subId, type) + ".pfx");

        private static List<UACertificateType> TypesOf(UANodeId typeId, UACertificateGenerationParameters parameters) =>
            typeId.IsNull ? parameters.CertificateTypeIds.Select(UACertificateFactory.Get).ToList() : new() { UACertificateFactory.Get(typeId) };

        /// <summary>The own certificates (sub-id, type), by the names of their files.</summary>
        private IEnumerable<(string SubId, UACertificateType Type)> OwnCertificates()
        {
            var directory = Path.Combine(OwnDirectory, "certs");
            if (!Directory.Exists(directory))
                yield break;
            foreach (var name in Directory.EnumerateFiles(directory, "*.der").Select(Path.GetFileNameWithoutExtension).Order(StringComparer.Ordinal))
            {
                var dot = name!.IndexOf('.');
                var type = UACertificateFactory.Types.FirstOrDefault(t => t.Name == (dot < 0 ? name : name[..dot]));
                if (type is not null)
                    yield return (dot < 0 ? "" : name[(dot + 1)..], type);
            }
        }

        /// <summary>The types of the existing certificates of the sub-id (all, for the null type ID), in the order of the known types.</summary>
        private List<UACertificateType> ExistingTypes(string subId, UANodeId typeId) =>
            UACertificateFactory.Types.Where(t => (typeId.IsNull || t.Id.Equals(typeId)) && File.Exists(CertificatePath(subId, t))).ToList();

        private List<UACertificateType> RequireExisting(string subId, UANodeId typeId) => ExistingTypes(subId, typeId) is { Count: > 0 } types ? types
            : throw new InvalidOperationException("There is no own certificate" + (typeId.IsNull ? "" : $" of type {UACertificateFactory.Get(typeId).Name}") +
                                                  (subId.Length == 0 ? "." : $" with sub-id \"{subId}\"."));

        private void Create(string subId, UACertificateType type, UACertificateGenerationParameters parameters, string password)
        {
            using var certificate = UACertificateFactory.CreateSelfSigned(type, GetCertificateSubjectName(subId), ApplicationUri,
                GetEffectiveHostNames(null), parameters.KeySize, parameters.LifetimeInMonths);
            // A trusted copy of the replaced certificate is replaced too.
            if (RemoveTrusted(subId, type))
                AddTrusted(certificate);
            Write(subId, type, certificate, password);
        }

        private void Write(string subId, UACertificateType type, X509Certificate2 certificate, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CertificatePath(subId, type))!);
            WriteSecret(KeyPath(subId, type), certificate.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password.Length == 0 ? null : password));
            File.WriteAllBytes(CertificatePath(subId, type), certificate.RawData);
        }

        /// <summary>Writes a file that only the user can read, in a folder that only the user can enter.</summary>
        private static void WriteSecret(string path, byte[] content)
        {
            var directory = Path.GetDirectoryName(path)!;
            if (OperatingSystem.IsWindows())
                Directory.CreateDirectory(directory);
            else
                Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var stream = new FileStream(path, options);
            stream.Write(content);
        }

        private X509Certificate2 LoadWithKey(string subId, UACertificateType type)
        {
            var path = KeyPath(subId, type);
            if (!File.Exists(path))
                throw new FileNotFoundException($"The private key of the own certificate {Describe(subId, type)} is missing (\"{path}\").");
            // A key that was unprotected alone (by type) opens without the password kept for the sub-id.
            foreach (var password in new[] { GetPassword(subId), "" }.Distinct())
                try
                {
                    return X509CertificateLoader.LoadPkcs12FromFile(path, password.Length == 0 ? null : password, X509KeyStorageFlags.Exportable);
                }
                catch (CryptographicException) { }
            throw new CryptographicException($"The private key of the own certificate {Describe(subId, type)} does not open with the password " +
                                             (HasPrivateKeyPassword(subId) ? "kept for it." : "(none is kept; use setPrivateKeyPassword)."));
        }

        /// <summary>With the private key where it opens, else without.</summary>
        private X509Certificate2 LoadForDisplay(string subId, UACertificateType type)
        {
            try
            {
                return LoadWithKey(subId, type);
            }
            catch (Exception exception) when (exception is CryptographicException or IOException)
            {
                return X509CertificateLoader.LoadCertificateFromFile(CertificatePath(subId, type));
            }
        }

        private string? ValidationError(string subId, UACertificateType type, UACertificateGenerationParameters parameters)
        {
            if (!File.Exists(CertificatePath(CheckSubId(subId), type)))
                return $"There is no own certificate {Describe(subId, type)}.";
            X509Certificate2 certificate;
            try
            {
                certificate = LoadWithKey(subId, type);
            }
            catch (Exception exception) when (exception is CryptographicException or IOException)
            {
                return exception.Message;
            }
            using (certificate)
            {
                var prefix = $"The own certificate {Describe(subId, type)} ";
                var now = DateTime.Now;
                if (now < certificate.NotBefore || now > certificate.NotAfter)
                    return prefix + $"is not valid now (valid from {certificate.NotBefore:u} to {certificate.NotAfter:u}).";
                if (UACertificateFactory.TypeOf(certificate) != type)
                    return prefix + "has a key or signature of another certificate type.";
                using (var rsa = certificate.GetRSAPublicKey())
                    if (rsa is not null && rsa.KeySize < parameters.KeySize)
                        return prefix + $"has a key of {rsa.KeySize} bits, less than {parameters.KeySize}.";
                if (!SanUris(certificate).Contains(ApplicationUri))
                    return prefix + $"does not hold the application URI {ApplicationUri}.";
                var san = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().First();
                var hostNames = GetEffectiveHostNames(null);
                if (!san.EnumerateDnsNames().Concat(san.EnumerateIPAddresses().Select(a => a.ToString())).Any(n => hostNames.Contains(n, StringComparer.OrdinalIgnoreCase)))
                    return prefix + $"holds none of the host names {hostNames}.";
                if (certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData) is false)
                {
                    using var chain = new X509Chain();
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    foreach (var kind in new[] { PkiApplicationStoreKind.Issuers, PkiApplicationStoreKind.ServerTrusted })
                        foreach (var issuer in Group.GetStoreInfo(kind) is var store && Directory.Exists(store.StorePath) ? store.GetCertificates() : Array.Empty<IPkiCertificate>())
                            chain.ChainPolicy.CustomTrustStore.Add(issuer.X509Certificate);
                    if (!chain.Build(certificate))
                        return prefix + "has no valid chain: " + string.Join(" ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
                }
                if (PkiCertificateUtilities.IsRevoked(certificate, new[] { PkiApplicationStoreKind.Issuers, PkiApplicationStoreKind.ServerTrusted }
                        .Select(k => Path.Combine(Group.GetStorePath(k), "crl"))))
                    return prefix + "is revoked.";
                return null;
            }
        }

        private static List<string> SanUris(X509Certificate2 certificate) =>
            certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(PkiCertificateUtilities.SanUris).ToList();

        private void AddTrusted(X509Certificate2 certificate)
        {
            Directory.CreateDirectory(TrustedCertsDirectory);
            var path = Path.Combine(TrustedCertsDirectory, StoreFileName(certificate));
            if (!File.Exists(path))
                File.WriteAllBytes(path, certificate.RawData);
        }

        /// <summary>The file name of a certificate in a store: &lt;name&gt; [&lt;thumbprint&gt;].der.</summary>
        private static string StoreFileName(X509Certificate2 certificate) =>
            SafeFileName($"{certificate.GetNameInfo(X509NameType.SimpleName, false)} [{certificate.Thumbprint}].der");

        /// <summary>The name with the characters that a file name cannot hold replaced by '_'.</summary>
        private static string SafeFileName(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        /// <summary>Removes the trusted copies of the own certificate of the sub-id and type, if it exists; returns whether
        /// there was one.</summary>
        private bool RemoveTrusted(string subId, UACertificateType type)
        {
            if (!File.Exists(CertificatePath(subId, type)))
                return false;
            using var certificate = X509CertificateLoader.LoadCertificateFromFile(CertificatePath(subId, type));
            if (!Directory.Exists(TrustedCertsDirectory))
                return false;
            var copies = Directory.EnumerateFiles(TrustedCertsDirectory, $"*[{certificate.Thumbprint}].der").ToList();
            copies.ForEach(File.Delete);
            return copies.Count > 0;
        }

        #endregion
    }
}
