/*
 * Runs a setup dialog that lets the user pick a target folder, runs Installer.InstallAsync with a
 * progress bar, and then turns the install button into a launch button. The constructor fills in
 * the existing install folder, or the default one, and relabels the button for an update.
 * Install_Click checks the path, hides the options and locks both buttons while the install is
 * awaited. On success it stores the result in _installed, so the next click starts that file and
 * closes the window. On failure it shows the error and restores the options.
 */
using ConvoyLauncher.Core;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;

namespace ConvoyLauncher;

/// <summary>Der Setup-Assistent: Ordner wählen, installieren bzw. aktualisieren, Verknüpfungen anlegen.</summary>
public partial class InstallWindow : Window
{
    /// <summary>
    /// Holds the path returned by InstallAsync; while it is null, Install_Click installs, and once
    /// it is set, the same click launches instead.
    /// </summary>
    private string? _installed; // gesetzt, sobald die Installation fertig ist

    public InstallWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DialogWindow.UseDarkTitleBar(this);
        Title = Installer.AppName + " – Installation";
        // Removes "Convoy Launcher" from the app name and uppercases what is left; if AppName is
        // exactly "Convoy Launcher", nothing remains and the fixed fallback label is used.
        AppNameText.Text = Installer.AppName.Replace("Convoy Launcher", "").Trim() is { Length: > 0 } n ? n.ToUpperInvariant() : "BRATETRA";
        VersionText.Text = "CONVOY LAUNCHER · v" + Updater.CurrentText;
        DirBox.Text = Installer.InstalledDir ?? Installer.DefaultDir;
        if (Installer.InstalledDir != null) InstallText.Text = "Aktualisieren"; // Update aus der Setup-Datei heraus
    }

    private void Browse_Click(object? s, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Zielordner wählen" };
        // Choosing C:\Games gives C:\Games\ConvoyLauncher, while a folder already named
        // convoylauncher (any case) is kept unchanged.
        if (dlg.ShowDialog(this) is true)
            DirBox.Text = Path.GetFileName(dlg.FolderName).Equals("ConvoyLauncher", StringComparison.OrdinalIgnoreCase)
                ? dlg.FolderName : Path.Combine(dlg.FolderName, "ConvoyLauncher");
    }

    private void Cancel_Click(object? s, RoutedEventArgs e) => Close();

    private async void Install_Click(object? s, RoutedEventArgs e)
    {
        if (_installed is not null) // danach: fertig installiert → starten & schließen
        {
            Process.Start(new ProcessStartInfo(_installed) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(_installed) });
            Close();
            return;
        }
        var dir = DirBox.Text.Trim();
        // Relative input such as "Games\Convoy" fails IsPathFullyQualified and stops here.
        if (dir.Length == 0 || !Path.IsPathFullyQualified(dir))
        { DialogWindow.Show(this, "Zielordner", "Bitte einen vollständigen Ordnerpfad angeben.", DialogKind.Info, "OK"); return; }

        OptionsPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        // Locking both buttons prevents a second install or closing the window while the await is
        // running.
        InstallBtn.IsEnabled = CancelBtn.IsEnabled = false;
        try
        {
            var target = await Installer.InstallAsync(dir, DesktopBox.IsChecked == true, StartMenuBox.IsChecked == true,
                new Progress<double>(v => Progress.Value = v));
            _installed = target;
            StateText.Text = "Fertig installiert ✓";
            // Keeps only the checked shortcut locations: both give "im Startmenü und auf dem
            // Desktop", and neither drops the sentence.
            var where = new[] { StartMenuBox.IsChecked == true ? "im Startmenü" : null, DesktopBox.IsChecked == true ? "auf dem Desktop" : null }
                .Where(p => p != null).ToList();
            DoneText.Text = "Installiert in " + dir + "." + (where.Count > 0 ? " Du findest den Launcher " + string.Join(" und ", where) + "." : "") + " Die Setup-Datei kannst du jetzt löschen.";
            PortableHint.Visibility = Visibility.Collapsed;
            InstallText.Text = "Launcher starten";
            InstallIcon.Tag = FindResource("IcPlay");
            InstallBtn.IsEnabled = true;
            CancelBtn.Content = "Schließen"; CancelBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            DialogWindow.Show(this, "Installation fehlgeschlagen", ex.Message, DialogKind.Error, "OK");
            // Brings back the options and re-enables the buttons so the user can retry, for
            // example with another folder.
            OptionsPanel.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Collapsed;
            InstallBtn.IsEnabled = CancelBtn.IsEnabled = true;
        }
    }
}
