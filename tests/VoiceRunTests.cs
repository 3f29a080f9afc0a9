using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using NordaRix;
using WeltaRio;
using Xunit;

/// <summary>
/// The helper's voice run on a game folder of its own, started by the launcher's Launch, with the
/// stand-in voice server on 127.0.0.1 and a profile written here (the profile step cannot run under
/// Wine 8). The test plays the game's side of the mailboxes.
/// </summary>
public sealed class VoiceRunTests : IDisposable
{
  [DllImport("kernel32.dll")] static extern bool IsProcessInJob(nint process, nint job, out bool result);
  [DllImport("user32.dll")] static extern bool IsIconic(nint window);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint window);
  [DllImport("user32.dll")] static extern uint SendInput(uint count, Input[] inputs, int size);
  [StructLayout(LayoutKind.Explicit, Size = 40)] struct Input { [FieldOffset(0)] public uint Type; [FieldOffset(8)] public ushort Key; [FieldOffset(12)] public uint Flags; }

  const string Profile = "{\"settings_version\": 1, \"mumble_has_quit_normally\": true, \"audio\": {\"mute\": true}}";
  readonly Layout layout = Package.Layout();
  readonly string voice;
  readonly Process server;
  readonly List<Process> started = [];
  readonly string epoch = Now + "-1";
  static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

  public VoiceRunTests()
  {
    voice = Path.Combine(layout.GameRoot, "WeltaRio");
    TcpListener free = new(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
    server = Package.Start(Path.Combine(layout.GameRoot, "VoiceServer.exe"), port.ToString());
    Package.LocalSettings(layout, port);
    File.WriteAllText(Path.Combine(voice, "mumble-settings.json"), Profile);
  }

  public void Dispose()
  {
    foreach (Process process in started.Concat(Process.GetProcessesByName("mumble"))) Package.End(process);
    Package.End(server);
  }

  Process Launch(bool game = false)
  {
    LaunchResult result = Bootstrap.Launch(layout, !game);
    started.Add(Process.GetProcessById(result.HelperPid!.Value));
    if (game) started.Add(Process.GetProcessById(result.GamePid!.Value));
    return started[0];
  }

  /// <summary>
  /// Each mailbox is replaced whole, as the game does.
  /// </summary>
  void Write(string mailbox, string line)
  {
    string temporary = Path.Combine(voice, mailbox + ".tmp");
    File.WriteAllText(temporary, line + "\n");
    File.Move(temporary, Path.Combine(voice, "voice-" + mailbox + ".txt"), true);
  }
  void Join(long generation = 1, long expires = 0) => Write("action", $"ACTION|{epoch}|{generation}|JOIN|{new string('t', 43)}|v7|party:42|{(expires == 0 ? Now + 60 : expires)}");

  static T Until<T>(Func<T?> probe, int milliseconds = 20_000) where T : class
  {
    for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(100))
      if (probe() is { } value) return value;
    throw new TimeoutException("Gave up waiting.");
  }

  Process? Mumble() => Process.GetProcessesByName("mumble").FirstOrDefault(x => string.Equals(x.MainModule?.FileName, layout.Mumble, StringComparison.OrdinalIgnoreCase));

  static string Title(Process process) { process.Refresh(); return process.MainWindowTitle; }

  Process Joined()
  {
    Write("control", $"CONTROL|{epoch}|1|0|0|0");
    Join();
    Process mumble = Until(Mumble);
    started.Add(mumble);
    return mumble;
  }

  [Fact]
  public void JoinStartsMumbleInTheJobMinimisedAndReportsTheRoom()
  {
    Launch();
    Process mumble = Joined();
    Assert.Contains("mumble://v7@127.0.0.1:", Until(() => Title(mumble) is { Length: > 0 } title ? title : null));
    Assert.Contains("/Party%2042?version=1.2.0 - connected", Title(mumble));
    Assert.True(IsProcessInJob(mumble.Handle, 0, out bool inJob) && inJob);
    Until(() => IsIconic(mumble.MainWindowHandle) ? "" : null);
    Assert.False(JsonNode.Parse(File.ReadAllText(Path.Combine(voice, "mumble-settings.json")))!["mumble_has_quit_normally"]!.GetValue<bool>());
    JsonNode report = Until(() => { try { return JsonNode.Parse(File.ReadAllText(Path.Combine(voice, "voice-bound.json"))); } catch (IOException) { return null; } });
    Assert.Equal("party:42", report["Room"]!.GetValue<string>());
    Assert.Equal(epoch, report["Epoch"]!.GetValue<string>());
  }

  [Fact]
  public void ControlThatMutesAndDeafensReachesMumble()
  {
    Launch();
    Process mumble = Joined();
    Until(() => Title(mumble).Contains("connected") ? "" : null);
    Write("control", $"CONTROL|{epoch}|1|1|1|0");
    Until(() => Title(mumble).EndsWith("connected, deaf, mute") ? "" : null);
  }

  [Fact]
  public void SavedTalkKeyStartsAndStopsTalkingInTheGame()
  {
    const ushort key = 0x54;
    new TalkKeys(layout.GameRoot, voice).Save(new TalkBinding(key, 0), true);
    Launch(game: true);
    Process game = started[1];
    Until(() => { game.Refresh(); return game.MainWindowHandle != 0 ? "" : null; });
    Process mumble = Joined();
    Until(() => IsIconic(mumble.MainWindowHandle) ? "" : null);
    SetForegroundWindow(game.MainWindowHandle);
    Write("state", $"STATE|{epoch}|1|1|party:42|1|0|0|{Now}");
    Thread.Sleep(500);
    Input[] press = [new() { Type = 1, Key = key }];
    SendInput(1, press, Marshal.SizeOf<Input>());
    Until(() => Title(mumble).Contains("starttalking") ? "" : null);
    press[0].Flags = 2;
    SendInput(1, press, Marshal.SizeOf<Input>());
    Until(() => Title(mumble).Contains("starttalking") ? null : "");
  }

  [Fact]
  public void ConfigureOpensTheTalkKeyDialog()
  {
    Process helper = Launch();
    Write("control", $"CONTROL|{epoch}|1|0|0|0");
    Write("action", $"ACTION|{epoch}|1|CONFIGURE");
    Until(() => Title(helper) == "Galnolio - Set talk key" ? "" : null);
  }

  [Fact]
  public void LeftEndsMumbleAndMarksTheProfileClean()
  {
    Launch();
    Process mumble = Joined();
    Until(() => Title(mumble).Contains("connected") ? "" : null);
    Write("control", $"CONTROL|{epoch}|1|0|0|1");
    Assert.True(mumble.WaitForExit(20_000));
    JsonObject profile = Until(() => JsonNode.Parse(File.ReadAllText(Path.Combine(voice, "mumble-settings.json")))!.AsObject() is var json && json["mumble_has_quit_normally"]!.GetValue<bool>() ? json : null);
    Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Profile), profile));
  }

  [Fact]
  public void JoinThatTheControlRefusesOrThatExpiredStartsNothing()
  {
    Process helper = Launch();
    Write("control", $"CONTROL|{epoch}|2|0|0|0");
    Join(generation: 1);
    Thread.Sleep(3000);
    Join(generation: 2, expires: Now - 1);
    Thread.Sleep(3000);
    Assert.Null(Mumble());
    Assert.False(helper.HasExited);
  }
}
