namespace ConvoyLauncher.Core;

/// <summary>Ein unterstütztes Spiel: Kennung, Namen, Steam-App-ID, Ordner- und EXE-Name.</summary>
public record GameInfo(string Id, string Name, string Short, uint AppId, string FolderName, string ExeName)
{
    public override string ToString() => Name;
}

/// <summary>Die beiden Spiele, zwischen denen der Launcher wechselt.</summary>
public static class Games
{
    public static readonly GameInfo Ets2 = new("ets2", "Euro Truck Simulator 2", "ETS2", 227300, "Euro Truck Simulator 2", "eurotrucks2");
    public static readonly GameInfo Ats = new("ats", "American Truck Simulator", "ATS", 270880, "American Truck Simulator", "amtrucks");

    /// <summary>Für die Spielauswahl.</summary>
    public static IReadOnlyList<GameInfo> All { get; } = [Ets2, Ats];

    /// <summary>Das Spiel zur Kennung; eine unbekannte oder fehlende Kennung gilt als ETS2.</summary>
    public static GameInfo Get(string? id) =>
        All.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Ets2;
}
