using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace ConvoyLauncher.Core;

/// <summary>
/// Holt eine Datei von einer http(s)-Adresse oder kopiert sie von einem lokalen oder Netzwerkpfad.
/// Geschrieben wird in eine .part-Datei; das Ziel wird nur ersetzt, wenn Größe und SHA-256 stimmen.
/// </summary>
public static class Downloader
{
    /// <summary>Gibt den SHA-256 (hex) der geholten Datei zurück; <c>progress</c> meldet die Bytes bisher.</summary>
    public static async Task<string> FetchAsync(HttpClient http, string url, string target, long? size, string? sha256,
        string name, IProgress<long>? progress, CancellationToken ct)
    {
        var part = target + ".part";
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            await using (var src = await OpenAsync(http, url, name, ct))
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
            {
                var buf = new byte[1 << 16];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    hash.AppendData(buf, 0, n);
                    done += n;
                    progress?.Report(done);
                }
            }
            if (size is { } s && done != s)
                throw new InvalidDataException($"„{name}“ ist unvollständig oder falsch: {done} statt {s} Bytes.");
            var hex = Convert.ToHexStringLower(hash.GetHashAndReset());
            if (!string.IsNullOrEmpty(sha256) && !hex.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"„{name}“ ist beschädigt: die Prüfsumme stimmt nicht.");
            File.Move(part, target, true);
            return hex;
        }
        finally
        {
            try { File.Delete(part); } catch (IOException) { }
        }
    }

    private static async Task<Stream> OpenAsync(HttpClient http, string url, string name, CancellationToken ct)
    {
        if (!LocalModSync.IsHttp(url)) return new FileStream(url, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            resp.Dispose();
            throw new HttpRequestException($"„{name}“ konnte nicht geladen werden: HTTP {(int)resp.StatusCode}.");
        }
        return await resp.Content.ReadAsStreamAsync(ct);
    }
}
