/*
 * Each test builds a TestEnv, runs one launcher job through the Core classes it combines, and then
 * checks the files on disk and the queries those classes answer afterwards. The mod and plugin
 * tests install from a local path and check the unused lists that FindUnused works out from
 * manifests. The profile tests write mod lists, backups and copied settings, and undo the changes.
 * The settings and config tests check the migration of old fields, the switch of the static
 * Ets2Paths to another game, and a rewrite that can run twice.
 */
using System.Text;
using System.Text.Json;
using ConvoyLauncher.Core;
using Xunit;

namespace ConvoyLauncher.Tests;

/// <summary>One test a job, through the classes the program joins for it.</summary>
public class JobTests
{
    [Fact]
    public async Task Mods_are_synced_from_a_local_path_and_recorded()
    {
        using var env = new TestEnv();
        var mod = env.LocalMod("konvoi_karte", "Kartendaten");
        var sync = new LocalModSync(TestEnv.Http);
        // QuickState is checked before the download, so the later Ok can only come from
        // DownloadAsync.
        Assert.Equal(FileState.Missing, sync.QuickState(mod));

        long reported = 0;
        await sync.DownloadAsync(mod, new Progress<long>(b => reported = b), CancellationToken.None);
        sync.SaveCache();

        Assert.Equal("Kartendaten", File.ReadAllText(Path.Combine(Ets2Paths.ModDir, "konvoi_karte.scs")));
        // A new LocalModSync is asserted Ok after SaveCache, so the recorded state has to carry
        // over into a fresh instance.
        Assert.Equal(FileState.Ok, new LocalModSync(TestEnv.Http).QuickState(mod));
        Assert.True(await sync.IsUpToDateAsync(mod));
        Assert.Contains("konvoi_karte.scs", InstalledMods.Load());
        // A manifest that lists the mod gives no unused files, and an empty manifest gives exactly
        // the one installed file, so both sides are covered.
        Assert.Empty(InstalledMods.FindUnused([new Manifest { Mods = [mod] }]));
        Assert.Equal("konvoi_karte.scs", Assert.Single(InstalledMods.FindUnused([new Manifest()])).Name);
    }

    [Fact]
    public async Task Plugins_are_installed_into_the_game_folder()
    {
        using var env = new TestEnv();
        var src = Path.Combine(env.Dir, "telemetrie.dll");
        File.WriteAllText(src, "plugin");
        // Url is the local source path. Size 6 is the six bytes of "plugin", and Sha256 is hashed
        // from the same text, so the manifest entry matches the file.
        var plugin = new ManifestPlugin { Name = "Telemetrie", File = "telemetrie.dll", Url = src, Size = 6, Sha256 = TestEnv.Sha("plugin") };
        var sync = new PluginSync(TestEnv.Http, HashCache.Load());
        Assert.Equal(FileState.Missing, sync.QuickState(plugin));

        await sync.InstallAsync([plugin], null, CancellationToken.None);

        // The expected target is bin/win_x64/plugins under the TestEnv game folder.
        Assert.Equal("plugin", File.ReadAllText(Path.Combine(env.GameDir, "bin", "win_x64", "plugins", "telemetrie.dll")));
        Assert.Equal(FileState.Ok, sync.QuickState(plugin));
        Assert.Empty(InstalledPlugins.FindUnused([new Manifest { Plugins = [plugin] }]));
        Assert.Equal("telemetrie.dll", Assert.Single(InstalledPlugins.FindUnused([new Manifest()])).Name);
    }

