/*
 * Rewrites the active_mods entries of a text profile.sii so they list the given mods in order.
 * Apply reads the file through SiiFile and refuses anything that is not text. It then copies the
 * file to .convoybak and writes the SetActiveMods result as UTF-8 without a BOM. SetActiveMods
 * replaces the span from the first matching line to the last one, and other lines inside that span
 * are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ConvoyLauncher.Core;

/// <summary>
/// Setzt die Konvoi-Mods im Spielerprofil als Liste der aktiven Mods,
/// in der Reihenfolge des Servers.
///
/// Es werden nur die active_mods-Zeilen ersetzt.
/// </summary>
public static class ProfileEditor
{
    /// <summary>
    /// Matches the count line and the indexed lines. Multiline makes ^ and $ work per line, so a
    /// CRLF match keeps its trailing \r.
    /// </summary>
    private static readonly Regex ActiveModsLine =
        new(@"^[ \t]*active_mods(\[\d+\])?:.*$", RegexOptions.Multiline);

    public static string SetActiveMods(string text, IEnumerable<ManifestMod> mods)
    {
        var list = mods.ToList();
        // Reuses the file's line ending: CRLF if any occurs, otherwise LF.
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";

        var lines = ActiveModsLine.Matches(text);
        if (lines.Count == 0)
            throw new InvalidDataException("profile.sii enthaelt keinen active_mods-Eintrag.");
        var first = lines[0];
        var last = lines[^1];
        // end points just past the last matched line, before its line break.
        var end = last.Index + last.Length;

        // Zeilen am ursprünglichen Zeilenanfang einfügen.
        var rows = new StringBuilder();
        rows.Append($" active_mods: {list.Count}");
        for (var i = 0; i < list.Count; i++)
        {
            var m = list[i];
            rows.Append(nl).Append($" active_mods[{i}]: \"{SiiFile.Escape(m.Package)}|{SiiFile.Escape(m.Name)}\"");
        }

        // Text outside the span is unchanged. Two mods, for example, give "active_mods: 2" and
        // entries [0] and [1] in place, followed by the surviving old lines.
        return text[..first.Index] + rows + RemoveOldLines(text[first.Index..end], nl) + text[end..];
    }

    /// <summary>Entfernt alte Zeilen, lässt aber Kommentare zwischen ihnen stehen.</summary>
    private static string RemoveOldLines(string block, string nl)
    {
        // Blanking each old entry leaves empty lines, which are dropped, so only other lines such
        // as comments remain.
        var rest = string.Join(nl, ActiveModsLine.Replace(block, "")
            .Split(nl).Where(l => l.Trim().Length > 0));
        return rest.Length == 0 ? "" : nl + rest;
    }

    public static void Apply(ProfileInfo profile, IEnumerable<ManifestMod> mods)
    {
        var (format, text) = SiiFile.Read(profile.SiiPath);
        if (format != SiiFormat.Text || text is null)
            throw new InvalidOperationException(
                "Das Profil ist im Binaerformat gespeichert und kann nicht bearbeitet werden.\n" +
                "Loesung: In config.cfg 'uset g_save_format \"2\"' setzen, das Profil einmal im Spiel laden und das Spiel beenden. " +
                "Danach liegt es als Text vor.");

        // Overwritten on every Apply, so the backup holds the state from just before the latest
        // run.
        var backup = profile.SiiPath + ".convoybak";
        File.Copy(profile.SiiPath, backup, overwrite: true);

        var patched = SetActiveMods(text, mods);
        // bool false = kein BOM.
        File.WriteAllText(profile.SiiPath, patched, new UTF8Encoding(false));
    }
}
