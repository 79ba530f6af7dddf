using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace ConvoyLauncher.Core;

/// <summary>Version des laufenden Launchers und sein Update über das Panel.</summary>
public static class Updater
{
    /// <summary>Die Version aus dem Build (Version in ConvoyLauncher.csproj), z. B. "0.1.0".</summary>
    public static Version Current { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public static string CurrentText => Current.ToString(3);

    /// <summary>Ist diese Version neuer als die laufende (oder <c>than</c>)? Verglichen wird Zahl für Zahl; eine unlesbare Version ist nie neuer.</summary>
    public static bool IsNewer(string? version, Version? than = null) =>
        Version.TryParse(version, out var v) && Full(v) > Full(than ?? Current);

    /// <summary>Fehlende Stellen zählen als 0, damit "0.1.0" gleich 0.1.0.0 ist.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    private static string Exe => Environment.ProcessPath ?? throw new InvalidOperationException("Launcher-Pfad unbekannt.");

    /// <summary>
    /// Lädt die neue EXE neben die laufende (Größe und SHA-256 geprüft), tauscht sie aus und startet sie.
    /// Windows erlaubt das Umbenennen der laufenden Datei; der Aufrufer beendet danach diesen Launcher.
    /// </summary>
    public static async Task UpdateAsync(HttpClient http, LauncherRelease release, IProgress<long>? progress, CancellationToken ct)
    {
        var exe = Exe;
        var fresh = exe + ".new";
        await Downloader.FetchAsync(http, release.Url, fresh, release.Size, release.Sha256, "Launcher " + release.Version, progress, ct);
        File.Move(exe, exe + ".old", true);
        File.Move(fresh, exe);
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    /// <summary>Räumt beim Start auf, was ein Austausch hinterlassen hat.</summary>
    public static void CleanUp()
    {
        try { File.Delete(Exe + ".old"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }
}