    [Fact]
    public void The_servers_mod_list_is_written_into_the_profile()
    {
        using var env = new TestEnv();
        // The profile holds fremd_mod and konvoi_karte, and the manifest wants konvoi_karte and a
        // workshop package. Compare therefore reports fremd_mod as foreign, and the workshop mod
        // as missing by its Name, not by its Package.
        var profile = env.Profile("Fahrer", "fremd_mod", "konvoi_karte");
        var manifest = new Manifest { Mods = [new() { Package = "konvoi_karte", Name = "Konvoi-Karte" }, new() { Package = "mod_workshop_package.00000000BC614E", Name = "Lack" }] };
        var before = ProfileMods.Compare(profile, manifest);
        Assert.Equal(["fremd_mod"], before.Foreign);
        Assert.Equal(["Lack"], before.Missing);

        ProfileEditor.Apply(profile, manifest.Mods);

        Assert.True(ProfileMods.Compare(profile, manifest).Ok);
        // Entries are written as package|name, with the workshop package at index 1 after
        // konvoi_karte. The old file is kept with .convoybak appended.
        Assert.Contains(" active_mods[1]: \"mod_workshop_package.00000000BC614E|Lack\"", File.ReadAllText(profile.SiiPath));
        Assert.Contains("fremd_mod", File.ReadAllText(profile.SiiPath + ".convoybak"));
    }

    [Fact]
    public void Config_cfg_gets_the_convoy_settings()
    {
        using var env = new TestEnv();
        Directory.CreateDirectory(env.Docs);
        // The input holds g_console twice and uses CRLF. The expected output leaves one g_console
        // line set to 1, keeps r_fullscreen, and appends g_developer and then g_max_convoy_size.
        File.WriteAllText(GameConfig.Path, "uset g_console \"0\"\r\nuset r_fullscreen \"1\"\r\nuset g_console \"0\"\r\n");

        var changed = GameConfig.Apply(GameConfig.Wanted(12));

        Assert.Equal(["g_developer = 1", "g_console = 1", "g_max_convoy_size = 12"], changed);
        Assert.Equal("uset g_console \"1\"\r\nuset r_fullscreen \"1\"\r\nuset g_developer \"1\"\r\nuset g_max_convoy_size \"12\"\r\n", File.ReadAllText(GameConfig.Path));
        // A second Apply on the rewritten file reports no changes.
        Assert.Empty(GameConfig.Apply(GameConfig.Wanted(12)));
    }

    [Fact]
    public void Profile_backups_are_created_listed_imported_and_restored()
    {
        using var env = new TestEnv();
        var profile = env.Profile("Fahrer", "a");
        var dir = Path.GetDirectoryName(profile.SiiPath)!;
        // config.cfg holds "alt" when the backup is taken. Later it gets "neu" and extra.txt is
        // added, so the restore must bring back the old content and remove the file the backup did
        // not have.
        File.WriteAllText(Path.Combine(dir, "config.cfg"), "alt");
        var zip = ProfileBackup.Create(Games.Ets2, profile);
        Assert.Equal("Fahrer", Assert.Single(ProfileBackup.List(Games.Ets2)).Title);

        var shared = Path.Combine(env.Dir, "geteilt.zip");
        File.Move(zip, shared);
        var imported = ProfileBackup.Import(Games.Ets2, shared);
        Assert.Equal(Path.Combine(ProfileBackup.DirFor(Games.Ets2), "geteilt.zip"), imported);

        File.WriteAllText(Path.Combine(dir, "config.cfg"), "neu");
        File.WriteAllText(Path.Combine(dir, "extra.txt"), "weg");
        // Restore returns a further backup path. Afterwards List holds exactly that one and the
        // imported zip, because the created zip was moved away.
        var rolling = ProfileBackup.Restore(Games.Ets2, Ets2Paths.Root, imported);

        Assert.Equal("alt", File.ReadAllText(Path.Combine(dir, "config.cfg")));
        Assert.False(File.Exists(Path.Combine(dir, "extra.txt")));
        Assert.Equal([rolling!, imported], ProfileBackup.List(Games.Ets2).Select(e => e.Path).Order());
    }

