using System.IO;
using System.Reflection;
using System.Text.Json;

namespace ConvoyLauncher.Core;

// launcher.config.json liegt entweder als Datei neben der EXE oder ist eingebettet;
// die Datei neben der EXE hat Vorrang.
public class LauncherConfig
{
    public string? PanelUrl { get; set; }
    public string? LauncherKey { get; set; }
    public bool AllowPanelChange { get; set; }
    /// <summary>
    /// Stays 30 when the JSON omits the value.
    /// </summary>
    public int UpdateCheckMinutes { get; set; } = 30;
    // Überschreibt den Standard-Anzeigenamen, wenn gesetzt und nicht leer
    public string? AppName { get; set; }

    public bool HasPanel => !string.IsNullOrWhiteSpace(PanelUrl);

    /// <summary>
    /// Read once on first access, so config changes take effect only after a restart.
    /// </summary>
    public static LauncherConfig Current { get; } = Load();

    static LauncherConfig Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "launcher.config.json");
            if (File.Exists(path)) return Parse(File.ReadAllText(path));
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.config.json");
            if (s != null) return Parse(new StreamReader(s).ReadToEnd());
        }
        catch { }
        // Reached when no config exists or reading fails. A broken file beside the exe lands here
        // too and does not fall back to the embedded one.
        return new LauncherConfig { AllowPanelChange = true };
    }

    // lässt Kommentare und nachgestellte Kommas zu, damit die ausgelieferte Datei
    // einen kommentierten Beispieltext behalten kann.
    static LauncherConfig Parse(string json) => JsonSerializer.Deserialize<LauncherConfig>(json,
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? new LauncherConfig();
}
