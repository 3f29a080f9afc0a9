/*
 * Checks and starts a portable game package together with its voice helper. Main reads the flags
 * and derives every path from the launcher's own folder. It then holds a mutex tied to the game
 * root while it runs Validate, Prepare and PrepareVoice in that order, stopping there for the
 * validate-only or prepare-only modes, and otherwise calls Launch. Prepare writes the settings
 * file that PrepareVoice and Launch later pass to the helper with --config. Failures surface as
 * exceptions whose message goes to standard error and, outside the script modes, to an error
 * message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace NordaRix;
/// <summary>
/// Absolute paths built by FromBaseDirectory; Settings may not exist until Prepare writes it.
/// </summary>
internal sealed record Layout(string GameRoot, string Helper, string Game, string Mumble, string Settings);
internal sealed record Options(bool VoiceOnly, bool ValidateOnly, bool PrepareOnly);
/// <summary>
/// Pids are null when nothing was found or started; in voice-only mode the game fields stay null
/// and false.
/// </summary>
internal sealed record LaunchResult(bool HelperStarted, int? HelperPid, bool GameStarted, int? GamePid);
internal static class Bootstrap
{
    /// <summary>
    /// Validate compares this case-insensitively with the uppercase hex SHA-256 of mumble.exe, and
    /// Prepare copies it into the settings file.
    /// </summary>
    internal const string MumbleSha256 = "3f43b55dd220b03ede3bc55a3ef060750906070c191e9abd3aa36563bac8de71";
    internal const string ServerCertificateSha256 = "eaf374f6463dd8b86ccfd35f4f28d84daef447db4a129fa5ee902fe4bfa28176";
    internal const string ServerHost = "203.0.113.10"; internal const int ServerPort = 64738;
    internal const string PrerequisiteShortcut = "Prerequisites/Install-Visual-C++-x64.url";
    /// <summary>
    /// CheckDependencies accepts each DLL either beside mumble.exe or in the system directory.
    /// </summary>
    internal static readonly string[] VcDependencies = ["MSVCP140.dll", "MSVCP140_1.dll", "VCRUNTIME140.dll", "VCRUNTIME140_1.dll"];
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
    /// <summary>
    /// Each flag is accepted at most once: a repeat fails its when guard, drops out of the switch
    /// and hits the throw, so ["--voice-only", "--voice-only"] fails on the second item, as does
    /// any unknown argument.
    /// </summary>
    internal static Options Parse(string[] args)
    {
        var voice = false; var validate = false; var prepare = false;
        foreach (var arg in args)
        {
            switch (arg)
            {
                case "--voice-only" when !voice: voice = true; continue;
                case "--validate-only" when !validate: validate = true; continue;
                case "--prepare-only" when !prepare: prepare = true; continue;
            }
            throw new InvalidDataException("Unknown or repeated launcher option.");
        }
        // Validation and preparation exclude each other, but --voice-only may be combined with
        // either.
        return validate && prepare ? throw new InvalidDataException("Choose either validation or preparation.") : new(voice, validate, prepare);
    }
    /// <summary>
    /// For D:\G\WeltaRio\portable-helper\ this gives game root D:\G, D:\G\GodsWar.exe, the helper
    /// exe inside portable-helper, and D:\G\WeltaRio\client\mumble.exe plus the settings JSON
    /// beside the portable-helper folder.
    /// </summary>
    internal static Layout FromBaseDirectory(string directory)
    {
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var helper = new DirectoryInfo(root);
        // The launcher must sit in <game root>/WeltaRio/portable-helper, with names compared
        // case-insensitively, and a grandparent folder must exist.
        if (!helper.Name.Equals("portable-helper", StringComparison.OrdinalIgnoreCase) || helper.Parent?.Name.Equals("WeltaRio", StringComparison.OrdinalIgnoreCase) != true || helper.Parent.Parent is not { } gameRootInfo) throw new InvalidDataException("Keep the launcher inside the game's WeltaRio/portable-helper folder.");
        var gameRoot = gameRootInfo.FullName;
        return new(gameRoot, Path.Combine(root, "WeltaRioHelper.exe"), Path.Combine(gameRoot, "GodsWar.exe"), Path.Combine(helper.Parent.FullName, "client", "mumble.exe"), Path.Combine(helper.Parent.FullName, "portable-helper-settings.local.json"));
    }
    /// <summary>
    /// Walks from the full path up through each parent folder, rejecting the file itself or any
    /// ancestor that carries the reparse-point attribute.
    /// </summary>
    private static void RequirePlain(string path) {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar)))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The portable game files cannot use linked folders or files.");
            // Once the parent of the trimmed path equals the current path, the top has been
            // reached and the walk stops.
            if (Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar)) == current) break;
        }
    }
    /// <summary>
    /// Only read checks happen here, so the validate-only mode changes nothing on disk; the
    /// settings file is checked only if it already exists.
    /// </summary>
    internal static void Validate(Layout layout, string expectedMumbleSha256 = MumbleSha256)
    {
        foreach (var file in new[] { layout.Game, layout.Helper, layout.Mumble })
        {
            if (!File.Exists(file)) throw new FileNotFoundException("The portable game package is incomplete. Extract the whole package first.");
            RequirePlain(file);
        }
        if (File.Exists(layout.Settings)) RequirePlain(layout.Settings);
        using var stream = File.OpenRead(layout.Mumble);
        // Convert.ToHexString yields uppercase, hence the case-insensitive comparison.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expectedMumbleSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The voice client does not match this package. Extract the original package again.");
        CheckDependencies(layout, Environment.SystemDirectory);
    }
    internal static void CheckDependencies(Layout layout, string systemDirectory)
    {
        var client = Path.GetDirectoryName(layout.Mumble)!;
        // All missing names are collected, so the message lists every absent DLL at once.
        var missing = VcDependencies.Where(name => !File.Exists(Path.Combine(client, name)) && !File.Exists(Path.Combine(systemDirectory, name))).ToArray();
        if (missing.Length > 0) throw new InvalidDataException("Install Microsoft Visual C++ Redistributable x64, then start again. Open " + PrerequisiteShortcut + " in this package. Missing: " + string.Join(", ", missing) + ".");
    }
    /// <summary>
    /// Rewrites the settings on every run from the current layout and constants; property names
    /// come from the anonymous type, and the JSON ends with a newline.
    /// </summary>
    internal static void Prepare(Layout layout)
    {
        if (File.Exists(layout.Settings)) RequirePlain(layout.Settings);
        var config = new { game_root = layout.GameRoot, mumble_path = layout.Mumble, mumble_sha256 = MumbleSha256, server_host = ServerHost, server_port = ServerPort, server_certificate_sha256 = ServerCertificateSha256 };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }) + "\n");
        // FileMode.Create truncates an existing file, and Flush(true) also flushes the data
        // through to disk before returning.
        using var output = new FileStream(layout.Settings, FileMode.Create, FileAccess.Write, FileShare.Read);
        output.Write(bytes); output.Flush(true);
    }
    /// <summary>
    /// Finds running processes by file name and returns the id of the last one whose main module
    /// path equals executable, ignoring case. With rejectForeign, a same-named process from another
    /// path, or one whose path cannot be read while it still runs, throws instead. fixtureProcesses
    /// replaces the process lookup.
    /// </summary>
    private static int? ExistingExact(string executable, bool rejectForeign = false, Func<string, Process[]>? fixtureProcesses = null)
    {
        var processes = (fixtureProcesses ?? Process.GetProcessesByName)(Path.GetFileNameWithoutExtension(executable)); int? found = null;
        try { foreach (var process in processes) try { if (!process.HasExited)
            { if (string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                    found = process.Id;
                else if (rejectForeign)
                    throw new IOException("Close the voice helper from the other game copy, then try again. It has not been stopped.");
        } } catch (System.ComponentModel.Win32Exception) { if (rejectForeign)
                throw new IOException("Close the voice helper from the other game copy, then try again. Its location could not be verified.");
        } catch (InvalidOperationException) { if (rejectForeign && !process.HasExited)
                throw new IOException("Close the voice helper from the other game copy, then try again.");
        } return found; } finally { foreach (var process in processes) process.Dispose(); }
    }
    /// <summary>
    /// If this copy's helper already runs, profile setup is skipped; a helper from another path
    /// makes ExistingExact throw.
    /// </summary>
    internal static void PrepareVoice(Layout layout)
    {
        if (ExistingExact(layout.Helper, true).HasValue) return;
        var start = new ProcessStartInfo(layout.Helper) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = layout.GameRoot, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("--prepare-mumble-profile"); start.ArgumentList.Add("--config"); start.ArgumentList.Add(layout.Settings);
        // Both output streams are drained asynchronously so a full pipe cannot stall the helper
        // while WaitForExit waits; their text is never used.
        using var process = Process.Start(start) ?? throw new IOException("Voice setup could not start."); var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
        // After 15 seconds only the helper itself is killed, not any child processes.
        if (!process.WaitForExit(15_000)) { if (!process.HasExited) process.Kill(false); throw new IOException("Voice setup timed out. Restart Play and send the startup log if it repeats."); }
        // Gives the stream reads 2 more seconds after exit before giving up.
        if (!Task.WhenAll(stdout, stderr).Wait(2_000)) throw new IOException("Voice setup did not close its log streams. Restart Play and send the startup log.");
        if (process.ExitCode != 0) throw new IOException("Voice setup could not finish. Close other Mumble windows and send the startup log if it repeats.");
    }
    /// <summary>
    /// Reuses the helper and game from this copy when they already run and otherwise starts them
    /// with the game root as working directory.
    /// </summary>
    internal static LaunchResult Launch(Layout layout, bool voiceOnly, Func<string, Process[]>? fixtureProcesses = null)
    {
        var helper = ExistingExact(layout.Helper, true, fixtureProcesses); var helperStarted = helper is null;
        if (helper is null)
        {
            var info = new ProcessStartInfo(layout.Helper) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = layout.GameRoot };
            info.ArgumentList.Add("--config"); info.ArgumentList.Add(layout.Settings);
            using var process = Process.Start(info) ?? throw new IOException("The voice helper could not start.");
            // A helper that quits within 200 ms counts as a failed start; otherwise its pid is
            // kept without waiting further.
            if (process.WaitForExit(200)) throw new IOException("The voice helper exited before starting. Close any helper from another game copy and try again.");
            helper = process.Id;
        }
        int? game = null; var gameStarted = false;
        // The game lookup leaves rejectForeign off, so a game running from another copy is ignored
        // and a new one is started.
        if (!voiceOnly) { game = ExistingExact(layout.Game, fixtureProcesses: fixtureProcesses); if (game is null) { var start = new ProcessStartInfo(layout.Game) { UseShellExecute = false, WorkingDirectory = layout.GameRoot }; using var process = Process.Start(start) ?? throw new IOException("The game could not start."); game = process.Id; gameStarted = true; } }
        return new(helperStarted, helper, gameStarted, game);
    }
    [STAThread] private static int Main(string[] args)
    {
        // Worked out from the raw arguments before Parse, so even a parse failure in script mode
        // skips the message box.
        var scriptMode = args.Contains("--validate-only") || args.Contains("--prepare-only");
        try
        {
            var options = Parse(args); var layout = FromBaseDirectory(AppContext.BaseDirectory);
            // Local\ scopes the name to the session; upper-casing the game root before hashing
            // makes paths that differ only in case share one lock, whose name carries the first 24
            // hex digits of the hash.
            using var mutex = new Mutex(false, @"Local\MeldeRia-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(layout.GameRoot.ToUpperInvariant()))).Substring(0, 24));
            // WaitOne(0) does not block, and an abandoned mutex still counts as acquired.
            var locked = false; try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("The game launcher is already preparing this folder. Please wait.");
            try
            {
                Validate(layout);
                if (options.ValidateOnly) { Console.WriteLine(JsonSerializer.Serialize(new { ok = true, validated = true, layout.GameRoot, Helper = layout.Helper, Mumble = layout.Mumble, Settings = layout.Settings })); return 0; }
                Prepare(layout);
                PrepareVoice(layout);
                if (options.PrepareOnly) { Console.WriteLine(JsonSerializer.Serialize(new { ok = true, prepared = true, Settings = layout.Settings })); return 0; }
                var result = Launch(layout, options.VoiceOnly);
                Console.WriteLine(JsonSerializer.Serialize(new { ok = true, result }));
                return 0;
            }
            finally { if (locked) mutex.ReleaseMutex(); }
        }
        catch (Exception ex)
        {
            // Messages are shown only for these exception types; any other error gets the fixed
            // extraction hint.
            var safe = ex is InvalidDataException or FileNotFoundException or IOException
                ? ex.Message
                : "Check that the whole package was extracted into a writable local folder.";
            Console.Error.WriteLine("Galnolio Crown could not start: " + safe);
            // 0x10 is the Win32 error icon with a single OK button.
            if (!scriptMode) MessageBoxW(IntPtr.Zero, "Galnolio Crown could not start.\n\n" + safe, "Galnolio Crown", 0x10);
            return 1;
        }
    }
}
