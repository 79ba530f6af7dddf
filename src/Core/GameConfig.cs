using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ConvoyLauncher.Core;

/// <summary>
/// The settings in the chosen game's own config.cfg that convoy play needs.
/// </summary>
public static class GameConfig
{
    public static string Path => System.IO.Path.Combine(Ets2Paths.Root, "config.cfg");

    /// <summary>What this launch wants in config.cfg, player limit applied.</summary>
    public static Dictionary<string, string> Wanted(int? maxPlayers)
    {
        var wanted = new Dictionary<string, string>
        {
            ["g_developer"] = "1",
            ["g_console"]   = "1",
        };
        // Only positive limits are written, clamped to 128, so 200 becomes "128". Null or 0 leaves
        // any existing g_max_convoy_size line untouched.
        if (maxPlayers is > 0) wanted["g_max_convoy_size"] = Math.Clamp(maxPlayers.Value, 1, 128).ToString();
        return wanted;
    }

    /// <summary>
    /// Rewrites config.cfg so every key in <paramref name="values"/> holds its value
    /// in a single uset line. Returns the keys that actually changed. A backup is
    /// written first — this file is the player's config, not ours.
    /// </summary>
    public static List<string> Apply(IReadOnlyDictionary<string, string> values) => Apply(Path, values);

    /// <summary>Path-explicit overload.</summary>
    public static List<string> Apply(string path, IReadOnlyDictionary<string, string> values)
    {
        var changed = new List<string>();
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        // Keep the file's own line endings.
        var nl = text.Contains("\r\n") || text == "" ? "\r\n" : "\n";
        var lines = text.Length == 0 ? new List<string>() : text.Split(nl).ToList();
        // The empty piece left by the final newline is dropped so the newline isn't doubled when
        // the file is rejoined.
        if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);

        foreach (var (key, value) in values)
        {
            // The key is escaped and matched case-insensitively, with a quoted or bare value.
            // Lines that don't begin with uset are never matched.
            var pattern = new Regex(@"^\s*uset\s+" + Regex.Escape(key) + @"\s+(""[^""]*""|\S+)", RegexOptions.IgnoreCase);
            var wanted = $"uset {key} \"{value}\"";
            bool found = false;
            for (int i = 0; i < lines.Count; i++)
            {
                var m = pattern.Match(lines[i]);
                if (!m.Success) continue;
                if (found) { lines.RemoveAt(i--); continue; }   // first line wins — no duplicates left behind
                found = true;
                // Compared without quotes, so "uset g_console 1" already counts as "1" and is
                // neither rewritten nor reported.
                if (m.Groups[1].Value.Trim('"') != value) { lines[i] = wanted; changed.Add($"{key} = {value}"); }
            }
            if (!found) { lines.Add(wanted); changed.Add($"{key} = {value}"); }
        }

        // When every key already holds its value, nothing is written and no backup is made.
        if (changed.Count > 0)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // The backup is overwritten on each write, so it holds the file as it was just before
            // the latest change.
            if (File.Exists(path)) File.Copy(path, path + ".convoybak", overwrite: true);
            File.WriteAllText(path, string.Join(nl, lines) + nl, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        return changed;
    }
}
