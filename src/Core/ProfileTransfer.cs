using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace ConvoyLauncher.Core;

/// <summary>
/// Einstellungen des Launchers, gespeichert als settings.json im Datenverzeichnis.
/// </summary>
public class Settings
{
    public bool CloseAfterLaunch { get; set; }

    public string? ReportName { get; set; }

    /// <summary>Gerade gewaehltes Spiel.</summary>
    public string Game { get; set; } = Games.Ets2.Id;

    /// <summary>Pfade je Spiel, nach Spiel-ID.</summary>
    public Dictionary<string, GameSettings> GameSettings { get; set; } = new();

    /// <summary>Anzahl paralleler Downloads (1 bis 8).</summary>
    public int ParallelDownloads { get; set; } = 4;

    public bool ShowJoinHelper { get; set; } = true;

    public string? PanelUrl { get; set; }

    public string? LauncherKey { get; set; }

    public string? ServerId { get; set; }

    /// <summary>Stabile Installations-ID (32 Hex-Zeichen). Wird beim ersten Laden erzeugt.</summary>
    public string? InstallId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProfilePath { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DocumentsDir { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ModDir { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? GameDir { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PluginDir { get; set; }

    private static string FilePath => Path.Combine(Ets2Paths.DataDir, "settings.json");

    public static Settings Load()
    {
        Settings s;
        try { s = System.Text.Json.JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (FileNotFoundException) { s = new(); }
        // Eine vorhandene, aber unlesbare Datei bleibt als settings.json.defekt erhalten, bevor die Standardwerte sie ueberschreiben; laesst sie sich nicht kopieren, scheitert der Start mit der Meldung.
        catch (Exception) { File.Copy(FilePath, FilePath + ".defekt", true); s = new(); }

        s.ParallelDownloads = Math.Clamp(s.ParallelDownloads, 1, 8);

        // Einmalig pro Installation. Wird beim ersten Start gespeichert; scheitert das Speichern, bekommt jeder Start eine neue ID, und dann zaehlt das Panel dieselbe Installation mehrfach.
        if (string.IsNullOrEmpty(s.InstallId))
        {
            s.InstallId = Guid.NewGuid().ToString("N");
            try { s.Save(); } catch (IOException) { }
        }
        PanelClient.InstallId = s.InstallId;

        // Eine aeltere settings.json haelt die Felder flach auf oberster Ebene; sie werden in die Einstellungen fuer ETS2 uebernommen.
        if ((s.ProfilePath ?? s.DocumentsDir ?? s.ModDir ?? s.GameDir ?? s.PluginDir) is not null)
        {
            var ets = s.For(Games.Ets2);
            ets.ProfilePath ??= s.ProfilePath;
            ets.DocumentsDir ??= s.DocumentsDir;
            ets.GameDir ??= s.GameDir;
            s.DocumentsDir = s.ProfilePath = s.ModDir = s.GameDir = s.PluginDir = null;
        }

        // ModDir und PluginDir werden nicht mehr verwendet.
        foreach (var gs in s.GameSettings.Values) { gs.PluginDir = null; gs.ModDir = null; }

        Ets2Paths.Game = Games.Get(s.Game);
        s.ApplyPaths();
        return s;
    }

    public void Save() => File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Zum Spiel wechseln und auf dessen Stamm umsteigen.</summary>
    public void SwitchGame(GameInfo game)
    {
        Game = game.Id;
        Ets2Paths.Game = game;
        ApplyPaths();
    }

    public GameSettings For(GameInfo game)
    {
        if (!GameSettings.TryGetValue(game.Id, out var s)) GameSettings[game.Id] = s = new();
        return s;
    }

    /// <summary>Stamm und Spielordner des gerade gewaehlten Spiels in die statischen Pfade schreiben.</summary>
    public void ApplyPaths()
    {
        var cur = Cur;
        Ets2Paths.RootOverride = cur.DocumentsDir;
        Ets2Paths.GameDirOverride = cur.GameDir;
    }

    /// <summary>Pfade des gerade gewaehlten Spiels.</summary>
    [JsonIgnore] public GameSettings Cur => For(Ets2Paths.Game);
}

/// <summary>Pfade eines Spiels.</summary>
public class GameSettings
{
    public string? ProfilePath { get; set; }

    public string? DocumentsDir { get; set; }

    public string? GameDir { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ModDir { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PluginDir { get; set; }
}

public enum SiiFormat { Text, Binary, Encrypted, Unknown }

/// <summary>
/// Liest <c>.sii</c>-Dateien: Text (<c>SiiN</c>), verschluesselt (<c>ScsC</c>) oder binaer (<c>BSII</c>).
/// </summary>
public static class SiiFile
{
    // Platzhalter: hier den 32-Byte-AES-Schluessel eintragen.
    private static readonly byte[] Key = new byte[32];

    /// <summary>Liest eine .sii-Datei. Verschluesselte Dateien werden entschluesselt; Text wird zurueckgegeben, das Binaerformat nur erkannt.</summary>
    public static (SiiFormat format, string? text) Read(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) data = data[3..];
        if (HasMagic(data, "ScsC")) data = Decrypt(data);
        if (HasMagic(data, "SiiN")) return (SiiFormat.Text, Encoding.UTF8.GetString(data));
        if (HasMagic(data, "BSII")) return (SiiFormat.Binary, null);
        return (SiiFormat.Unknown, null);
    }

    private static bool HasMagic(byte[] d, string magic) =>
        d.Length >= 4 && Encoding.ASCII.GetString(d, 0, 4) == magic;

    /// <summary>ScsC-Container: IV (16 Bytes) ab Offset 36, entpackte Groesse ab Offset 52, AES-CBC-Daten ab Offset 56, darin zlib-komprimiert.</summary>
    private static byte[] Decrypt(byte[] d)
    {
        byte[] iv = d.AsSpan(36, 16).ToArray();
        int size = BitConverter.ToInt32(d, 52);
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = Key;
        using var ms = new MemoryStream(size);
        using (var z = new System.IO.Compression.ZLibStream(new MemoryStream(aes.DecryptCbc(d.AsSpan(56), iv, System.Security.Cryptography.PaddingMode.PKCS7)), System.IO.Compression.CompressionMode.Decompress))
            z.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Escaped fuer einen SII-String: Anfuehrungszeichen und Backslash mit Backslash, Steuerzeichen und Nicht-ASCII-Bytes als <c>\xNN</c>.</summary>
    public static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            if (b == '"' || b == '\\') sb.Append('\\').Append((char)b);
            else if (b < 32 || b >= 127) sb.Append($"\\x{b:x2}");
            else sb.Append((char)b);
        }
        return sb.ToString();
    }

}

public static class ProfileTransfer
{
    /// <summary>Ein Stamm je Spiel gilt hier, nicht pauschal ueber ETS gebildet.</summary>
    public static string RootFor(GameInfo game, Settings settings) =>
        settings.For(game).DocumentsDir is { Length: > 0 } d ? d.Trim() : Ets2Paths.DefaultRootFor(game);

    /// <summary>Laeuft schon, werden die Dateien beim Beenden des Spiels wieder mit den alten Werten ueberschrieben.</summary>
    public static bool IsRunning(GameInfo game) => Process.GetProcessesByName(game.ExeName).Length > 0;

    public static readonly IReadOnlyList<(string File, string Source, string What)> Files =
    [
        ("config.cfg", "config.cfg", "Grafik, Ton, Gameplay-Optionen des Profils"),
        ("config_local.cfg", "config_local.cfg", "Lokale Profileinstellungen (z. B. Spiegel, Kamera)"),
        ("controls.sii", "controls.sii", "Tastenbelegung, Lenkrad und Controller"),
    ];

    public static string? DirOf(ProfileInfo p) => Path.GetDirectoryName(p.SiiPath);

    public static string BackupRoot => Path.Combine(Ets2Paths.DataDir, "profile-backups");

    public record Result(int Copied, string BackupDir);

    /// <summary>Kopiert die gewaehlten Dateien ins Zielprofil und sichert die ueberschriebenen vorher ins Datenverzeichnis des Launchers.</summary>
    public static Result Copy(GameInfo game, ProfileInfo from, ProfileInfo to, IEnumerable<string> files)
    {
        if (IsRunning(game))
            throw new InvalidOperationException($"{game.Short} läuft gerade. Bitte zuerst das Spiel beenden – es überschreibt die Dateien sonst beim Beenden.");

        var src = DirOf(from)!;
        var dst = DirOf(to)!;
        if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Quell- und Zielprofil sind gleich.");

        var dir = Path.Combine(BackupRoot, game.Id, $"{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "target.txt"), dst);

        var copied = 0;
        foreach (var f in files)
        {
            var sp = Path.Combine(src, f);
            if (!File.Exists(sp)) continue;

            var dp = Path.Combine(dst, f);
            if (File.Exists(dp)) File.Copy(dp, Path.Combine(dir, f), true);
            else File.WriteAllText(Path.Combine(dir, f + ".new"), ""); // vorher gab es die Datei gar nicht, beim Zurueckholen also wieder loeschen

            File.Copy(sp, dp, true);
            copied++;
        }
        return new Result(copied, dir);
    }

    /// <summary>Die juengste Sicherung, die eine target.txt enthaelt.</summary>
    public static string? LastBackup(GameInfo game)
    {
        var root = Path.Combine(BackupRoot, game.Id);
        if (!Directory.Exists(root)) return null;
        return Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, "target.txt"))).OrderDescending().FirstOrDefault();
    }

    public static string? TargetOf(string backup) =>
        File.Exists(Path.Combine(backup, "target.txt")) ? File.ReadAllText(Path.Combine(backup, "target.txt")).Trim() : null;

    /// <summary>Setzt die Dateien zurueck, die beim letzten Kopieren ueberschrieben wurden. Gab es eine Datei im Zielprofil vorher nicht, wird sie geloescht.</summary>
    public static int Restore(GameInfo game, string backup)
    {
        if (IsRunning(game))
            throw new InvalidOperationException($"{game.Short} läuft gerade. Bitte zuerst das Spiel beenden.");

        var dst = TargetOf(backup) ?? throw new InvalidOperationException("Die Sicherung ist unvollständig.");
        if (!Directory.Exists(dst)) throw new InvalidOperationException("Das Zielprofil gibt es nicht mehr.");

        var restored = 0;
        foreach (var (file, _, _) in Files)
        {
            var bp = Path.Combine(backup, file);
            if (File.Exists(bp))
            {
                File.Copy(bp, Path.Combine(dst, file), true);
                restored++;
            }
            else if (File.Exists(bp + ".new") && File.Exists(Path.Combine(dst, file)))
            {
                File.Delete(Path.Combine(dst, file));
                restored++;
            }
        }

        Directory.Delete(backup, true);
        return restored;
    }
}