    [Fact]
    public void Profile_settings_are_copied_and_the_copy_undone()
    {
        using var env = new TestEnv();
        var from = env.Profile("Quelle");
        var to = env.Profile("Ziel");
        File.WriteAllText(Path.Combine(ProfileTransfer.DirOf(from)!, "controls.sii"), "lenkrad");
        File.WriteAllText(Path.Combine(ProfileTransfer.DirOf(to)!, "controls.sii"), "tastatur");

        // Only controls.sii exists in the source, so of the two names just one is copied.
        var result = ProfileTransfer.Copy(Games.Ets2, from, to, ["controls.sii", "config.cfg"]);

        Assert.Equal(1, result.Copied);
        Assert.Equal("lenkrad", File.ReadAllText(Path.Combine(ProfileTransfer.DirOf(to)!, "controls.sii")));
        var backup = ProfileTransfer.LastBackup(Games.Ets2);
        Assert.Equal(result.BackupDir, backup);
        // Restoring puts back "tastatur" and returns 1. After that LastBackup gives null.
        Assert.Equal(1, ProfileTransfer.Restore(Games.Ets2, backup!));
        Assert.Equal("tastatur", File.ReadAllText(Path.Combine(ProfileTransfer.DirOf(to)!, "controls.sii")));
        Assert.Null(ProfileTransfer.LastBackup(Games.Ets2));
    }

    [Fact]
    public void Settings_migrate_the_old_flat_fields_and_follow_the_game()
    {
        using var env = new TestEnv();
        var atsDocs = Path.Combine(env.Dir, "ats-docs");
        // The file uses the old flat layout: paths at the top level and ParallelDownloads 50, with
        // a per-game entry only for ats.
        File.WriteAllText(Path.Combine(Ets2Paths.DataDir, "settings.json"), JsonSerializer.Serialize(new
        {
            ProfilePath = "P", DocumentsDir = env.Docs, GameDir = env.GameDir, ModDir = "M", PluginDir = "X", ParallelDownloads = 50,
            GameSettings = new Dictionary<string, object> { ["ats"] = new { DocumentsDir = atsDocs } },
        }));

        var s = Settings.Load();

        // The stored 50 is loaded as 8.
        Assert.Equal(8, s.ParallelDownloads);
        Assert.Equal(env.Docs, s.For(Games.Ets2).DocumentsDir);
        Assert.Equal("P", s.For(Games.Ets2).ProfilePath);
        // The flat DocumentsDir moves into the Ets2 entry, and the top-level field is cleared.
        Assert.Null(s.DocumentsDir);
        Assert.Equal(env.Docs, Ets2Paths.Root);
        Assert.Equal(s.InstallId, PanelClient.InstallId);

        // SwitchGame repoints the static Ets2Paths at the ats documents folder and clears the game
        // folder override.
        s.SwitchGame(Games.Ats);
        Assert.Equal(Games.Ats, Ets2Paths.Game);
        Assert.Equal(atsDocs, Ets2Paths.Root);
        Assert.Null(Ets2Paths.GameDirOverride);
        s.Save();
        Assert.Equal("ats", Settings.Load().Game);
    }

    [Fact]
    public void Profiles_are_found_local_and_cloud_newest_first()
    {
        using var env = new TestEnv();
        var old = env.Profile("Älter");
        // Älter is set back one day, so the cloud profile written now sorts first.
        File.SetLastWriteTime(old.SiiPath, DateTime.Now.AddDays(-1));
        // The cloud folder is named by the hex of the UTF-8 name, and FindProfiles shows it under
        // that name with "(Steam Cloud)" added.
        var cloud = Path.Combine(env.Docs, "steam_profiles", Convert.ToHexString(Encoding.UTF8.GetBytes("Wolke")));
        Directory.CreateDirectory(cloud);
        File.WriteAllText(Path.Combine(cloud, "profile.sii"), "SiiNunit");
        // A profile folder without profile.sii is left out of the result.
        Directory.CreateDirectory(Path.Combine(env.Docs, "profiles", "ohne-sii"));

        var found = Ets2Paths.FindProfiles();

        Assert.Equal(["Wolke (Steam Cloud)", "Älter"], found.Select(p => p.ToString()));
    }
}
