using Xunit;

public class HelperTests
{
  [Fact]
  public void SelfTestFromThePackagePrintsItsCount()
  {
    using var helper = Package.Start(Path.Combine(Package.Portable, "WeltaRioHelper.exe"), "--self-test");
    string output = helper.StandardOutput.ReadToEnd();
    Assert.True(helper.WaitForExit(60_000));
    Assert.Equal(0, helper.ExitCode);
    Assert.Equal("71", output.Trim());
  }

  [Fact]
  public void SettingsWithABadDigestAndAProfileForAnotherDatabaseAreRefused()
  {
    string file = Path.GetTempFileName();
    File.WriteAllText(file, "{\"game_root\": \"C:\\\\Game\", \"mumble_path\": \"m.exe\", \"mumble_sha256\": \"abc\", \"server_host\": \"127.0.0.1\", \"server_port\": 64738, \"server_certificate_sha256\": \"" + new string('b', 64) + "\"}");
    Assert.Throws<InvalidDataException>(() => WeltaRio.Companion.Load(file));
    string database = "C:\\Game\\WeltaRio\\mumble-world1-v1.sqlite";
    Assert.Contains("\n", WeltaRio.Companion.SafeProfile("{\"misc\": {\"database_location\": \"C:/Game/WeltaRio/mumble-world1-v1.sqlite\"}}", database));
    Assert.Throws<InvalidDataException>(() => WeltaRio.Companion.SafeProfile("{\"misc\": {\"database_location\": \"C:/Other/mumble-world1-v1.sqlite\"}}", database));
  }
}
