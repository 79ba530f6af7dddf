/*
 * Runs PanelClient against an in-process PanelStub that serves a temporary panel folder. The tests
 * cover the info, server, manifest and report calls, key handling, error messages, URL
 * normalisation and the launcher update download. The constructor writes the served files and
 * panel.json before the stub starts. Every test builds a fresh client through Client. Dispose
 * stops the stub and then deletes the temporary folders. The sizes and hashes asserted later
 * follow from the file contents written here.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ConvoyLauncher.Core;
using ConvoyLauncher.Stubs;
using Xunit;

namespace ConvoyLauncher.Tests;

/// <summary>PanelClient against the panel's stand-in in stubs/Panel, started in this process on a free loopback port.</summary>
public sealed class PanelTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folders, and TestEnv also points Ets2Paths at them, so path
    /// lookups made during a test land there.
    /// </summary>
    private readonly TestEnv _env = new();
    private readonly PanelStub _stub;
    private string PanelDir => Path.Combine(_env.Dir, "panel");

    public PanelTests()
    {
        Directory.CreateDirectory(Path.Combine(PanelDir, "mods"));
        // This is 11 ASCII bytes, so the manifest test expects size 11 and the SHA-256 of this
        // text for the local mod.
        File.WriteAllText(Path.Combine(PanelDir, "mods", "karte.scs"), "Kartendaten");
        // These six bytes match the plugin size asserted for telemetrie.dll.
        File.WriteAllText(Path.Combine(PanelDir, "telemetrie.dll"), "plugin");
        File.WriteAllText(Path.Combine(PanelDir, "launcher.exe"), "neuer launcher");
        // panel.json has to exist before the stub starts. A null key leaves the panel open, and
        // the key test rewrites this file later.
        WritePanel(key: null);
        _stub = PanelStub.StartOnFreePort(PanelDir);
    }

    /// <summary>
    /// Server e1 holds one mod served from the panel folder, one workshop mod, and one external mod
    /// whose paket.scs is never created in the panel folder. It also has one plugin. Server a1 is
    /// offline and has no mods.
    /// </summary>
    private void WritePanel(string? key) => File.WriteAllText(Path.Combine(PanelDir, "panel.json"), new JsonObject
    {
        ["name"] = "Testpanel", ["key"] = key,
        ["launcher"] = new JsonObject { ["version"] = "9.0.0", ["file"] = "launcher.exe", ["changelog"] = "Neu", ["mandatory"] = true },
        ["servers"] = JsonNode.Parse("""
            [{ "id": "e1", "name": "Abendkonvoi", "game": "ets2", "state": "running", "session": "777", "password": "pw",
               "maxplayers": 16, "players": ["Anna", "Ben"],
               "mods": [{ "package": "karte", "name": "Karte", "file": "mods/karte.scs" },
                        { "package": "mod_workshop_package.01", "name": "Lack", "workshopId": 1 },
                        { "package": "paket", "name": "Paket", "file": "paket.scs", "bundle": "Paket", "url": "https://example.org/paket" }],
               "plugins": [{ "name": "Telemetrie", "file": "telemetrie.dll" }] },
             { "id": "a1", "name": "Route", "game": "ats", "state": "offline", "mods": [] }]
            """),
    }.ToJsonString());

    /// <summary>
    /// The URL already carries api.php and an action, and the default empty key gives a client with
    /// no key.
    /// </summary>
    private PanelClient Client(string key = "") => new(TestEnv.Http, _stub.BaseUrl + "api.php?action=info", key);

    /// <summary>
    /// The stub is stopped before the folder it serves is deleted.
    /// </summary>
    public void Dispose() { _stub.Dispose(); _env.Dispose(); }

    [Fact]
    public async Task The_panel_answers_info_servers_and_manifest()
    {
        var panel = Client();
        Assert.Equal("Testpanel", (await panel.GetInfoAsync()).Name);

        var servers = await panel.GetServersAsync();
        Assert.Equal(["e1", "a1"], servers.Select(s => s.Id));
        var e1 = servers[0];
        // The password yields the lock icon, and two players out of 16 yield "2/16 online". The
        // subtitle counts the two mods that name a file as lokal and the one with a workshopId as
        // Workshop.
        Assert.Equal(("ets2", "  🔒", "2/16 online", "3 Mods · 2 lokal · 1 Workshop", "Online: Anna, Ben", "777"),
            (e1.Game, e1.LockIcon, e1.StateText, e1.Subtitle, e1.PlayersTip, e1.SessionId));
        // The state "offline" is shown as Offline, with no player count.
        Assert.Equal("Offline", servers[1].StateText);

        var manifest = await panel.GetManifestAsync("e1");
        Assert.Equal("pw", manifest.Password);
        var (local, workshop, external) = (manifest.Mods[0], manifest.Mods[1], manifest.Mods[2]);
        // FileName is the bare name of mods/karte.scs, and the size and hash are those of the
        // served file.
        Assert.Equal((11L, TestEnv.Sha("Kartendaten"), "karte.scs", false, false), (local.Size, local.Sha256, local.FileName, local.IsWorkshop, local.IsExternal));
        Assert.True(workshop.IsWorkshop);
        // The external mod has no file in the panel folder, and no size is expected for it.
        Assert.Equal((true, "Paket", "https://example.org/paket", null), (external.IsExternal, external.Bundle, external.Url, external.Size));
        Assert.Equal(("telemetrie.dll", 6L), (manifest.Plugins[0].File, manifest.Plugins[0].Size));
    }

    [Fact]
    public async Task A_mod_is_synced_over_http_from_the_manifest()
    {
        var mod = (await Client().GetManifestAsync("e1")).Mods[0];
        var sync = new LocalModSync(TestEnv.Http);
        // No target file exists before the download.
        Assert.Equal(FileState.Missing, sync.QuickState(mod));

        await sync.DownloadAsync(mod, new Progress<long>(), CancellationToken.None);

        // Once the downloaded file is in place QuickState reports Ok, and TargetPath names where
        // it went.
        Assert.Equal(FileState.Ok, sync.QuickState(mod));
        Assert.Equal("Kartendaten", File.ReadAllText(sync.TargetPath(mod)));
    }

    [Fact]
    public async Task A_report_is_stored_and_answered_with_its_id()
    {
        var result = await Client().SendReportAsync(new { kind = "join", name = "Anna" });

        Assert.True(result!.Ok);
        // The stub stores each report as reports/<id>.json in the panel folder, so the returned id
        // locates it.
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(PanelDir, "reports", result.Id + ".json")))!;
        Assert.Equal("Anna", (string?)stored["name"]);
    }

    [Fact]
    public async Task A_wrong_or_missing_key_asks_for_the_key()
    {
        // From here on the panel demands the key geheim.
        WritePanel(key: "geheim");

        foreach (var key in new[] { "", "falsch" })
            Assert.True((await Assert.ThrowsAsync<PanelException>(() => Client(key).GetServersAsync())).RequiresKey);
        // With the right key the info call succeeds, and its answer has RequiresKey set.
        Assert.True((await Client("geheim").GetInfoAsync()).RequiresKey);
    }

    [Fact]
    public async Task An_unknown_server_or_an_unreachable_panel_is_a_PanelException()
    {
        var unknown = await Assert.ThrowsAsync<PanelException>(() => Client().GetManifestAsync("gibtsnicht"));
        // An unknown id is not a key problem, so RequiresKey stays false.
        Assert.Equal(("Unbekannter Server.", false), (unknown.Message, unknown.RequiresKey));

        // Stopping the stub early makes the next request fail to connect.
        _stub.Dispose();
        Assert.StartsWith("Panel nicht erreichbar", (await Assert.ThrowsAsync<PanelException>(() => Client().GetInfoAsync())).Message);
    }

    [Fact]
    public void Normalize_accepts_what_users_type()
    {
        // Surrounding spaces, a trailing api.php with its query and a missing scheme are all
        // handled. https is added and the path before api.php is kept.
        Assert.Equal("https://host.example/panel", PanelClient.Normalize(" host.example/panel/api.php?x=1 "));
        Assert.Equal("https://host.example", PanelClient.Normalize("host.example"));
        // An explicit http scheme and port are kept, and only the trailing slash is dropped.
        Assert.Equal("http://127.0.0.1:5080/panel", PanelClient.Normalize("http://127.0.0.1:5080/panel/"));
        Assert.Throws<ArgumentException>(() => PanelClient.Normalize("  "));
    }

    [Fact]
    public async Task A_launcher_release_is_announced_and_its_file_checks_out()
    {
        var release = (await Client().GetInfoAsync()).Launcher!;
        // The one-argument IsNewer compares with Updater's current version, and 9.0.0 must be
        // higher.
        Assert.True(Updater.IsNewer(release.Version));
        Assert.Equal(("Neu", true), (release.Changelog, release.Mandatory));

        var target = Path.Combine(_env.Dir, "ConvoyLauncher.exe.new");
        // FetchAsync checks launcher.exe against the announced size and hash, and it returns the
        // hash, which must equal the announced one.
        Assert.Equal(release.Sha256, await Downloader.FetchAsync(TestEnv.Http, release.Url, target, release.Size, release.Sha256, "Launcher", null, CancellationToken.None));
        Assert.Equal("neuer launcher", File.ReadAllText(target));
    }
}
