/*
 * Keeps the rows, bundle entries and path editors that the launcher window shows in step with
 * download and settings state. ModRow wraps either a manifest mod or a native plugin and raises
 * PropertyChanged so bound lists redraw when its status or state changes. PathEditor builds a
 * small grid of text box, three icon buttons and a status line, takes its starting value through
 * the get delegate in Load, re-checks after every edit, and writes back through set in Store.
 * Build must run before Load, Store or Effective, since those use the controls Build creates.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ConvoyLauncher.Core;
using Microsoft.Win32;

namespace ConvoyLauncher;

/// <summary>A line in the client's mod list, with its own download state for the UI.</summary>
public class ModRow : INotifyPropertyChanged
{
    /// <summary>
    /// Each constructor sets exactly one of Mod and Plugin, and every computed property below
    /// relies on that.
    /// </summary>
    public ModRow(int index, ManifestMod mod) { Index = index; Mod = mod; }
    public ModRow(int index, ManifestPlugin plugin) { Index = index; Plugin = plugin; }

    public int Index { get; }
    /// <summary>Non-null for mod files.</summary>
    public ManifestMod? Mod { get; }
    /// <summary>Non-null for native plugins.</summary>
    public ManifestPlugin? Plugin { get; }
    /// <summary>
    /// Plugin is tested first and Workshop before External, so a mod flagged both ways counts as
    /// Workshop.
    /// </summary>
    public string Kind => Plugin != null ? "Plugin" : Mod!.IsWorkshop ? "Workshop" : Mod.IsExternal ? "External" : "Local";
    public string Name => Plugin?.Name ?? Mod!.Name;
    public string Detail => Plugin != null ? Plugin.File
        : Mod!.IsWorkshop ? $"Workshop-ID {Mod.WorkshopId}"
        : Mod.IsExternal ? $"{Mod.FileName} · {Mod.Bundle}"
        : Mod.FileName;
    /// <summary>
    /// Maps Kind to the German labels shown in the list; any other Kind, including "Local", falls
    /// through to "Lokal".
    /// </summary>
    public string TypeLabel => Kind switch { "Plugin" => "Plugin", "Workshop" => "Workshop", "External" => "Extern", _ => "Lokal" };
    public long? Size => Plugin?.Size ?? Mod!.Size;
    public string SizeLabel => Size is { } size ? MainWindow.FormatSize(size) : "–";

    private string _status = "";
    /// <summary>
    /// Status and State have private setters, so outside code changes them only through Set,
    /// SetFileState or SetExternalState.
    /// </summary>
    public string Status { get => _status; private set { _status = value; OnChanged(); } }

    private RowState _state;
    public RowState State { get => _state; private set { _state = value; OnChanged(); } }

    private double _progress;
    public double Progress
    {
        get => _progress;
        // Progress raises no PropertyChanged of its own and only rewrites Status while the row is
        // Busy; BeginInvoke moves that change onto the UI thread, so download code may set it from
        // any thread, and with P0 a value of 0.42 shows as about 42 percent.
        set { _progress = value; if (_state == RowState.Busy) Application.Current?.Dispatcher.BeginInvoke(() => Status = $"lädt … {value:P0}"); }
    }

    public void Set(string status, RowState state) { Status = status; State = state; }

    public void SetFileState(FileState fs, string? overrideText = null)
    {
        // Override text always shows as an error, whatever the file state is.
        if (overrideText != null) { Set(overrideText, RowState.Error); return; }
        switch (fs)
        {
            case FileState.Ok: Set("✔ aktuell", RowState.Ok); break;
            case FileState.Unverified: Set("vorhanden", RowState.Idle); break;
            case FileState.Outdated: Set("veraltet – wird neu geladen", RowState.Todo); break;
            default: Set("fehlt – wird geladen", RowState.Todo); break;
        }
    }

    /// <summary>External files are never downloaded — the user gets the official page.</summary>
    public void SetExternalState(FileState fs)
    {
        switch (fs)
        {
            case FileState.Ok: Set("✔ vorhanden", RowState.Ok); break;
            case FileState.Unverified: Set("vorhanden", RowState.Idle); break;
            case FileState.Outdated: Set("andere Version – offizielle Seite", RowState.Error); break;
            default: Set("fehlt – offizielle Seite", RowState.Error); break;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the Status and State setters each
    /// announce their own property.
    /// </summary>
    private void OnChanged([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

/// <summary>An external bundle the server's mods need, with its state for display.</summary>
public sealed class BundleState
{
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public string Note { get; init; } = "";
    public bool IsOk { get; init; }
    /// <summary>Display text for the bundle's state.</summary>
    public string StateText { get; init; } = "";
    public bool HasUrl => LocalModSync.IsHttp(Url);
}

/// <summary>One path setting: a text box, a folder button, and a reset button,
/// with a line below that says where the path stands. Empty means "use the default".</summary>
sealed class PathEditor
{
    public PathEditor(string label, string hint,
        Func<string?> get, Action<string?> set,
        Func<string> auto, Func<string, string?> validate)
    {
        // _auto_value and _hint_text start empty and are filled by Load and Build.
        _label = label; _hint = hint; _get = get; _set = set; _auto = auto; _validate = validate;
        _auto_value = ""; _hint_text = "";
    }

    private readonly string _label, _hint;
    private readonly Func<string?> _get;
    private readonly Action<string?> _set;
    private readonly Func<string> _auto;
    private readonly Func<string, string?> _validate;
    /// <summary>
    /// Assigned in Build; any use before Build throws.
    /// </summary>
    private TextBox _box = null!;
    private TextBlock _state = null!;
    private string _auto_value;
    private string _hint_text;

    /// <summary>What the launch will use: the typed path, or failing that the detected one.</summary>
    public string Effective => !string.IsNullOrWhiteSpace(_box.Text) ? _box.Text.Trim() : _auto();

    /// <summary>True when nothing is typed, or the typed path is just the auto-detected
    /// one again — either way the override is effectively empty.</summary>
    private bool IsAuto => string.IsNullOrWhiteSpace(_box.Text) ||
        string.Equals(_box.Text.Trim().TrimEnd('\\'), _auto_value.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    public FrameworkElement Build(Window owner)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Row 0 holds the label, row 1 the text box with its buttons, row 2 the status line across
        // both columns.
        for (int i = 0; i < 3; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var lbl = new TextBlock { Text = _label, Style = (Style)owner.FindResource("Label") };
        g.Children.Add(lbl);

        _box = new TextBox { VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(12, 9, 12, 9), FontSize = 13.5 };
        // Every edit re-runs Validate, so the status line follows the typed text.
        _box.TextChanged += (_, _) => Validate();
        Grid.SetRow(_box, 1); g.Children.Add(_box);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        btns.Children.Add(IconButton(owner, "IcFolder", "Ordner wählen", (_, _) =>
        {
            // The dialog opens in the current path only if that folder exists.
            var dlg = new OpenFolderDialog { Title = _label, InitialDirectory = System.IO.Directory.Exists(Effective) ? Effective : null };
            if (dlg.ShowDialog(owner) == true) _box.Text = dlg.FolderName;
        }));
        // Detection runs again and _auto_value is refreshed, so IsAuto compares against the new
        // result.
        btns.Children.Add(IconButton(owner, "IcRefresh", "Automatisch erkennen", (_, _) => { _auto_value = _auto(); _box.Text = _auto_value; }));
        btns.Children.Add(IconButton(owner, "IcExternal", "Im Explorer öffnen", (_, _) => MainWindow.OpenFolder(Effective)));
        Grid.SetRow(btns, 1); Grid.SetColumn(btns, 1); g.Children.Add(btns);

        _state = new TextBlock { Style = (Style)owner.FindResource("Hint"), Margin = new Thickness(2, 7, 0, 0) };
        Grid.SetRow(_state, 2); Grid.SetColumnSpan(_state, 2); g.Children.Add(_state);
        _hint_text = _hint;
        return g;
    }

    private static Button IconButton(Window owner, string icon, string tip, RoutedEventHandler click)
    {
        var button = new Button
        {
            Style = (Style)owner.FindResource("IconButton"),
            ToolTip = tip,
            Margin = new Thickness(6, 0, 0, 0),
            Width = 38, Height = 38,
            Content = new ContentControl { Style = (Style)owner.FindResource("Icon"), Tag = owner.FindResource(icon), Width = 15, Height = 15 }
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The detected value is read before the text is set, because setting the text runs Validate,
    /// which needs it through IsAuto.
    /// </summary>
    public void Load() { _auto_value = _auto(); _box.Text = _get() ?? _auto_value; Validate(); }
    /// <summary>
    /// A path that matches detection is stored as null; for example, with detection at
    /// C:\Games\ATS, typing c:\games\ats\ still stores null because the trailing backslash is
    /// trimmed and case is ignored.
    /// </summary>
    public void Store() => _set(IsAuto ? null : _box.Text.Trim());

    private void Validate()
    {
        var effective = Effective;
        bool auto = IsAuto;
        // Effective is empty only when nothing is typed and detection found nothing.
        if (string.IsNullOrEmpty(effective))
        {
            _state.Text = "✕ Nicht gefunden – bitte Ordner wählen.";
            _state.Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0x71, 0x85));
            return;
        }
        // A folder that does not exist is a problem only for a typed path; a detected path that is
        // missing skips _validate and still shows as detected.
        var problem = System.IO.Directory.Exists(effective) ? _validate(effective) : (auto ? null : "Ordner existiert nicht.");
        // The hint is appended only when there is no problem; otherwise the problem text replaces
        // it.
        _state.Text = problem == null ? (auto ? "✔ Automatisch erkannt" : "✔ Eigener Ordner") + "  ·  " + _hint_text : "⚠ " + problem;
        _state.Foreground = problem == null ? (Brush)Application.Current.FindResource("Muted") : (Brush)Application.Current.FindResource("Amber");
    }
}
