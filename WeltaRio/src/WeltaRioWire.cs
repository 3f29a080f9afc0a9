/*
 * Checks and translates the data a voice client acts on. Parse validates pipe-separated text
 * commands against strict patterns and time windows, and JoinUrl turns a parsed JOIN into a
 * mumble: URL whose channel path comes from ChannelPath. MayTalk combines mute, deaf, focus, key
 * and STATE freshness into one talk decision. RpcXml builds self-control messages, and
 * NativeConnected checks a status reply against the settings. Native finds exactly one game
 * process at the configured path and tests whether it owns the foreground window.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WeltaRio;

record Settings(
    string ClientRoot,
    string MumbleExecutable,
    string MumbleSha256,
    string ServerHost,
    int ServerPort,
    string ServerCertificateSha256
);

/// <summary>
/// Fields excludes the action word, so for JOIN the order is ticket, user, room, expiry.
/// </summary>
record Command(string Action, string[] Fields);

/// <summary>
/// Record equality compares both Pid and StartTicks, so a reused process id with a different start
/// time does not compare equal.
/// </summary>
sealed record GameOwner(int Pid, long StartTicks);

static class Native
{
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    public static bool KeyDown(int key)
    {
        // The high bit of GetAsyncKeyState's result is set while the key is held down.
        return (GetAsyncKeyState(key) & 0x8000) != 0;
    }

    public static GameOwner SelectSingle(IEnumerable<GameOwner> candidates, bool unreadable = false)
    {
        var known = candidates.ToArray();
        // Returns null unless there is exactly one candidate and nothing was unreadable; two
        // matching processes also give null.
        return unreadable || known.Length != 1 ? null : known[0];
    }

    public static GameOwner SingleGame(string root)
    {
        var found = new List<GameOwner>();
        var unreadable = false;
        // Matches by process name, then by full executable path, ignoring case; any process that
        // throws while being inspected marks the result as unreadable.
        foreach (var process in Process.GetProcessesByName("GodsWar"))
            using (process)
            {
                try
                {
                    if (string.Equals(
                        process.MainModule?.FileName,
                        Path.Combine(root, "GodsWar.exe"),
                        StringComparison.OrdinalIgnoreCase
                    ))
                        found.Add(new GameOwner(process.Id, process.StartTime.ToUniversalTime().Ticks));
                }
                catch
                {
                    unreadable = true;
                }
            }
        return SelectSingle(found, unreadable);
    }

    public static bool FocusMatches(GameOwner pinned, GameOwner sole, uint foreground)
    {
        // True only when a pinned instance exists, equals the current sole instance by value, and
        // its pid owns the foreground window.
        return pinned != null && pinned == sole && pinned.Pid == foreground;
    }

    public static bool GameForeground(GameOwner pinned, GameOwner sole)
    {
        // The window's owning process id comes back through the out parameter, and the returned
        // thread id is ignored.
        GetWindowThreadProcessId(GetForegroundWindow(), out var process);
        return FocusMatches(pinned, sole, process);
    }
}

static partial class Wire
{
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$")]
    public static partial Regex Ticket();

    /// <summary>
    /// "v" followed by a positive integer of up to 15 digits with no leading zero.
    /// </summary>
    [GeneratedRegex("^v[1-9][0-9]{0,14}$")]
    public static partial Regex User();

    /// <summary>
    /// "talk" accepts 0, while "party" and "guild" ids must be positive.
    /// </summary>
    [GeneratedRegex("^(world|polis:(athens|sparta)|party:[1-9][0-9]{0,14}|guild:[1-9][0-9]{0,14}|talk:(0|[1-9][0-9]{0,14}))$")]
    public static partial Regex Room();

    [GeneratedRegex("^[a-fA-F0-9]{64}$")]
    public static partial Regex Digest();

    public static Command Parse(string text, long now)
    {
        static bool bit(string s) => s is "0" or "1";
        // Length and control-character checks run before splitting, so no field can carry CR, LF
        // or NUL.
        if (text.Length is < 1 or > 256 || text.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new InvalidDataException("Invalid voice command");
        var fields = text.Split('|');
        // JOIN expiry must be ahead of now by at most 120: at now=1000, 1120 passes and 1121
        // fails. STATE stamp must be no later than now and at most 10 behind it: at now=1000, 990
        // passes and 989 fails.
        var valid = fields[0] switch
        {
            "JOIN" when fields.Length == 5 &&
                Ticket().IsMatch(fields[1]) &&
                User().IsMatch(fields[2]) &&
                Room().IsMatch(fields[3]) &&
                long.TryParse(fields[4], out var expires) &&
                expires > now =>
                    expires <= now + 120,
            "STATE" when fields.Length == 6 && Room().IsMatch(fields[1]) &&
                bit(fields[2]) &&
                long.TryParse(fields[3], out var sequence) &&
                sequence >= 0 &&
                bit(fields[4]) &&
                long.TryParse(fields[5], out var stamp) &&
                stamp <= now &&
                now - stamp <= 10 =>
                    stamp >= 0,
            "MUTE" or "DEAF" => fields.Length == 2 && bit(fields[1]),
            "LEAVE" => fields.Length == 1,
            "CONFIGURE" => fields.Length == 1,
            _ => false,
        };
        // Unknown actions and any failed guard both end here.
        if (!valid)
            throw new InvalidDataException("Invalid voice command");
        return new Command(fields[0], fields.Skip(1).ToArray());
    }

    public static string ChannelPath(string room)
    {
        if (!Room().IsMatch(room))
            throw new InvalidDataException("Invalid room");
        if (room == "world") return "World";
        var p = room.Split(':');
        return p[0] switch
        {
            "party" => "Party " + p[1],
            "guild" => "Guild " + p[1],
            "talk" => "Talk " + p[1],
            "polis" => "Polis " + (p[1] == "athens" ? "Athens" : "Sparta"),
            _ => throw new InvalidDataException(),
        };
    }

    public static string JoinUrl(Settings settings, Command command)
    {
        if (command.Action != "JOIN")
            throw new InvalidDataException();
        // The room becomes the path, the user field the user name and the ticket the password; for
        // example, "party:7" becomes "Party 7".
        var builder = new UriBuilder(
            "mumble",
            settings.ServerHost,
            settings.ServerPort,
            ChannelPath(command.Fields[2])
        )
        {
            UserName = command.Fields[1],
            Password = command.Fields[0],
            Query = "version=1.2.0",
        };
        // AbsoluteUri percent-escapes the space in the channel name.
        return builder.Uri.AbsoluteUri;
    }

    public static bool MayTalk(bool permission, bool mute, bool deaf, bool foreground,
        bool key, long lastState, long now, long until)
    {
        // The STATE stamp must be at most 10 old and not ahead of now, and an until of 0 means no
        // end time; with lastState=95, now=105 passes but 106 fails.
        return permission && !mute && !deaf && foreground && key &&
            now >= lastState && now - lastState <= 10 &&
            (until == 0 || now < until);
    }

    public static string RpcXml(string action)
    {
        // Only these six names are allowed, which gives output such as
        // <self><mute>mute</mute></self>.
        if (action is not ("mute" or "unmute" or "deaf" or "undeaf" or "starttalking" or "stoptalking"))
            throw new InvalidDataException("Invalid RPC action");
        return new XElement("self", new XElement(action, action)).ToString(SaveOptions.DisableFormatting);
    }

    public static bool NativeConnected(XElement reply, Settings settings, string expectedUser,
        bool emptyHrefProof = false)
    {
        // A reply with the wrong name or without a true/1 succeeded element throws instead of
        // returning false.
        if (reply.Name != "reply" || reply.Element("succeeded")?.Value is not ("true" or "1"))
            throw new IOException("Voice status query failed");
        var value = reply.Element("href")?.Value;
        // A missing href gives false, and an empty one counts as connected only when the caller
        // passes emptyHrefProof.
        if (string.IsNullOrEmpty(value))
            return reply.Element("href") != null && emptyHrefProof;
        // A non-empty href that differs in scheme, host, port or unescaped user info throws rather
        // than returning false.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var href) ||
            href.Scheme != "mumble" || href.Host != settings.ServerHost ||
            href.Port != settings.ServerPort || Uri.UnescapeDataString(href.UserInfo) != expectedUser)
            throw new InvalidDataException("Voice connection identity changed");
        return true;
    }
}
