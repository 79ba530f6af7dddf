using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ConvoyLauncher.Core;

public enum SiiFormat { Text, Binary, Encrypted, Unknown }

/// <summary>
/// Lesen der .sii-Dateien im ATS-Profil.
///
/// ATS speichert je nach Einstellung ("g_save_format" in config.cfg) im Text-
/// (SiiN) oder im binaeren Format (BSII), manche Dateien zusaetzlich mit
/// ScsC verschluesselt. Veraenderbar sind so nur Profile, die als Text vorliegen.
/// </summary>
public static class SiiFile
{
    // Fester AES-Schlüssel der ScsC-verschlüsselten Dateien
    private static readonly byte[] Key = new byte[32];

    public static (SiiFormat Format, string? Text) Read(string path)
    {
        var data = File.ReadAllBytes(path);
        // Decryption comes first, since the decrypted data is then checked for the text or binary
        // format.
        if (HasMagic(data, "ScsC")) data = Decrypt(data);
        if (HasMagic(data, "SiiN")) return (SiiFormat.Text, Encoding.UTF8.GetString(data));
        if (HasMagic(data, "BSII")) return (SiiFormat.Binary, null);
        return (SiiFormat.Unknown, null);
    }

    private static bool HasMagic(byte[] d, string magic) =>
        d.Length >= 4 && Encoding.ASCII.GetString(d, 0, 4) == magic;

    private static byte[] Decrypt(byte[] d)
    {
        // Layout read here: IV at bytes 36–51, uncompressed length at 52–55, ciphertext from byte
        // 56 to the end.
        var iv = d.AsSpan(36, 16).ToArray();
        var rawLen = BitConverter.ToInt32(d, 52);
        using var aes = Aes.Create();
        aes.Key = Key;
        using var raw = new ZLibStream(
            new MemoryStream(aes.DecryptCbc(d.AsSpan(56), iv, PaddingMode.PKCS7)),
            CompressionMode.Decompress);
        // The stored length only presizes the buffer. The output is whatever the stream yields.
        var output = new MemoryStream(rawLen);
        raw.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>in ATS-sii-Strings ist nur 7-Bit-ASCII sicher darstellbar</summary>
    public static string Escape(string s)
    {
        var sb = new StringBuilder();
        // Escapes per UTF-8 byte, so ü becomes \xc3\xbc. Quotes and backslashes get a backslash
        // prefix.
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            if (b == '"' || b == '\\') sb.Append('\\').Append((char)b);
            else if (b < 32 || b >= 127) sb.Append($"\\x{b:x2}");
            else sb.Append((char)b);
        }
        return sb.ToString();
    }
}
