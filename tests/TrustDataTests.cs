using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NordaRix;
using WeltaRio;
using Xunit;

public class TrustDataTests
{
  static readonly string Shipped = Path.Combine(Package.Root, "WeltaRio", "FirstRun");

  [Fact]
  public void ShippedTemplateIsApprovedAndAChangedByteIsNot()
  {
    byte[] template = File.ReadAllBytes(Path.Combine(Shipped, "GalnolioPublicVoiceTrust.sqlite3"));
    FirstRun.ValidatePublicTemplate(template);
    template[^1] ^= 1;
    Assert.Throws<InvalidDataException>(() => FirstRun.ValidatePublicTemplate(template));
  }

  [Fact]
  public void ShippedCertificateIsPublicValidNowAndPinned()
  {
    using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(File.ReadAllBytes(Path.Combine(Shipped, "weltario-server-public.der")));
    Assert.False(certificate.HasPrivateKey);
    Assert.InRange(DateTime.UtcNow, certificate.NotBefore.ToUniversalTime(), certificate.NotAfter.ToUniversalTime());
    Assert.Equal(FirstRun.PublicServerSha256, certificate.GetCertHashString(HashAlgorithmName.SHA256), ignoreCase: true);
    Assert.Equal(Bootstrap.ServerCertificateSha256, FirstRun.PublicServerSha256);
  }

  [Fact]
  public void ProfileStepRefusesAnotherSettingsVersionAndLeavesTheProfileAlone()
  {
    Layout layout = Package.Layout();
    Bootstrap.Prepare(layout);
    string profile = Path.Combine(layout.GameRoot, "WeltaRio", "mumble-settings.json");
    File.WriteAllText(profile, "{\"settings_version\": 2, \"mumble_has_quit_normally\": true}");
    byte[] before = File.ReadAllBytes(profile);
    Assert.StartsWith("Voice setup could not finish.", Assert.Throws<IOException>(() => Bootstrap.PrepareVoice(layout)).Message);
    Assert.Equal(before, File.ReadAllBytes(profile));
  }
}
