/*
 * Brings the server manifest's plugin DLLs into the game's plugin folder and keeps a lasting
 * record of which ones the launcher put there. InstallAsync downloads every plugin into a fresh
 * staging folder and then copies the whole batch in one step. When a direct copy lacks write
 * rights, it falls back to a single elevated run of the launcher itself, and RemoveAsync deletes
 * files the same way. Each successful install or removal updates the hash cache and
 * InstalledPlugins, whose JSON list lets FindUnused pick out plugins no cached manifest needs
 * while leaving other files alone.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace ConvoyLauncher.Core;

/// <summary>
/// Installiert die Server-Plugins in den Plugin-Ordner des Spiels
/// <c>bin\win_x64\plugins\</c>. Kontrolle läuft über Größe und SHA-256.
/// </summary>
public class PluginSync(HttpClient http, HashCache cache)
{
    /// <summary>Plugin-Ordner des Spiels (<c>bin\win_x64\plugins\</c>).</summary>
    public static string? Dir => Ets2Paths.PluginDir;

    /// <summary>
    /// Der Plugin-Dateiname aus dem Manifest — defensiv gegen path traversal,
    /// und nur <c>.dll</c> (defence in depth, unabhängig von der Manifest-Signatur).
    /// </summary>
    public static string SafeName(ManifestPlugin p)
    {
        // A null File becomes an empty name and is rejected below.
        var name = Path.GetFileName(p.File ?? "");
        // Comparing with the raw manifest value rejects any directory part: "sub\x.dll" yields
        // "x.dll", which differs, so it throws instead of building a path outside the plugin
        // folder.
        if (name.Length == 0 || name != p.File
            || !name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Ungültiger Plugin-Name im Manifest: {p.File}");
        return name;
    }

    /// <summary>
    /// Zielpfad eines Plugins — nur für Dateien innerhalb des Plugin-Ordners, keine
    /// beliebigen (auch absoluten) Manifest-Pfade.
    /// </summary>
    public static string? TargetPath(ManifestPlugin p) =>
        Dir is { } d ? Path.Combine(d, SafeName(p)) : null;

    /// <summary>
    /// Schneller Dateizustand des Plugins anhand von Größe, Hash und Cache;
    /// ohne Plugin-Ordner gilt es als fehlend.
    /// </summary>
    public FileState QuickState(ManifestPlugin p) =>
        TargetPath(p) is { } t
            ? LocalModSync.QuickState(new FileInfo(t), p.Size, p.Sha256, cache)
            : FileState.Missing;

    /// <summary>
    /// Ist das Plugin in der richtigen Version vorhanden? Ohne Hash nur die Größe;
    /// mit Hash über den Hash-Cache.
    /// </summary>
    public async Task<bool> IsUpToDateAsync(ManifestPlugin p, CancellationToken ct)
    {
        // Without a known plugin folder nothing counts as current, so callers take the install
        // path.
        if (TargetPath(p) is not { } path) return false;
        var info = new FileInfo(path);
        // The size check runs first because it is cheap, and a mismatch avoids hashing entirely.
        if (!info.Exists || (p.Size is { } sz && info.Length != sz)) return false;

        // With no hash in the manifest, a matching size counts as current, or mere existence when
        // no size is given either.
        if (string.IsNullOrEmpty(p.Sha256)) return true;

        // The hash comes through the shared cache, so an unchanged file need not be reread on
        // every check.
        var hash = await cache.GetHashAsync(info, null, ct);
        return hash.Equals(p.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lädt alle Plugins nach und kopiert sie an einem Stück — falls nötig mit einer
    /// einzigen Windows-Admin-Abfrage für den ganzen Block.
    /// </summary>
    public async Task InstallAsync(
        IReadOnlyList<ManifestPlugin> plugins, IProgress<long>? progress, CancellationToken ct)
    {
        // An empty list returns before the plugin folder is required, so it never throws for a
        // missing game folder.
        if (plugins.Count == 0) return;
        var dir = Dir ?? throw new InvalidOperationException(
            "Der ETS2-Spielordner wurde nicht gefunden. Bitte in den Einstellungen " +
            "unter „Spielordner“ auswählen.");

        var staging = Path.Combine(Ets2Paths.DataDir, "plugin-staging");
        // The folder is wiped first because CopyFiles copies every file in it, and leftovers from
        // an aborted run would otherwise be installed too.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        // Downloads (Fortschritt summiert über alle Plugins)…
        var before = 0L;
        // Keyed by safe file name, so a duplicate manifest entry keeps only its last hash.
        var hashes = new Dictionary<string, string>();
        foreach (var p in plugins)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(p.Url)) throw new InvalidOperationException(
                $"Keine Quelle für Plugin „{p.Name}“.");
            var name = SafeName(p);
            // Each plugin's byte count is shifted by the total of earlier plugins: with sizes 100
            // and 50, the second plugin's first 20 bytes report as 120.
            var offset = before;
            hashes[name] = await Downloader.FetchAsync(http, p.Url, Path.Combine(staging, name),
                p.Size, p.Sha256, p.Name,
                progress is null ? null : new Progress<long>(b => progress.Report(offset + b)), ct);
            // When the manifest gives no size, the downloaded file's actual length feeds the
            // offset instead.
            before += p.Size ?? new FileInfo(Path.Combine(staging, name)).Length;
        }

        // …dann alle Dateien am Stück: zuerst direkt, nur bei fehlenden Rechten mit Admin.
        if (!TryCopy(staging, dir)) await CopyElevatedAsync(staging, dir);

        // Reached only after the copy succeeded, direct or elevated, since both failure paths
        // throw, so the cache and the installed list describe files actually in place.
        foreach (var (name, h) in hashes)
        {
            cache.Put(new FileInfo(Path.Combine(dir, name)), h);
            InstalledPlugins.Add(name);
        }
        // A cleanup failure is ignored because the plugins are already installed.
        try { Directory.Delete(staging, true); } catch { }
    }

    /// <summary>
    /// Löscht Launcher-Plugins — ohne Admin-Rechte direkt, nur die geschützten
    /// Dateien in einer einzigen Admin-Abfrage (wie beim Kopieren).
    /// </summary>
    public static async Task RemoveAsync(IReadOnlyList<FileInfo> files)
    {
        // Files are tried directly first, and only those refused for access are gathered for one
        // elevated request.
        var failed = new List<FileInfo>();
        foreach (var f in files)
            try { f.Delete(); InstalledPlugins.Remove(f.Name); }
            catch (UnauthorizedAccessException) { failed.Add(f); }   // evtl. unter „Programme"
        if (failed.Count == 0) return;

        // Paths are quoted with any trailing backslash removed, since a backslash before the
        // closing quote would escape it in Windows argument parsing.
        await RunElevatedAsync(
            "--delete-files " + string.Join(' ', failed.Select(f => Quote(f.FullName))));
        // These names leave the installed list only here, after the elevated run exited with code
        // zero; a failure throws first and keeps them recorded.
        foreach (var f in failed) InstalledPlugins.Remove(f.Name);
    }

    /// <summary>Hilfs-Kopie direkt. <c>false</c> nur bei fehlenden Schreibrechten.</summary>
    private static bool TryCopy(string from, string to)
    {
        // Returns false only for missing rights, which sends the caller to the elevated copy;
        // other errors propagate.
        try { CopyFiles(from, to); return true; }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException e) when (e.HResult == unchecked((int)0x80070020))
        {
            // This HResult is not retried elevated but surfaces as a message asking to close the
            // game.
            throw new IOException("Ein Plugin ist gerade in Benutzung. Bitte ETS2 beenden und erneut versuchen.");
        }
    }

    /// <summary>Kopiert alle Dateien aus einem Ordner in einen anderen (überschreibt).</summary>
    public static void CopyFiles(string from, string to)
    {
        // Creates the target in case it does not exist yet; existing files of the same name are
        // overwritten.
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
    }

    /// <summary>
    /// Kopiert alles in einem Rutsch per UAC-Abfrage über den Admin-Helfer.
    /// </summary>
    private static Task CopyElevatedAsync(string from, string to) =>
        RunElevatedAsync($"--copy-files {Quote(from)} {Quote(to)}");

    /// <summary>
    /// Führt den Launcher per UAC-Abfrage (<c>runas</c>) mit dem Admin-Helfer aus:
    /// <c>--copy-files</c> oder <c>--delete-files</c>.
    /// </summary>
    private static async Task RunElevatedAsync(string args)
    {
        // The elevated helper is this launcher's own executable, started with the operation's
        // arguments.
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Launcher-Pfad unbekannt.");
        Process? proc;
        try
        {
            // Shell execution is required for the runas verb, which brings up the UAC prompt.
            proc = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // This native error code is treated as a declined prompt and reported as a
            // cancellation rather than a failure.
            throw new OperationCanceledException(
                "Die Plugins brauchen Admin-Rechte, weil das Spiel unter „Programme“ liegt. " +
                "Die Abfrage wurde abgelehnt.");
        }
        if (proc is null) throw new InvalidOperationException(
            "Kopieren mit Admin-Rechten konnte nicht gestartet werden.");

        // The caller continues only once the helper has finished, and its exit code is the only
        // result checked; then the process handle is released.
        using (proc)
        {
            await proc.WaitForExitAsync();
            if (proc.ExitCode != 0) throw new IOException(
                "Die Plugins konnten nicht in den Spielordner kopiert werden. Läuft ETS2 noch?");
        }
    }

    /// <summary>Anführungszeichen-Wrapper für den Admin-Helfer — ohne abschließenden Backslash.</summary>
    private static string Quote(string s) => $"\"{s.TrimEnd('\\')}\"";
}

/// <summary>
/// Welche Launcher-Plugins installiert sind — unabhängig davon, welcher Server gerade
/// ausgewählt ist, damit dessen Plugins beim Serverwechsel nicht liegenbleiben.
/// </summary>
public static class InstalledPlugins
{
    /// <summary>
    /// One lock serializes all reads and read-modify-write cycles of the JSON file within the
    /// process.
    /// </summary>
    private static readonly object Lock = new();
    private static string FilePath => Path.Combine(Ets2Paths.DataDir, "installed_plugins.json");

    /// <summary>Gespeicherte Launcher-Plugins — jede Änderung persistiert.</summary>
    public static HashSet<string> Load(bool forChange = false)
    {
        // Each call rereads the file and returns a new set, so callers may change it without
        // touching the stored list.
        lock (Lock)
        {
            try
            {
                // Names are matched case-insensitively, like Windows file names.
                if (File.Exists(FilePath))
                    return new(System.Text.Json.JsonSerializer.Deserialize<List<string>>(
                        File.ReadAllText(FilePath)) ?? [],
                        StringComparer.OrdinalIgnoreCase);
            }
            catch when (!forChange) { /* korrupt — leer starten */ }
            // Before Change writes over it, an unreadable file is kept as .defekt; when even that
            // copy fails, the change fails and the file stays as it is.
            catch { File.Copy(FilePath, FilePath + ".defekt", true); }
            // A missing or unreadable file yields an empty set, so no plugin counts as
            // launcher-installed.
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void Add(string name) => Change(s => s.Add(name));
    public static void Remove(string name) => Change(s => s.Remove(name));

    private static void Change(Action<HashSet<string>> change)
    {
        lock (Lock)
        {
            // Load takes the same lock again, which a monitor lock allows on the same thread.
            var set = Load(forChange: true);
            change(set);
            // Sorted before writing so the file content does not depend on set order.
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(
                set.OrderBy(x => x)));
        }
    }

    /// <summary>
    /// Gespeicherte Launcher-Plugins, die kein Server im Cache mehr braucht — sie
    /// werden beim Serverwechsel aufgeräumt. Von anderen Addons angelegte Dateien
    /// bleiben unberührt.
    /// </summary>
    public static List<FileInfo> FindUnused(IEnumerable<Manifest> manifests)
    {
        // Without a plugin folder nothing can be located, so nothing is reported.
        if (PluginSync.Dir is not { } dir) return [];
        // Collects every plugin file name from all given manifests, so a plugin stays if any
        // server still lists it.
        var needed = new HashSet<string>(
            manifests.SelectMany(m => m.Plugins).Select(p => p.File),
            StringComparer.OrdinalIgnoreCase);
        // Only names from the recorded list are candidates, and only those whose file still exists
        // are returned.
        return Load()
            .Where(f => !needed.Contains(f))
            .Select(f => new FileInfo(Path.Combine(dir, f)))
            .Where(fi => fi.Exists)
            .ToList();
    }
}
