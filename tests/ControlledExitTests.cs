using System.Diagnostics;
using NordaRix;
using WeltaRio;
using Xunit;

public class ControlledExitTests
{
  /// <summary>
  /// A real child, the game stand-in, placed in an owned job and ended through it.
  /// </summary>
  static (OwnedTermination Proof, Process Child) EndOwned(Layout layout, ControlledExitProfile.Origin? origin)
  {
    using OwnedJob job = new();
    if (origin is not null) job.SetLaunchOrigin(origin);
    Process child = Package.Start(layout.Game);
    job.Assign(child);
    return (job.TerminateOwned(child, child.StartTime, layout.Game, CancellationToken.None).GetAwaiter().GetResult(), child);
  }

  [Fact]
  public void MarkCleanRefusesAProfileChangedAfterTheSnapshotAndAnUncleanOrigin()
  {
    Layout layout = Package.Layout();
    string voice = Path.Combine(layout.GameRoot, "WeltaRio"), profile = Path.Combine(voice, "mumble-settings.json");
    File.WriteAllText(profile, "{\"settings_version\": 1, \"mumble_has_quit_normally\": true}");
    var (proof, child) = EndOwned(layout, ControlledExitProfile.CaptureOrigin(voice));
    ControlledExitProfile.Snapshot? snapshot = ControlledExitProfile.Capture(voice);
    File.WriteAllText(profile, "{\"settings_version\": 1, \"mumble_has_quit_normally\": false}");
    byte[] changed = File.ReadAllBytes(profile);
    Assert.False(ControlledExitProfile.MarkClean(snapshot, proof, child, layout.Game));
    Assert.Equal(changed, File.ReadAllBytes(profile));
    // The same proof marks the profile as it now stands, so the change alone was refused.
    Assert.True(ControlledExitProfile.MarkClean(ControlledExitProfile.Capture(voice), proof, child, layout.Game));

    File.WriteAllText(profile, "{\"settings_version\": 1, \"mumble_has_quit_normally\": false}");
    byte[] unclean = File.ReadAllBytes(profile);
    (proof, child) = EndOwned(layout, ControlledExitProfile.CaptureOrigin(voice));
    Assert.True(proof.Verified);
    Assert.False(ControlledExitProfile.MarkClean(ControlledExitProfile.Capture(voice), proof, child, layout.Game));
    Assert.Equal(unclean, File.ReadAllBytes(profile));
  }
}
