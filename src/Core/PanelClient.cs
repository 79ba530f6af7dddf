/*
 * Wraps a convoy panel's api.php endpoint. The constructor fixes the base address and key once,
 * and every public call funnels into GetAsync. GetAsync builds a GET, or a POST when a body is
 * given, to BaseUrl/api.php?action=..., adds key and identity headers, and deserializes the reply
 * with the shared Manifest.Json options. Transport failures, 403, other error statuses and
 * unparsable JSON all become PanelException with a short text for the UI. The static InstallId is
 * shared by every instance, so it must be set before requests for the identity headers to be sent.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

using ConvoyLauncher.Core;

namespace ConvoyLauncher.Core;

/// <summary>
/// Panel-API-Client. Technische Details und Fehlermeldungen bleiben hier –
/// die UI bekommt nur <see cref="PanelException"/> mit einem kurzen Text.
/// </summary>
public class PanelClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here; only the per-call request and response
    /// messages are disposed.
    /// </summary>
    private readonly HttpClient _http;

    public PanelClient(HttpClient http, string url, string key)
    {
        _http = http;
        BaseUrl = Normalize(url);
        // A blank or whitespace-only key becomes null, so GetAsync then sends no key header at
        // all.
        Key = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
    }

    public string BaseUrl { get; }
    public string? Key { get; }

    /// <summary>
    /// Anonyme Install-ID (GUID) – wird zusammen mit Version und Spiel bei jeder Anfrage
    /// mitgeschickt. Von der App einmal gesetzt.
    /// </summary>
    public static string? InstallId { get; set; }

    /// <summary>
    /// Akzeptiert, was Server-Admins aus Chat & E-Mail abtippen – sei es die nackte IP
    /// ("192.168.178.30/panel"), ein Link mit API-Endung, Parametern oder Slash am Ende.
    /// </summary>
    public static string Normalize(string url)
    {
        url = url.Trim();
        if (url.Length == 0)
            throw new ArgumentException("Bitte die Adresse des Panels eintragen.");

        if (!url.Contains("://")) url = "https://" + url;

        var q = url.IndexOf('?');
        if (q >= 0) url = url[..q];

        if (url.EndsWith("api.php", StringComparison.OrdinalIgnoreCase))
            url = url[..^"api.php".Length];

        return url.TrimEnd('/');
    }

    public Task<PanelInfo> GetInfoAsync(CancellationToken ct = default)
        => GetAsync<PanelInfo>("info", ct);

    public async Task<List<PanelServer>> GetServersAsync(CancellationToken ct = default)
        => (await GetAsync<ServerList>("servers", ct)).Servers;

    /// <summary>
    /// The server id is escaped because it lands inside the query string; GetAsync appends the
    /// action text unescaped.
    /// </summary>
    public Task<Manifest> GetManifestAsync(string serverId, CancellationToken ct = default)
        => GetAsync<Manifest>("manifest&id=" + Uri.EscapeDataString(serverId), ct);

    public record ReportResult(bool Ok, string Id);

    // Telemetrie + Crash-Report als JSON per POST ans Panel
    public Task<ReportResult?> SendReportAsync(object report, CancellationToken ct = default)
        => GetAsync<ReportResult?>("report", ct, post: JsonContent(report));

    /// <summary>
    /// Serializes with the same Manifest.Json options that are used to read replies, as a UTF-8
    /// JSON body.
    /// </summary>
    private static StringContent JsonContent(object o)
        => new StringContent(JsonSerializer.Serialize(o, Manifest.Json), System.Text.Encoding.UTF8, "application/json");

    private record ServerList(List<PanelServer> Servers);
    private record ApiError(string? Error);

    private async Task<T> GetAsync<T>(string action, CancellationToken ct, HttpContent? post = null)
    {
        var req = new HttpRequestMessage(post is null ? HttpMethod.Get : HttpMethod.Post, BaseUrl + "/api.php?action=" + action)
        {
            Content = post
        };
        try
        {
            // The key header goes out only when a key is set; the version and game headers go out
            // only together with a non-empty InstallId.
            if (Key is not null) req.Headers.Add("X-Launcher-Key", Key);
            if (!string.IsNullOrEmpty(InstallId))
            {
                req.Headers.Add("X-Launcher-Id", InstallId);
                req.Headers.Add("X-Launcher-Version", Updater.CurrentText);
                req.Headers.Add("X-Launcher-Game", Ets2Paths.Game.Id);
            }
            HttpResponseMessage resp;
            // Only HttpRequestException is rewrapped with the base address; cancellation and other
            // exceptions propagate unchanged.
            try { resp = await _http.SendAsync(req, ct); }
            catch (HttpRequestException e)
            {
                throw new PanelException("Panel nicht erreichbar (" + BaseUrl + "): " + e.Message);
            }

            using (resp)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);

                // The body is first read as an error object so that the panel's own error text
                // takes priority over the generic messages below; a body that is not JSON leaves
                // err null.
                ApiError? err = null;
                try { err = JsonSerializer.Deserialize<ApiError>(body, Manifest.Json); }
                catch { /* kein JSON – HTTP-Status übernimmt die Einordnung */ }

                // 403 is checked before the general status check so that RequiresKey is set and
                // the UI can prompt for a key.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                    throw new PanelException(err?.Error ?? "Zugangsschlüssel falsch.", requiresKey: true);

                if (!resp.IsSuccessStatusCode)
                    throw new PanelException(err?.Error ?? $"Panel-Fehler {(int)resp.StatusCode}.");

                try
                {
                    // A body of literal null throws InvalidDataException, which is not a
                    // JsonException and so leaves this method without being turned into a
                    // PanelException.
                    return JsonSerializer.Deserialize<T>(body, Manifest.Json) ?? throw new InvalidDataException("Leere Antwort.");
                }
                catch (JsonException)
                {
                    throw new PanelException("Unerwartete Antwort – ist die Adresse wirklich das Convoy-Panel?");
                }
            }
        }
        finally { req.Dispose(); }
    }

}

