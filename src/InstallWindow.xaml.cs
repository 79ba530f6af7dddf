/*
 * Runs the setup window in two phases: first it collects a fully qualified target folder and
 * shortcut choices, then it awaits Installer.InstallAsync while a progress bar fills. A successful
 * install stores the returned path in _installed, and that turns the same main button into a
 * launcher for the installed copy. On failure the options come back so the user can try again.
 */
using System.IO;
using System.Windows;
using ConvoyLauncher.Core;

namespace ConvoyLauncher;

public partial class InstallWindow : Window
{
    /// <summary>
    /// Null until InstallAsync succeeds. Install_Click uses it to tell a second click ("Launcher
    /// starten") from the first one.
    /// </summary>
    private string? _installed;

    public InstallWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DialogWindow.UseDarkTitleBar(this);
        Title = Installer.AppName + " – Installation";
        // Takes the header from AppName with "Convoy Launcher" removed, for example "Alpha Convoy
        // Launcher" becomes "ALPHA". If nothing remains, the fixed fallback text is used.
        AppNameText.Text = Installer.AppName.Replace("Convoy Launcher", "").Trim() is { Length: > 0 } n ? n.ToUpperInvariant() : "BRATETRA";
        VersionText.Text = "CONVOY LAUNCHER · v" + Updater.CurrentText;
        // When an existing install is found, its folder is preselected and the button changes to
        // an update label.
        DirBox.Text = Installer.InstalledDir ?? Installer.DefaultDir;
        if (Installer.InstalledDir != null) InstallText.Text = "Aktualisieren";
    }

    private void Browse_Click(object s, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "Zielordner wählen" };
        // Keeps a folder already named ConvoyLauncher (any letter case) and otherwise appends that
        // subfolder. For example, D:\Games becomes D:\Games\ConvoyLauncher.
        if (d.ShowDialog(this) == true)
            DirBox.Text = Path.GetFileName(d.FolderName).Equals("ConvoyLauncher", StringComparison.OrdinalIgnoreCase)
                ? d.FolderName : Path.Combine(d.FolderName, "ConvoyLauncher");
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => Close();

    private async void Install_Click(object s, RoutedEventArgs e)
    {
        if (_installed != null)
        {
            // Done state: launch the installed (normal) copy instead of this portable one.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_installed)
                { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(_installed) });
            Close();
            return;
        }
        var dir = DirBox.Text.Trim();
        // Rejects relative or drive-relative paths such as "Games\X" or "C:Games", which would
        // otherwise resolve against the current directory.
        if (dir.Length == 0 || !Path.IsPathFullyQualified(dir))
        {
            DialogWindow.Show(this, "Zielordner", "Bitte einen vollständigen Ordnerpfad angeben.", DialogKind.Info);
            return;
        }
        OptionsPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        // Both buttons stay disabled while the install runs, so it can't be started twice or the
        // window closed partway through.
        InstallBtn.IsEnabled = CancelBtn.IsEnabled = false;
        try
        {
            // Progress<double> is created on the UI thread, so its callback runs there and can set
            // the bar directly. Values are expected in the 0–1 range that the XAML bar uses.
            _installed = await Installer.InstallAsync(dir, DesktopBox.IsChecked == true, StartMenuBox.IsChecked == true,
                new Progress<double>(v => Progress.Value = v));
            StateText.Text = "Fertig installiert ✓";
            // Lists only the checked shortcut places, joined with "und". With both checked the
            // sentence reads "im Startmenü und auf dem Desktop".
            var places = new[] { StartMenuBox.IsChecked == true ? "im Startmenü" : null, DesktopBox.IsChecked == true ? "auf dem Desktop" : null }
                .Where(p => p != null).ToList();
            DoneText.Text = $"Installiert in {dir}." + (places.Count > 0 ? $" Du findest den Launcher {string.Join(" und ", places)}." : "") + " Die Setup-Datei kannst du jetzt löschen.";
            PortableHint.Visibility = Visibility.Collapsed;
            InstallText.Text = "Launcher starten";
            InstallIcon.Tag = FindResource("IcPlay");
            InstallBtn.IsEnabled = true;
            CancelBtn.Content = "Schließen";
            CancelBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // _installed was never assigned because the await threw, so the next click tries the
            // install again.
            DialogWindow.Show(this, "Installation fehlgeschlagen", ex.Message, DialogKind.Error);
            OptionsPanel.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Collapsed;
            InstallBtn.IsEnabled = CancelBtn.IsEnabled = true;
        }
    }
}
