/*
 * Records describe a panel and its optional launcher release. PanelServer holds one server's
 * settable fields and computes its German display strings from State and the two mod counts each
 * time they are read.
 */
using System.Net.Http;
using System.Text.Json;

namespace ConvoyLauncher.Core;

public record PanelInfo(
    string Name,
    int ApiVersion,
    bool RequiresKey,
    string LogoUrl,
    LauncherRelease? Launcher);

public record LauncherRelease(
    string Version,   // "0.1.2"
    string Url,       // Download-URL der ConvoyLauncher.exe
    long Size,
    string Sha256,
    string Changelog,
    bool Mandatory);

public class PanelServer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool HasPassword { get; set; }
    public string State { get; set; } = "unknown";
    public int ModCount { get; set; }
    public int WorkshopCount { get; set; }
    public string? SessionId { get; set; }

    /// <summary>
    /// Unknown states give an empty label, so ToString then shows nothing in that spot.
    /// </summary>
    public string StateLabel => State switch
    {
        "running" => "● Online",
        "offline" => "○ Offline",
        "starting" => "◐ Startet",
        "stopping" => "◑ Stoppt",
        _ => ""
    };

    /// <summary>
    /// Unlike StateLabel, unknown states fall back to a dash.
    /// </summary>
    public string StateText => State switch
    {
        "running" => "Online",
        "offline" => "Offline",
        "starting" => "Startet",
        "stopping" => "Stoppt",
        _ => "–"
    };

    /// <summary>Farbiges Unicode-Emoji statt dem gelblichen Segoe-Fluent-Icon</summary>
    public string LockIcon => HasPassword ? "  🔒" : "";

    /// <summary>
    /// The local count is ModCount minus WorkshopCount, so 10 and 3 give "10 Mods · 7 lokal · 3
    /// Workshop".
    /// </summary>
    public string Subtitle => $"{ModCount} Mods · {ModCount - WorkshopCount} lokal · {WorkshopCount} Workshop";

    public override string ToString() =>
        $"{Name}{(HasPassword ? " 🔒" : "")}   {StateLabel}   ·   {ModCount} Mods";
}
