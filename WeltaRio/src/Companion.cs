namespace WeltaRio;

using System.Text.Json;
using System.Text.Json.Nodes;

static class Companion
{
  [STAThread]
  static int Main(string[] args)
  {
    try
    {
      // The launcher passes exactly these forms; anything else is refused.
      switch (args)
      {
        case ["--self-test"]: Console.WriteLine(VoiceIpc.SelfTest() + TalkKeys.SelfTest()); return 0;
        case ["--prepare-mumble-profile", "--config", var file]: FirstRunStorage.Ensure(Path.Combine(Load(file).ClientRoot, "WeltaRio")); return 0;
        case ["--config", var file]: new VoiceRun(Load(file)).Run(); return 0;
        default: throw new InvalidDataException("Unknown helper option.");
      }
    }
    catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
  }
  /// <summary>
  /// Reads the settings file that Bootstrap.Prepare writes. Its names differ from the record's, and
  /// both digests must be 64 hex digits.
  /// </summary>
  internal static Settings Load(string file)
  {
    JsonObject json = JsonNode.Parse(File.ReadAllBytes(file)) as JsonObject ?? throw new InvalidDataException("Invalid helper settings.");
    string Text(string name) => json[name]?.GetValue<string>() ?? throw new InvalidDataException("Missing helper setting: " + name);
    Settings settings = new(Text("game_root"), Text("mumble_path"), Text("mumble_sha256"), Text("server_host"), json["server_port"]?.GetValue<int>() ?? throw new InvalidDataException("Missing helper setting: server_port"), Text("server_certificate_sha256"));
    if (!Wire.Digest().IsMatch(settings.MumbleSha256) || !Wire.Digest().IsMatch(settings.ServerCertificateSha256)) throw new InvalidDataException("Invalid helper settings digest.");
    return settings;
  }
  /// <summary>
  /// The profile must point Mumble at this voice directory's database, as FirstRun.Prepare sets it
  /// with forward slashes. It is written indented, as ControlledExitProfile.MarkClean writes it.
  /// </summary>
  internal static string SafeProfile(string json, string databasePath)
  {
    JsonObject profile = JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("Voice settings are invalid.");
    if (profile["misc"]?["database_location"]?.GetValue<string>() != databasePath.Replace('\\', '/')) throw new InvalidDataException("Voice database location is invalid.");
    return profile.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
  }
}
