/*
 * Checks whether each manifest mod in the mod folder matches its expected size and SHA-256, and
 * fetches those that do not. The hash cache is loaded once per instance. IsUpToDateAsync may
 * compute missing hashes, QuickState only reads cached ones, and DownloadAsync stores the hash of
 * each fetched file, which persists only after SaveCache. Every completed download is recorded in
 * InstalledMods, which FindUnused later treats as launcher-owned.
 */
using System.IO;
using System.Net.Http;

namespace ConvoyLauncher.Core;

// Lädt die Mods aus dem Manifest in den Mod-Ordner; Integrität per SHA-256,
// bereits berechnete Hashes hält der HashCache vor.
public class LocalModSync(HttpClient http)
{
    readonly HashCache _cache = HashCache.Load();

    public HashCache Cache => _cache;

    /// <summary>
    /// Only the file name counts, so "maps/x.scs" lands as x.scs directly in ModDir.
    /// </summary>
    public string TargetPath(ManifestMod m) => Path.Combine(Ets2Paths.ModDir, Path.GetFileName(m.FileName));

    public async Task<bool> IsUpToDateAsync(ManifestMod m, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var fi = new FileInfo(TargetPath(m));
        // The cheap size check comes first, so a wrong length never triggers hashing.
        if (!fi.Exists || (m.Size is { } s && fi.Length != s)) return false;
        if (string.IsNullOrEmpty(m.Sha256)) return true; // ohne Hash genügt die Größe
        return (await _cache.GetHashAsync(fi, progress, ct)).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public FileState QuickState(ManifestMod m) => QuickState(new FileInfo(TargetPath(m)), m.Size, m.Sha256, _cache);

    public static FileState QuickState(FileInfo fi, long? size, string? sha, HashCache cache)
    {
        if (!fi.Exists) return FileState.Missing;
        if (size is { } s && fi.Length != s) return FileState.Outdated;
        if (string.IsNullOrEmpty(sha)) return FileState.Ok;
        // Never hashes: without a cached value the file is Unverified rather than checked.
        var h = cache.TryGet(fi);
        return h == null ? FileState.Unverified
            : h.Equals(sha, StringComparison.OrdinalIgnoreCase) ? FileState.Ok : FileState.Outdated;
    }

    public static bool IsHttp(string s) =>
        s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public async Task DownloadAsync(ManifestMod m, IProgress<long> progress, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(m.Url))
            throw new InvalidOperationException("Keine Quelle fuer '" + m.Name + "' im Manifest.");
        Directory.CreateDirectory(Ets2Paths.ModDir);
        var target = TargetPath(m);
        // Anything without an http or https prefix is treated as a file or network path.
        if (!IsHttp(m.Url))
        {
            // Lokale/Netzwerk-Quelle: Existenz prüfen; zeigt sie bereits auf die Zieldatei,
            // ist nichts zu tun
            if (!File.Exists(m.Url))
                throw new FileNotFoundException(
                    $"Quelle fuer '{m.Name}' nicht erreichbar: {m.Url}\nIst der Mod-Ordner bzw. die Netzwerkfreigabe von diesem PC aus erreichbar?");
            // A source that already is the target returns here, so it is neither fetched nor
            // recorded in InstalledMods.
            if (string.Equals(Path.GetFullPath(m.Url), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) return;
        }
        var hash = await Downloader.FetchAsync(http, m.Url, target, m.Size, m.Sha256, m.Name, progress, ct);
        // Hash direkt mitnehmen: Nach dem Download ist kein erneutes Hashen nötig
        _cache.Put(new FileInfo(target), hash);
        InstalledMods.Add(Path.GetFileName(m.FileName));
    }

    public void SaveCache() => _cache.Save();
}
