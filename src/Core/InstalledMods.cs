using System.IO;

namespace ConvoyLauncher.Core;

// Liste der vom Launcher (nicht von Hand) installierten Mod-Dateien – damit beim
// Aufräumen nur nicht mehr benötigte Mods entfernt werden, nie von Hand
// in den Mod-Ordner gelegte Dateien.
public static class InstalledMods
{
    static readonly object Lock = new();
    static string FilePath => Path.Combine(Ets2Paths.DataDir, "installed.json");

    public static HashSet<string> Load(bool forChange = false)
    {
        // Monitor locks are reentrant, so Change can call Load while already holding the lock. A
        // missing, unreadable or malformed file yields an empty set instead of an exception; for
        // Change it is first kept as .defekt, and when even that copy fails, the change fails.
        lock (Lock)
        try
        {
            if (File.Exists(FilePath))
                return new HashSet<string>(System.Text.Json.JsonSerializer.Deserialize<List<string>>(
                    File.ReadAllText(FilePath)) ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch when (!forChange) { }
        catch { File.Copy(FilePath, FilePath + ".defekt", true); }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public static void Add(string fileName) => Change(s => s.Add(fileName));
    public static void Remove(string fileName) => Change(s => s.Remove(fileName));

    static void Change(Action<HashSet<string>> change)
    {
        // Lese-Modify-Schreib muss atomar sein: Beim Installieren laufen mehrere
        // Downloads parallel und würden sonst lost-updates verursachen. Die Datei
        // ist klein, also ist ein globaler Lock hier akzeptabel.
        lock (Lock)
        {
            var s = Load(forChange: true);
            change(s);
            // Sorted so the stored list is stable and does not churn between writes.
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(s.OrderBy(x => x)));
        }
    }

    // Von unserer Mod-Liste geführte Dateien, die nicht mehr im Manifest stehen
    public static List<FileInfo> FindUnused(IEnumerable<Manifest> manifests)
    {
        var needed = new HashSet<string>(manifests.SelectMany(m => m.Mods)
            .Where(m => !m.IsWorkshop).Select(m => Path.GetFileName(m.FileName)), StringComparer.OrdinalIgnoreCase);
        // Only entries that are bare file names count: "sub\x.scs" gives GetFileName "x.scs",
        // differs, and is skipped, so deletion stays inside the mod folder.
        return Load().Where(f => !needed.Contains(f) && string.Equals(Path.GetFileName(f), f, StringComparison.Ordinal))
            .Select(f => new FileInfo(Path.Combine(Ets2Paths.ModDir, f))).Where(fi => fi.Exists).ToList();
    }
}
