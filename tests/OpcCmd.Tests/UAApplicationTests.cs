using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Xunit;

namespace OpcCmd.Tests;

/// <summary>The application identity, own certificates and PKI administration (A1–A4), on the test home's PKI folder.</summary>
public class UAApplicationTests
{
    private static readonly string Work = Directory.CreateDirectory(Path.Combine(Cli.Home, "uaapp")).FullName;

    public UAApplicationTests()
    {
        // Every test starts without own certificates and private key passwords.
        Cli.Run("uaApplication", "removeOwnCertificatesOrCertificatePack", "-csip", "*", "-me", "false", "--yes");
    }

    private static string File(string name) => Path.Combine(Work, name);

    [Fact]
    public void IdentityIsShownAndExportedConfigurationReadsBack()
    {
        var element = Cli.RunOk("uaApplication", "getApplicationElement");
        Assert.Contains($"urn:{System.Net.Dns.GetHostName()}:", element);
        Assert.Contains("PkiDirectoryPath", Cli.RunOk("uaApplication", "getEffectiveApplicationManifest"));
        Assert.Contains(System.Net.Dns.GetHostName(), Cli.RunOk("uaApplication", "getEffectiveHostNames"));

        Cli.RunOk("uaApplication", "exportApplicationConfiguration", File("out"));
        var root = XDocument.Load(File("out.Config.xml")).Root!;
        Assert.Equal("ApplicationConfiguration", root.Name.LocalName);
        var uri = root.Elements().Single(e => e.Name.LocalName == "ApplicationUri").Value;
        Assert.Contains(uri, Cli.RunOk("uaAdministration", "applications", "fromFile", "-c", File("out"), "getApplicationElement"));

        // An application of another URI (and type, as its file says) over the same PKI folder finds the own certificate not valid for it.
        Cli.RunOk("uaApplication", "createOwnCertificateOrCertificatePack");
        // Replacing the URI and the application type gives a second application over the same PKI
        // folder, whose validation then sees the certificate created just before.
        System.IO.File.WriteAllText(File("other.Config.xml"), System.IO.File.ReadAllText(File("out.Config.xml")).Replace(uri, "urn:other:App")
            .Replace("ClientAndServer_2", "Server_0"));
        Assert.Contains("(Server)", Cli.RunOk("uaAdministration", "apps", "ff", "-c", File("other"), "getApplicationElement"));
        Assert.Matches(@"ApplicationType +Server\n", Cli.RunOk("uaAdministration", "apps", "ff", "-c", File("other"), "getEffectiveApplicationManifest"));
        Assert.Contains("does not hold the application URI urn:other:App",
            Cli.RunOk("uaAdministration", "apps", "ff", "-c", File("other"), "validateOwnCertificateOrCertificatePack"));
    }

    [Theory]
    [InlineData("exportApplicationManifest", "m", "m.Manifest.xml", "ApplicationManifest")]
    [InlineData("exportRegisteredApplication", "r", "r.xml", "RegisteredApplication")]
    [InlineData("exportSecuredApplication", "s", "s.xml", "SecuredApplication")]
    public void ExportsWriteTheirXml(string command, string name, string fileName, string rootName)
    {
        Cli.RunOk("uaApplication", command, File(name));
        Assert.Equal(rootName, XDocument.Load(File(fileName)).Root!.Name.LocalName);
    }

    [Fact]
    public void OwnCertificateIsCreatedFoundValidatedExportedAndRemoved()
    {
        Assert.DoesNotContain("***", Cli.RunOk("uaApplication", "createOwnCertificateOrCertificatePack"));
        var found = Cli.RunOk("uaApplication", "findOwnCertificate");
        // The bracketed part is a 40-hex-digit SHA-1 thumbprint, which the DER export below is
        // matched against.
        Assert.Matches("\"CN=.*\" \\[[0-9A-F]{40}\\], valid .* URI urn:.*, with private key, self-signed", found);
        Assert.DoesNotContain("***", Cli.RunOk("uaApplication", "validateOwnCertificateOrCertificatePack"));

        Cli.RunOk("uaApplication", "exportOwnCertificateOrCertificatePack", File("c.der"), "-pff", "Der");
        using var certificate = X509CertificateLoader.LoadCertificateFromFile(File("c.der"));
        Assert.Contains(certificate.Thumbprint, found);
        Assert.Matches("i=12560 +\"CN=", Cli.RunOk("uaApplication", "getOwnCertificatePack"));

        Assert.Contains("already exists", Cli.RunOk("uaApplication", "createOwnCertificateOrCertificatePack", "-mne", "true"));
        // Without --yes and with no input, the confirmation is declined.
        Assert.Contains("Operation cancelled by the user.", Cli.RunOk("uaApplication", "removeOwnCertificatesOrCertificatePack"));
        // After --yes exactly the one certificate created above is removed. Removing again finds
        // none.
        Assert.Contains("Count removed: 1", Cli.RunOk("uaApplication", "rococp", "--yes"));
        Assert.Contains("Own certificate info: (null)", Cli.RunOk("uaApplication", "findOwnCertificate"));
        Assert.Contains("There is no own certificate", Cli.RunOk("uaApplication", "validateOwnCertificateOrCertificatePack"));
        Assert.Contains("There is no own certificate", Cli.RunOk("uaApplication", "rococp", "--yes"));
    }

