/*
 * The start. The elevated helper modes (--copy-files, --delete-files) run without a window and end
 * with exit code 0 or 1, which is all PluginSync reads. --uninstall asks first, a setup exe opens
 * InstallWindow, and everything else loads the settings and opens the main window. An unhandled
 * exception is shown and, when a panel is set, sent to it as a crash report.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using ConvoyLauncher.Core;

namespace ConvoyLauncher;

public partial class App : Application
{
    /// <summary>Ein HttpClient für Panel und Downloads.</summary>
    public static readonly HttpClient Http = new();

    private Settings? _settings;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        if (args.Length == 3 && args[0] == "--copy-files")
        {
            Shutdown(Helper(() => PluginSync.CopyFiles(args[1], args[2])));
            return;
        }
        if (args.Length > 1 && args[0] == "--delete-files")
        {
            Shutdown(Helper(() => { foreach (var f in args.Skip(1)) File.Delete(f); }));
            return;
        }

        DispatcherUnhandledException += (_, ev) => { ev.Handled = true; Crash(ev.Exception); };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => Crash((Exception)ev.ExceptionObject);

        if (args.Contains("--uninstall"))
        {
            if (DialogWindow.Show(null, Installer.AppName + " entfernen",
                    "Soll der Launcher mit seinen Verknüpfungen von diesem PC entfernt werden? Deine Profile und Mods bleiben erhalten.",
                    DialogKind.Confirm))
                Installer.Uninstall();
            Shutdown();
            return;
        }
        if (Installer.IsSetupExe)
        {
            Open(new InstallWindow());
            return;
        }
        _settings = Settings.Load();
        Updater.CleanUp();
        Installer.RefreshRegistration();
        Installer.EnsureSteamFiles();
        Open(new MainWindow(_settings));
    }

    private void Open(Window w)
    {
        MainWindow = w;
        // Der Beitritts-Helfer darf den Launcher überdauern (CloseAfterLaunch): Ende erst mit dem letzten Fenster.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        w.Show();
    }

    /// <summary>Hilfsmodus ohne Fenster: 0 bei Erfolg, sonst 1.</summary>
    private static int Helper(Action work)
    {
        try { work(); return 0; }
        catch (Exception) { return 1; }
    }

    private void Crash(Exception ex)
    {
        var (url, key) = ConvoyLauncher.MainWindow.PanelAddress(_settings);
        if (!string.IsNullOrWhiteSpace(url))
        {
            try
            {
                var panel = new PanelClient(Http, url, key ?? "");
                Task.Run(() => panel.SendReportAsync(new
                {
                    kind = "crash", name = _settings?.ReportName, launcher = Updater.CurrentText, game = Ets2Paths.Game.Id,
                    error = ex.ToString(),
                })).Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception) { /* Der Bericht ist eine Zugabe – die Meldung unten zählt. */ }
        }
        Dispatcher.Invoke(() =>
        {
            var open = MainWindow is { IsVisible: true } w ? w : null;
            DialogWindow.Show(open, "Unerwarteter Fehler", ex.Message, DialogKind.Error);
            // Ohne offenes Fenster (Fehler beim Start) bliebe sonst ein unsichtbarer Prozess zurück.
            if (open is null) Shutdown(1);
        });
    }
}
