using System.IO;
using System.Text.RegularExpressions;

namespace ConvoyLauncher.Core;

/// <summary>
/// Soll-Ist-Vergleich zwischen Manifest und tatsaechlich aktiver Modliste im Profil. Gelesen wird nur das Textformat; ein Profil im Binaerformat gilt als unlesbar (siehe <see cref="ProfileEditor" />).
/// </summary>
public static class ProfileMods
{
    public record Result(bool Readable, List<string> Foreign, List<string> Missing, bool OrderDiffers)
    {
        /// <summary>Gepackt = alle Pakete aktiv, keins fehlt, keins zu viel, Reihenfolge stimmt. Unlesbar zaehlt nie als gepackt.</summary>
        public bool Ok => Readable && Foreign.Count == 0 && Missing.Count == 0 && !OrderDiffers;
    }

    private static readonly Regex Entry =
        new(@"^[ \t]*active_mods\[\d+\]:\s*""([^""|]*)\|", RegexOptions.Multiline);

    /// <summary>Aktive Pakete im Profil in der Reihenfolge, in der sie dort stehen. <c>null</c>, wenn die Datei fehlt, nicht lesbar ist oder nicht im Textformat vorliegt.</summary>
    public static List<string>? ReadActive(ProfileInfo profile)
    {
        try
        {
            if (!File.Exists(profile.SiiPath)) return null;
            var (format, text) = SiiFile.Read(profile.SiiPath);
            if (format != SiiFormat.Text || text is null) return null;
            return Entry.Matches(text).Select(m => m.Groups[1].Value.Trim()).Where(p => p.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Vergleicht tatsaechlich aktives Modset mit dem Manifest. Die Reihenfolge zaehlt nur, wenn kein Paket fehlt und keins zu viel ist.</summary>
    public static Result Compare(ProfileInfo profile, Manifest manifest)
    {
        var active = ReadActive(profile);
        if (active is null) return new Result(false, new(), new(), false);

        var wanted = manifest.Mods.Select(m => m.Package).ToList();
        var wantedSet = new HashSet<string>(wanted, StringComparer.OrdinalIgnoreCase);
        var activeSet = new HashSet<string>(active, StringComparer.OrdinalIgnoreCase);
        var foreign = active.Where(p => !wantedSet.Contains(p)).ToList();
        var missing = manifest.Mods.Where(m => !activeSet.Contains(m.Package)).Select(m => m.Name).ToList();
        var orderDiffers = foreign.Count == 0 && missing.Count == 0 && !active.SequenceEqual(wanted, StringComparer.OrdinalIgnoreCase);
        return new Result(true, foreign, missing, orderDiffers);
    }

    /// <summary>"mod_workshop_package.&lt;hex&gt;" zu "Workshop-Mod &lt;dezimale ID&gt;". Andere Paketnamen bleiben unveraendert.</summary>
    public static string Pretty(string package)
    {
        const string p = "mod_workshop_package.";
        if (!package.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return package;
        var id = package[p.Length..];
        return "Workshop-Mod " + (ulong.TryParse(id, System.Globalization.NumberStyles.HexNumber, null, out var n) ? n.ToString() : id);
    }
}
