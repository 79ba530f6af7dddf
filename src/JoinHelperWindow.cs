/*
 * Shows a small topmost helper window for joining a convoy, with its whole layout built in code.
 * ShowFor keeps at most one helper open by closing the previous one before creating a new one. The
 * constructor builds copy rows for the session ID and password plus numbered join steps, then
 * places the window in the bottom-right corner once its size is known. A 3-second timer closes it
 * after the game has been seen running and then stops, or after 30 minutes. The Closed handler
 * stops the timer and releases the static slot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ConvoyLauncher.Core;

namespace ConvoyLauncher;

/// <summary>
/// Floating window (bottom-right, above everything) shown when launching into a convoy so the
/// player knows what to do in-game. Closes itself when the game exits.
/// </summary>
public class JoinHelperWindow : Window
{
    /// <summary>
    /// The single open helper, or null. It is cleared in the Closed handler only if it still refers
    /// to the window being closed.
    /// </summary>
    private static JoinHelperWindow? _open;
    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Latches true on the first tick that finds the game running. This keeps the window from
    /// closing before the game has even started.
    /// </summary>
    private bool _sawGame;

    public static void ShowFor(string game, string serverName, string profileName, string? sessionId, string? password)
    {
        // Closing the old window runs its Closed handler, which nulls _open before the new window
        // is assigned.
        _open?.Close();
        _open = new JoinHelperWindow(game, serverName, profileName, sessionId, password);
        _open.Show();
    }

    private JoinHelperWindow(string game, string serverName, string profileName, string? sessionId, string? password)
    {
        Title = "Beitreten – " + serverName;
        // WPF allows AllowsTransparency only together with WindowStyle.None. The transparent
        // background lets the rounded, shadowed border and its 20-pixel margin show as the visible
        // shape.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight; ShowInTaskbar = true;
        // ShowActivated false keeps the helper from taking focus away from the game being
        // launched.
        Topmost = true; ShowActivated = false;
        // FindResource throws if a key is missing, so the application resources must define Font, Fg,
        // Fg2, Cyan, Grad, Muted, Surface, Surface2, Line and Line2.
        FontFamily = (FontFamily)Application.Current.FindResource("Font");
        Foreground = (Brush)Application.Current.FindResource("Fg");
        var fg2 = (Brush)Application.Current.FindResource("Fg2");

        var panel = new StackPanel { Width = 330 };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var x = new Button { Content = "✕", Width = 28, Height = 28, Padding = new Thickness(0),
            FontSize = 12, ToolTip = "Schließen" };
        x.Click += (_, _) => Close();
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = "SO TRITTST DU BEI", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.FindResource("Cyan") });
        titles.Children.Add(new TextBlock { Text = serverName, FontSize = 16, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
        head.Children.Add(titles);
        panel.Children.Add(head);

        // Copy rows are added only for non-empty values.
        if (!string.IsNullOrEmpty(sessionId))
            panel.Children.Add(CopyRow("SESSION-ID", sessionId));
        if (!string.IsNullOrEmpty(password))
            panel.Children.Add(CopyRow("PASSWORT", password));

        // Builds three or four steps. With both a session ID and a password they are: load
        // profile, paste ID, enter password, join.
        var steps = new List<string> { $"Profil „{profileName}“ laden" };
        steps.Add(!string.IsNullOrEmpty(sessionId) ? "Convoy → Server suchen → Session-ID mit Strg+V einfügen"
                                    : $"Convoy → Server suchen → „{serverName}“ wählen");
        if (!string.IsNullOrEmpty(password)) steps.Add("Passwort eingeben (oben kopieren)");
        steps.Add("Beitreten – viel Spaß!");
        var n = 1;
        foreach (var step in steps)
        {
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The badge shows n and then increments it, so the steps are numbered from 1.
            var badge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0, 0, 10, 0), Background = (Brush)Application.Current.FindResource("Grad"),
                VerticalAlignment = VerticalAlignment.Top, Child = new TextBlock {
                    Text = (n++).ToString(), FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            row.Children.Add(badge);
            row.Children.Add(new TextBlock { Text = step, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Foreground = fg2, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(row);
        }
        panel.Children.Add(new TextBlock { Text = "Klappt es nicht? Im Launcher „Ich komme nicht rein“ – prüft alles und schickt dem Admin einen Bericht.",
            FontSize = 11.5, Foreground = (Brush)Application.Current.FindResource("Muted"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0) });

        Content = new Border
        {
            Margin = new Thickness(20),
            Padding = new Thickness(18, 14, 14, 16),
            CornerRadius = new CornerRadius(18),
            Background = (Brush)Application.Current.FindResource("Surface"),
            BorderBrush = (Brush)Application.Current.FindResource("Line2"), BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.6, Color = Colors.Black },
            Child = panel
        };
        // DragMove throws unless the left button is pressed, hence the state check.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

        // Bottom-right position.
        Loaded += (_, _) => { var wa = SystemParameters.WorkArea; Left = wa.Right - ActualWidth - 8; Top = wa.Bottom - ActualHeight - 8; };

        // Close when the game exits (or after 30 min as a safety net).
        var opened = DateTime.Now;
        // For example, if the game is first seen on one tick and later found stopped, the window
        // closes on that tick, at most about 3 seconds after the game exits. The 30-minute limit
        // applies whether or not the game was ever seen.
        _watch.Tick += (_, _) =>
        {
            var running = Ets2Paths.IsGameRunning();
            _sawGame |= running;
            if ((_sawGame && !running) || DateTime.Now - opened > TimeSpan.FromMinutes(30)) Close();
        };
        _watch.Start();
        Closed += (_, _) => { _watch.Stop(); if (ReferenceEquals(_open, this)) _open = null; };
    }

    /// <summary>
    /// Builds a labelled value row with a copy button. The value is shown in a monospace font and
    /// cut off with an ellipsis if it is too long.
    /// </summary>
    private static FrameworkElement CopyRow(string label, string value)
    {
        var row = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8, 8, 8),
            Margin = new Thickness(0, 0, 0, 8), Background = (Brush)Application.Current.FindResource("Surface2"),
            BorderBrush = (Brush)Application.Current.FindResource("Line"), BorderThickness = new Thickness(1) };
        var dock = new DockPanel();
        var btn = new Button { Content = "Kopieren", Padding = new Thickness(12, 4, 12, 4), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        btn.Click += (_, _) =>
        {
            // Clipboard.SetText can throw when another process holds the clipboard. The button
            // then shows "Fehler" instead of crashing.
            try { Clipboard.SetText(value); btn.Content = "✓ Kopiert"; } catch { btn.Content = "Fehler"; }
            // Each click starts its own 2-second timer, which puts the button text back and then
            // stops.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            t.Tick += (_, _) => { btn.Content = "Kopieren"; t.Stop(); };
            t.Start();
        };
        DockPanel.SetDock(btn, Dock.Right);
        dock.Children.Add(btn);
        var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.FindResource("Muted") });
        txt.Children.Add(new TextBlock { Text = value, FontSize = 14, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), Foreground = (Brush)Application.Current.FindResource("Cyan") });
        dock.Children.Add(txt);
        row.Child = dock;
        return row;
    }
}
