// Stand-in for a Global Discovery Server (OPC UA Part 12 Directory and CertificateManager), answered by the stand-in UA engine.
//
// On when the server's configuration has "Gds:Directory" (a folder) or "Gds:Enabled" = true (the folder "gds" of the user
// store). The folder keeps applications.json (the registrations), ca.der and ca.pfx (the certificate authority, made on first
// use) and ca.crl (its CRL: the certificates issued to unregistered applications are revoked).
// Request types (all need a session; certificates, CRLs, requests and keys as base64):
//   gdsRegisterApplication {application} -> {applicationId}   (a URI that is registered already: its record is updated)
//   gdsUpdateApplication {applicationId, application};  gdsUnregisterApplication {applicationId}
//   gdsFindApplications {applicationUri} -> {applications:[{applicationId, application}]}
//   gdsQueryApplications {startingRecordId, maxRecordsToReturn} -> {lastCounterResetTime, nextRecordId, applications:[application]}
//   gdsGetCertificateGroups {applicationId ("" for any)} -> {groups:[{groupId, certificateTypeIds:[]}]}
//   gdsStartSigningRequest {applicationId, groupId, certificateTypeId, request} -> {requestId}
//   gdsStartNewKeyPairRequest {applicationId, groupId, certificateTypeId, subjectName, domainNames:[], privateKeyFormat
//                  ("PFX" or "PEM"), privateKeyPassword} -> {requestId}
//   gdsFinishRequest {applicationId, requestId} -> {certificate, privateKey (new key pairs), issuerCertificates:[]}
//   gdsGetTrustList {applicationId, groupId} -> {specifiedLists, trustedCertificates:[], trustedCrls:[], issuerCertificates:[], issuerCrls:[]}
// application = {applicationUri, applicationName, productUri, applicationType, discoveryUrls:[]}, as in findServers.
using System.Collections.Concurrent;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using OpcLabs.BaseLib.Extensions.Hosting;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Gds
{
    internal sealed class UAGlobalDiscoveryServer
    {
        /// <summary>The one certificate group, and the certificate types its CA issues.</summary>
        public static readonly string GroupId = UAObjectIds.Server_ServerConfiguration_CertificateGroups_DefaultApplicationGroup.ToString();

        public static readonly UANodeId[] CertificateTypeIds =
        {
            UAObjectTypeIds.RsaSha256ApplicationCertificateType, UAObjectTypeIds.EccNistP256ApplicationCertificateType,
            UAObjectTypeIds.EccNistP384ApplicationCertificateType,
        };

        private static readonly string[] ApplicationTypes = { "Server", "Client", "ClientAndServer", "DiscoveryServer" };
        private readonly ConcurrentDictionary<string, JsonObject> _requests = new();
        private readonly string _directory;
        private readonly string _caName;

        private UAGlobalDiscoveryServer(string directory, string caName) => (_directory, _caName) = (directory, caName);

        private string RecordsPath => Path.Combine(_directory, "applications.json");
        private string CrlPath => Path.Combine(_directory, "ca.crl");

        /// <summary>Adds the GDS requests to the server when its configuration turns the GDS on.</summary>
        public static void AddTo(EasyUAServerCore server, IConfiguration configuration)
        {
            var directory = configuration["Gds:Directory"] is { Length: > 0 } folder ? folder
                : bool.TryParse(configuration["Gds:Enabled"], out var enabled) && enabled
                    ? Path.Combine(ApplicationInstance.Running.UserStoreFileProvider?.Root ?? ".", "gds") : null;
            if (directory is null)
                return;
            var gds = new UAGlobalDiscoveryServer(Path.GetFullPath(directory), $"CN={server.ApplicationName} GDS CA, DC={Dns.GetHostName()}");
            void Add(string type, Func<JsonObject, JsonObject?> handler) => server.RequestHandlers[type] = (connection, body) =>
            {
                connection.RequireSession();
                lock (gds)
                    return handler(body);
            };
            // Only these requests are answered. Part 12 also defines methods such as
            // GetApplication and GetCertificateStatus, which this stub does not offer.
            Add("gdsRegisterApplication", gds.Register);
            Add("gdsUpdateApplication", gds.Update);
            Add("gdsUnregisterApplication", gds.Unregister);
            Add("gdsFindApplications", gds.Find);
            Add("gdsQueryApplications", gds.Query);
            Add("gdsGetCertificateGroups", gds.GetCertificateGroups);
            Add("gdsStartSigningRequest", gds.StartSigningRequest);
            Add("gdsStartNewKeyPairRequest", gds.StartNewKeyPairRequest);
            Add("gdsFinishRequest", gds.FinishRequest);
            Add("gdsGetTrustList", gds.GetTrustList);
        }

        #region Directory

        private JsonObject Register(JsonObject body)
        {
            var application = CheckApplication(body["application"]);
            var state = Load();
            var records = Records(state);
            var id = records.FirstOrDefault(r => (string?)r.Value!["application"]!["applicationUri"] == (string?)application["applicationUri"]).Key;
            if (id is null)
            {
                id = $"ns=1;g={Guid.NewGuid()}";
                var recordId = (int)state["nextRecordId"]!;
                state["nextRecordId"] = recordId + 1;
                records[id] = new JsonObject { ["recordId"] = recordId, ["issued"] = new JsonArray() };
            }
            records[id]!["application"] = application;
            Save(state);
            return new JsonObject { ["applicationId"] = id };
        }

        private JsonObject? Update(JsonObject body)
        {
            var state = Load();
            Record(state, body)["application"] = CheckApplication(body["application"]);
            Save(state);
            return null;
        }

        private JsonObject? Unregister(JsonObject body)
        {
            var state = Load();
            var issued = Record(state, body)["issued"]!.AsArray().Select(s => (string)s!).ToList();
            Records(state).Remove((string)body["applicationId"]!);
            Save(state);
            if (issued.Count > 0)
                using (var ca = Ca())
                    UpdateCrl(ca, issued);
            return null;
        }

        private JsonObject Find(JsonObject body) => new()
        {
            ["applications"] = new JsonArray(Records(Load()).Where(r => (string?)r.Value!["application"]!["applicationUri"] == (string?)body["applicationUri"])
                .Select(r => (JsonNode)new JsonObject { ["applicationId"] = r.Key, ["application"] = r.Value!["application"]!.DeepClone() }).ToArray()),
        };

        /// <summary>The records from the starting record ID on, in the order of registration (0 records to return: all).</summary>
        private JsonObject Query(JsonObject body)
        {
            // Every record from the starting ID on is returned in this stub. The application name,
            // application URI, application type, product URI and server capability filters of the
            // Part 12 QueryApplications method are not taken.
            var state = Load();
            var start = (int?)body["startingRecordId"] ?? 0;
            var max = (int?)body["maxRecordsToReturn"] is > 0 and var m ? m : int.MaxValue;
            var found = Records(state).Select(r => r.Value!).Where(r => (int)r["recordId"]! >= start).OrderBy(r => (int)r["recordId"]!).ToList();
            return new JsonObject
            {
                ["lastCounterResetTime"] = state["lastCounterResetTime"]!.DeepClone(),
                ["nextRecordId"] = found.Count > max ? (int)found[max]["recordId"]! : 0,
                ["applications"] = new JsonArray(found.Take(max).Select(r => r["application"]!.DeepClone()).ToArray()),
            };
        }

        private JsonObject Load() => File.Exists(RecordsPath) ? JsonNode.Parse(File.ReadAllText(RecordsPath))!.AsObject() : new JsonObject
        {
            ["lastCounterResetTime"] = DateTime.UtcNow.ToString("O"), ["nextRecordId"] = 1, ["applications"] = new JsonObject(),
        };

        private void Save(JsonObject state)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(RecordsPath, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        private static JsonObject Records(JsonObject state) => state["applications"]!.AsObject();

        private static JsonObject Record(JsonObject state, JsonObject body) =>
            Records(state)[(string?)body["applicationId"] ?? ""] as JsonObject
            ?? throw new UAException("BadNotFound", $"No application is registered with the ID \"{body["applicationId"]}\".");

        private static JsonObject CheckApplication(JsonNode? node)
        {
            var application = node as JsonObject ?? throw new UAException("BadInvalidArgument", "The application record is missing.");
            if (!Uri.TryCreate((string?)application["applicationUri"], UriKind.Absolute, out _))
                throw new UAException("BadInvalidArgument", "The application URI must be an absolute URI.");
            if (string.IsNullOrEmpty((string?)application["applicationName"]))
                throw new UAException("BadInvalidArgument", "The application name must be given.");
            if (!ApplicationTypes.Contains((string?)application["applicationType"]))
                throw new UAException("BadInvalidArgument", "The application type must be one of " + string.Join(", ", ApplicationTypes) + ".");
            return (JsonObject)application.DeepClone();
        }

        #endregion

        #region Certificate manager

        private JsonObject GetCertificateGroups(JsonObject body)
        {
            if ((string?)body["applicationId"] is { Length: > 0 })
                Record(Load(), body);
            return new JsonObject
            {
                ["groups"] = new JsonArray(new JsonObject
                {
                    ["groupId"] = GroupId, ["certificateTypeIds"] = new JsonArray(CertificateTypeIds.Select(t => (JsonNode)t.ToString()).ToArray()),
                }),
            };
        }

        private JsonObject StartSigningRequest(JsonObject body)
        {
            var (state, record, type) = Check(body);
            CertificateRequest request;
            try
            {
                request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String((string)body["request"]!), type.Hash,
                    CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            }
            catch (Exception exception) when (exception is CryptographicException or FormatException or NullReferenceException)
            {
                throw new UAException("BadInvalidArgument", "The certificate signing request is not valid: " + exception.Message);
            }
            return Issue(body, state, record, type, request, null);
        }

        private JsonObject StartNewKeyPairRequest(JsonObject body)
        {
            var (state, record, type) = Check(body);
            var format = (string?)body["privateKeyFormat"] ?? "PFX";
            if (format is not ("PFX" or "PEM"))
                throw new UAException("BadInvalidArgument", $"The private key format \"{format}\" is neither PFX nor PEM.");
            var subjectName = (string?)body["subjectName"] is { Length: > 0 } subject ? subject : "CN=" + record["application"]!["applicationName"];
            using AsymmetricAlgorithm key = type.Rsa ? RSA.Create(2048) : ECDsa.Create(ECCurve.CreateFromFriendlyName(type.Curve!));
            // Read as the request is made, so that a bad subject name is reported before bad domain names.
            IEnumerable<string> DomainNames()
            {
                foreach (var name in body["domainNames"]?.AsArray() ?? new JsonArray())
                    yield return (string)name!;
            }
            var request = UACertificateFactory.NewRequest(key, type, subjectName, (string)record["application"]!["applicationUri"]!, DomainNames());
            return Issue(body, state, record, type, request, certificate =>
            {
                using var withKey = UACertificateFactory.CopyWithPrivateKey(certificate, key);
                var password = (string?)body["privateKeyPassword"] is { Length: > 0 } p ? p : null;
                return format == "PFX" ? withKey.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password)
                    : System.Text.Encoding.ASCII.GetBytes(password is null ? key.ExportPkcs8PrivateKeyPem()
                        : key.ExportEncryptedPkcs8PrivateKeyPem(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)));
            });
        }

        private JsonObject FinishRequest(JsonObject body)
        {
            if (!_requests.TryGetValue((string?)body["requestId"] ?? "", out var result) || (string?)result["applicationId"] != (string?)body["applicationId"])
                throw new UAException("BadInvalidArgument", $"The request \"{body["requestId"]}\" of the application is not known.");
            _requests.TryRemove((string)body["requestId"]!, out _);
            return result;
        }

        private JsonObject GetTrustList(JsonObject body)
        {
            Record(Load(), body);
            CheckGroup(body);
            using var ca = Ca();
            if (!File.Exists(CrlPath) || File.GetLastWriteTimeUtc(CrlPath) < DateTime.UtcNow.AddDays(-7))
                UpdateCrl(ca, Array.Empty<string>());
            // The trust list comes back in the response in this stub. In Part 12, GetTrustList
            // gives the node ID of a TrustList object, which the client then reads through its
            // file methods.
            return new JsonObject
            {
                ["specifiedLists"] = (int)UATrustListMasks.All, ["trustedCertificates"] = new JsonArray(Convert.ToBase64String(ca.RawData)),
                ["trustedCrls"] = new JsonArray(Convert.ToBase64String(File.ReadAllBytes(CrlPath))),
                ["issuerCertificates"] = new JsonArray(), ["issuerCrls"] = new JsonArray(),
            };
        }

        /// <summary>The state, the application's record and the certificate type of a certificate request.</summary>
        private (JsonObject State, JsonObject Record, UACertificateType Type) Check(JsonObject body)
        {
            var state = Load();
            var record = Record(state, body);
            CheckGroup(body);
            var typeId = UANodeId.Parse((string?)body["certificateTypeId"] ?? "");
            if (!CertificateTypeIds.Contains(typeId))
                throw new UAException("BadNotSupported", $"The certificate group issues no certificates of the type {typeId} (only " +
                                                         string.Join(", ", CertificateTypeIds.Select(t => t.StandardName)) + ").");
            return (state, record, UACertificateFactory.Get(typeId));
        }

        private static void CheckGroup(JsonObject body)
        {
            if ((string?)body["groupId"] is { Length: > 0 } group && group != GroupId)
                throw new UAException("BadInvalidArgument", $"The GDS has no certificate group {group} (only {GroupId}).");
        }

        /// <summary>Signs an application instance certificate for the request's subject, key and alternative names (which must
        /// hold the application URI of the record), records its serial number with the application, and keeps it with its
        /// issuer (and the private key that the function gives for it, for a new key pair) for gdsFinishRequest.</summary>
        private JsonObject Issue(JsonObject body, JsonObject state, JsonObject record, UACertificateType type, CertificateRequest request,
            Func<X509Certificate2, byte[]>? privateKey)
        {
            var uri = (string)record["application"]!["applicationUri"]!;
            var san = request.CertificateExtensions.FirstOrDefault(e => e.Oid?.Value == "2.5.29.17") is { } extension
                ? new X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical) : null;
            if (san is null || !PkiCertificateUtilities.SanUris(san).Contains(uri))
                throw new UAException("BadCertificateUriInvalid", $"The request does not hold the application URI {uri} in its subject alternative name.");
            var rsa = request.PublicKey.Oid.Value == "1.2.840.113549.1.1.1";
            request.CertificateExtensions.Clear();
            request.CertificateExtensions.Add(san);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation |
                (rsa ? X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment : X509KeyUsageFlags.KeyAgreement), true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") }, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var ca = Ca();
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] = (byte)(serial[0] & 0x7F | 0x40);
            var now = DateTimeOffset.UtcNow;
            using var caKey = ca.GetRSAPrivateKey()!;
            using var certificate = request.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1),
                now.AddDays(-1), new[] { now.AddMonths(24), (DateTimeOffset)ca.NotAfter }.Min(), serial);
            if (UACertificateFactory.TypeOf(certificate) != type)
                throw new UAException("BadInvalidArgument", $"The key of the request does not fit the certificate type {type.Name}.");
            record["issued"]!.AsArray().Add(Convert.ToHexString(serial));
            Save(state);
            var requestId = Guid.NewGuid().ToString();
            _requests[requestId] = new JsonObject
            {
                ["applicationId"] = (string)body["applicationId"]!, ["certificate"] = Convert.ToBase64String(certificate.RawData),
                ["privateKey"] = privateKey is null ? null : Convert.ToBase64String(privateKey(certificate)),
                ["issuerCertificates"] = new JsonArray(Convert.ToBase64String(ca.RawData)),
            };
            return new JsonObject { ["requestId"] = requestId };
        }

        /// <summary>The certificate authority with its private key; made, with an empty CRL, on first use.</summary>
        private X509Certificate2 Ca()
        {
            var path = Path.Combine(_directory, "ca.pfx");
            if (File.Exists(path))
                return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(_caName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
            var subjectKeyIdentifier = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
            request.CertificateExtensions.Add(subjectKeyIdentifier);
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(subjectKeyIdentifier));
            var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            Directory.CreateDirectory(_directory);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(path, options))
                stream.Write(ca.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, null));
            File.WriteAllBytes(Path.Combine(_directory, "ca.der"), ca.RawData);
            UpdateCrl(ca, Array.Empty<string>());
            return ca;
        }

        /// <summary>Issues the next CRL, with the serial numbers (hex) added to those revoked already.</summary>
        private void UpdateCrl(X509Certificate2 ca, IEnumerable<string> revokedSerialNumbers)
        {
            var number = BigInteger.Zero;
            var builder = File.Exists(CrlPath) ? CertificateRevocationListBuilder.Load(File.ReadAllBytes(CrlPath), out number) : new CertificateRevocationListBuilder();
            foreach (var serial in revokedSerialNumbers)
                builder.AddEntry(Convert.FromHexString(serial), DateTimeOffset.UtcNow, X509RevocationReason.CessationOfOperation);
            File.WriteAllBytes(CrlPath, builder.Build(ca, number + 1, DateTimeOffset.UtcNow.AddDays(30), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        #endregion
    }
}
