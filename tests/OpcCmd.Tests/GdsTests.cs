using Microsoft.Extensions.Configuration;
using OpcLabs.EasyOpc.UA;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>GDS registration and certificate pull (G1, G2) against the stand-in GDS of an in-process UA server.</summary>
public class GdsTests
{
    /// <summary>A UA server on a free port, made with the GDS setting from the environment (none: no GDS).</summary>
    private sealed class Server : IDisposable
    {
        private readonly EasyUAServer _server;

        public Server(string? gdsDirectory)
        {
            Environment.SetEnvironmentVariable("Gds__Directory", gdsDirectory);
            _server = new EasyUAServer(new ConfigurationBuilder().AddEnvironmentVariables().Build()) { EndpointUrlString = Url };
            Environment.SetEnvironmentVariable("Gds__Directory", null);
            _server.Start();
        }

        public string Url { get; } = $"opc.tcp://localhost:{UAServerTests.FreePort()}";

        public void Dispose() => _server.Stop();
    }

    private static string NewGdsDirectory() => Path.Combine(Cli.Home, "gds-" + Guid.NewGuid().ToString("N"));

    private static string Run(params string[] args)
    {
        var (exitCode, output) = Cli.Run(args);
        Assert.Equal(0, exitCode);
        return output;
    }

    [Fact]
    public void RegistrationIsKeptFoundUpdatedAndRemoved()
    {
        var directory = NewGdsDirectory();
        string id;
        using (var server = new Server(directory))
        {
            id = System.Text.RegularExpressions.Regex.Match(Run("uaApplication", "registerToGds", server.Url), "ns=1;g=[0-9a-f-]{36}").Value;
            Assert.NotEmpty(id);
            Assert.Matches($"{server.Url} +{id}", Run("uaApplication", "applicationIdDictionary?"));
            Assert.Contains(id, Run("uaApplication", "updateGdsRegistration", server.Url));
            Assert.Matches("(?m)^.+ \\[urn:.+\\] ClientAndServer$", Run("uaClient", "discover", "globalApplications", server.Url));
        }
        // Another run of the server on the same folder knows the registration.
        using (var server = new Server(directory))
        {
            Assert.Contains("(ClientAndServer)", Run("uaApplication", "findGdsRegistrations", server.Url));
            Assert.Contains(id[..30], Run("uaApplication", "fgr", server.Url));
            Run("uaApplication", "registerToGds", server.Url);
            Run("uaApplication", "unregisterFromGds", server.Url);
            Assert.Contains("(none)", Run("uaApplication", "findGdsRegistrations", server.Url));
            Assert.DoesNotContain(server.Url, Run("uaApplication", "aid?"));
        }
    }

    [Fact]
    public void CertificatesAreIssuedTrustedAndRevokedByTheGds()
    {
        using var server = new Server(NewGdsDirectory());
        // A new key pair first, then a signing request with the key of the issued certificate.
        Run("uaApplication", "removeOwnCertificatesOrCertificatePack", "-me", "false", "--yes");
        Assert.Matches("i=12560 .*, with private key, issued by \"CN=.* GDS CA", Run("uaApplication", "obtainNewCertificateOrCertificatePack", server.Url));
        Assert.Matches("i=12560 .*, with private key, issued by \"CN=.* GDS CA", Run("uaApplication", "oncocp", server.Url));
        Assert.Matches("with private key, issued by \"CN=.* GDS CA", Run("uaApplication", "findOwnCertificate"));
        Assert.DoesNotContain("***", Run("uaApplication", "validateOwnCertificateOrCertificatePack"));

        Assert.Contains("Trust list masks: All", Run("uaApplication", "refreshTrustLists", server.Url));
        Assert.Contains("GDS CA", Run("uaApplication", "pkiApplicationStoreGroup", "serverTrusted", "listCertificates"));
        Assert.Contains("EccNistP384ApplicationCertificateType (i=23539)", Run("uaApplication", "listCertificateTypeElements", server.Url));

        // Unregistering revokes what was issued to the application; the refreshed CRL says so.
        Run("uaApplication", "unregisterFromGds", server.Url);
        Run("uaApplication", "refreshTrustLists", server.Url);
        Assert.Contains("is revoked", Run("uaApplication", "validateOwnCertificateOrCertificatePack"));
    }

    [Theory]
    [InlineData("none", "registerToGds", "No Global Discovery Server is reachable at")]
    [InlineData("plain", "obtainNewCertificateOrCertificatePack", "No Global Discovery Server is reachable at")]
    [InlineData("gds", "unregisterFromGds", "The application is not registered to the GDS")]
    public void GdsThatIsMissingOrNotRegisteredFails(string server, string command, string message)
    {
        using var running = server == "none" ? null : new Server(server == "gds" ? NewGdsDirectory() : null);
        Assert.Contains(message, Run("uaApplication", command, running?.Url ?? $"opc.tcp://localhost:{UAServerTests.FreePort()}"));
    }
}
