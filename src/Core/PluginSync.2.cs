using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ConvoyLauncher.Core;

/// <summary>
/// Lädt die Plugins <c>bin/win_x64/plugins/</c> der Mods in den Konvoi-Spielordner.
/// ATS lädt sie nur von dort – die Mod-Datei allein reicht nicht.
///
/// Der Spielordner liegt u.U. unter Programme, ist also für normale Prozesse
/// schreibgeschützt. Erst wird direkt geschrieben, geht das nicht, läuft die
/// Kopie als einzelner Admin-Prozess (eine UAC-Abfrage für alle Plugins).
/// </summary>
public class PluginSync(HttpClient http, HashCache cache)
{
    public static string? Dir => ATSPaths.PluginDir;

    /// <summary>Dateiname prüfen – er wird im Admin-Prozess wiederverwendet,
    /// darf also keinen Pfad erlauben.</summary>
    public static string SafeName(ManifestPlugin p)
    {
        var name = Path.GetFileName(p.File ?? "");
        // The name must equal p.File exactly, so anything with a directory part, like "sub/x.dll",
        // is rejected. This keeps every file inside the staging and plugin folders.
        if (name.Length == 0 || name != p.File || !name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Ungültiger Plugin-Name im Manifest: {p.File}");
        return name;
    }

    public static string? TargetPath(ManifestPlugin p) => Dir is { } d ? Path.Combine(d, SafeName(p)) : null;

    /// <summary>Schnelle Prüfung: Datei da & Größe stimmt (ohne zu hashen)</summary>
    public FileState QuickState(ManifestPlugin p)
    {
        var path = TargetPath(p);
        return path is null ? FileState.Missing : LocalModSync.QuickState(new FileInfo(path), p.Size, p.Sha256, cache);
    }

    public async Task<bool> IsUpToDateAsync(ManifestPlugin p, CancellationToken ct)
    {
        var path = TargetPath(p);
        if (path is null) return false;
        var f = new FileInfo(path);
        // Without a manifest size, only existence is checked. Without a hash, a matching size
        // counts as up to date.
        if (!f.Exists || p.Size is { } s && f.Length != s) return false;
        if (string.IsNullOrEmpty(p.Sha256)) return true;
        return (await cache.GetHashAsync(f, ct: ct)).Equals(p.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public async Task InstallAsync(IReadOnlyList<ManifestPlugin> plugins,
        IProgress<long>? progress, CancellationToken ct)
    {
        if (plugins.Count == 0) return;
        var dir = Dir ?? throw new InvalidOperationException(
            "Der ATS-Spielordner wurde nicht gefunden. Bitte in den Einstellungen unter „Spielordner“ auswählen.");

        // Staging is wiped first so the single copy pass, direct or elevated, moves only this
        // batch's files and no leftovers from an aborted run.
        var staging = Path.Combine(ATSPaths.DataDir, "plugin-staging");
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        long before = 0;
        var hashes = new Dictionary<string, string>(); // Datei → Sha256
        foreach (var p in plugins)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(p.Url)) throw new InvalidOperationException($"Keine Quelle für Plugin „{p.Name}“.");
            var name = SafeName(p);
            // Progress is cumulative over all plugins. With plugins of 3 MB and 2 MB, being 1 MB
            // into the second reports 4 MB. The offset is copied per iteration because the
            // callback runs later.
            var offset = before;
            hashes[name] = await Downloader.FetchAsync(
                http, p.Url, Path.Combine(staging, name), p.Size, p.Sha256, p.Name,
                progress is null ? null : new Progress<long>(b => progress.Report(offset + b)), ct);
            // Falls back to the downloaded file's length when the manifest gives no size.
            before += p.Size ?? new FileInfo(Path.Combine(staging, name)).Length;
        }

        // Direct copy first. Only an access denial falls back to one elevated process for all
        // files.
        if (!TryCopy(staging, dir))
            await CopyElevatedAsync(staging, dir);

        // The hash cache and installed list are updated only after the copy succeeded, so a failed
        // or declined copy records nothing.
        foreach (var (name, hash) in hashes)
        {
            cache.Put(new FileInfo(Path.Combine(dir, name)), hash);
            InstalledPlugins.Add(name);
        }
        // A cleanup failure is ignored, since the next install wipes staging anyway.
        try { Directory.Delete(staging, true); } catch { }
    }

    /// <summary>
    /// Entfernt Plugins, für die es kein Mod mehr gibt. Liegt der Spielordner
    /// unter Programme, hilft nur ein Admin-Prozess.
    /// </summary>
    public static async Task RemoveAsync(IReadOnlyList<FileInfo> files)
    {
        var failed = new List<FileInfo>();
        foreach (var f in files)
        {
            // Only access denials are retried elevated. Any other error propagates and stops the
            // loop.
            try { f.Delete(); InstalledPlugins.Remove(f.Name); }
            catch (UnauthorizedAccessException) { failed.Add(f); }
        }
        if (failed.Count == 0) return;

        // All failed deletions go to one elevated process, so there is a single prompt.
        await RunElevatedAsync("--delete-files " + string.Join(' ', failed.Select(f => Quote(f.FullName))));
        foreach (var f in failed) InstalledPlugins.Remove(f.Name);
    }

    private static bool TryCopy(string from, string to)
    {
        try { CopyFiles(from, to); return true; }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException e) when (unchecked((uint)e.HResult) == 0x80070020) // „in Benutzung"
        {
            // A locked file is not retried elevated. It surfaces as a message to close ATS.
            throw new IOException("Ein Plugin ist gerade in Benutzung. Bitte ATS beenden und erneut versuchen.");
        }
    }

