using System.Text.Json;

namespace ConvoyLauncher.Core;

/// <summary>Was ein Server braucht: seine Mods in Ladereihenfolge, seine Plugins und das Beitritts-Passwort.</summary>
public class Manifest
{
    /// <summary>Mit diesen Optionen wird jede Antwort des Panels gelesen (camelCase, Groß-/Kleinschreibung egal).</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public List<ManifestMod> Mods { get; set; } = [];
    public List<ManifestPlugin> Plugins { get; set; } = [];
    public string? Password { get; set; }
}

/// <summary>Ein Mod des Servers: lokal (Url = Quelle), aus dem Workshop (WorkshopId) oder extern (Bundle, Url = offizielle Seite).</summary>
public class ManifestMod
{
    /// <summary>Paketname, wie ihn profile.sii in active_mods führt.</summary>
    public string Package { get; set; } = "";
    public string Name { get; set; } = "";
    public string FileName { get; set; } = "";
    public string? Url { get; set; }
    public long? Size { get; set; }
    public string? Sha256 { get; set; }
    public ulong? WorkshopId { get; set; }
    public string? Bundle { get; set; }

    public bool IsWorkshop => WorkshopId is not null;
    public bool IsExternal => !IsWorkshop && !string.IsNullOrEmpty(Bundle);
}

/// <summary>Ein Plugin (DLL) für bin/win_x64/plugins.</summary>
public class ManifestPlugin
{
    public string Name { get; set; } = "";
    public string? File { get; set; }
    public string? Url { get; set; }
    public long? Size { get; set; }
    public string? Sha256 { get; set; }
}

/// <summary>Zustand einer Datei gegenüber dem Manifest, ohne zu hashen ermittelt.</summary>
public enum FileState { Missing, Outdated, Unverified, Ok }
