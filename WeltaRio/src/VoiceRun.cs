namespace WeltaRio;

using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// The helper's --config run. About every 50 ms it reads the game's mailboxes in the voice
/// directory, control first, steers the owned Mumble and answers in voice-bound.json.
/// </summary>
sealed class VoiceRun(Settings settings)
{
  readonly string directory = Path.Combine(settings.ClientRoot, "WeltaRio");
  GameOwner? pinned;
  string? pinnedEpoch, doneAction;
  Process? client;
  OwnedJob? job;
  DateTime clientStart;
  string clientExe = "", user = "", room = "";
  bool minimized, talking;
  bool? muted, deaf;
  long nextBound;
  public void Run()
  {
    TalkKeys keys = new(settings.ClientRoot, directory);
    using TalkDialogHost dialog = new(keys);
    while (true)
    {
      // A failed pass is reported and the next one starts afresh from the mailboxes.
      try { Pass(keys, dialog); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
      Thread.Sleep(50);
    }
  }
  /// <summary>
  /// Shared access lets the game replace a mailbox while it is being read.
  /// </summary>
  string? Line(string name)
  {
    try { using StreamReader reader = new(new FileStream(Path.Combine(directory, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)); return reader.ReadToEnd().TrimEnd('\r', '\n'); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
  }
  /// <summary>
  /// A missing, stale or invalid line counts as none.
  /// </summary>
  static T? Parse<T>(string? line, Func<string, T> parse) where T : class
  {
    try { return line is null ? null : parse(line); } catch (InvalidDataException) { return null; }
  }
  void Pass(TalkKeys keys, TalkDialogHost dialog)
  {
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    LocalControl? control = Parse(Line("voice-control.txt"), VoiceIpc.Control);
    if (control is not null && control.Epoch != pinnedEpoch) { pinned = Native.SingleGame(settings.ClientRoot); pinnedEpoch = control.Epoch; }
    // Each action line is carried out once, and only while the current control allows it.
    string? line = Line("voice-action.txt");
    LocalAction? action = Parse(line, text => VoiceIpc.Action(text, now));
    if (action is not null && line != doneAction && control?.Allows(action) == true)
    {
      doneAction = line;
      if (action.Command.Action == "CONFIGURE") dialog.Open(); else Join(action.Command);
    }
    if (client is null || control is null) return;
    if (control.Left || client.HasExited) { Leave(); return; }
    if (!minimized && !OwnedVoiceWindows.HasModal(client, clientStart, clientExe)) minimized = OwnedVoiceWindows.MinimizeMain(client, clientStart, clientExe);
    if (muted != control.Muted) { Rpc(Wire.RpcXml(control.Muted ? "mute" : "unmute")); muted = control.Muted; }
    if (deaf != control.Deaf) { Rpc(Wire.RpcXml(control.Deaf ? "deaf" : "undeaf")); deaf = control.Deaf; }
    // The state's first flag is the talk permission and its stamp the time of the game's last
    // heartbeat.
    LocalState? state = Parse(Line("voice-state.txt"), text => VoiceIpc.State(text, now));
    if (state is not null && !control.Matches(state.Epoch, state.Generation)) state = null;
    keys.Refresh();
    bool foreground = Native.GameForeground(pinned!, Native.SingleGame(settings.ClientRoot));
    bool key = keys.Poll(foreground, Native.KeyDown);
    bool may = state is not null && Wire.MayTalk(state.Command.Fields[1] == "1", control.Muted, control.Deaf, foreground, key, long.Parse(state.Command.Fields[4]), now, 0);
    if (may != talking) { Rpc(Wire.RpcXml(may ? "starttalking" : "stoptalking")); talking = may; }
    if (Environment.TickCount64 < nextBound) return;
    nextBound = Environment.TickCount64 + 1000;
    bool bound = Wire.NativeConnected(Rpc("<url/>"), settings, user) && NativeTcp.HasEstablished(client, clientStart, clientExe, settings.ServerHost, settings.ServerPort);
    string temporary = Path.Combine(directory, "voice-bound.tmp");
    File.WriteAllText(temporary, JsonSerializer.Serialize(new NativeBoundState(control.Epoch, control.Generation, state?.Sequence ?? 0, room, bound, now)));
    File.Move(temporary, Path.Combine(directory, "voice-bound.json"), true);
  }
  void Join(Command command)
  {
    Leave();
    using (FileStream stream = File.OpenRead(settings.MumbleExecutable))
      if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(settings.MumbleSha256, StringComparison.OrdinalIgnoreCase)) throw new VoiceSetupException();
    // The origin is captured before Mumble starts, since Mumble marks its profile as not cleanly
    // closed while it runs.
    ControlledExitProfile.Origin? origin = ControlledExitProfile.CaptureOrigin(directory);
    OwnedJob owned = new();
    if (origin is not null) owned.SetLaunchOrigin(origin);
    ProcessStartInfo start = new(settings.MumbleExecutable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(settings.MumbleExecutable) };
    start.ArgumentList.Add("--config"); start.ArgumentList.Add(Path.Combine(directory, "mumble-settings.json")); start.ArgumentList.Add(Wire.JoinUrl(settings, command));
    Process process = Process.Start(start) ?? throw new IOException("The voice client could not start.");
    owned.Assign(process);
    (client, job, clientStart, clientExe) = (process, owned, process.StartTime, Path.GetFullPath(settings.MumbleExecutable));
    (user, room, minimized, talking, muted, deaf) = (command.Fields[1], command.Fields[2], false, false, null, null);
  }
  void Leave()
  {
    if (client is null || job is null) return;
    if (talking) try { Rpc(Wire.RpcXml("stoptalking")); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
    Process ended = client; OwnedJob owned = job;
    (client, job, talking) = (null, null, false);
    using (ended) using (owned)
    {
      OwnedTermination proof = owned.TerminateOwned(ended, clientStart, clientExe, CancellationToken.None).GetAwaiter().GetResult();
      ControlledExitProfile.MarkClean(ControlledExitProfile.Capture(directory), proof, ended, clientExe);
    }
  }
  /// <summary>
  /// One request on Mumble's RPC pipe, answered by one reply element. The pipe's server must be the
  /// owned Mumble, and the whole call is bounded.
  /// </summary>
  XElement Rpc(string request) => VoiceDeadline.Run(async token =>
  {
    using NamedPipeClientStream pipe = new(".", "Mumble", PipeDirection.InOut, PipeOptions.Asynchronous);
    await pipe.ConnectAsync(token);
    if (!Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint pid) || pid != client!.Id) throw new IOException("The voice pipe does not belong to the owned client.");
    await pipe.WriteAsync(Encoding.UTF8.GetBytes(request), token);
    using MemoryStream reply = new();
    byte[] chunk = new byte[4096];
    while (true)
    {
      int read = await pipe.ReadAsync(chunk, token);
      if (read == 0) throw new IOException("The voice client closed its pipe.");
      reply.Write(chunk, 0, read);
      try { return XElement.Parse(Encoding.UTF8.GetString(reply.ToArray())); } catch (XmlException) { }
    }
  }, CancellationToken.None, 1000).GetAwaiter().GetResult();
}
