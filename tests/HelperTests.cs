using Xunit;

public class HelperTests
{
  [Fact]
  public void SelfTestFromThePackagePrintsItsCount()
  {
    using var helper = Package.Start(Path.Combine(Package.Root, "WeltaRio", "portable-helper", "WeltaRioHelper.exe"), "--self-test");
    string output = helper.StandardOutput.ReadToEnd();
    Assert.True(helper.WaitForExit(60_000));
    Assert.Equal(0, helper.ExitCode);
    Assert.True(int.Parse(output.Trim()) > 50, output);
  }
}
