using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ConvoyLauncher.Core;

/// <summary>
/// SHA-256 der Dateien, je Pfad mit Länge und Schreibzeit gemerkt (hashes.json im Datenordner):
/// eine unveränderte Datei wird nicht noch einmal gelesen.
/// </summary>
public class HashCache
{
    public record Entry(long Length, DateTime Written, string Hash);

    private readonly ConcurrentDictionary<string, Entry> _entries;

    private HashCache(IDictionary<string, Entry> entries) =>
        _entries = new(entries, StringComparer.OrdinalIgnoreCase);

    private static string FilePath => Path.Combine(Ets2Paths.DataDir, "hashes.json");

    /// <summary>Eine fehlende oder kaputte Datei ergibt einen leeren Cache.</summary>
    public static HashCache Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return new(JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? []);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return new(new Dictionary<string, Entry>());
    }

    /// <summary>Der gemerkte Hash, solange Länge und Schreibzeit noch stimmen; sonst null.</summary>
    public string? TryGet(FileInfo fi)
    {
        fi.Refresh();
        return fi.Exists && _entries.TryGetValue(fi.FullName, out var e) && e.Length == fi.Length && e.Written == fi.LastWriteTimeUtc
            ? e.Hash : null;
    }

    public void Put(FileInfo fi, string hash)
    {
        fi.Refresh();
        _entries[fi.FullName] = new(fi.Length, fi.LastWriteTimeUtc, hash);
    }

    /// <summary>Aus dem Cache, sonst gelesen und gemerkt; <c>progress</c> in der Spanne 0–1.</summary>
    public async Task<string> GetHashAsync(FileInfo fi, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (TryGet(fi) is { } known) return known;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var s = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true))
        {
            var buf = new byte[1 << 16];
            long done = 0;
            int n;
            while ((n = await s.ReadAsync(buf, ct)) > 0)
            {
                sha.AppendData(buf, 0, n);
                done += n;
                progress?.Report((double)done / Math.Max(1, s.Length));
            }
        }
        var hash = Convert.ToHexStringLower(sha.GetHashAndReset());
        Put(fi, hash);
        return hash;
    }

    public void Save()
    {
        lock (_entries)
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new SortedDictionary<string, Entry>(_entries)));
    }
}
