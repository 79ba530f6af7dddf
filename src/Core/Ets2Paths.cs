/*
 * Resolves the folders and files of the selected game, ETS2 or ATS. A user override always wins
 * over detection, and Pick treats a blank override as unset. Game folder detection searches the
 * Steam libraries found in the registry and in libraryfolders.vdf, then two fixed fallbacks. The
 * result is cached per game id under a lock, and changing Game clears that cache. The class also
 * lists player profiles, checks whether the game runs through the process list and Steam's
 * registry values, and supplies the launcher's data folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ConvoyLauncher.Core;

/// <summary>Findet Docs-Verzeichnis, Spielordner und Profile von ETS2 / ATS.</summary>
public static class Ets2Paths
{
    /// <summary>Gewähltes Spiel. Mit dem Wechsel sind die Erkennungen im Speicher alt.</summary>
    public static GameInfo Game
    {
        get => _game;
        // The cache is cleared only on a real change, so setting the same game again keeps earlier
        // detections.
        set { if (_game != value) { _game = value; ResetDetection(); } }
    }
    private static GameInfo _game = Games.Ets2;

    public static uint AppId => Game.AppId;
    private static string GameFolderName => Game.FolderName;
    private static string ExeFile => Game.ExeName + ".exe";

    /// <summary>Vom Nutzer gewähltes Userdata-Verzeichnis (…/Euro Truck Simulator 2); null = automatisch.</summary>
    public static string? RootOverride { get; set; }
    /// <summary>Vom Nutzer gewählter Spielordner (der mit bin/win_x64); null = automatisch.</summary>
    public static string? GameDirOverride { get; set; }

    public static string DefaultRoot => DefaultRootFor(Game);

    public static string DefaultRootFor(GameInfo game) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), game.FolderName);

    public static string ModDirIn(string root) => Path.Combine(root, "mod");

    /// <summary>Userdata-Verzeichnis, übersteuerbar.</summary>
    public static string Root => Pick(RootOverride) ?? DefaultRoot;

    /// <summary>
    /// Built from Root, so it follows RootOverride.
    /// </summary>
    public static string ModDir => ModDirIn(Root);

    /// <summary>Automatisch erkannter Spielordner des gewählten Spiels.</summary>
    public static string? DefaultGameDir => DetectGameDir(Game);

    /// <summary>Erkannter Spielordner, je Spiel zwischengespeichert.</summary>
    public static string? DetectGameDir(GameInfo game)
    {
        // The lock guards the shared dictionary. A null result is cached too, so a failed search
        // isn't repeated until ResetDetection runs.
        lock (_detected)
            return _detected.TryGetValue(game.Id, out var dir) ? dir : _detected[game.Id] = FindGameDir(game);
    }

    public static string? GameDir => Pick(GameDirOverride) ?? DefaultGameDir;

    /// <summary>
    /// Null when no game folder is known or the folder has no executable under bin/win_x64.
    /// </summary>
    public static string? GameExe => GameDir is { } g && File.Exists(Path.Combine(g, "bin", "win_x64", ExeFile))
        ? Path.Combine(g, "bin", "win_x64", ExeFile) : null;

    public static bool IsGameDir(string dir) => IsGameDirFor(Game, dir);

    /// <summary>
    /// A folder counts as the game folder only if the executable sits under bin/win_x64.
    /// </summary>
    public static bool IsGameDirFor(GameInfo game, string dir) =>
        File.Exists(Path.Combine(dir, "bin", "win_x64", game.ExeName + ".exe"));

    public static string? PluginDir => GameDir is { } g ? PluginDirIn(g) : null;

    public static string PluginDirIn(string gameDir) => Path.Combine(gameDir, "bin", "win_x64", "plugins");

    public static string DataDir
    {
        get
        {
            // CreateDirectory does nothing when the folder already exists, so each read is cheap
            // and always returns an existing path.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConvoyLauncher");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Returns the trimmed text, or null for null, empty or whitespace.
    /// </summary>
    private static string? Pick(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Läuft das ausgewählte Spiel?</summary>
    public static bool IsGameRunning() => Process.GetProcessesByName(Game.ExeName).Length > 0;

    /// <summary>Steams eigene Sicht (RunningAppID).</summary>
    public static bool SteamReportsGameRunning()
    {
        try
        {
            using var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // A missing key or value counts as 0. A value that won't convert throws and ends in
            // the catch, which returns false.
            if (Convert.ToUInt32(steam?.GetValue("RunningAppID") ?? 0) == AppId) return true;
            using var apps = Registry.CurrentUser.OpenSubKey($@"Software\Valve\Steam\Apps\{AppId}");
            // Falls back to the per-app Running flag, where 1 means running.
            return Convert.ToInt32(apps?.GetValue("Running") ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>Alle lokalen Spielerprofile, neuestes zuerst.</summary>
    public static List<ProfileInfo> FindProfiles() => FindProfiles(Root);

    public static List<ProfileInfo> FindProfiles(string root)
    {
        var list = new List<ProfileInfo>();
        // Profiles in "profiles" are marked local, and those in "steam_profiles" are marked as
        // Steam Cloud.
        foreach (var (sub, cloud) in new[] { ("profiles", false), ("steam_profiles", true) })
        {
            var dir = Path.Combine(root, sub);
            if (!Directory.Exists(dir)) continue;
            foreach (var d in Directory.GetDirectories(dir))
            {
                var sii = Path.Combine(d, "profile.sii");
                // Only folders that hold a profile.sii count; the write time of that file becomes
                // LastUsed.
                if (File.Exists(sii))
                    list.Add(new ProfileInfo(DecodeHexName(Path.GetFileName(d)), sii, cloud, File.GetLastWriteTime(sii)));
            }
        }
        return list.OrderByDescending(p => p.LastUsed).ToList();
    }

    private static string DecodeHexName(string hex)
    {
        // Folder names are read as hex-encoded UTF-8; a name that isn't valid hex is returned
        // unchanged.
        try { return Encoding.UTF8.GetString(Convert.FromHexString(hex)); }
        catch { return hex; }
    }

    public static string? SteamDir
    {
        get
        {
            // Tries the user key, then the 32-bit and the native machine keys; the first value
            // naming an existing folder wins.
            foreach (var (hive, key, value) in new (RegistryKey, string, string)[]
            {
                (Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
                (Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"),
            })
            {
                try
                {
                    using var k = hive.OpenSubKey(key);
                    if (k?.GetValue(value) is string p && Directory.Exists(p))
                        return Path.GetFullPath(p.Replace('/', '\\'));
                }
                catch { }
            }
            return null;
        }
    }

    public static List<string> SteamLibraries()
    {
        var libs = new List<string>();
        var steam = SteamDir;
        // Without Steam the list is empty, and FindGameDir goes straight to its fallbacks.
        if (steam == null) return libs;
        libs.Add(steam);
        try
        {
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                {
                    // Collapses the doubled backslashes stored in the VDF text into single ones.
                    var p = m.Groups[1].Value.Replace("\\\\", "\\");
                    // Keeps only existing folders and skips duplicates, ignoring case.
                    if (Directory.Exists(p) && !libs.Contains(p, StringComparer.OrdinalIgnoreCase)) libs.Add(p);
                }
        }
        catch { }
        return libs;
    }

    private static string? FindGameDir(GameInfo game)
    {
        foreach (var lib in SteamLibraries())
        {
            var p = Path.Combine(lib, "steamapps", "common", game.FolderName);
            if (IsGameDirFor(game, p)) return p;
        }
        // Checked only when no Steam library holds the game.
        string[] fallbacks =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "common", game.FolderName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), game.FolderName),
        ];
        foreach (var p in fallbacks)
            if (IsGameDirFor(game, p)) return p;
        return null;
    }

    /// <summary>Gemeldete Erkennungen verwerfen – sie hängen am gewählten Spiel.</summary>
    public static void ResetDetection()
    {
        lock (_detected) _detected.Clear();
    }

    /// <summary>Eine Erkennung je Spiel.</summary>
    private static readonly Dictionary<string, string?> _detected = [];
}

/// <summary>
/// ToString adds a Steam Cloud suffix to cloud profiles, so both kinds can be told apart by text.
/// </summary>
public record ProfileInfo(string Name, string SiiPath, bool IsCloud, DateTime LastUsed)
{
    public override string ToString() => IsCloud ? Name + " (Steam Cloud)" : Name;
}
