using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ConvoyLauncher.Core;

/// <summary>
/// Setzt die aktive Modliste in einem Profil. Die Datei muss im Textformat vorliegen; das Binaerformat wird nicht umgeschrieben.
/// </summary>
public static class ProfileEditor
{
    /// <summary>Ersetzt den Bereich von der ersten bis zur letzten active_mods-Zeile durch einen neuen Block. Andere Zeilen in diesem Bereich bleiben erhalten.</summary>
    public static string SetActiveMods(string text, IEnumerable<ManifestMod> mods)
    {
        var list = mods.ToList();
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var matches = ActiveModsLine.Matches(text);
        if (matches.Count == 0) throw new InvalidDataException("profile.sii enthaelt keinen active_mods-Eintrag.");

        var sb = new StringBuilder();
        sb.Append($" active_mods: {list.Count}");
        for (var i = 0; i < list.Count; i++)
        {
            var m = list[i];
            sb.Append(nl).Append($" active_mods[{i}]: \"{SiiFile.Escape(m.Package)}|{SiiFile.Escape(m.Name)}\"");
        }
        var first = matches[0];
        var last = matches[^1];
        var end = last.Index + last.Length;
        return text[..first.Index] + sb + RemoveOldLines(text[first.Index..end], nl) + text[end..];
    }

    /// <summary>Entfernt die alten active_mods-Zeilen und Leerzeilen; alle anderen Zeilen im Block bleiben erhalten.</summary>
    private static string RemoveOldLines(string block, string nl)
    {
        var keep = ActiveModsLine.Replace(block, "").Split(nl).Where(l => l.Trim().Length > 0);
        var joined = string.Join(nl, keep);
        return joined.Length > 0 ? nl + joined : "";
    }

    public static void Apply(ProfileInfo profile, IEnumerable<ManifestMod> mods)
    {
        var (format, text) = SiiFile.Read(profile.SiiPath);
        if (format != SiiFormat.Text || text is null)
            throw new InvalidOperationException(
                "Das Profil ist im Binaerformat gespeichert und kann nicht bearbeitet werden.\nLoesung: In config.cfg 'uset g_save_format \"2\"' setzen, das Profil einmal im Spiel laden und das Spiel beenden. Danach liegt es als Text vor.");

        var bak = profile.SiiPath + ".convoybak";
        File.Copy(profile.SiiPath, bak, true);

        File.WriteAllText(profile.SiiPath, SetActiveMods(text, mods), new UTF8Encoding(false));
    }

    private static readonly Regex ActiveModsLine = new(@"^[ \t]*active_mods(\[\d+\])?:[^\r\n]*", RegexOptions.Multiline);
}
