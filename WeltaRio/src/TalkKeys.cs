/*
 * Holds the saved talk-key preference, checks it against the game's key map and turns key polls
 * into talk decisions. The constructor loads talk-binding.json, and unforced calls to Refresh
 * reread the game map at most once a second. A binding counts as valid only while it is confirmed,
 * the map fingerprint is unchanged and the game does not use the key. One lock guards the
 * preference, the map, the validity and the gate, because the dialog calls in from its own thread.
 */
namespace WeltaRio;

using System.IO;
using System.Text;
using System.Text.Json;
using System.Xml;

sealed class TalkKeys
{
  public bool DialogOpen { get; private set; }
  readonly object gateLock = new();
  readonly string directory;
  readonly GameKeyReader reader;
  readonly TalkGate gate = new();
  long nextRefresh;
  bool valid;
  TalkPreference preference = new(1, null, "", false);
  GameKeyMap map = new("", [], 0);
  public TalkKeys(string clientRoot, string voiceDirectory)
  {
    directory = voiceDirectory;
    reader = new(clientRoot);
    string file = Path.Combine(directory, "talk-binding.json");
    if (File.Exists(file))
      try
      {
        // Links and files over 4096 bytes are refused. The throw lands in the catch, which falls
        // back to no binding.
        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 || new FileInfo(file).Length > 4096)
          throw new InvalidDataException();
        TalkPreference? p = JsonSerializer.Deserialize<TalkPreference>(File.ReadAllText(file));
        // Only version 1 is accepted. A stored binding must also equal what Capture rebuilds from
        // its key and modifiers, so a binding that Capture would reject or rebuild differently is
        // ignored.
        if (p is { Version: 1 } && (p.Binding is null || TalkBinding.Capture(p.Binding.Key, p.Binding.Modifiers) == p.Binding))
          preference = p;
      }
      catch
      {
        preference = new TalkPreference(1, null, "", false);
      }
    Refresh(true);
  }
  public bool Ready { get { lock (gateLock) return valid; } }
  /// <summary>
  /// A binding that exists but fails the checks in Refresh is shown with a review note.
  /// </summary>
  public string Label { get { lock (gateLock) return preference.Binding is null ? "unassigned" : preference.Binding.Name + (valid ? "" : " - review needed"); } }
  public TalkBinding? Current { get { lock (gateLock) return preference.Binding; } }
  /// <summary>
  /// Reads the game map from disk on every call instead of returning the cached one.
  /// </summary>
  public GameKeyMap CurrentMap() => reader.Read();
  public void Refresh(bool force = false)
  {
    // Unforced calls are throttled to one read per 1000 ms of TickCount64.
    if (!force && Environment.TickCount64 < nextRefresh) return;
    nextRefresh = Environment.TickCount64 + 1000;
    GameKeyMap readMap;
    // A failed read puts an empty map with the fingerprint "unavailable" in place of the game's.
    try { readMap = reader.Read(); } catch { readMap = new("unavailable", [], 1); }
    lock (gateLock)
    {
      map = readMap;
      valid = preference.Binding is not null && preference.UserConfirmedChoice && preference.MapFingerprint == map.Fingerprint && map.Conflict(preference.Binding) is null;
      // Resetting the gate when the binding is invalid stops talking at once, and a fresh press is
      // needed once it is valid again.
      if (!valid) gate.Reset();
    }
  }
  public void Save(TalkBinding? binding, bool confirmed)
  {
    GameKeyMap current = reader.Read();
    if (binding is not null)
    {
      TalkBinding.Capture(binding.Key, binding.Modifiers);
      if (!confirmed) throw new InvalidDataException("Confirm this key is unused in your game.");
      if (current.Conflict(binding) is not null) throw new InvalidDataException("The game already uses this key. Choose another.");
    }
    TalkPreference next = new(1, binding, current.Fingerprint, binding is not null && confirmed);
    string file = Path.Combine(directory, "talk-binding.json");
    string temporary = Path.Combine(directory, "talk-binding.tmp");
    foreach (string path in (string[])[file, temporary])
      if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Voice preference cannot be a link");
    // Writing a temporary file and then moving it over the target keeps a partial write from
    // replacing the saved preference.
    File.WriteAllText(temporary, JsonSerializer.Serialize(next), new UTF8Encoding(false));
    File.Move(temporary, file, true);
    // The map was just read and checked, so a saved binding is valid at once, while clearing makes
    // it invalid.
    lock (gateLock) { preference = next; map = current; valid = binding is not null; gate.Reset(); }
  }
  /// <summary>
  /// Opening or closing the dialog resets the gate, so a key held at that moment does not start
  /// talking.
  /// </summary>
  public void SetDialogOpen(bool open) { lock (gateLock) { DialogOpen = open; gate.Reset(); } }
  public void ResetGate() { lock (gateLock) gate.Reset(); }
  public bool Poll(bool eligible, Func<int, bool> read)
  {
    lock (gateLock)
    {
      // isDown covers the main key alone. The second argument also needs the exact modifiers: in
      // the tests an extra Alt or Windows key makes it fail.
      bool isDown = preference.Binding is not null && read(preference.Binding.Key);
      // Talking is allowed only when the caller marks it eligible, the binding is valid and no
      // dialog is open.
      return gate.Poll(eligible && valid && !DialogOpen, isDown && preference.Binding is not null && preference.Binding.Down(read), isDown);
    }
  }
  public static int SelfTest()
  {
    int count = 0;
    void Check(bool test) { if (!test) throw new Exception("Talk-key test failed"); count++; }
    // The packed HotKey value 4193 is expected to parse as key 97 with modifier 2.
    System.Xml.Linq.XDocument fixtureMap = System.Xml.Linq.XDocument.Parse("<HotKey><Bags Key='66'/><Skill Key='49' Ctrl='1'/><Other HotKey='4193'/></HotKey>");
    List<GameBinding> fixtureBindings = GameKeyReader.Parse(fixtureMap, true);
    GameKeyMap gameMap = new("fixture", fixtureBindings, 0);
    Check(gameMap.Conflict(new(66, 0)) is not null);
    Check(gameMap.Conflict(new(66, 1)) is not null);
    Check(fixtureBindings.Any(x => x.Key == 97 && x.Modifiers == 2));
    // Each Shift, Ctrl, Alt and Windows key code, generic or sided, must be rejected when used
    // alone.
    foreach (int modifier in (int[])[0x10, 0x11, 0x12, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C])
    {
      try { TalkBinding.Capture(modifier, 0); Check(false); }
      catch (InvalidDataException) { Check(true); }
    }
    TalkBinding mouseChord = TalkBinding.Capture(5, 1);
    Check(mouseChord.Name == "Ctrl+Mouse4");
    Check(TalkBinding.Capture(6, 0).Name == "Mouse5");
    Check(mouseChord.Down(k => k is 0x05 or 0x11));
    Check(!mouseChord.Down(k => k == 0x05));
    Check(!mouseChord.Down(k => k is 0x05 or 0x11 or 0x12));
    Check(!mouseChord.Down(k => k is 0x05 or 0x11 or 0x5B));
    TalkGate fixtureGate = new();
    // A held chord returns true only after a full release was seen while eligible. Going
    // ineligible, or pressing the key without its chord, calls for another release.
    Check(!fixtureGate.Poll(true, true, true));
    Check(!fixtureGate.Poll(true, false, false));
    Check(fixtureGate.Poll(true, true, true));
    Check(!fixtureGate.Poll(true, false, false));
    Check(!fixtureGate.Poll(false, true, true));
    Check(!fixtureGate.Poll(true, true, true));
    Check(!fixtureGate.Poll(true, false, true));
    Check(!fixtureGate.Poll(true, true, true));
    Check(!fixtureGate.Poll(true, false, false));
    Check(fixtureGate.Poll(true, true, true));
    string fixtureRoot = Path.Combine(Path.GetTempPath(), "GalnolioTalkKeyFixture-" + Guid.NewGuid().ToString("N"));
    try
    {
      Directory.CreateDirectory(fixtureRoot);
      string fixtureDirectory = Path.Combine(fixtureRoot, "WeltaRio");
      Directory.CreateDirectory(fixtureDirectory);
      string hotKeyPath = Path.Combine(fixtureRoot, "Localization/en_us/UI/XML");
      Directory.CreateDirectory(hotKeyPath);
      File.WriteAllText(Path.Combine(hotKeyPath, "HotKey.xml"), "<HotKey><Bags Key='66'/></HotKey>");
      // The file declares GB2312 but is written as UTF-8 with a byte-order mark, and the reader
      // must still find key 66.
      File.WriteAllText(Path.Combine(hotKeyPath, "HotKey.xml"), "<?xml version='1.0' encoding='GB2312'?><HotKey><!--按键--><Bags Key='66'/></HotKey>", new UTF8Encoding(true));
      Check(new GameKeyReader(fixtureRoot).Read().Bindings.Any(x => x.Key == 66));
      TalkKeys fixtureKeys = new(fixtureRoot, fixtureDirectory);
      Check(!fixtureKeys.Ready && fixtureKeys.Current is null);
      Check(!fixtureKeys.Poll(true, _ => true));
      try { fixtureKeys.Save(new(66, 0), true); Check(false); } catch (InvalidDataException) { Check(true); }
      try { fixtureKeys.Save(new(5, 0), false); Check(false); } catch (InvalidDataException) { Check(true); }
      fixtureKeys.Save(new(5, 0), true);
      Check(fixtureKeys.Ready);
      // After Save resets the gate, the first press is ignored until a release is polled.
      Check(!fixtureKeys.Poll(true, k => k == 5));
      Check(!fixtureKeys.Poll(true, _ => false));
      Check(fixtureKeys.Poll(true, k => k == 5));
      TalkKeys restarted = new(fixtureRoot, fixtureDirectory);
      Check(restarted.Current == new TalkBinding(5, 0) && restarted.Ready);
      fixtureKeys.Save(new(5, 1), true);
      Check(!fixtureKeys.Poll(false, k => k == 5));
      Check(!fixtureKeys.Poll(true, k => k == 5));
      Check(!fixtureKeys.Poll(true, k => k is 5 or 0x11));
      Check(!fixtureKeys.Poll(true, _ => false));
      Check(fixtureKeys.Poll(true, k => k is 0x05 or 0x11));
      restarted.SetDialogOpen(true); Check(!restarted.Poll(true, k => k == 5)); restarted.SetDialogOpen(false); Check(!restarted.Poll(true, k => k == 5));
      // The game now binds key 5, so the restarted instance loses validity on its next forced
      // refresh.
      File.WriteAllText(Path.Combine(hotKeyPath, "HotKey.xml"), "<HotKey><Bags Key='66'/><NewBinding Key='5'/></HotKey>");
      restarted.Refresh(true);
      Check(!restarted.Ready);
      Check(!restarted.Poll(true, k => k == 5));
      fixtureKeys.Save(null, false);
      Check(!fixtureKeys.Ready && new TalkKeys(fixtureRoot, fixtureDirectory).Current is null);
      fixtureKeys.Save(new(65, 0), true);
      Check(new TalkKeys(fixtureRoot, fixtureDirectory).Current == new TalkBinding(65, 0));
      count += TalkKeyDialog.SelfTest(fixtureKeys);
      string ruPath = Path.Combine(fixtureRoot, "Localization/ru_ru/UI/XML");
      Directory.CreateDirectory(ruPath);
      File.WriteAllText(Path.Combine(ruPath, "HotKey.xml"), "<HotKey><Chosen Key='6'/></HotKey>");
      // The test expects the reader to follow the Locals value in config.ini to the ru_ru folder.
      File.WriteAllText(Path.Combine(fixtureRoot, "config.ini"), "[SYSTEM]\nLocals = ru_ru\n");
      Check(new GameKeyReader(fixtureRoot).Read().Bindings.Any(x => x.Key == 6));
    }
    finally
    {
      string temp = Path.GetFullPath(Path.GetTempPath()), target = Path.GetFullPath(fixtureRoot);
      // Deletes only a folder that lies under the temp path and carries the fixture prefix. Any
      // other target throws.
      if (!target.StartsWith(temp, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(target).StartsWith("GalnolioTalkKeyFixture-", StringComparison.Ordinal)) throw new IOException("Unsafe fixture cleanup target");
      if (Directory.Exists(target)) Directory.Delete(target, true);
    }
    return count;
  }
}
