using System.Runtime.CompilerServices;
using System.Windows;
using ConvoyLauncher.Core;

namespace ConvoyLauncher;

/// <summary>Anzeigezustand einer Zeile der Mod-Liste.</summary>
public enum RowState { Idle, Todo, Busy, Ok, Error }

/// <summary>Eine Zeile der Konvoi-Mod-Liste im Tab Mods.</summary>
public class ModRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Sets Mod and leaves Plugin null; the Mod! accesses below rely on one of the two being set.
    /// </summary>
    public ModRow(int index, ManifestMod mod) { Index = index; Mod = mod; }
    public ModRow(int index, ManifestPlugin plugin) { Index = index; Plugin = plugin; }

    public int Index { get; }
    public ManifestMod? Mod { get; }
    public ManifestPlugin? Plugin { get; }
    /// <summary>
    /// A plugin wins; otherwise the workshop flag, then the external flag, decides. TypeLabel maps
    /// any other value to the local label.
    /// </summary>
    public string Kind => Plugin != null ? "Plugin" : !Mod!.IsWorkshop ? (Mod.IsExternal ? "External" : "Local") : "Workshop";
    public string Name => Plugin?.Name ?? Mod!.Name;
    public string Detail => Plugin != null ? Plugin.File
        : !Mod!.IsWorkshop ? (Mod.IsExternal ? Mod.FileName + " · " + Mod.Bundle : Mod.FileName)
        : $"Workshop-ID {Mod.WorkshopId}";

    /// <summary>Art als Worttext.</summary>
    public string TypeLabel => Kind switch { "Plugin" => "Plugin", "Workshop" => "Workshop", "External" => "Extern", _ => "Lokal" };

    /// <summary>Größe für Sortierung und Anzeige.</summary>
    public long? Size => Plugin?.Size ?? Mod!.Size;
    /// <summary>
    /// A row without a known size shows a dash.
    /// </summary>
    public string SizeLabel => Size is { } s ? MainWindow.FormatSize(s) : "–";

    private string _status = "";
    /// <summary>
    /// The private setter raises PropertyChanged with the name "Status" through CallerMemberName.
    /// </summary>
    public string Status { get => _status; private set { _status = value; OnChanged(); } }

    private RowState _state;
    public RowState State { get => _state; private set { _state = value; OnChanged(); } }

    private double _progress;
    /// <summary>Fortschritt laufender Downloads, als Text in der Statusspalte gezeigt.</summary>
    public double Progress
    {
        get => _progress;
        set
        {
            _progress = value;
            // Only a Busy row rewrites its status. BeginInvoke moves the text change onto the UI
            // dispatcher, because Progress can be set from the download thread; 0.42 shows as 42
            // %.
            if (_state == RowState.Busy)
                Application.Current?.Dispatcher.BeginInvoke(() => Status = $"lädt … {value:P0}");
        }
    }

    /// <summary>
    /// Raises two notifications, Status first and then State.
    /// </summary>
    public void Set(string status, RowState state) { Status = status; State = state; }

    public void SetFileState(FileState fs, string? overrideText = null)
    {
        // An override text always marks the row as an error, whatever the file state is.
        if (overrideText != null) { Set(overrideText, RowState.Error); return; }
        switch (fs)
        {
            case FileState.Ok: Set("✔ aktuell", RowState.Ok); break;
            case FileState.Unverified: Set("vorhanden", RowState.Idle); break;
            case FileState.Outdated: Set("veraltet – wird neu geladen", RowState.Todo); break;
            default: Set("fehlt – wird geladen", RowState.Todo); break;
        }
    }

    public void SetExternalState(FileState fs)
    {
        switch (fs)
        {
            case FileState.Ok: Set("✔ vorhanden", RowState.Ok); break;
            case FileState.Unverified: Set("vorhanden", RowState.Idle); break;
            // External files aren't downloaded, so a version mismatch is an error that points to
            // the official page.
            case FileState.Outdated: Set("andere Version – offizielle Seite", RowState.Error); break;
            default: Set("fehlt – offizielle Seite", RowState.Error); break;
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
}

/// <summary>
/// An immutable snapshot of one bundle for display; HasUrl is true when Core.LocalModSync.IsHttp
/// accepts Url.
/// </summary>
public sealed class BundleState
{
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public string Note { get; init; } = "";
    public string StateText { get; init; } = "";
    public bool IsOk { get; init; }
    public bool HasUrl => Core.LocalModSync.IsHttp(Url);
}
