using Microsoft.Extensions.Configuration;
using OpcLabs.EasyOpc.UA;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>GDS registration and certificate pull (G1, G2) against the stand-in GDS of an in-process UA server.</summary>
public class GdsTests
{
    /// <summary>A UA server on a free port whose GDS keeps its data in the given folder (none: no GDS).</summary>
    private sealed class Server : IDisposable
    {
        private readonly EasyUAServer _server;

        /// <summary>
        /// A null directory leaves Gds:Directory unset, and the server then has no GDS; the
        /// theory's "plain" case depends on that.
        /// </summary>
        public Server(string? gdsDirectory)
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Gds:Directory"] = gdsDirectory }).Build();
            _server = new EasyUAServer(configuration) { EndpointUrlString = Url };
            _server.Start();
        }

        /// <summary>
        /// Auto-property initializers run before the constructor body, so the URL with its free
        /// port is already set when the constructor assigns EndpointUrlString.
        /// </summary>
        public string Url { get; } = $"opc.tcp://localhost:{UAServerTests.FreePort()}";

        /// <summary>
        /// Only stops the server. The GDS folder stays, so a later server on the same folder finds
        /// the registrations made before.
        /// </summary>
        public void Dispose() => _server.Stop();
    }

    /// <summary>
    /// A fresh folder for each test, so registrations from one test never show up in another.
    /// </summary>
    private static string NewGdsDirectory() => Path.Combine(Cli.Home, "gds-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void RegistrationIsKeptFoundUpdatedAndRemoved()
    {
        var directory = NewGdsDirectory();
        // Declared outside the first using block so the second server run can look the same id up.
        string id;
        using (var server = new Server(directory))
        {
            // The id is "ns=1;g=" followed by the 36-character hyphenated GUID. A failed match
            // gives an empty string, which the next assertion rejects.
            id = System.Text.RegularExpressions.Regex.Match(Cli.RunOk("uaApplication", "registerToGds", server.Url), "ns=1;g=[0-9a-f-]{36}").Value;
            Assert.NotEmpty(id);
            Assert.Matches($"{server.Url} +{id}", Cli.RunOk("uaApplication", "applicationIdDictionary?"));
            Assert.Contains(id, Cli.RunOk("uaApplication", "updateGdsRegistration", server.Url));
            Assert.Matches("(?m)^.+ \\[urn:.+\\] ClientAndServer$", Cli.RunOk("uaClient", "discover", "globalApplications", server.Url));
        }
        // Another run of the server on the same folder knows the registration.
        using (var server = new Server(directory))
        {
            Assert.Contains("(ClientAndServer)", Cli.RunOk("uaApplication", "findGdsRegistrations", server.Url));
            Assert.Contains(id[..30], Cli.RunOk("uaApplication", "fgr", server.Url));
            // Registering again right before unregistering. After the unregistration, neither the
            // GDS nor the application ID dictionary may still hold this server.
            Cli.RunOk("uaApplication", "registerToGds", server.Url);
            Cli.RunOk("uaApplication", "unregisterFromGds", server.Url);
            Assert.Contains("(none)", Cli.RunOk("uaApplication", "findGdsRegistrations", server.Url));
            Assert.DoesNotContain(server.Url, Cli.RunOk("uaApplication", "aid?"));
        }
    }

    [Fact]
    public void CertificatesAreIssuedTrustedAndRevokedByTheGds()
    {
        using var server = new Server(NewGdsDirectory());
        // A new key pair first, then a signing request with the key of the issued certificate.
        Cli.RunOk("uaApplication", "removeOwnCertificatesOrCertificatePack", "-me", "false", "--yes");
        // Run twice, under its full name and its alias. Each run must give a certificate with its
        // private key, issued by the GDS CA.
        Assert.Matches("i=12560 .*, with private key, issued by \"CN=.* GDS CA", Cli.RunOk("uaApplication", "obtainNewCertificateOrCertificatePack", server.Url));
        Assert.Matches("i=12560 .*, with private key, issued by \"CN=.* GDS CA", Cli.RunOk("uaApplication", "oncocp", server.Url));
        Assert.Matches("with private key, issued by \"CN=.* GDS CA", Cli.RunOk("uaApplication", "findOwnCertificate"));
        // A "***" in the output marks a failed check, so its absence means the certificate
        // validated.
        Assert.DoesNotContain("***", Cli.RunOk("uaApplication", "validateOwnCertificateOrCertificatePack"));

        Assert.Contains("Trust list masks: All", Cli.RunOk("uaApplication", "refreshTrustLists", server.Url));
        Assert.Contains("GDS CA", Cli.RunOk("uaApplication", "pkiApplicationStoreGroup", "serverTrusted", "listCertificates"));
        Assert.Contains("EccNistP384ApplicationCertificateType (i=23539)", Cli.RunOk("uaApplication", "listCertificateTypeElements", server.Url));

        // Unregistering revokes what was issued to the application; the refreshed CRL says so.
        Cli.RunOk("uaApplication", "unregisterFromGds", server.Url);
        Cli.RunOk("uaApplication", "refreshTrustLists", server.Url);
        Assert.Contains("is revoked", Cli.RunOk("uaApplication", "validateOwnCertificateOrCertificatePack"));
    }

    [Theory]
    [InlineData("none", "registerToGds", "No Global Discovery Server is reachable at")]
    [InlineData("plain", "obtainNewCertificateOrCertificatePack", "No Global Discovery Server is reachable at")]
    [InlineData("gds", "unregisterFromGds", "The application is not registered to the GDS")]
    public void GdsThatIsMissingOrNotRegisteredFails(string server, string command, string message)
    {
        // For "none" the URL is a free port with nothing listening. A null in a using declaration
        // disposes nothing.
        using var running = server == "none" ? null : new Server(server == "gds" ? NewGdsDirectory() : null);
        Assert.Contains(message, Cli.RunOk("uaApplication", command, running?.Url ?? $"opc.tcp://localhost:{UAServerTests.FreePort()}"));
    }
}
