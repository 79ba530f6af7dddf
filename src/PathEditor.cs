/*
 * Builds one settings row for a path: a title, a text box, three icon buttons and a hint line
 * below. The caller supplies delegates to read and write the stored override, run the automatic
 * detection, check a folder and produce hint text. Build has to run before Load, Store or
 * Effective, because it creates the text box and the hint label. Load fills the box from the
 * stored value, or from detection when none is stored. Every edit validates the box again. Store
 * saves null when the box is empty or matches the detected path, so the setting stays automatic.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ConvoyLauncher;

/// <summary>Ein Textfeld für einen frei wählbaren Pfad: Ordner wählen öffnet den
/// Windows-Datei-Auswähler, Automatisch füllt die Erkennung ein – leer heißt automatisch.</summary>
internal sealed class PathEditor(string label, Func<string, string?> hint, Func<string?> get, Action<string?> set,
    Func<string?> auto, Func<string, string?> validate)
{
    /// <summary>
    /// Stays unassigned until Build runs; using it earlier fails.
    /// </summary>
    private TextBox _box = null!;
    private TextBlock _state = null!;
    /// <summary>Was die automatische Erkennung liefert – leer oder genau das heißt nie eigener Ordner.</summary>
    private string _auto = "";
    /// <summary>Was im Feld steht, sonst die Automatik.</summary>
    public string? Effective => string.IsNullOrWhiteSpace(_box.Text) ? auto() : _box.Text.Trim();

    /// <summary>
    /// The check ignores case and trailing backslashes, and trims the box text: "C:\Games\ETS2\"
    /// matches a detected "c:\games\ets2".
    /// </summary>
    private bool IsAuto => string.IsNullOrWhiteSpace(_box.Text)
                           || string.Equals(_box.Text.Trim().TrimEnd('\\'), _auto.TrimEnd('\\'),
                               StringComparison.OrdinalIgnoreCase);

    public FrameworkElement Build(Window owner)
    {
        // Three rows: the title, the box with its buttons in the second column, and the state line
        // across both columns.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = label, Style = (Style)owner.FindResource("Label") });

        _box = new TextBox { VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(12, 9, 12, 9), FontSize = 13.5 };
        // TextChanged also fires when Load or a button sets Text, so those changes get validated
        // too.
        _box.TextChanged += (_, _) => Validate();
        Grid.SetRow(_box, 1);
        grid.Children.Add(_box);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        buttons.Children.Add(IconButton(owner, "IcFolder", "Ordner wählen", (_, _) =>
        {
            // The dialog starts in the current folder only when that folder exists.
            var dialog = new OpenFolderDialog { Title = label, InitialDirectory = Directory.Exists(Effective) ? Effective : null };
            if (dialog.ShowDialog(owner) == true) _box.Text = dialog.FolderName;
        }));
        buttons.Children.Add(IconButton(owner, "IcRefresh", "Automatisch erkennen", (_, _) =>
        { _auto = auto() ?? ""; _box.Text = _auto; }));
        buttons.Children.Add(IconButton(owner, "IcExternal", "Im Explorer öffnen", (_, _) => MainWindow.OpenFolder(Effective)));
        Grid.SetRow(buttons, 1);
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        _state = new TextBlock { Style = (Style)owner.FindResource("Hint"), Margin = new Thickness(2, 7, 0, 0) };
        Grid.SetRow(_state, 2);
        Grid.SetColumnSpan(_state, 2);
        grid.Children.Add(_state);
        return grid;
    }

    /// <summary>
    /// The icon is passed to the Icon style through the content's Tag, as a resource looked up by
    /// key.
    /// </summary>
    private static Button IconButton(Window owner, string icon, string tip, RoutedEventHandler click)
    {
        var b = new Button { Style = (Style)owner.FindResource("IconButton"), ToolTip = tip, Margin = new Thickness(6, 0, 0, 0), Width = 38, Height = 38 };
        b.Content = new ContentControl { Style = (Style)owner.FindResource("Icon"), Tag = owner.FindResource(icon), Width = 15, Height = 15 };
        b.Click += click;
        return b;
    }

    public void Load()
    {
        // Nothing detected counts as "", so IsAuto can compare against it.
        _auto = auto() ?? "";
        // A stored override wins; with none, the detected path is shown, and it counts as
        // automatic.
        _box.Text = get() ?? _auto;
        Validate();
    }

    /// <summary>
    /// Saves null for automatic, so a later detection result applies again without an edit.
    /// </summary>
    public void Store() => set(IsAuto ? null : _box.Text.Trim());

    private void Validate()
    {
        string? effective = Effective;
        bool auto = IsAuto;
        // Reached when the box is empty and detection finds nothing either.
        if (string.IsNullOrEmpty(effective))
        {
            _state.Text = "✕ Nicht gefunden – bitte Ordner wählen.";
            _state.Foreground = (Brush)Application.Current.FindResource("Red");
            return;
        }
        // An existing folder goes to the caller's check. A missing detected folder raises no
        // problem. A missing folder the user typed is reported.
        string? problem = Directory.Exists(effective) ? validate(effective) : auto ? null : "Ordner existiert nicht.";
        _state.Text = problem == null
            ? "✔ " + (auto ? "Automatisch erkannt" : "Eigener Ordner") + "  ·  " + hint(effective)
            : "⚠ " + problem;
        _state.Foreground = problem == null
            ? (Brush)Application.Current.FindResource("Muted")
            : (Brush)Application.Current.FindResource("Amber");
    }
}