/// <summary>Fehler aus der Panel-Kommunikation mit einem kurzen, anzeigbaren Text.</summary>
public class PanelException : Exception
{
    public PanelException(string message, bool requiresKey = false) : base(message)
    {
        RequiresKey = requiresKey;
    }

    /// <summary>
    /// True only when the panel answered 403.
    /// </summary>
    public bool RequiresKey { get; }
}

public record PanelInfo(string Name, [property: JsonPropertyName("api_version")] int ApiVersion, bool RequiresKey, string? LogoUrl,
    LauncherRelease? Launcher);

public record LauncherRelease(string Version, string Url, long Size, string Sha256, string? Changelog, bool Mandatory);

public class PanelServer
{
    [JsonPropertyName("id")]     public string Id { get; set; } = "";
    [JsonPropertyName("name")]   public string Name { get; set; } = "";
    [JsonPropertyName("desc")]   public string Description { get; set; } = "";
    [JsonPropertyName("pass")]   public bool HasPassword { get; set; }
    [JsonPropertyName("mods")]   public int ModCount { get; set; }
    [JsonPropertyName("ws")]     public int WorkshopCount { get; set; }

    /// <summary>Aktueller Status laut Panel-Dienst: offline / starting / running / stopping / unknown.</summary>
    [JsonPropertyName("state")]  public string State { get; set; } = "unknown";

    /// <summary>Truckersmp-Session →  direkt auf den Server (truckersmp.com/ets2/multiplayer/&lt;id&gt;).</summary>
    [JsonPropertyName("session")] public string? SessionId { get; set; }

    /// <summary>Trucker-Anzahl laut Panel.</summary>
    [JsonPropertyName("players")]     public int? Players { get; set; }
    [JsonPropertyName("maxplayers")]  public int? MaxPlayers { get; set; }
    /// <summary>
    /// Starts as an empty list, so PlayersTip can count it when the field is absent from the reply.
    /// </summary>
    [JsonPropertyName("playerlist")]  public List<string> PlayerNames { get; set; } = new();
    [JsonPropertyName("game")]        public string? Game { get; set; }   // ets2 / ats

    /// <summary>
    /// For ["Anna","Ben"] this yields "Online: Anna, Ben"; with no names it yields null.
    /// </summary>
    public string? PlayersTip => PlayerNames.Count > 0 ? "Online: " + string.Join(", ", PlayerNames) : null;

    // Fertige Anzeige-Texte für die Liste.
    public string StateLabel => State switch
    {
        "running"  => "● Online",
        "offline"  => "○ Offline",
        "starting" => "◐ Startet",
        "stopping" => "◑ Stoppt",
        _          => ""
    };
    /// <summary>
    /// For a running server with Players 3 and MaxPlayers 8 this gives "3/8 online"; with Players
    /// null it gives just "Online". Unknown states show a dash here, while StateLabel shows an
    /// empty string.
    /// </summary>
    public string StateText => State switch
    {
        "running"  => Players is null ? "Online" : $"{Players}/{MaxPlayers} online",
        "offline"  => "Offline",
        "starting" => "Startet",
        "stopping" => "Stoppt",
        _          => "–"
    };
    public string LockIcon => HasPassword ? "  🔒" : "";
    /// <summary>
    /// The local count is derived rather than sent: with ModCount 12 and WorkshopCount 5 this reads
    /// "12 Mods · 7 lokal · 5 Workshop".
    /// </summary>
    public string Subtitle => $"{ModCount} Mods · {ModCount - WorkshopCount} lokal · {WorkshopCount} Workshop";

    public override string ToString() => $"{Name}{(HasPassword ? " 🔒" : "")}   {StateLabel}   ·   {ModCount} Mods";
}