    [Fact]
    public void AssureCreatesOnlyWhatIsMissingOrInvalid()
    {
        Assert.Contains("Was created: True", Cli.RunOk("uaApplication", "assureOwnCertificateOrCertificatePack"));
        Assert.Contains("Was created: False", Cli.RunOk("uaApplication", "aococp"));
        // The default key is smaller than 3072 bits, so validation with 3072 fails, and assuring
        // with 3072 then creates a new certificate.
        Assert.Contains("less than 3072", Cli.RunOk("uaApplication", "vococp", "-ks", "3072"));
        Assert.Contains("Was created: True", Cli.RunOk("uaApplication", "aococp", "-ks", "3072"));
        Assert.Contains("RSA 3072", Cli.RunOk("uaApplication", "foc"));
        // Keys of 1024 bits are refused.
        Assert.Contains("not allowed", Cli.RunOk("uaApplication", "cococp", "-ks", "1024"));
    }

    [Fact]
    public void SubIdsTypesAndTrustedPeers()
    {
        Cli.RunOk("uaApplication", "cococp", "-csi", "second");
        Cli.RunOk("uaApplication", "cococp", "-ctsn", "EccNistP256ApplicationCertificateType");
        Assert.Contains("second", Cli.RunOk("uaApplication", "listCertificateSubIds"));
        Assert.Contains("-second, DC=", Cli.RunOk("uaApplication", "getCertificateSubjectNameDictionary"));
        Assert.Contains("ECC 256", Cli.RunOk("uaApplication", "foc", "-ct", "i=23538"));
        Assert.Contains("incomplete", Cli.RunOk("uaApplication", "getOwnCertificatePack", "-csi", "nothing"));
        // An incomplete pack is reported, unless --allowIncomplete is given, in which case the
        // result is null.
        Assert.Contains("(null)", Cli.RunOk("uaApplication", "getOwnCertificatePack", "-csi", "nothing", "--allowIncomplete"));

        Cli.RunOk("uaApplication", "assureOwnTrustedPeersCertificateOrCertificatePack", "-csi", "second");
        Assert.Contains("-second, DC=", Cli.RunOk("uaApplication", "pkiApplicationStoreGroup", "serverTrusted", "listCertificates"));
        // Removing the own certificates by the pattern sec* also takes their copy out of the
        // trusted peers store.
        Cli.RunOk("uaApplication", "rococp", "-csip", "sec*", "--yes");
        Assert.DoesNotContain("-second, DC=", Cli.RunOk("uaAdministration", "pki", "asg", "serverTrusted", "lc"));
    }

    [Theory]
    [InlineData("EccCurve25519ApplicationCertificateType")]
    [InlineData("RsaMinApplicationCertificateType")]
    public void TypesThatCannotBeMadeAreNotSupported(string type)
    {
        Assert.Contains($"The certificate type {type} is not supported",
            Cli.RunOk("uaApplication", "createOwnCertificateOrCertificatePack", "-ctsn", type));
    }

