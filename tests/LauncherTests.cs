using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using NordaRix;
using Xunit;

public class LauncherTests
{
  [Fact]
  public void ValidateOnlyFromThePackageStopsAtThePinnedVoiceClient()
  {
    using var play = Package.Start(Path.Combine(Package.Portable, "Play.exe"), "--validate-only");
    string error = play.StandardError.ReadToEnd();
    // A message box would keep Play open past the wait.
    Assert.True(play.WaitForExit(60_000));
    Assert.Equal(1, play.ExitCode);
    Assert.Equal("Galnolio Crown could not start: The voice client does not match this package. Extract the original package again.", error.Trim());
  }

  [Fact]
  public void PlayIsRefusedWhileAnotherRunHoldsTheGameFolder()
  {
    string root = Bootstrap.FromBaseDirectory(Package.Portable).GameRoot;
    using Mutex held = new(true, @"Local\MeldeRia-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())))[..24]);
    using var play = Package.Start(Path.Combine(Package.Portable, "Play.exe"), "--validate-only");
    Assert.Equal("Galnolio Crown could not start: The game launcher is already preparing this folder. Please wait.", play.StandardError.ReadToEnd().Trim());
    Assert.True(play.WaitForExit(60_000));
    held.ReleaseMutex();
  }

  [Fact]
  public void ValidatePassesBehindThePinAndRefusesAMissingGameOrRuntime()
  {
    Bootstrap.Validate(Bootstrap.FromBaseDirectory(Package.Portable), Package.MumbleSha256);
    Layout layout = Package.Layout();
    string system = Directory.CreateDirectory(Path.Combine(layout.GameRoot, "system")).FullName;
    foreach (string dll in Bootstrap.VcDependencies.Skip(1)) File.WriteAllText(Path.Combine(system, dll), "");
    Assert.EndsWith("Missing: MSVCP140.dll.", Assert.Throws<InvalidDataException>(() => Bootstrap.CheckDependencies(layout, system)).Message);
    File.Delete(layout.Game);
    Assert.StartsWith("The portable game package is incomplete.", Assert.Throws<FileNotFoundException>(() => Bootstrap.Validate(layout, Package.MumbleSha256)).Message);
  }

  [Fact]
  public void LaunchStartsTheHelperAndTheGameThenReusesBoth()
  {
    Layout layout = Package.Layout();
    Bootstrap.Prepare(layout);
    Assert.Equal(layout.GameRoot, WeltaRio.Companion.Load(layout.Settings).ClientRoot);
    LaunchResult first = Bootstrap.Launch(layout, false);
    try
    {
      Assert.True(first.HelperStarted && first.GameStarted);
      Thread.Sleep(200);
      Assert.False(Process.GetProcessById(first.HelperPid!.Value).HasExited);
      Assert.Equal(first with { HelperStarted = false, GameStarted = false }, Bootstrap.Launch(layout, false));
    }
    finally { Package.End(Process.GetProcessById(first.HelperPid!.Value)); Package.End(Process.GetProcessById(first.GamePid!.Value)); }
  }

  [Fact]
  public void VoiceOnlyStartsNoGame()
  {
    Layout layout = Package.Layout();
    Bootstrap.Prepare(layout);
    LaunchResult result = Bootstrap.Launch(layout, true);
    Package.End(Process.GetProcessById(result.HelperPid!.Value));
    Assert.Equal(new LaunchResult(true, result.HelperPid, false, null), result);
  }

  [Fact]
  public void ParseRefusesRepeatedUnknownAndConflictingOptions()
  {
    Assert.Equal(new Options(true, false, true), Bootstrap.Parse(["--prepare-only", "--voice-only"]));
    Assert.Throws<InvalidDataException>(() => Bootstrap.Parse(["--voice-only", "--voice-only"]));
    Assert.Throws<InvalidDataException>(() => Bootstrap.Parse(["--quiet"]));
    Assert.Equal("Choose either validation or preparation.", Assert.Throws<InvalidDataException>(() => Bootstrap.Parse(["--validate-only", "--prepare-only"])).Message);
  }
}
