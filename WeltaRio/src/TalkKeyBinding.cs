/*
 * Defines a talk key binding with validation and display, and reads the game client's own key
 * bindings from its localization XML files so conflicts can be detected. GameKeyReader picks a
 * locale from config.ini, gathers candidate XML files, decodes and parses each into GameBinding
 * entries, and caches the resulting GameKeyMap until the file inventory changes. The map's
 * fingerprint is a hash over the parsed bindings, so a stored TalkPreference can be compared
 * against it. TalkGate turns raw key polling into a press that only counts after a release.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace WeltaRio;

sealed record TalkBinding(int Key, int Modifiers)
{
    /// <summary>
    /// Rejects a fixed set of key codes and any modifier value outside 0 to 7, then rejects
    /// specific modifier-and-key pairs; codes 5 and 6 pass and display as Mouse4 and Mouse5.
    /// </summary>
    public static TalkBinding Capture(int key, int modifiers)
    {
        if (key is < 5 or > 254 or 8 or 9 or 13 or
            16 or 17 or 18 or 27 or 91 or 92 or 93 or
            >= 160 and <= 165 or 229 or 231)
            throw new InvalidDataException("Choose a non-modifier key, Mouse4 or Mouse5.");
        if (modifiers is < 0 or > 7) throw new InvalidDataException("Choose a non-modifier key, Mouse4 or Mouse5.");
        // The `is 9 or 115` pattern applies to key only, so this is Alt with 9 or 115, Ctrl with
        // 27, or Ctrl+Alt with 46.
        if ((modifiers & 2) != 0 && key is 9 or 115 || (modifiers & 1) != 0 && key == 27 || (modifiers & 3) == 3 && key == 46)
            throw new InvalidDataException("This operating-system shortcut cannot be used.");
        return new(key, modifiers);
    }
    [JsonIgnore]
    public string Name => (((Modifiers & 1) != 0 ? "Ctrl+" : "") + ((Modifiers & 2) != 0 ? "Alt+" : "") +
        ((Modifiers & 4) != 0 ? "Shift+" : "")) + (Key == 5 ? "Mouse4" : Key == 6 ? "Mouse5" : ((Keys)Key).ToString());
    /// <summary>
    /// Modifiers must match exactly, so Ctrl+K is not down while Shift is also held; read is called
    /// with key codes and must report their current state.
    /// </summary>
    public bool Down(Func<int, bool> read)
    {
        int mods = (read(17) ? 1 : 0) | (read(18) ? 2 : 0) | (read(16) ? 4 : 0);
        return !read(91) && !read(92) && mods == Modifiers && read(Key);
    }
}
sealed record TalkPreference(int Version, TalkBinding Binding, string MapFingerprint, bool UserConfirmedChoice);
sealed record GameBinding(int Key, int Modifiers, string Action);
sealed record GameKeyMap(string Fingerprint, List<GameBinding> Bindings, int UnparsedSources)
{
    /// <summary>
    /// Matches on Key alone, ignoring modifiers, and returns the first clashing action or null.
    /// </summary>
    public string? Conflict(TalkBinding binding) => Bindings.FirstOrDefault(x => x.Key == binding.Key)?.Action;
}
sealed class GameKeyReader
{
    readonly string root;
    /// <summary>
    /// cached and inventory are only read or replaced under readerLock.
    /// </summary>
    GameKeyMap? cached;
    readonly object readerLock = new();
    string inventory = "";
    /// <summary>
    /// Registering the code-pages provider lets ReadXml fall back to code page 936.
    /// </summary>
    public GameKeyReader(string clientRoot) { root = Path.GetFullPath(clientRoot); Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
    static bool Plain(string p) { return (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0; }
    /// <summary>
    /// Searches the directory and its immediate subdirectories only, skipping reparse points; the
    /// 513th XML file across both levels throws, which propagates out of Read.
    /// </summary>
    static IEnumerable<string> BoundedFiles(string directory)
    {
        if (!Directory.Exists(directory) || !Plain(directory)) yield break;
        int count = 0;
        foreach (string file in Directory.EnumerateFiles(directory, "*.xml"))
        {
            if (!Plain(file)) continue; if (++count > 512) throw new InvalidDataException("Too many UI key files");
            yield return file;
        }
        foreach (string child in Directory.EnumerateDirectories(directory))
        {
            if (!Plain(child)) continue;
            foreach (string file in Directory.EnumerateFiles(child, "*.xml"))
            {
                if (!Plain(file)) continue; if (++count > 512) throw new InvalidDataException("Too many UI key files");
                yield return file;
            }
        }
    }
    /// <summary>
    /// An element can yield two bindings, one from its Key/Ctrl/Alt/Shift attributes when
    /// nativeKeyFile is set and one from HotKey; the element name becomes the action.
    /// </summary>
    public static List<GameBinding> Parse(System.Xml.Linq.XDocument doc, bool nativeKeyFile)
    {
        var result = new List<GameBinding>();
        foreach (var e in doc.Descendants())
        {
            if (nativeKeyFile && int.TryParse(e.Attribute("Key")?.Value, out int nativeKey) && nativeKey is > 0 and <= 255)
            {
                int mods = (e.Attribute("Ctrl")?.Value == "1" ? 1 : 0) | (e.Attribute("Alt")?.Value == "1" ? 2 : 0) |
                    (e.Attribute("Shift")?.Value == "1" ? 4 : 0);
                result.Add(new(nativeKey, mods, e.Name.LocalName));
            }
            var hot = e.Attribute("HotKey");
            if (hot == null) continue;
            // HotKey packs the key in the low 10 bits and modifiers above; for example 1089 gives
            // key 65 with bit 0x400 set, so Ctrl (1). Any bad value throws, making the whole file
            // count as unparsed.
            if (!int.TryParse(hot.Value, out int value) || value < 0 || (value & ~0x1fff) != 0 || (value & 0x3ff) > 255)
                throw new InvalidDataException("Unrecognized native key encoding");
            if ((value & 0x3ff) == 0) continue;
            result.Add(new(value & 0x3ff, ((value & 0x400) != 0 ? 1 : 0) | ((value & 0x1000) != 0 ? 2 : 0) | ((value & 0x800) != 0 ? 4 : 0), e.Name.LocalName));
        }
        return result;
    }

    public static System.Xml.Linq.XDocument ReadXml(string path)
    {
        byte[] bytes = File.ReadAllBytes(path); string text;
        if (bytes.AsSpan().StartsWith(new byte[] { 255, 254 })) text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        else if (bytes.AsSpan().StartsWith(new byte[] { 254, 255 })) text = Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        else if (bytes.AsSpan().StartsWith(new byte[] { 239, 187, 191 })) text = new UTF8Encoding(false, true).GetString(bytes, 3, bytes.Length - 3);
        else
        {
            // Strict UTF-8 throws on invalid bytes, which is what triggers the code page 936
            // fallback.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { text = Encoding.GetEncoding(936).GetString(bytes); }
        }
        return System.Xml.Linq.XDocument.Parse(text, System.Xml.Linq.LoadOptions.None);
    }

    public GameKeyMap Read() { lock (readerLock) return ReadLocked(); }
    GameKeyMap ReadLocked()
    {
        // Only the four listed values under [SYSTEM] Locals are accepted; anything else, or a
        // missing or 16 KB+ config, keeps en_us.
        string locale = "en_us";
        string config = Path.Combine(root, "config.ini");
        if (File.Exists(config) && Plain(config) && new FileInfo(config).Length < 16 * 1024)
        {
            bool system = false;
            foreach (string raw in File.ReadLines(config))
            {
                string line = raw.Trim(); if (line.StartsWith('[')) { system = line.Equals("[SYSTEM]", StringComparison.OrdinalIgnoreCase); continue; }
                int eq = line.IndexOf('=');
                if (system && eq >= 0 && line[..eq].Trim().Equals("Locals", StringComparison.OrdinalIgnoreCase))
                {
                    string value = line[(eq + 1)..].Trim().ToLowerInvariant();
                    if (value == "en_us" || value == "zh_cn" || value == "es_es" || value == "ru_ru") locale = value;
                }
            }
        }
        string localization = Path.Combine(root, "Localization", locale);
        var files = BoundedFiles(Path.Combine(localization, "UI", "XML")).ToList();
        // From Settings/User only files whose names contain hotkey or end with SystemSetup.xml are
        // read.
        files.AddRange(BoundedFiles(Path.Combine(localization, "Settings", "User"))
            .Where(p => Path.GetFileName(p).Contains("hotkey", StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(p).EndsWith("SystemSetup.xml", StringComparison.OrdinalIgnoreCase)));
        files = files.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        // Inventory of path, length and write time per file; if it and the locale are unchanged
        // the previous map is returned without reparsing.
        string nextInventory = locale + "\n" + string.Join("\n", files.Select(p =>
        {
            var info = new FileInfo(p); return p + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks;
        }));
        if (nextInventory == inventory && cached != null) return cached;
        var bindings = new List<GameBinding>(); var signatures = new List<string>(); int unparsed = 0;
        foreach (string file in files)
        {
            try
            {
                if (new FileInfo(file).Length > 2 * 1024 * 1024) throw new InvalidDataException();
                var parsed = Parse(ReadXml(file), Path.GetFileName(file).Equals("HotKey.xml", StringComparison.OrdinalIgnoreCase));
                bindings.AddRange(parsed);
                signatures.AddRange(parsed.Select(b => b.Key + ":" + b.Modifiers + ":" + b.Action));
            }
            catch { unparsed++; signatures.Add("unknown:" + new FileInfo(file).Length + ":" + new FileInfo(file).LastWriteTimeUtc.Ticks); }
        }
        // Signatures are sorted before hashing, so file and element order do not affect the
        // fingerprint.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(locale + "\n" + string.Join("\n", signatures.Order(StringComparer.Ordinal))))).ToLowerInvariant();
        cached = new GameKeyMap(fingerprint, bindings, unparsed);
        inventory = nextInventory;
        return cached;
    }
}
sealed class TalkGate
{
    bool released;
    public void Reset() => released = false;
    /// <summary>
    /// After becoming eligible, the base key must be seen up at least once before down counts; e.g.
    /// held from the start it returns false until one poll with baseDown false. Losing eligibility
    /// clears that state.
    /// </summary>
    public bool Poll(bool eligible, bool down, bool baseDown)
    {
        if (!eligible) { released = false; return false; }
        if (!baseDown) released = true;
        return released && down;
    }
}
