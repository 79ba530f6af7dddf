/*
 * Unit tests for the rules beneath the sync and profile jobs. They cover download verification,
 * the hash cache, quick file states, cleanup of recorded mods, plugin names and copying, editing
 * and comparing profile.sii, and workshop package names. They also cover game config values,
 * backup restore, profile transfer undo and version comparison. Most tests create a TestEnv, so
 * paths and the data folder point into a temporary folder that Dispose deletes. The remaining
 * tests need no files.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ConvoyLauncher.Core;
using Xunit;

namespace ConvoyLauncher.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public async Task Downloader_refuses_a_wrong_size_or_hash_and_keeps_the_old_file()
    {
        using var env = new TestEnv();
        var src = Path.Combine(env.Dir, "neu.scs");
        var target = Path.Combine(env.Dir, "mod.scs");
        File.WriteAllText(src, "neu");
        // The existing target must survive both failed downloads below.
        File.WriteAllText(target, "alt");

        // The source is a plain file path. The declared size of 99 differs from the three bytes on
        // disk, and the label Karte must appear in the error.
        var size = await Assert.ThrowsAsync<InvalidDataException>(() =>
            Downloader.FetchAsync(TestEnv.Http, src, target, 99, null, "Karte", null, CancellationToken.None));
        Assert.Contains("Karte", size.Message);
        // A download with the right size but the wrong hash is rejected as well.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Downloader.FetchAsync(TestEnv.Http, src, target, 3, TestEnv.Sha("anders"), "Karte", null, CancellationToken.None));

        Assert.Equal("alt", File.ReadAllText(target));
        // Only the two original files remain, so a failed download leaves no partial file next to
        // the target.
        Assert.Equal(["mod.scs", "neu.scs"], Directory.GetFiles(env.Dir).Select(Path.GetFileName).Order());
        // With matching size and hash, FetchAsync returns the hash and replaces the old content.
        Assert.Equal(TestEnv.Sha("neu"), await Downloader.FetchAsync(TestEnv.Http, src, target, 3, TestEnv.Sha("neu"), "Karte", null, CancellationToken.None));
        Assert.Equal("neu", File.ReadAllText(target));
    }

    [Fact]
    public async Task HashCache_answers_without_reading_an_unchanged_file_but_not_for_a_changed_one()
    {
        using var env = new TestEnv();
        var file = new FileInfo(Path.Combine(env.Dir, "mod.scs"));
        File.WriteAllText(file.FullName, "inhalt");
        var cache = HashCache.Load();
        cache.Put(file, "gemerkt");
        // Save lets the fresh Load below see this entry.
        cache.Save();

        // The remembered value comes back, so the file was not read again; it survives Save and Load.
        Assert.Equal("gemerkt", await HashCache.Load().GetHashAsync(file));

        // The file now has different content and a different length (nine UTF-8 bytes against
        // six), and TryGet no longer returns the old entry.
        File.WriteAllText(file.FullName, "geändert");
        Assert.Null(cache.TryGet(file));
        // GetHashAsync hashes the changed file and stores the result, which TryGet then returns.
        Assert.Equal(TestEnv.Sha("geändert"), await cache.GetHashAsync(file));
        Assert.Equal(TestEnv.Sha("geändert"), cache.TryGet(file));
    }

    [Fact]
    public void QuickState_tells_missing_outdated_unverified_and_ok_without_hashing()
    {
        using var env = new TestEnv();
        var path = Path.Combine(env.Dir, "mod.scs");
        var cache = HashCache.Load();
        // State checks the path against an expected size and an optional hash, consulting only the
        // cache.
        FileState State(long size, string? sha) => LocalModSync.QuickState(new FileInfo(path), size, sha, cache);
        Assert.Equal(FileState.Missing, State(4, null));
        File.WriteAllText(path, "abcd");
        // Four bytes on disk against an expected five gives Outdated.
        Assert.Equal(FileState.Outdated, State(5, TestEnv.Sha("abcd")));
        // The right size with no hash to check gives Ok.
        Assert.Equal(FileState.Ok, State(4, null));
        // The right size with an expected hash that is not cached gives Unverified.
        Assert.Equal(FileState.Unverified, State(4, TestEnv.Sha("abcd")));
        cache.Put(new FileInfo(path), TestEnv.Sha("efgh"));
        // A cached hash that differs from the expected one gives Outdated.
        Assert.Equal(FileState.Outdated, State(4, TestEnv.Sha("abcd")));
    }

    [Fact]
    public void Cleanup_only_touches_bare_names_that_the_launcher_recorded()
    {
        using var env = new TestEnv();
        Directory.CreateDirectory(Ets2Paths.ModDir);
        // All three files exist, but only names recorded through InstalledMods are candidates for
        // removal.
        foreach (var f in new[] { "weg.scs", "von_hand.scs", "ws.scs" }) File.WriteAllText(Path.Combine(Ets2Paths.ModDir, f), f);
        InstalledMods.Add("weg.scs");
        InstalledMods.Add("ws.scs");
        // This entry is a path rather than a bare name, so von_hand.scs is not offered for
        // removal.
        InstalledMods.Add("../docs/mod/von_hand.scs");

        // The manifest lists ws.scs only as a workshop mod.
        var unused = InstalledMods.FindUnused([new Manifest { Mods = [new() { FileName = "ws.scs", WorkshopId = 1 }] }]);

        // A workshop entry keeps nothing alive: the launcher never installs workshop files.
        Assert.Equal(["weg.scs", "ws.scs"], unused.Select(f => f.Name).Order());
    }

    [Fact]
    public void Plugin_names_from_the_manifest_must_be_bare_dlls()
    {
        Assert.Equal("a.dll", PluginSync.SafeName(new ManifestPlugin { File = "a.dll" }));
        // Parent steps, subfolders, other extensions, empty names and null all throw.
        foreach (var bad in new[] { "../a.dll", "sub/a.dll", "a.exe", "", null })
            Assert.Throws<InvalidDataException>(() => PluginSync.SafeName(new ManifestPlugin { File = bad }));
    }

    [Fact]
    public void CopyFiles_overwrites_and_copies_only_the_top_folder()
    {
        using var env = new TestEnv();
        var from = Path.Combine(env.Dir, "staging");
        var to = Path.Combine(env.Dir, "plugins");
        Directory.CreateDirectory(Path.Combine(from, "sub"));
        Directory.CreateDirectory(to);
        File.WriteAllText(Path.Combine(from, "a.dll"), "neu");
        File.WriteAllText(Path.Combine(from, "sub", "b.dll"), "b");
        File.WriteAllText(Path.Combine(to, "a.dll"), "alt");

        // The copy must overwrite a.dll and skip the sub folder with its b.dll.
        PluginSync.CopyFiles(from, to);

        Assert.Equal("neu", File.ReadAllText(Path.Combine(to, "a.dll")));
        // The target holds only a.dll, so no sub folder was created.
        Assert.Equal(["a.dll"], Directory.GetFileSystemEntries(to).Select(Path.GetFileName));
    }

    [Fact]
    public void SetActiveMods_keeps_comments_between_the_old_lines()
    {
        // This CRLF profile has a count line, a comment, and two entries with a blank line between
        // them.
        var text = "SiiNunit\r\n{\r\n active_mods: 2\r\n # Kommentar\r\n active_mods[0]: \"a|A\"\r\n\r\n active_mods[1]: \"b|B\"\r\n face: 0\r\n}\r\n";

        // The new entry joins package and name with a pipe. Non-ASCII name bytes are written as
        // escapes of their UTF-8 form, so Über becomes \xc3\x9cber.
        var result = ProfileEditor.SetActiveMods(text, [new ManifestMod { Package = "c", Name = "Über" }]);

        // The count becomes 1 and the new entry follows it directly. The old entries and the blank
        // line are removed, while the comment and the face line stay, and the CRLF endings are
        // kept.
        Assert.Equal("SiiNunit\r\n{\r\n active_mods: 1\r\n active_mods[0]: \"c|\\xc3\\x9cber\"\r\n # Kommentar\r\n face: 0\r\n}\r\n", result);
        // Text without an active_mods line is refused.
        Assert.Throws<InvalidDataException>(() => ProfileEditor.SetActiveMods("SiiNunit\n{\n}\n", []));
    }

    [Fact]
    public void A_binary_profile_is_neither_read_nor_changed()
    {
        using var env = new TestEnv();
        // Profile first writes a text profile.sii, and the next line overwrites it with content
        // starting with BSII.
        var profile = env.Profile("Binär", "a");
        File.WriteAllBytes(profile.SiiPath, Encoding.ASCII.GetBytes("BSII....."));
        var manifest = new Manifest { Mods = [new() { Package = "a" }] };

        // Compare marks the profile unreadable, and an unreadable profile is not Ok.
        Assert.False(ProfileMods.Compare(profile, manifest).Readable);
        Assert.False(ProfileMods.Compare(profile, manifest).Ok);
        // Apply refuses with InvalidOperationException, and the content on disk stays the same.
        Assert.Throws<InvalidOperationException>(() => ProfileEditor.Apply(profile, manifest.Mods));
        Assert.Equal("BSII.....", File.ReadAllText(profile.SiiPath));
    }

    [Fact]
    public void Order_counts_only_when_no_mod_is_foreign_or_missing()
    {
        using var env = new TestEnv();
        var manifest = new Manifest { Mods = [new() { Package = "a", Name = "A" }, new() { Package = "b", Name = "B" }] };

        // The same packages in reverse order differ only in order, and that alone fails Ok.
        var swapped = ProfileMods.Compare(env.Profile("Vertauscht", "b", "a"), manifest);
        Assert.True(swapped.OrderDiffers);
        Assert.False(swapped.Ok);

        // With the foreign package x present, no order difference is reported, and x is listed as
        // foreign.
        var extra = ProfileMods.Compare(env.Profile("Extra", "b", "x", "a"), manifest);
        Assert.False(extra.OrderDiffers);
        Assert.Equal(["x"], extra.Foreign);

        // The profile entries A and B differ from the packages a and b only by case, and the
        // comparison passes.
        Assert.True(ProfileMods.Compare(env.Profile("Passt", "A", "B"), manifest).Ok);
    }

    [Fact]
    public void Pretty_names_workshop_packages_by_their_decimal_id()
    {
        // The hex suffix 00000000BC614E is 12345678 in decimal, which is the id shown.
        Assert.Equal("Workshop-Mod 12345678", ProfileMods.Pretty("mod_workshop_package.00000000BC614E"));
        // A suffix that is not hex is shown as it stands.
        Assert.Equal("Workshop-Mod zz", ProfileMods.Pretty("mod_workshop_package.zz"));
        // A name without the workshop prefix is returned unchanged.
        Assert.Equal("konvoi_karte", ProfileMods.Pretty("konvoi_karte"));
    }

    [Fact]
    public void Wanted_clamps_the_convoy_size_and_leaves_it_out_without_a_limit()
    {
        // A requested size of 200 is clamped to 128.
        Assert.Equal("128", GameConfig.Wanted(200)["g_max_convoy_size"]);
        // Zero and null both leave the convoy size out, while g_developer is still set to 1.
        Assert.False(GameConfig.Wanted(0).ContainsKey("g_max_convoy_size"));
        Assert.False(GameConfig.Wanted(null).ContainsKey("g_max_convoy_size"));
        Assert.Equal("1", GameConfig.Wanted(null)["g_developer"]);
    }

    [Fact]
    public void Backup_restore_refuses_another_games_backup_and_unsafe_folders()
    {
        using var env = new TestEnv();
        // Builds a backup zip holding the meta JSON, with game and folder as given, plus one
        // profile.sii.
        string Zip(string name, string game, string folder)
        {
            var path = Path.Combine(env.Dir, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using (var w = new StreamWriter(zip.CreateEntry("convoy-backup.json").Open()))
                w.Write(JsonSerializer.Serialize(new ProfileBackup.Meta(game, "P", folder, "profiles", DateTime.Now)));
            using (var w = new StreamWriter(zip.CreateEntry("profile/profile.sii").Open())) w.Write("SiiNunit");
            return path;
        }

        // An ATS backup restored for ETS2 is refused, and the message names the other game.
        var other = Assert.Throws<InvalidOperationException>(() => ProfileBackup.Restore(Games.Ets2, env.Docs, Zip("ats.zip", "ats", "50")));
        Assert.Contains("American Truck Simulator", other.Message);
        // Import rejects the same file.
        Assert.Throws<InvalidOperationException>(() => ProfileBackup.Import(Games.Ets2, Path.Combine(env.Dir, "ats.zip")));
        // A folder of .. or one containing a slash is refused, and nothing is written under
        // profiles.
        Assert.Throws<InvalidOperationException>(() => ProfileBackup.Restore(Games.Ets2, env.Docs, Zip("up.zip", "ets2", "..")));
        Assert.Throws<InvalidOperationException>(() => ProfileBackup.Restore(Games.Ets2, env.Docs, Zip("sub.zip", "ets2", "a/b")));
        Assert.False(Directory.Exists(Path.Combine(env.Docs, "profiles")));
    }

    [Fact]
    public void Transfer_undo_deletes_a_file_that_the_copy_created_and_refuses_the_same_profile()
    {
        using var env = new TestEnv();
        var from = env.Profile("Quelle");
        var to = env.Profile("Ziel");
        // Only the source holds config_local.cfg, so the copy creates the file in the target
        // rather than replacing one.
        File.WriteAllText(Path.Combine(ProfileTransfer.DirOf(from)!, "config_local.cfg"), "spiegel");

        // Copying a profile onto itself is refused.
        Assert.Throws<InvalidOperationException>(() => ProfileTransfer.Copy(Games.Ets2, from, from, ["config_local.cfg"]));
        ProfileTransfer.Copy(Games.Ets2, from, to, ["config_local.cfg"]);
        Assert.True(File.Exists(Path.Combine(ProfileTransfer.DirOf(to)!, "config_local.cfg")));

        // Restoring the last backup undoes one file. The target had no such file before the copy,
        // so the undo deletes it.
        Assert.Equal(1, ProfileTransfer.Restore(Games.Ets2, ProfileTransfer.LastBackup(Games.Ets2)!));
        Assert.False(File.Exists(Path.Combine(ProfileTransfer.DirOf(to)!, "config_local.cfg")));
    }

    [Fact]
    public void A_release_is_newer_only_by_a_higher_version_number()
    {
        var v019 = new Version(0, 1, 9);
        // 0.1.10 is newer than 0.1.9 because the parts are compared as numbers, not as text.
        Assert.True(Updater.IsNewer("0.1.10", v019));
        Assert.True(Updater.IsNewer("0.2", v019));
        Assert.False(Updater.IsNewer("0.1.9", v019));
        // A trailing .0 counts as the same version, not a newer one.
        Assert.False(Updater.IsNewer("0.1.9.0", v019));
        Assert.False(Updater.IsNewer("0.1.8", v019));
        // A version with a v prefix is not treated as newer, and neither is a null version.
        Assert.False(Updater.IsNewer("v0.2.0", v019));
        Assert.False(Updater.IsNewer(null, v019));
        // The current version is not newer than itself.
        Assert.False(Updater.IsNewer(Updater.CurrentText));
    }
}