    [Fact]
    public void PrivateKeyIsProtectedExportedAndImported()
    {
        Cli.RunOk("uaApplication", "cococp");
        Cli.RunOk("uaApplication", "protectOwnCertificateOrCertificatePack", "secret");
        Assert.Contains("True", Cli.RunOk("uaApplication", "hasPrivateKeyPassword"));
        // A wrong password is refused and does not replace the one that works, so validation still
        // passes afterwards.
        Assert.Contains("does not open the private key", Cli.RunOk("uaApplication", "setPrivateKeyPassword", "wrong"));
        Assert.DoesNotContain("***", Cli.RunOk("uaApplication", "vococp"));

        Cli.RunOk("uaApplication", "eococp", File("k.pfx"), "-wpk", "-npkp", "pw");
        var thumbprint = X509CertificateLoader.LoadPkcs12FromFile(File("k.pfx"), "pw").Thumbprint;
        // DER holds no private key, so exporting to it with the key is refused.
        Assert.Contains("cannot hold a private key", Cli.RunOk("uaApplication", "eococp", File("k.der"), "-pff", "Der", "-wpk"));
        Cli.RunOk("uaApplication", "rococp", "--yes");
        Assert.Contains("False", Cli.RunOk("uaApplication", "hpkp"));

        Assert.Contains("***", Cli.RunOk("uaApplication", "importOwnCertificateOrCertificatePack", File("k"), "-opkp", "bad"));
        // The import takes the export's password and protects the key again with a new one.
        Cli.RunOk("uaApplication", "importOwnCertificateOrCertificatePack", File("k"), "-opkp", "pw", "-npkp", "new");
        Assert.Contains(thumbprint, Cli.RunOk("uaApplication", "foc"));
        Assert.Contains("True", Cli.RunOk("uaApplication", "hpkp"));
        Cli.RunOk("uaApplication", "unprotectOwnCertificateOrCertificatePack");
        Assert.Contains("False", Cli.RunOk("uaApplication", "hpkp"));
        Assert.DoesNotContain("***", Cli.RunOk("uaApplication", "vococp"));

        // A certificate of another application is not taken.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Other", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddUri(new Uri("urn:other:App"));
        request.CertificateExtensions.Add(san.Build());
        System.IO.File.WriteAllBytes(File("other.pfx"), request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pkcs12));
        Assert.Contains("not for this application", Cli.RunOk("uaApplication", "iococp", File("other")));
    }

    [Fact]
    public void PkiStoreShowsCertificatesAndCrls()
    {
        var store = Directory.CreateDirectory(File("store")).FullName;
        Cli.RunOk("uaApplication", "cococp");
        Cli.RunOk("uaApplication", "eococp", Path.Combine(store, "own.der"), "-pff", "Der");
        var thumbprint = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(store, "own.der")).Thumbprint;

        using var key = ECDsa.Create();
        var caRequest = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256);
        // A CA certificate allowed to sign CRLs, so the CRL below can be built with it. It is
        // valid from a day ago so that it is already valid now.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        var crl = new CertificateRevocationListBuilder();
        // The revoked serial number is listed in hex as 01AB.
        crl.AddEntry(new byte[] { 0x01, 0xAB });
        // The CRL goes into the store's crl subfolder, which the store listing counts separately
        // from certificates.
        Directory.CreateDirectory(Path.Combine(store, "crl"));
        System.IO.File.WriteAllBytes(Path.Combine(store, "crl", "ca.crl"), crl.Build(ca, BigInteger.One, DateTimeOffset.Now.AddDays(7), HashAlgorithmName.SHA256));

        Assert.Contains("(1 certificate(s), 1 CRL(s))", Cli.RunOk("uaAdministration", "pki", "store", "--storePath", store));
        Assert.Contains(thumbprint, Cli.RunOk("uaAdministration", "pki", "store", "--storePath", store, "listCertificates"));
        Assert.Contains("\"CN=Test CA\" updated", Cli.RunOk("uaAdministration", "pki", "store", "-sp", store, "listCrls"));
        Assert.Contains("1 revoked (01AB)", Cli.RunOk("uaAdministration", "pki", "s", "-sp", store, "lcrl"));

        Assert.Contains(thumbprint, Cli.RunOk("uaAdministration", "pki", "applicationStoreGroup", "own", "listCertificates"));
    }

    [Theory]
    [InlineData("One option specifying the PKI store must be given.", "uaAdministration", "pki", "store")]
    [InlineData("does not exist", "uaAdministration", "pki", "store", "-sp", "/no/such/store")]
    [InlineData("No more than one option specifying", "uaAdministration", "pki", "asg", "-d", "{home}", "-p", "Application")]
    [InlineData("The PKI application store group must be given.", "uaAdministration", "pki", "asg", "-p", "None")]
    [InlineData("The application configuration file must be given.", "uaAdministration", "apps", "fromFile", "gae")]
    [InlineData("does not exist", "uaAdministration", "apps", "ff", "-c", "/no/such/app", "gae")]
    public void AdministrationErrorsFail(string message, params string[] args)
    {
        // {home} stands for the test home folder, so that two store options are given together.
        var (exitCode, output) = Cli.Run(args.Select(arg => arg.Replace("{home}", Cli.Home)).ToArray());
        Assert.Equal(1, exitCode);
        Assert.Contains(message, output);
    }

    [Fact]
    public void DirectoryStoreGroupIsSelectedWithoutPlacement()
    {
        var group = Directory.CreateDirectory(File("group")).FullName;
        // The group folder holds only this subfolder, so the legacy trusted list is empty, and
        // without placement the own store does not exist.
        Directory.CreateDirectory(Path.Combine(group, "UA Applications"));
        Assert.Contains("(none)", Cli.RunOk("uaAdministration", "pki", "asg", "-d", group, "--legacy", "clientTrusted", "lc"));
        Assert.Contains("does not exist", Cli.Run("uaAdministration", "pki", "asg", "-d", group, "-p", "None", "own", "lc").Output);

        // In a session, each line uses the group that it gives.
        const string line = "uaAdministration pki asg -d {0} -p None --legacy clientTrusted lc\n";
        // Two session lines read from input: the first names the existing group, the second a
        // folder that does not exist. The results must come in that order.
        var output = Cli.RunWithInput(string.Format(line, group) + string.Format(line, File("none")), "-i", "-as", "false").Output;
        Assert.Matches(@"\(none\)[\s\S]*does not exist", output);
    }
}
