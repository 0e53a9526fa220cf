// Stand-in for the SDK's GDS client side of EasyUAApplication (OPC UA Part 12 registration and certificate management pull).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Discovery;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.Gds;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Application
{
    // Every operation that needs a Global Discovery Server talks to it over a session of the engine's transport (the GDS
    // requests are listed in Gds/UAGlobalDiscoveryServer.cs).
    public partial class EasyUAApplication
    {
        /// <summary>GDS endpoint URL → application ID, as kept in applicationIds.json of the PKI directory.</summary>
        public IReadOnlyDictionary<string, UANodeId> ApplicationIdDictionary =>
            ReadApplicationIds().ToDictionary(pair => pair.Key, pair => UANodeId.Parse(pair.Value));

        private string ApplicationIdsPath => Path.Combine(Group.Location, "applicationIds.json");

        public UANodeId RegisterToGds(UAEndpointDescriptor gdsEndpointDescriptor)
        {
            using var gds = ConnectGds(gdsEndpointDescriptor);
            return UANodeId.Parse(Register(gds, gdsEndpointDescriptor));
        }

        public UANodeId UpdateGdsRegistration(UAEndpointDescriptor gdsEndpointDescriptor)
        {
            using var gds = ConnectGds(gdsEndpointDescriptor);
            var id = RegisteredId(gdsEndpointDescriptor) ?? throw NotRegistered(gdsEndpointDescriptor);
            gds.Request("gdsUpdateApplication", new JsonObject { ["applicationId"] = id, ["application"] = Record() });
            return UANodeId.Parse(id);
        }

        public void UnregisterFromGds(UAEndpointDescriptor gdsEndpointDescriptor)
        {
            using var gds = ConnectGds(gdsEndpointDescriptor);
            var id = RegisteredId(gdsEndpointDescriptor) ?? throw NotRegistered(gdsEndpointDescriptor);
            gds.Request("gdsUnregisterApplication", new JsonObject { ["applicationId"] = id });
            var ids = ReadApplicationIds();
            ids.Remove(gdsEndpointDescriptor.UrlString);
            WriteApplicationIds(ids);
        }

        /// <summary>The registrations of this application's URI.</summary>
        public IReadOnlyDictionary<UANodeId, UAApplicationElement> FindGdsRegistrations(UAEndpointDescriptor gdsEndpointDescriptor)
        {
            using var gds = ConnectGds(gdsEndpointDescriptor);
            return gds.Request("gdsFindApplications", new JsonObject { ["applicationUri"] = ApplicationUri })["applications"]!.AsArray()
                .ToDictionary(a => UANodeId.Parse((string)a!["applicationId"]!), a => ToElement(a!["application"]!));
        }

        /// <summary>Puts the GDS trust list of the application group into the trusted and issuer stores (registering first
        /// where needed); returns which lists the GDS specified.</summary>
        public UATrustListMasks RefreshTrustLists(UAEndpointDescriptor gdsEndpointDescriptor, bool updateGdsRegistration = false)
        {
            using var gds = ConnectGds(gdsEndpointDescriptor);
            var id = RegisteredId(gdsEndpointDescriptor) is { } registered && !updateGdsRegistration ? registered : Register(gds, gdsEndpointDescriptor);
            var trustList = gds.Request("gdsGetTrustList", new JsonObject { ["applicationId"] = id, ["groupId"] = UAGlobalDiscoveryServer.GroupId });
            foreach (var (list, kind, crl) in new[] { ("trustedCertificates", PkiApplicationStoreKind.ServerTrusted, false), ("trustedCrls", PkiApplicationStoreKind.ServerTrusted, true),
                         ("issuerCertificates", PkiApplicationStoreKind.Issuers, false), ("issuerCrls", PkiApplicationStoreKind.Issuers, true) })
                foreach (var item in trustList[list]?.AsArray() ?? new JsonArray())
                    WriteToStore(kind, Convert.FromBase64String((string)item!), crl);
            return (UATrustListMasks)(int)trustList["specifiedLists"]!;
        }

        /// <summary>The certificate types that the GDS issues for the certificate group of the store kind.</summary>
        public UACertificateTypeElementCollection ListCertificateTypeElements(UAEndpointDescriptor gdsEndpointDescriptor,
            PkiApplicationStoreKind applicationStoreKind)
        {
            if (applicationStoreKind == PkiApplicationStoreKind.Rejected)
                throw new ArgumentException("The rejected store belongs to no certificate group.", nameof(applicationStoreKind));
            using var gds = ConnectGds(gdsEndpointDescriptor);
            var groups = gds.Request("gdsGetCertificateGroups", new JsonObject { ["applicationId"] = RegisteredId(gdsEndpointDescriptor) ?? "" });
            var group = groups["groups"]!.AsArray().FirstOrDefault(g => (string?)g!["groupId"] == UAGlobalDiscoveryServer.GroupId)
                        ?? throw new InvalidOperationException($"The GDS at {gdsEndpointDescriptor} has no application certificate group.");
            var elements = new UACertificateTypeElementCollection();
            foreach (var typeId in group["certificateTypeIds"]!.AsArray().Select(t => UANodeId.Parse((string)t!)))
                elements.Add(new UACertificateTypeElement { CertificateTypeId = typeId, Name = typeId.StandardName });
            return elements;
        }

        /// <summary>Asks the GDS for a certificate of each type (a signing request with the existing key where one may be
        /// reused, else a new key pair), and stores what it issues as own certificates.</summary>
        public UANodeIdPkiCertificateDictionary ObtainNewCertificateOrCertificatePack(UAObtainCertificateArguments obtainCertificateArguments,
            IProgress<string[]>? progress, CancellationToken cancellationToken)
        {
            var arguments = obtainCertificateArguments ?? throw new ArgumentNullException(nameof(obtainCertificateArguments));
            var parameters = arguments.Parameters;
            using var gds = ConnectGds(parameters.GdsEndpointDescriptor);
            var id = RegisteredId(parameters.GdsEndpointDescriptor) ?? Register(gds, parameters.GdsEndpointDescriptor);
            var result = new UANodeIdPkiCertificateDictionary();
            foreach (var type in TypesOf(parameters.CertificateTypeId, _parameters))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var key = parameters.TryReuseExistingPrivateKey ? ReusableKey(arguments, type) : null;
                var request = new JsonObject { ["applicationId"] = id, ["groupId"] = UAGlobalDiscoveryServer.GroupId, ["certificateTypeId"] = type.Id.ToString() };
                var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
                if (key is not null)
                    request["request"] = Convert.ToBase64String(SigningRequest(key, type, GetCertificateSubjectName(arguments.CertificateSubId)));
                else
                {
                    request["subjectName"] = GetCertificateSubjectName(arguments.CertificateSubId);
                    request["domainNames"] = new JsonArray(GetEffectiveHostNames(null).Select(n => (JsonNode)n).ToArray());
                    (request["privateKeyFormat"], request["privateKeyPassword"]) = (parameters.PrivateKeyFormat, password);
                }
                var requestId = (string)gds.Request(key is null ? "gdsStartNewKeyPairRequest" : "gdsStartSigningRequest", request)["requestId"]!;
                progress?.Report(new[] { type.Name + ": ", (key is null ? "New key pair" : "Signing") + $" request {requestId} accepted." });
                cancellationToken.ThrowIfCancellationRequested();
                var finished = gds.Request("gdsFinishRequest", new JsonObject { ["applicationId"] = id, ["requestId"] = requestId });
                using var issued = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)finished["certificate"]!));
                var certificate = key is not null ? UACertificateFactory.CopyWithPrivateKey(issued, key)
                    : LoadIssuedKey(issued, Convert.FromBase64String((string)finished["privateKey"]!), parameters.PrivateKeyFormat, password);
                foreach (var issuer in finished["issuerCertificates"]!.AsArray())
                    WriteToStore(PkiApplicationStoreKind.Issuers, Convert.FromBase64String((string)issuer!), false);
                Ingest(arguments, certificate);
                result[type.Id] = new PkiCertificate(certificate);
                progress?.Report(new[] { type.Name + ": ", $"Certificate issued by \"{certificate.Issuer}\" stored." });
            }
            return result;
        }

        #region GDS session

        /// <summary>A session with the GDS; a server that does not answer GDS requests is reported as no GDS.</summary>
        private sealed class GdsSession(UATransportClient client, UAEndpointDescriptor endpointDescriptor) : IDisposable
        {
            /// <summary>
            /// Every GDS operation here is one named JSON request and reply over the transport
            /// client. A real GDS instead exposes OPC UA methods, called through the Call service
            /// (Part 12 methods such as RegisterApplication, StartSigningRequest and
            /// FinishRequest), so the request names and body fields in this file say nothing about
            /// the real calls.
            /// </summary>
            public JsonObject Request(string type, JsonObject body)
            {
                try
                {
                    return client.Request(type, body);
                }
                catch (UAException exception) when (exception.StatusCode.CodeBitsSymbol == "BadServiceUnsupported")
                {
                    throw NoGds(endpointDescriptor, exception);
                }
            }

            public void Dispose() => client.Dispose();
        }

        private static GdsSession ConnectGds(UAEndpointDescriptor gdsEndpointDescriptor)
        {
            if ((gdsEndpointDescriptor ?? throw new ArgumentNullException(nameof(gdsEndpointDescriptor))).IsNull)
                throw new ArgumentException("The endpoint of the Global Discovery Server must be given.");
            try
            {
                return new GdsSession(UATransportClient.OpenSession(gdsEndpointDescriptor), gdsEndpointDescriptor);
            }
            catch (UAException exception) when (exception.StatusCode.CodeBitsSymbol == "BadConnectionRejected")
            {
                throw NoGds(gdsEndpointDescriptor, exception);
            }
        }

        private static InvalidOperationException NoGds(UAEndpointDescriptor endpointDescriptor, Exception exception) =>
            new($"No Global Discovery Server is reachable at {endpointDescriptor}.", exception);

        private static InvalidOperationException NotRegistered(UAEndpointDescriptor endpointDescriptor) =>
            new($"The application is not registered to the GDS at {endpointDescriptor} (use registerToGds).");

        /// <summary>Registers (or updates the registration of) this application's URI, and keeps the ID.</summary>
        private string Register(GdsSession gds, UAEndpointDescriptor endpointDescriptor)
        {
            var id = (string)gds.Request("gdsRegisterApplication", new JsonObject { ["application"] = Record() })["applicationId"]!;
            var ids = ReadApplicationIds();
            ids[endpointDescriptor.UrlString] = id;
            WriteApplicationIds(ids);
            return id;
        }

        private string? RegisteredId(UAEndpointDescriptor endpointDescriptor) => ReadApplicationIds().GetValueOrDefault(endpointDescriptor.UrlString);

        private Dictionary<string, string> ReadApplicationIds() => ReadDictionary(ApplicationIdsPath);

        private void WriteApplicationIds(Dictionary<string, string> ids)
        {
            Directory.CreateDirectory(Group.Location);
            File.WriteAllText(ApplicationIdsPath, JsonSerializer.Serialize(ids));
        }

        private JsonObject Record() => new()
        {
            ["applicationUri"] = ApplicationUri, ["applicationName"] = ApplicationName, ["productUri"] = ProductUri,
            ["applicationType"] = ApplicationType, ["discoveryUrls"] = new JsonArray(),
        };

        private static UAApplicationElement ToElement(JsonNode application) => new()
        {
            ApplicationName = (string?)application["applicationName"] ?? "", ApplicationUriString = (string?)application["applicationUri"] ?? "",
            ProductUriString = (string?)application["productUri"] ?? "", ApplicationType = (string?)application["applicationType"] ?? "",
            DiscoveryUriStrings = application["discoveryUrls"]?.AsArray().Select(u => (string)u!).ToArray() ?? Array.Empty<string>(),
        };

        #endregion

        #region Keys and stores

        /// <summary>The key of the private key file given, else of the own certificate of the type; null when there is none.</summary>
        private AsymmetricAlgorithm? ReusableKey(UAObtainCertificateArguments arguments, UACertificateType type)
        {
            var (file, password) = (arguments.Parameters.PrivateKeyFileName, arguments.Parameters.FilePrivateKeyPassword);
            if (file.Length > 0 && File.ReadAllText(file).TrimStart().StartsWith("-----", StringComparison.Ordinal))
            {
                AsymmetricAlgorithm key = type.Rsa ? RSA.Create() : ECDsa.Create();
                if (password.Length > 0) key.ImportFromEncryptedPem(File.ReadAllText(file), password); else key.ImportFromPem(File.ReadAllText(file));
                return key;
            }
            if (file.Length == 0 && !File.Exists(CertificatePath(CheckSubId(arguments.CertificateSubId), type)))
                return null;
            using var certificate = file.Length > 0 ? X509CertificateLoader.LoadPkcs12FromFile(file, password.Length > 0 ? password : null, X509KeyStorageFlags.Exportable)
                : LoadWithKey(arguments.CertificateSubId, type);
            return (AsymmetricAlgorithm?)(type.Rsa ? certificate.GetRSAPrivateKey() : certificate.GetECDsaPrivateKey())
                   ?? throw new CryptographicException($"The private key of \"{file}\" does not fit the certificate type {type.Name}.");
        }

        /// <summary>A PKCS #10 request for the key, with the application URI and host names as subject alternative names.</summary>
        private byte[] SigningRequest(AsymmetricAlgorithm key, UACertificateType type, string subjectName) =>
            UACertificateFactory.NewRequest(key, type, subjectName, ApplicationUri, GetEffectiveHostNames(null)).CreateSigningRequest();

        private static X509Certificate2 LoadIssuedKey(X509Certificate2 certificate, byte[] privateKey, string format, string password)
        {
            if (format != "PEM")
                return X509CertificateLoader.LoadPkcs12(privateKey, password, X509KeyStorageFlags.Exportable);
            using var publicKey = certificate.GetRSAPublicKey();
            using AsymmetricAlgorithm key = publicKey is null ? ECDsa.Create() : RSA.Create();
            key.ImportFromEncryptedPem(System.Text.Encoding.ASCII.GetString(privateKey), password);
            return UACertificateFactory.CopyWithPrivateKey(certificate, key);
        }

        /// <summary>Writes a certificate (as &lt;name&gt; [&lt;thumbprint&gt;].der) or a CRL (named by its issuer, replacing the
        /// older one) to the certs or crl folder of the store.</summary>
        private void WriteToStore(PkiApplicationStoreKind kind, byte[] content, bool crl)
        {
            var directory = Path.Combine(Group.GetStorePath(kind), crl ? "crl" : "certs");
            Directory.CreateDirectory(directory);
            if (crl)
            {
                var temporary = Path.Combine(directory, Guid.NewGuid() + ".tmp");
                File.WriteAllBytes(temporary, content);
                File.Move(temporary, Path.Combine(directory, SafeFileName(PkiCrlInfo.Load(temporary).Issuer + ".crl")), true);
                return;
            }
            using var certificate = X509CertificateLoader.LoadCertificate(content);
            File.WriteAllBytes(Path.Combine(directory, StoreFileName(certificate)), content);
        }

        #endregion
    }
}
