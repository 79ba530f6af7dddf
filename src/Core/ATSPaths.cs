using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ConvoyLauncher.Core;

/// <summary>Where the game's important folders are.</summary>
public static class ATSPaths
{
    public const uint AppId = 270880;    // American Truck Simulator — used to ask Steam whether the game is running
    private const string GameFolderName = "American Truck Simulator";
    private static string? _detectedGameDir;
    private static bool _gameDirSearched;

    /// <summary>Optional replacement for the default documents folder.</summary>
    public static string? RootOverride { get; set; }

    // Optional per-category paths. null / empty = use the default below.
    public static string? ModDirOverride { get; set; }     // the `mod` folder mods are synced into
    public static string? GameDirOverride { get; set; }    // American Truck Simulator itself
    public static string? PluginDirOverride { get; set; }  // native plugins (amtrucks plugins folder)

    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), GameFolderName);
    /// <summary>
    /// Pick trims the override and treats a whitespace-only one as unset.
    /// </summary>
    public static string Root => Pick(RootOverride) ?? DefaultRoot;

    /// <summary>
    /// The default mod folder follows Root, so a root override moves it too unless ModDirOverride
    /// is set.
    /// </summary>
    public static string DefaultModDir => Path.Combine(Root, "mod");
    public static string ModDir => Pick(ModDirOverride) ?? DefaultModDir;

    public static string? DefaultGameDir
    {
        // The search result, null included, is cached until ResetDetection, so the registry and
        // library scan run at most once per reset.
        get { if (!_gameDirSearched) { _detectedGameDir = FindGameDir(); _gameDirSearched = true; } return _detectedGameDir; }
    }
    public static string? GameDir => Pick(GameDirOverride) ?? DefaultGameDir;       // root of American Truck Simulator
    /// <summary>
    /// Null when the folder lacks the executable, even if GameDir is set.
    /// </summary>
    public static string? GameExe => GameDir is { } d && File.Exists(Path.Combine(d, "bin", "win_x64", "amtrucks.exe"))
        ? Path.Combine(d, "bin", "win_x64", "amtrucks.exe") : null;
    /// <summary>
    /// Follows GameDir, so a game folder override also moves the default plugins folder.
    /// </summary>
    public static string? DefaultPluginDir => GameDir is { } d ? Path.Combine(d, "bin", "win_x64", "plugins") : null;
    public static string? PluginDir => Pick(PluginDirOverride) ?? DefaultPluginDir;

    /// <summary>The plugins folder under a given game directory.</summary>
    public static string PluginDirIn(string gameDir) => Path.Combine(gameDir, "bin", "win_x64", "plugins");

    public static string DataDir
    {
        get
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConvoyLauncher");
            // The folder is created on every read, so callers can write into it straight away.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    private static string? Pick(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>True if any American Truck Simulator process is running.</summary>
    public static bool IsGameRunning() => Process.GetProcessesByName("amtrucks").Length > 0;

    /// <summary>Asks Steam through the registry whether the game is running,
    /// no matter which process started it.</summary>
    public static bool SteamReportsGameRunning()
    {
        const string subKey = @"Software\Valve\Steam";
        try
        {
            using var steam = Registry.CurrentUser.OpenSubKey(subKey);
            // A missing value becomes 0. A value that won't convert throws, and the catch below
            // turns that into false.
            if (Convert.ToUInt32(steam?.GetValue("RunningAppID") ?? 0) == AppId) return true;
            using var app = Registry.CurrentUser.OpenSubKey(subKey + $@"\Apps\{AppId}");
            return Convert.ToInt32(app?.GetValue("Running") ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>Saved profiles — local ones under `profiles`, Steam Cloud ones under `steam_profiles`.
    /// Folder name is the profile name, hex-encoded UTF-8.</summary>
    public static List<ProfileInfo> FindProfiles()
    {
        var found = new List<ProfileInfo>();
        foreach (var (dir, cloud) in new[] { ("profiles", false), ("steam_profiles", true) })
        {
            var p = Path.Combine(Root, dir);
            if (!Directory.Exists(p)) continue;
            foreach (var d in Directory.GetDirectories(p))
            {
                var sii = Path.Combine(d, "profile.sii");
                if (!File.Exists(sii)) continue;
                // LastUsed is profile.sii's write time, which drives the newest-first order below.
                found.Add(new ProfileInfo(DecodeHexName(Path.GetFileName(d)), sii, cloud, File.GetLastWriteTime(sii)));
            }
        }
        return found.OrderByDescending(p => p.LastUsed).ToList();
    }

    private static string DecodeHexName(string hex)
    {
        // A folder name that isn't valid hex is returned unchanged.
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromHexString(hex)); }
        catch { return hex; }
    }

    /// <summary>Steam's install folder from the registry, or null.</summary>
    public static string? SteamDir
    {
        get
        {
            // Keys are tried in this order, and the first value that names an existing folder
            // wins. A key that throws is skipped.
            foreach (var (hive, key, value) in new[]
            {
                (Registry.CurrentUser,  @"Software\Valve\Steam",              "SteamPath"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam",   "InstallPath"),
                (Registry.LocalMachine, @"SOFTWARE\Valve\Steam",              "InstallPath"),
            })
                try
                {
                    using var k = hive.OpenSubKey(key);
                    if (k?.GetValue(value) is string s && Directory.Exists(s))
                        return Path.GetFullPath(s.Replace('/', '\\'));
                }
                catch { }
            return null;
        }
    }

    /// <summary>Every Steam library folder on this machine, primary first.</summary>
    public static List<string> SteamLibraries()
    {
        var libs = new List<string>();
        var steam = SteamDir;
        if (steam == null) return libs;
        libs.Add(steam);
        try
        {
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                {
                    // The vdf file escapes backslashes as "\\". A folder already listed, compared
                    // ignoring case, is not added twice.
                    var p = m.Groups[1].Value.Replace(@"\\", @"\");
                    if (Directory.Exists(p) && !libs.Contains(p, StringComparer.OrdinalIgnoreCase)) libs.Add(p);
                }
        }
        catch { }
        return libs;
    }

    private static string? FindGameDir()
    {
        foreach (var lib in SteamLibraries())
        {
            var candidate = Path.Combine(lib, "steamapps", "common", GameFolderName);
            if (File.Exists(Path.Combine(candidate, "bin", "win_x64", "amtrucks.exe"))) return candidate;
        }
        // These fixed guesses are only tried when no Steam library holds the executable.
        foreach (var guess in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "common", GameFolderName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), GameFolderName),
        })
            if (File.Exists(Path.Combine(guess, "bin", "win_x64", "amtrucks.exe"))) return guess;
        return null;
    }

    /// <summary>
    /// Only the flag is cleared. The next DefaultGameDir read searches again and replaces the
    /// cached value.
    /// </summary>
    public static void ResetDetection() => _gameDirSearched = false;
}

/// <summary>A saved game profile — one folder found under American Truck Simulator.</summary>
public record ProfileInfo(string Name, string SiiPath, bool IsCloud, DateTime LastUsed)
{
    public override string ToString() => IsCloud ? $"{Name} (Steam Cloud)" : Name;
}
