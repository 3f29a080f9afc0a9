using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

/// <summary>
/// The package that build.sh lays out beside the tests, and game folders made from it under the temp
/// folder: the tests run under Wine, whose Z: drive the programs refuse as linked.
/// </summary>
static class Package
{
  public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "package"));
  public static readonly string Portable = Path.Combine(Root, "WeltaRio", "portable-helper");
  public static readonly string Mumble = Path.Combine(Root, "WeltaRio", "client", "mumble.exe");
  public static string MumbleSha256 => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Mumble))).ToLowerInvariant();
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CreateHardLink(string link, string existing, nint attributes);
  /// <summary>
  /// A new game folder with the package's files, hard-linked so that each test's copy costs nothing.
  /// </summary>
  public static NordaRix.Layout Layout()
  {
    string root = Path.Combine(Path.GetTempPath(), "GalnolioTest-" + Guid.NewGuid().ToString("N"));
    foreach (string file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
    {
      string target = Path.Combine(root, Path.GetRelativePath(Root, file));
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      if (!CreateHardLink(target, file, 0)) File.Copy(file, target);
    }
    return NordaRix.Bootstrap.FromBaseDirectory(Path.Combine(root, "WeltaRio", "portable-helper"));
  }
  /// <summary>
  /// The settings file of a voice run on this machine: the server is 127.0.0.1, and the stand-in's
  /// own hash stands where Play writes the original client's.
  /// </summary>
  public static void LocalSettings(NordaRix.Layout layout, int port)
  {
    NordaRix.Bootstrap.Prepare(layout);
    JsonObject settings = JsonNode.Parse(File.ReadAllText(layout.Settings))!.AsObject();
    settings["server_host"] = "127.0.0.1"; settings["server_port"] = port; settings["mumble_sha256"] = MumbleSha256;
    File.WriteAllText(layout.Settings, settings.ToJsonString());
  }
  public static Process Start(string exe, params string[] args)
  {
    ProcessStartInfo start = new(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (string arg in args) start.ArgumentList.Add(arg);
    return Process.Start(start)!;
  }
  public static void End(Process? process)
  {
    if (process is null) return;
    try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
    process.Dispose();
  }
}
