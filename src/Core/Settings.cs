using System;
using System.IO;
using System.Text.Json;

namespace ConvoyLauncher.Core;

public class Settings
{
    /// <summary>Basis-URL des Konvoi-Panels</summary>
    public string? PanelUrl { get; set; }
    public string? LauncherKey { get; set; }

    public string? ServerId { get; set; }

    /// <summary>Ausgewähltes ATS-Profil (Ordner mit profile.sii)</summary>
    public string? ProfilePath { get; set; }

    /// <summary>Dokumente-Ordner mit den Ordnern "profiles" und "mod"</summary>
    public string? DocumentsDir { get; set; }

    /// <summary>Mod-Ordner, falls er vom Standard abweicht</summary>
    public string? ModDir { get; set; }

    public string? GameDir { get; set; }

    public string? PluginDir { get; set; }

    public bool CloseAfterLaunch { get; set; }

    /// <summary>Dateien parallel herunterladen</summary>
    public int ParallelDownloads { get; set; } = 4;

    private static string FilePath => Path.Combine(ATSPaths.DataDir, "settings.json");

    public static Settings Load()
    {
        Settings s;
        try
        {
            // A missing or broken file falls back to defaults instead of failing start-up. A broken
            // one is first kept as settings.json.defekt, so the next Save does not lose it; only when
            // even that copy fails does start-up fail.
            s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (FileNotFoundException) { s = new Settings(); }
        catch (Exception) { File.Copy(FilePath, FilePath + ".defekt", true); s = new Settings(); }
        // A hand-edited value is forced into range, so 0 becomes 1 and 50 becomes 8.
        s.ParallelDownloads = Math.Clamp(s.ParallelDownloads, 1, 8);
        s.ApplyPaths();
        return s;
    }

    public void Save()
    {
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void ApplyPaths()
    {
        // The path properties don't forward their values, so ApplyPaths must run again after
        // changing one.
        ATSPaths.RootOverride = DocumentsDir;
        ATSPaths.ModDirOverride = ModDir;
        ATSPaths.GameDirOverride = GameDir;
        ATSPaths.PluginDirOverride = PluginDir;
    }
}
