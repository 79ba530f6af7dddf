/*
 * Saves a game profile folder as a zip holding a JSON metadata entry plus every profile file under
 * "profile/", in a per-game folder of the launcher's data directory. Create writes these archives,
 * and List, Import and Restore rely on ReadMeta, so only archives with metadata and a profile.sii
 * are ever offered or restored. Restore puts the profile back where its metadata says it came
 * from. It first saves the current profile with Create, then extracts into a staging folder that
 * replaces the target.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace ConvoyLauncher.Core;

/// <summary>
/// Profil-Sicherungen als fertige .zip-Dateien (Metadaten + kompletter Profilordner)
/// im Launcher-Datenordner unter `profile-zips`, pro Spiel getrennt.
/// Restore stellt beim ORIGINAL-Pfad her.
/// </summary>
public static class ProfileBackup
{
    /// <summary>
    /// Entry name of the metadata; ReadMeta requires it to accept an archive.
    /// </summary>
    private const string MetaFile = "convoy-backup.json";

    /// <summary>
    /// Sub is the name of the folder above the profile folder, and TargetDir uses it to choose
    /// between the Steam and the local profile tree.
    /// </summary>
    public record Meta(string Game, string ProfileName, string Folder, string Sub, DateTime Created);
    public record Entry(string Path, Meta Meta, long Size)
    {
        public string Title => Meta.ProfileName;
        /// <summary>
        /// Shows the creation time as day.month.year hours:minutes and the archive size, marking
        /// Steam Cloud profiles.
        /// </summary>
        public string Info =>
            $"{Meta.Created:dd.MM.yyyy HH:mm} · {MainWindow.FormatSize(Size)}"
            + (Meta.Sub == "steam_profiles" ? " · Steam Cloud" : "");
    }

    /// <summary>
    /// Creates the folder on every call, so callers can list or write without checking first.
    /// </summary>
    public static string DirFor(GameInfo game)
    {
        var dir = Path.Combine(Ets2Paths.DataDir, "profile-zips", game.Id);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Erstellt eine Sicherung; <c>progress</c> in der Spanne 0–1.</summary>
    public static string Create(GameInfo game, ProfileInfo profile, IProgress<double>? progress = null)
    {
        var dir = ProfileTransfer.DirOf(profile);
        // The parent folder's name, for example "steam_profiles" for a profile stored under
        // steam_profiles.
        var sub = Path.GetFileName(Path.GetDirectoryName(dir)!);
        var folder = Path.GetFileName(dir);
        // Characters not allowed in file names become underscores, and a name that is empty after
        // trimming falls back to the folder name.
        var safe = new string(profile.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        var file = Path.Combine(DirFor(game),
            $"{(safe.Length > 0 ? safe : folder)}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");

        var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
        // At least 1, so an empty profile does not divide by zero when reporting progress.
        var total = Math.Max(1L, files.Sum(f => new FileInfo(f).Length));
        long done = 0;
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        // The metadata entry is written and closed before any file entries, since a zip in create
        // mode allows only one open entry at a time.
        using (var w = new StreamWriter(zip.CreateEntry(MetaFile).Open()))
            w.Write(JsonSerializer.Serialize(new Meta(game.Id, profile.Name, folder, sub, DateTime.Now)));

        foreach (var f in files)
        {
            // Entry names use forward slashes, as zip paths do, under the "profile/" prefix that
            // Restore strips again.
            var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
            zip.CreateEntryFromFile(f, "profile/" + rel, CompressionLevel.Optimal);
            done += new FileInfo(f).Length;
            // Progress is by bytes: after 3 of 12 MB it reports 0.25.
            progress?.Report((double)done / total);
        }
        return file;
    }

    public static Meta? ReadMeta(string zip)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            var e = archive.GetEntry(MetaFile);
            // Zips without the metadata or without profile/profile.sii are not treated as backups.
            if (e is null || archive.GetEntry("profile/profile.sii") is null) return null;
            using var r = new StreamReader(e.Open());
            return JsonSerializer.Deserialize<Meta>(r.ReadToEnd());
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Archives that ReadMeta rejects are left out, and the rest are sorted newest first by their
    /// stored creation time.
    /// </summary>
    public static List<Entry> List(GameInfo game) =>
        Directory.GetFiles(DirFor(game), "*.zip")
            .Select(f => (f, meta: ReadMeta(f)))
            .Where(x => x.meta is not null)
            .Select(x => new Entry(x.f, x.meta!, new FileInfo(x.f).Length))
            .OrderByDescending(e => e.Meta.Created)
            .ToList();

    /// <summary>
    /// Any Sub other than steam_profiles restores into the local profiles folder.
    /// </summary>
    public static string TargetDir(string root, Meta m) =>
        Path.Combine(root, m.Sub == "steam_profiles" ? "steam_profiles" : "profiles", m.Folder);

    /// <summary>
    /// Stellt ein Profil aus einer Sicherungs-.zip BEIM ORIGINAL-PFAD her. Vorher wird das
    /// aktuelle Profil zur Sicherheit ein weiteres Mal gesichert (Rolling-Backup).
    /// Das Profil wird komplett NEU geschrieben und ersetzt den Zielordner als Ganzes.
    /// </summary>
    public static string? Restore(GameInfo game, string root, string zip,
        IProgress<double>? progress = null)
    {
        var meta = ReadMeta(zip)
            ?? throw new InvalidOperationException("Das ist keine Profil-Sicherung des Launchers.");
        if (!string.Equals(meta.Game, game.Id, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Diese Sicherung gehört zu {Games.Get(meta.Game).Name}, nicht zu {game.Name}.");

        // Folder comes from the archive, so path separators, "." and ".." are rejected before it
        // becomes part of the target path.
        if (meta.Folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || meta.Folder is ".." or ".")
            throw new InvalidOperationException("Die Sicherung enthält einen ungültigen Profilordner.");
        var target = TargetDir(root, meta);

        // Rolling-Backup des aktuellen Zustands
        string? backup = null;
        // The current state is saved only when it is a real profile, and that archive's path is
        // returned to the caller, otherwise null.
        if (Directory.Exists(target) && File.Exists(Path.Combine(target, "profile.sii")))
            backup = Create(game, new ProfileInfo(meta.ProfileName,
                Path.Combine(target, "profile.sii"), meta.Sub == "steam_profiles", DateTime.Now), null);

        // Extracting beside the target first means a failed extraction leaves the existing profile
        // untouched.
        var staging = target + ".convoy-restore";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        // The trailing separator keeps a sibling such as "X.convoy-restore2" from passing the
        // prefix check.
        var stagePrefix = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        using (var z = ZipFile.OpenRead(zip))
        {
            // Entries with an empty Name are directory entries and are skipped, and only the
            // profile part is extracted.
            var entries = z.Entries.Where(e => e.FullName.StartsWith("profile/") && e.Name.Length > 0).ToList();
            var i = 0;
            foreach (var e in entries)
            {
                var dest = Path.GetFullPath(Path.Combine(staging, e.FullName["profile/".Length..]));
                // Entries whose resolved path leaves the staging folder are skipped.
                if (!dest.StartsWith(stagePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                e.ExtractToFile(dest, true);
                // Progress here counts entries, not bytes.
                progress?.Report((double)(++i) / entries.Count);
            }
        }
        // The old folder is deleted only after extraction finished, and the staging folder then
        // takes its name.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(staging, target);
        return backup;
    }

    /// <summary>
    /// Importiert eine Profil-Sicherungs-.zip in den Backup-Ordner des Spiels,
    /// damit sie über die gewohnte Backup-Liste wiederhergestellt werden kann.
    /// Stellt noch nichts her — Rückgabe ist der Pfad des importierten Archivs.
    /// </summary>
    public static string Import(GameInfo game, string file)
    {
        var meta = ReadMeta(file)
            ?? throw new InvalidOperationException("Das ist keine Profil-Sicherung des Convoy Launchers.");

        if (!string.Equals(meta.Game, game.Id, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Diese Sicherung gehört zu {Games.Get(meta.Game).Name}. Bitte oben das passende Spiel wählen.");

        var dest = Path.Combine(DirFor(game), Path.GetFileName(file));
        // A file already in the backup folder would be copied onto itself, so that case is
        // skipped; an existing archive of the same name is overwritten.
        if (!string.Equals(Path.GetFullPath(dest), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
            File.Copy(file, dest, overwrite: true);
        return dest;
    }

}