    /// <summary>Wird auch vom Admin-Prozess aufgerufen (ConvoyLauncher.exe --copy-files)</summary>
    public static void CopyFiles(string from, string to)
    {
        // Copies flat and overwrites. Subfolders of the source are ignored.
        Directory.CreateDirectory(to);
        foreach (var src in Directory.GetFiles(from))
            File.Copy(src, Path.Combine(to, Path.GetFileName(src)), overwrite: true);
    }

    private static Task CopyElevatedAsync(string from, string to) =>
        RunElevatedAsync("--copy-files " + Quote(from) + " " + Quote(to));

    private static async Task RunElevatedAsync(string args)
    {
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Launcher-Pfad unbekannt.");
        Process? p;
        try
        {
            // The runas verb needs UseShellExecute. It restarts the launcher itself with the copy
            // or delete arguments behind a UAC prompt.
            p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Mapped to a cancellation so callers handle the declined prompt like a user abort.
            throw new OperationCanceledException("Die Plugins brauchen Admin-Rechte, weil das Spiel unter „Programme“ liegt. Die Abfrage wurde abgelehnt.");
        }
        if (p is null) throw new InvalidOperationException("Kopieren mit Admin-Rechten konnte nicht gestartet werden.");
        // Disposed once its exit code is read, so the process handle is released.
        using (p)
        {
            await p.WaitForExitAsync();
            // The elevated process reports failure only through its exit code. Any nonzero code
            // counts as failed.
            if (p.ExitCode != 0)
                throw new IOException("Die Plugins konnten nicht in den Spielordner kopiert werden. Läuft ATS noch?");
        }
    }

    /// <summary>
    /// A trailing backslash is trimmed because \" would escape the closing quote: C:\Games\ becomes
    /// "C:\Games".
    /// </summary>
    private static string Quote(string s) => "\"" + s.TrimEnd('\\') + "\"";
}

/// <summary>
/// Welche Plugins der Launcher selbst installiert hat. Nötig, weil die Mods
/// in den Profilen liegen und alle Profile gleichzeitig gestartet werden –
/// sonst würde ein Profil die Plugins eines anderen entfernen.
/// </summary>
public static class InstalledPlugins
{
    private static string FilePath => Path.Combine(ATSPaths.DataDir, "installed_plugins.json");
    private static readonly object Lock = new();

    public static HashSet<string> Load(bool forChange = false)
    {
        lock (Lock)
        {
            try
            {
                // A missing or unreadable file counts as an empty set, so FindUnused then removes
                // nothing. Before Change writes over an unreadable file, it is kept as .defekt.
                if (File.Exists(FilePath))
                    return new HashSet<string>(
                        System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [],
                        StringComparer.OrdinalIgnoreCase);
            }
            catch when (!forChange) { }
            catch { File.Copy(FilePath, FilePath + ".defekt", true); }
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void Add(string name) => Change(s => s.Add(name));
    public static void Remove(string name) => Change(s => s.Remove(name));

    private static void Change(Action<HashSet<string>> change)
    {
        // Load and write happen under one lock so concurrent Add/Remove calls don't lose updates.
        // Load re-enters the same lock, which is allowed on the same thread.
        lock (Lock)
        {
            var s = Load(forChange: true);
            change(s);
            // Sorted to keep the file stable.
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(s.OrderBy(x => x)));
        }
    }

    // ── aufräumen ─────────────────────────────────────────────────────────

    public static List<FileInfo> FindUnused(IEnumerable<Manifest> manifests)
    {
        var dir = PluginSync.Dir;
        if (dir is null) return [];
        var needed = new HashSet<string>(
            manifests.SelectMany(m => m.Plugins).Select(p => p.File),
            StringComparer.OrdinalIgnoreCase);
        // Only names the launcher recorded are candidates, so plugins added by hand are never
        // removed.
        return Load().Where(f => !needed.Contains(f)).Select(f => new FileInfo(Path.Combine(dir, f)))
            .Where(fi => fi.Exists).ToList();
    }
}
