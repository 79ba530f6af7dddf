/*
 * STAND-IN for the convoy panel, which can't be had here. It is not the real panel: it serves
 * the launcher's part of its API (see shared/design.md) from a data folder of its own, with
 * panel.json and the mod, plugin and launcher files. Size and SHA-256 of each served file are
 * computed from the file, and download URLs point at the address it listens on.
 *   GET  api.php?action=info | servers | manifest&id=ID      POST api.php?action=report
 *   GET  files/<path in the data folder>
 * A set "key" in panel.json is checked against the X-Launcher-Key header (403 otherwise);
 * reports are stored as reports/<id>.json in the data folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ConvoyLauncher.Stubs;

public sealed class PanelStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _data;

    /// <summary>The address it listens on, ending in a slash.</summary>
    public string BaseUrl { get; }

    private PanelStub(string data, string prefix)
    {
        _data = Path.GetFullPath(data);
        BaseUrl = prefix.EndsWith('/') ? prefix : prefix + "/";
        _listener.Prefixes.Add(BaseUrl);
    }

    public static PanelStub Start(string data, string prefix)
    {
        var stub = new PanelStub(data, prefix);
        stub._listener.Start();
        _ = stub.LoopAsync();
        return stub;
    }

    /// <summary>On a free port of 127.0.0.1, for the tests.</summary>
    public static PanelStub StartOnFreePort(string data)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return Start(data, $"http://127.0.0.1:{port}/");
    }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path.StartsWith("/files/")) { await ServeFileAsync(res, Uri.UnescapeDataString(path["/files/".Length..])); return; }
            if (!path.EndsWith("/api.php")) { Reply(res, 404, Error("Nicht gefunden.")); return; }

            var panel = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(_data, "panel.json")))!.AsObject();
            var key = (string?)panel["key"];
            if (!string.IsNullOrEmpty(key) && ctx.Request.Headers["X-Launcher-Key"] != key)
            {
                Reply(res, 403, Error("Zugangsschlüssel falsch oder nicht angegeben."));
                return;
            }
            var servers = panel["servers"]?.AsArray() ?? [];
            switch (ctx.Request.QueryString["action"])
            {
                case "info":
                    Reply(res, 200, new JsonObject
                    {
                        ["name"] = (string?)panel["name"], ["api_version"] = 1, ["requiresKey"] = !string.IsNullOrEmpty(key),
                        ["logoUrl"] = null, ["launcher"] = Release(panel["launcher"]),
                    });
                    break;
                case "servers":
                    Reply(res, 200, new JsonObject { ["servers"] = new JsonArray(servers.Select(s => (JsonNode?)ServerEntry(s!)).ToArray()) });
                    break;
                case "manifest":
                    var id = ctx.Request.QueryString["id"];
                    var server = servers.FirstOrDefault(s => (string?)s!["id"] == id);
                    if (server is null) Reply(res, 404, Error("Unbekannter Server."));
                    else Reply(res, 200, Manifest(server));
                    break;
                case "report" when ctx.Request.HttpMethod == "POST":
                    await StoreReportAsync(ctx.Request, res);
                    break;
                default:
                    Reply(res, 400, Error("Unbekannte Aktion."));
                    break;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or HttpListenerException)
        {
            try { Reply(res, 500, Error(e.Message)); } catch (Exception) { }
        }
    }

    private static JsonObject Error(string text) => new() { ["error"] = text };

    private static void Reply(HttpListenerResponse res, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
        res.Close();
    }

    /// <summary>A server as the list shows it: counts of mods and workshop mods, players and the password only as a flag.</summary>
    private static JsonObject ServerEntry(JsonNode s)
    {
        var mods = s["mods"]?.AsArray() ?? [];
        var players = s["players"]?.AsArray() ?? [];
        return new JsonObject
        {
            ["id"] = (string?)s["id"], ["name"] = (string?)s["name"], ["desc"] = (string?)s["desc"] ?? "",
            ["pass"] = !string.IsNullOrEmpty((string?)s["password"]),
            ["mods"] = mods.Count, ["ws"] = mods.Count(m => m!["workshopId"] is not null),
            ["state"] = (string?)s["state"] ?? "unknown", ["session"] = (string?)s["session"],
            ["players"] = (string?)s["state"] == "running" ? players.Count : null, ["maxplayers"] = (int?)s["maxplayers"],
            ["playerlist"] = new JsonArray(players.Select(p => (JsonNode?)(string?)p).ToArray()),
            ["game"] = (string?)s["game"],
        };
    }

    private JsonObject Manifest(JsonNode s)
    {
        var mods = new JsonArray();
        foreach (var m in s["mods"]?.AsArray() ?? [])
        {
            var mod = new JsonObject { ["package"] = (string?)m!["package"], ["name"] = (string?)m["name"] };
            if (m["workshopId"] is { } ws) { mod["workshopId"] = ws.DeepClone(); mods.Add(mod); continue; }
            var file = (string?)m["file"] ?? "";
            mod["fileName"] = Path.GetFileName(file);
            if (m["bundle"] is { } bundle)
            {
                // External: the player fetches it from its official page; size and hash only when the panel holds the file.
                mod["bundle"] = bundle.DeepClone();
                mod["url"] = (string?)m["url"];
                if (File.Exists(Local(file))) AddFile(mod, file, withUrl: false);
            }
            else AddFile(mod, file, withUrl: true);
            mods.Add(mod);
        }
        var plugins = new JsonArray();
        foreach (var p in s["plugins"]?.AsArray() ?? [])
        {
            var file = (string?)p!["file"] ?? "";
            var plugin = new JsonObject { ["name"] = (string?)p["name"], ["file"] = Path.GetFileName(file) };
            AddFile(plugin, file, withUrl: true);
            plugins.Add(plugin);
        }
        return new JsonObject { ["mods"] = mods, ["plugins"] = plugins, ["password"] = (string?)s["password"] };
    }

    private JsonObject? Release(JsonNode? l)
    {
        if (l is null) return null;
        var release = new JsonObject
        {
            ["version"] = (string?)l["version"], ["changelog"] = (string?)l["changelog"], ["mandatory"] = (bool?)l["mandatory"] ?? false,
        };
        AddFile(release, (string?)l["file"] ?? "", withUrl: true);
        return release;
    }

    /// <summary>Size, SHA-256 and download URL, computed from the file in the data folder.</summary>
    private void AddFile(JsonObject o, string file, bool withUrl)
    {
        var path = Local(file);
        using (var s = File.OpenRead(path))
        {
            o["size"] = s.Length;
            o["sha256"] = Convert.ToHexStringLower(SHA256.HashData(s));
        }
        if (withUrl) o["url"] = BaseUrl + "files/" + string.Join('/', file.Split('/').Select(Uri.EscapeDataString));
    }

    /// <summary>A path inside the data folder; anything leaving it is refused.</summary>
    private string Local(string file)
    {
        var path = Path.GetFullPath(Path.Combine(_data, file));
        if (!path.StartsWith(_data + Path.DirectorySeparatorChar)) throw new IOException("Pfad außerhalb des Datenordners.");
        return path;
    }

    private async Task ServeFileAsync(HttpListenerResponse res, string file)
    {
        string path;
        try { path = Local(file); } catch (IOException) { Reply(res, 404, Error("Nicht gefunden.")); return; }
        if (!File.Exists(path) || file.StartsWith("reports/") || file == "panel.json") { Reply(res, 404, Error("Nicht gefunden.")); return; }
        await using var s = File.OpenRead(path);
        res.StatusCode = 200;
        res.ContentType = "application/octet-stream";
        res.ContentLength64 = s.Length;
        await s.CopyToAsync(res.OutputStream);
        res.Close();
    }

    private async Task StoreReportAsync(HttpListenerRequest req, HttpListenerResponse res)
    {
        string body;
        using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = await r.ReadToEndAsync();
        JsonNode? report;
        try { report = JsonNode.Parse(body); }
        catch (JsonException) { Reply(res, 400, Error("Bericht ist kein JSON.")); return; }
        if (report is not JsonObject) { Reply(res, 400, Error("Bericht ist kein JSON-Objekt.")); return; }
        var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{RandomNumberGenerator.GetHexString(6, lowercase: true)}";
        var dir = Path.Combine(_data, "reports");
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, id + ".json"), report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Reply(res, 200, new JsonObject { ["ok"] = true, ["id"] = id });
    }
}
