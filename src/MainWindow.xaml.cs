/*
 * The main window joins the Core: the game choice, the panel with its servers and the chosen
 * server's manifest, the mod list and its sync, the profile and Play, the report, the settings,
 * profile backups and profile transfer, and the launcher update. SyncAsync is the one path that
 * brings mods and plugins in place, for the sync button and for Play alike.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ConvoyLauncher.Core;
using Microsoft.Win32;

namespace ConvoyLauncher;

public partial class MainWindow : Window
{
    private readonly Settings _settings;
    private PanelClient? _panel;
    private PanelServer? _server;
    private Manifest? _manifest;
    /// <summary>Alle in diesem Lauf geladenen Manifeste, nach Server-ID: was keins davon braucht, wird aufgeräumt.</summary>
    private readonly Dictionary<string, Manifest> _loaded = [];
    private readonly LocalModSync _mods = new(App.Http);
    private readonly PluginSync _plugins;
    private readonly ObservableCollection<ModRow> _rows = [];
    private readonly PathEditor _docsEditor, _gameEditor;
    private readonly DispatcherTimer _updateTimer = new();
    private LauncherRelease? _release;
    private bool _busy, _loading;

    public MainWindow(Settings settings)
    {
        InitializeComponent();
        _settings = settings;
        _plugins = new PluginSync(App.Http, _mods.Cache);
        SourceInitialized += (_, _) => DialogWindow.UseDarkTitleBar(this);
        Title = Installer.AppName + " · v" + Updater.CurrentText;
        AppNameText.Text = Installer.AppName;
        ModList.ItemsSource = _rows;

        _docsEditor = new PathEditor("DOKUMENTE-ORDNER DES SPIELS (PROFILE, MODS, CONFIG.CFG)",
            dir => $"{Ets2Paths.FindProfiles(dir).Count} Profile gefunden",
            () => _settings.Cur.DocumentsDir, v => _settings.Cur.DocumentsDir = v,
            () => Ets2Paths.DefaultRoot, _ => null);
        _gameEditor = new PathEditor("SPIELORDNER",
            _ => "Spiel gefunden",
            () => _settings.Cur.GameDir, v => _settings.Cur.GameDir = v,
            () => { Ets2Paths.ResetDetection(); return Ets2Paths.DefaultGameDir; },
            dir => Ets2Paths.IsGameDir(dir) ? null : $"Hier liegt kein bin\\win_x64\\{Ets2Paths.Game.ExeName}.exe.");
        PathsPanel.Children.Add(_docsEditor.Build(this));
        PathsPanel.Children.Add(_gameEditor.Build(this));
        foreach (var (file, _, what) in ProfileTransfer.Files)
            TransferFilesPanel.Children.Add(new CheckBox { Content = what, Tag = file, IsChecked = true, Margin = new Thickness(0, 0, 0, 6) });
        ParallelBox.ItemsSource = Enumerable.Range(1, 8);

        _loading = true;
        GameBox.ItemsSource = Games.All;
        GameBox.SelectedItem = Ets2Paths.Game;
        _loading = false;

        _updateTimer.Interval = TimeSpan.FromMinutes(Math.Max(1, LauncherConfig.Current.UpdateCheckMinutes));
        _updateTimer.Tick += async (_, _) => { if (_panel != null) try { CheckUpdate(await _panel.GetInfoAsync()); } catch (Exception ex) when (Expected(ex)) { } };
        Loaded += async (_, _) => { LoadSettingsTab(); LoadProfiles(); await ConnectAsync(); };
    }

    // ---------- Anzeige, von TransferMeter, ModRow, PathEditor und ProfileBackup genutzt ----------

    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        var i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : v.ToString(v < 10 ? "0.0" : "0", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " " + units[i];
    }

    public static void OpenFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    }

    public void ShowTransfer(double fraction, string text)
    {
        Bar.Value = Math.Clamp(fraction, 0, 1);
        TransferText.Text = text;
    }

    public void Status(string text) => StatusText.Text = text;

    /// <summary>Fehler, die das Panel, eine Datei oder ein Download melden: angezeigt statt abgestürzt.</summary>
    private static bool Expected(Exception ex) => ex is PanelException or IOException or InvalidDataException or HttpRequestException
        or ArgumentException or FormatException or InvalidOperationException or UnauthorizedAccessException or OperationCanceledException or System.ComponentModel.Win32Exception;

    private void Say(string title, string message, DialogKind kind = DialogKind.Info) => DialogWindow.Show(this, title, message, kind);

    /// <summary>Fortschritt 0–1 aus beliebigem Thread auf den Balken.</summary>
    private IProgress<double> BarProgress(string text) =>
        new SyncProgress<double>(v => Dispatcher.BeginInvoke(() => ShowTransfer(v, $"{text} {v:P0}")));

    // ---------- Spiel ----------

    private async void Game_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || GameBox.SelectedItem is not GameInfo game || game == Ets2Paths.Game) return;
        _settings.SwitchGame(game);
        _settings.Save();
        LoadSettingsTab();
        LoadProfiles();
        await LoadServersAsync();
    }

    // ---------- Panel und Server ----------

    /// <summary>Panel aus launcher.config.json; die Einstellungen übersteuern es nur, wo AllowPanelChange das erlaubt.</summary>
    internal static (string? Url, string? Key) PanelAddress(Settings? settings)
    {
        var cfg = LauncherConfig.Current;
        var url = cfg.AllowPanelChange && !string.IsNullOrWhiteSpace(settings?.PanelUrl) ? settings.PanelUrl : cfg.PanelUrl;
        var key = !string.IsNullOrWhiteSpace(settings?.LauncherKey) ? settings.LauncherKey : cfg.LauncherKey;
        return (url, key);
    }

    private (string? Url, string? Key) PanelAddress() => PanelAddress(_settings);

    private async Task ConnectAsync()
    {
        _panel = null;
        var (url, key) = PanelAddress();
        if (string.IsNullOrWhiteSpace(url))
        {
            PanelNameText.Text = "Kein Panel eingetragen";
            Status("Bitte unter „Einstellungen“ die Adresse des Panels eintragen.");
            Tabs.SelectedIndex = 3;
            return;
        }
        try
        {
            _panel = new PanelClient(App.Http, url, key ?? "");
            Status("Verbinde mit dem Panel …");
            var info = await _panel.GetInfoAsync();
            PanelNameText.Text = info.Name + " · " + _panel.BaseUrl;
            CheckUpdate(info);
            _updateTimer.Start();
            await LoadServersAsync();
        }
        catch (PanelException ex) when (ex.RequiresKey)
        {
            _panel = null;
            await AskKeyAsync(ex);
        }
        catch (Exception ex) when (Expected(ex))
        {
            _panel = null;
            PanelNameText.Text = "Panel nicht verbunden";
            Status(ex.Message);
        }
    }

    /// <summary>Das Panel will einen (anderen) Schlüssel: erfragen, speichern und neu verbinden.</summary>
    private async Task AskKeyAsync(PanelException ex)
    {
        PanelNameText.Text = ex.Message;
        var entered = DialogWindow.Ask(this, "Zugangsschlüssel", ex.Message + "\nBitte den Zugangsschlüssel des Panels eingeben:");
        if (string.IsNullOrWhiteSpace(entered)) { Status(ex.Message); return; }
        _settings.LauncherKey = entered;
        _settings.Save();
        PanelKeyBox.Text = entered;
        await ConnectAsync();
    }

    private async Task LoadServersAsync()
    {
        if (_panel is null) return;
        try
        {
            var game = Ets2Paths.Game.Id;
            var servers = (await _panel.GetServersAsync())
                .Where(s => string.IsNullOrEmpty(s.Game) || s.Game.Equals(game, StringComparison.OrdinalIgnoreCase)).ToList();
            _loading = true;
            ServerList.ItemsSource = servers;
            ServerList.SelectedItem = servers.FirstOrDefault(s => s.Id == _settings.ServerId) ?? servers.FirstOrDefault();
            _loading = false;
            Status(servers.Count == 0 ? $"Das Panel hat keinen Server für {Ets2Paths.Game.Short}." : $"{servers.Count} Server geladen.");
            await SelectServerAsync(ServerList.SelectedItem as PanelServer);
        }
        catch (PanelException ex) when (ex.RequiresKey) { _loading = false; await AskKeyAsync(ex); }
        catch (Exception ex) when (Expected(ex)) { _loading = false; Status(ex.Message); }
    }

    private async void Server_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) await SelectServerAsync(ServerList.SelectedItem as PanelServer);
    }

    private async void Reload_Click(object sender, RoutedEventArgs e) => await ConnectAsync();

    // ---------- Mod-Liste ----------

    private async Task SelectServerAsync(PanelServer? server)
    {
        _server = server;
        _manifest = null;
        _rows.Clear();
        BundleList.ItemsSource = null;
        if (server is null || _panel is null) { ShowProfileState(); return; }
        if (_settings.ServerId != server.Id) { _settings.ServerId = server.Id; _settings.Save(); }
        try
        {
            var manifest = await _panel.GetManifestAsync(server.Id);
            if (_server != server) return;
            _manifest = _loaded[server.Id] = manifest;
            var i = 0;
            foreach (var m in manifest.Mods) _rows.Add(new ModRow(i++, m));
            foreach (var p in manifest.Plugins) _rows.Add(new ModRow(i++, p));
            RefreshStates();
            Status($"{server.Name}: {manifest.Mods.Count} Mods, {manifest.Plugins.Count} Plugins.");
        }
        catch (PanelException ex) when (ex.RequiresKey) { await AskKeyAsync(ex); return; }
        catch (Exception ex) when (Expected(ex)) { Status(ex.Message); }
        ShowProfileState();
    }

    /// <summary>Zustand jeder Zeile ohne zu hashen, dazu die externen Pakete.</summary>
    private void RefreshStates()
    {
        foreach (var r in _rows)
        {
            try
            {
                if (r.Plugin is { } p) r.SetFileState(_plugins.QuickState(p));
                else if (r.Mod!.IsWorkshop) r.Set("Steam-Workshop – dort abonnieren", RowState.Idle);
                else if (r.Mod.IsExternal) r.SetExternalState(_mods.QuickState(r.Mod));
                else r.SetFileState(_mods.QuickState(r.Mod));
            }
            catch (InvalidDataException ex) { r.SetFileState(FileState.Missing, ex.Message); }
        }
        BundleList.ItemsSource = _rows.Where(r => r.Mod is { IsExternal: true }).GroupBy(r => r.Mod!.Bundle!).Select(g =>
        {
            var ok = g.All(r => r.State != RowState.Error);
            return new BundleState
            {
                Name = g.Key,
                Url = g.Select(r => r.Mod!.Url).FirstOrDefault(u => !string.IsNullOrEmpty(u)) ?? "",
                Note = string.Join(", ", g.Select(r => r.Mod!.FileName)),
                IsOk = ok,
                StateText = ok ? "✔ vorhanden" : "fehlt – bitte von der offiziellen Seite laden und in den Mod-Ordner legen",
            };
        }).ToList();
    }

    private void Bundle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url } && LocalModSync.IsHttp(url))
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    // ---------- Synchronisieren ----------

    private async void Sync_Click(object sender, RoutedEventArgs e) => await SyncAsync();

    /// <summary>Prüft und lädt die Mods, installiert die Plugins und räumt Unbenötigtes ab. true, wenn alles bereit ist.</summary>
    private async Task<bool> SyncAsync()
    {
        if (_manifest is null || _busy) return false;
        _busy = true;
        SyncBtn.IsEnabled = PlayBtn.IsEnabled = false;
        var failed = 0;
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = _settings.ParallelDownloads };
        try
        {
            // Prüfen: Hashes aus dem Cache, sonst gelesen.
            Status("Prüfe Mods …");
            var local = _rows.Where(r => r.Mod is { IsWorkshop: false, IsExternal: false }).ToList();
            var todo = new System.Collections.Concurrent.ConcurrentBag<ModRow>();
            await Parallel.ForEachAsync(local, parallel, async (r, ct) =>
            {
                Dispatcher.Invoke(() => r.Set("prüfe …", RowState.Busy));
                bool ok;
                try { ok = await _mods.IsUpToDateAsync(r.Mod!, new SyncProgress<double>(v => r.Progress = v), ct); }
                catch (Exception ex) when (Expected(ex)) { ok = false; }
                Dispatcher.Invoke(() => { if (ok) r.SetFileState(FileState.Ok); else r.Set("wartet …", RowState.Todo); });
                if (!ok) todo.Add(r);
            });

            // Laden: ParallelDownloads zugleich, ein Balken über alle Bytes.
            var total = todo.Sum(r => r.Mod!.Size ?? 0);
            long all = 0;
            using (var meter = new TransferMeter(total, this, () => $"{todo.Count(r => r.State == RowState.Busy)} aktiv"))
                await Parallel.ForEachAsync(todo, parallel, async (r, ct) =>
                {
                    long last = 0;
                    Dispatcher.Invoke(() => r.Set("lädt …", RowState.Busy));
                    try
                    {
                        await _mods.DownloadAsync(r.Mod!, new SyncProgress<long>(b =>
                        {
                            meter.Set(Interlocked.Add(ref all, b - last));
                            last = b;
                            if (r.Mod!.Size is > 0 and var s) r.Progress = (double)b / s;
                        }), ct);
                        Dispatcher.Invoke(() => r.SetFileState(FileState.Ok));
                    }
                    catch (Exception ex) when (Expected(ex))
                    {
                        Interlocked.Increment(ref failed);
                        Dispatcher.Invoke(() => r.SetFileState(FileState.Missing, "✕ " + ex.Message));
                    }
                });
            _mods.SaveCache();

            // Plugins: nur die veralteten, in einem Schritt.
            var pluginRows = _rows.Where(r => r.Plugin != null).ToList();
            try
            {
                var plugins = new List<ManifestPlugin>();
                foreach (var r in pluginRows)
                    if (await _plugins.IsUpToDateAsync(r.Plugin!, CancellationToken.None)) r.SetFileState(FileState.Ok);
                    else { plugins.Add(r.Plugin!); r.Set("lädt …", RowState.Busy); }
                if (plugins.Count > 0)
                {
                    Status("Installiere Plugins …");
                    using (var meter = new TransferMeter(plugins.Sum(p => p.Size ?? 0), this))
                        await _plugins.InstallAsync(plugins, new SyncProgress<long>(meter.Set), CancellationToken.None);
                    foreach (var r in pluginRows) r.SetFileState(_plugins.QuickState(r.Plugin!));
                    _mods.SaveCache();
                }
            }
            catch (Exception ex) when (Expected(ex))
            {
                failed++;
                Status(ex.Message);
                foreach (var r in pluginRows.Where(r => r.State == RowState.Busy)) r.SetFileState(FileState.Missing, "✕ " + ex.Message);
            }

            await RemoveUnusedAsync();
            ShowTransfer(failed == 0 ? 1 : 0, "");
            Status(failed == 0 ? "Alle Mods und Plugins sind bereit." : $"{failed} Datei(en) konnten nicht geladen werden – siehe Liste.");
            return failed == 0;
        }
        finally
        {
            _busy = false;
            SyncBtn.IsEnabled = PlayBtn.IsEnabled = true;
        }
    }

    /// <summary>Entfernt, was der Launcher installiert hat und kein in diesem Lauf geladenes Manifest mehr braucht.</summary>
    private async Task RemoveUnusedAsync()
    {
        foreach (var f in InstalledMods.FindUnused(_loaded.Values))
        {
            try { f.Delete(); InstalledMods.Remove(f.Name); }
            catch (Exception ex) when (Expected(ex)) { Status($"{f.Name} konnte nicht entfernt werden: {ex.Message}"); }
        }
        var plugins = InstalledPlugins.FindUnused(_loaded.Values);
        if (plugins.Count == 0) return;
        try { await PluginSync.RemoveAsync(plugins); }
        catch (Exception ex) when (Expected(ex)) { Status(ex.Message); }
    }

    // ---------- Profil ----------

    private void LoadProfiles()
    {
        var profiles = Ets2Paths.FindProfiles();
        _loading = true;
        ProfileBox.ItemsSource = profiles;
        ProfileBox.SelectedItem = profiles.FirstOrDefault(p => string.Equals(ProfileTransfer.DirOf(p), _settings.Cur.ProfilePath, StringComparison.OrdinalIgnoreCase))
            ?? profiles.FirstOrDefault();
        FromBox.ItemsSource = profiles;
        ToBox.ItemsSource = profiles;
        _loading = false;
        LoadBackups();
        TransferUndoBtn.IsEnabled = ProfileTransfer.LastBackup(Ets2Paths.Game) != null;
        ShowProfileState();
    }

    private void Profile_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (ProfileBox.SelectedItem is ProfileInfo p) { _settings.Cur.ProfilePath = ProfileTransfer.DirOf(p); _settings.Save(); }
        ShowProfileState();
    }

    private void ShowProfileState()
    {
        var profile = ProfileBox.SelectedItem as ProfileInfo;
        ProfileStateText.Text = profile is null ? $"Kein {Ets2Paths.Game.Short}-Profil gefunden – Dokumente-Ordner in den Einstellungen prüfen."
            : _manifest is null ? "" : Describe(ProfileMods.Compare(profile, _manifest));
    }

    private static string Describe(ProfileMods.Result r)
    {
        if (!r.Readable) return "Die Mod-Liste des Profils ist nicht lesbar (Binärformat?) – beim Spielen kann sie nicht gesetzt werden.";
        if (r.Ok) return "✔ Die Mod-Liste des Profils passt zum Server.";
        var parts = new List<string>();
        if (r.Foreign.Count > 0) parts.Add("Fremde Mods aktiv: " + string.Join(", ", r.Foreign.Select(ProfileMods.Pretty)) + ".");
        if (r.Missing.Count > 0) parts.Add("Es fehlen: " + string.Join(", ", r.Missing) + ".");
        if (r.OrderDiffers) parts.Add("Die Reihenfolge weicht ab.");
        return string.Join(" ", parts) + " „Spielen“ setzt die Liste passend.";
    }

    // ---------- Spielen ----------

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        var game = Ets2Paths.Game;
        if (_release is { Mandatory: true } && Updater.IsNewer(_release.Version))
        { Say("Update nötig", $"Version {_release.Version} des Launchers ist Pflicht. Bitte zuerst oben aktualisieren."); return; }
        if (_server is null || _manifest is null) { Say("Kein Server", "Bitte zuerst einen Server wählen."); return; }
        if (ProfileBox.SelectedItem is not ProfileInfo profile) { Say("Kein Profil", $"Es wurde kein {game.Short}-Profil gefunden."); return; }
        if (Ets2Paths.IsGameRunning() || Ets2Paths.SteamReportsGameRunning())
        { Say($"{game.Short} läuft", $"{game.Short} läuft bereits. Bitte das Spiel beenden – die Mod-Liste wird nur vor dem Start gesetzt."); return; }
        if (Ets2Paths.GameExe is not { } exe)
        { Say("Spiel nicht gefunden", $"{game.Name} wurde nicht gefunden. Bitte unter „Einstellungen“ den Spielordner wählen.", DialogKind.Error); return; }

        if (!await SyncAsync()) { Say("Nicht bereit", "Nicht alle Mods und Plugins konnten geladen werden. Details stehen in der Liste.", DialogKind.Error); return; }
        try
        {
            ProfileEditor.Apply(profile, _manifest.Mods);
            GameConfig.Apply(GameConfig.Wanted(_server.MaxPlayers));
        }
        catch (Exception ex) when (Expected(ex))
        {
            Say("Profil nicht vorbereitet", ex.Message, DialogKind.Error);
            return;
        }
        ShowProfileState();
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        Status($"{game.Short} startet …");
        if (_settings.ShowJoinHelper) JoinHelperWindow.ShowFor(game.Short, _server.Name, profile.Name, _server.SessionId, _manifest.Password);
        if (_settings.CloseAfterLaunch) Close();
    }

    // ---------- „Ich komme nicht rein“ ----------

    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        if (_panel is null) { Say("Kein Panel", "Ohne Verbindung zum Panel kann kein Bericht gesendet werden."); return; }
        RefreshStates();
        var profile = ProfileBox.SelectedItem as ProfileInfo;
        var cmp = profile != null && _manifest != null ? ProfileMods.Compare(profile, _manifest) : null;
        var report = new
        {
            kind = "join", name = _settings.ReportName, launcher = Updater.CurrentText, game = Ets2Paths.Game.Id,
            server = _server?.Id, serverName = _server?.Name,
            files = _rows.Select(r => new { r.Name, type = r.TypeLabel, state = r.State.ToString(), status = r.Status }),
            profile = profile?.Name, profileReadable = cmp?.Readable, profileOk = cmp?.Ok,
            foreignMods = cmp?.Foreign.Select(ProfileMods.Pretty), missingMods = cmp?.Missing, orderDiffers = cmp?.OrderDiffers,
            gameDir = Ets2Paths.GameDir, gameExeFound = Ets2Paths.GameExe != null,
            gameRunning = Ets2Paths.IsGameRunning() || Ets2Paths.SteamReportsGameRunning(),
        };
        try
        {
            var result = await _panel.SendReportAsync(report);
            Say("Bericht gesendet", $"Der Admin hat deinen Bericht. Nenne ihm die Nummer {result?.Id}.");
        }
        catch (Exception ex) when (Expected(ex)) { Say("Bericht nicht gesendet", ex.Message, DialogKind.Error); }
    }

    // ---------- Einstellungen ----------

    private void LoadSettingsTab()
    {
        _docsEditor.Load();
        _gameEditor.Load();
        var cfg = LauncherConfig.Current;
        var (url, key) = PanelAddress();
        PanelUrlBox.Text = url ?? "";
        PanelKeyBox.Text = key ?? "";
        PanelUrlBox.IsEnabled = PanelKeyBox.IsEnabled = cfg.AllowPanelChange;
        ReportNameBox.Text = _settings.ReportName ?? "";
        ParallelBox.SelectedItem = _settings.ParallelDownloads;
        CloseAfterLaunchBox.IsChecked = _settings.CloseAfterLaunch;
        JoinHelperBox.IsChecked = _settings.ShowJoinHelper;
        DesktopShortcutBox.IsChecked = Installer.HasDesktopShortcut;
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        _docsEditor.Store();
        _gameEditor.Store();
        var panelBefore = PanelAddress();
        if (LauncherConfig.Current.AllowPanelChange)
        {
            _settings.PanelUrl = PanelUrlBox.Text.Trim() is { Length: > 0 } u ? u : null;
            _settings.LauncherKey = PanelKeyBox.Text.Trim() is { Length: > 0 } k ? k : null;
        }
        _settings.ReportName = ReportNameBox.Text.Trim() is { Length: > 0 } n ? n : null;
        _settings.ParallelDownloads = ParallelBox.SelectedItem as int? ?? _settings.ParallelDownloads;
        _settings.CloseAfterLaunch = CloseAfterLaunchBox.IsChecked == true;
        _settings.ShowJoinHelper = JoinHelperBox.IsChecked == true;
        if ((DesktopShortcutBox.IsChecked == true) != Installer.HasDesktopShortcut)
        {
            try { Installer.SetDesktopShortcut(DesktopShortcutBox.IsChecked == true); }
            catch (Exception ex) when (Expected(ex))
            { Say("Verknüpfung", ex.Message, DialogKind.Error); }
        }
        _settings.Save();
        _settings.ApplyPaths();
        Status("Einstellungen gespeichert.");
        LoadSettingsTab();
        LoadProfiles();
        if (PanelAddress() != panelBefore || _panel is null) await ConnectAsync();
        else { RefreshStates(); ShowProfileState(); }
    }

    // ---------- Profil-Sicherungen ----------

    private void LoadBackups() => BackupList.ItemsSource = ProfileBackup.List(Ets2Paths.Game);

    private async void BackupCreate_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileBox.SelectedItem is not ProfileInfo profile) { Say("Kein Profil", "Bitte im Tab Konvoi ein Profil wählen."); return; }
        var game = Ets2Paths.Game;
        try
        {
            Status($"Sichere „{profile.Name}“ …");
            var file = await Task.Run(() => ProfileBackup.Create(game, profile, BarProgress("Sicherung")));
            Status($"Gesichert: {Path.GetFileName(file)}");
        }
        catch (Exception ex) when (Expected(ex)) { Say("Sicherung fehlgeschlagen", ex.Message, DialogKind.Error); }
        LoadBackups();
    }

    private async void BackupRestore_Click(object sender, RoutedEventArgs e)
    {
        if (BackupList.SelectedItem is not ProfileBackup.Entry entry) { Say("Keine Sicherung", "Bitte eine Sicherung in der Liste wählen."); return; }
        var game = Ets2Paths.Game;
        if (!DialogWindow.Show(this, "Wiederherstellen",
                $"„{entry.Title}“ vom {entry.Meta.Created:dd.MM.yyyy HH:mm} wiederherstellen? Das Profil wird an seinem ursprünglichen Ort ersetzt; der aktuelle Stand wird vorher gesichert.",
                DialogKind.Confirm)) return;
        try
        {
            var root = Ets2Paths.Root;
            var rolling = await Task.Run(() => ProfileBackup.Restore(game, root, entry.Path, BarProgress("Wiederherstellen")));
            Say("Wiederhergestellt", $"„{entry.Title}“ ist wiederhergestellt."
                + (rolling is null ? "" : $" Der vorherige Stand wurde gesichert als „{Path.GetFileName(rolling)}“."));
        }
        catch (Exception ex) when (Expected(ex))
        { Say("Wiederherstellen fehlgeschlagen", ex.Message, DialogKind.Error); }
        LoadProfiles();
    }

    private void BackupImport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Profil-Sicherung importieren", Filter = "Profil-Sicherung (*.zip)|*.zip" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var file = ProfileBackup.Import(Ets2Paths.Game, dlg.FileName);
            Status($"Importiert: {Path.GetFileName(file)}");
        }
        catch (Exception ex) when (Expected(ex))
        { Say("Import fehlgeschlagen", ex.Message, DialogKind.Error); }
        LoadBackups();
    }

    private void BackupFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(ProfileBackup.DirFor(Ets2Paths.Game));

    // ---------- Einstellungen übertragen ----------

    private void TransferCopy_Click(object sender, RoutedEventArgs e)
    {
        if (FromBox.SelectedItem is not ProfileInfo from || ToBox.SelectedItem is not ProfileInfo to)
        { Say("Profile wählen", "Bitte Quell- und Zielprofil wählen."); return; }
        var files = TransferFilesPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        try
        {
            var r = ProfileTransfer.Copy(Ets2Paths.Game, from, to, files);
            Say("Kopiert", $"{r.Copied} Datei(en) von „{from.Name}“ nach „{to.Name}“ kopiert.");
        }
        catch (Exception ex) when (Expected(ex))
        { Say("Kopieren fehlgeschlagen", ex.Message, DialogKind.Error); }
        TransferUndoBtn.IsEnabled = ProfileTransfer.LastBackup(Ets2Paths.Game) != null;
    }

    private void TransferUndo_Click(object sender, RoutedEventArgs e)
    {
        var game = Ets2Paths.Game;
        if (ProfileTransfer.LastBackup(game) is not { } backup) { Say("Nichts rückgängig zu machen", "Es gibt keine Sicherung eines Kopierens."); return; }
        if (!DialogWindow.Show(this, "Rückgängig", $"Die Dateien in „{ProfileTransfer.TargetOf(backup)}“ auf den Stand vor dem letzten Kopieren zurücksetzen?", DialogKind.Confirm)) return;
        try { Say("Zurückgesetzt", $"{ProfileTransfer.Restore(game, backup)} Datei(en) zurückgesetzt."); }
        catch (Exception ex) when (Expected(ex))
        { Say("Rückgängig fehlgeschlagen", ex.Message, DialogKind.Error); }
        TransferUndoBtn.IsEnabled = ProfileTransfer.LastBackup(game) != null;
    }

    // ---------- Launcher-Update ----------

    private void CheckUpdate(PanelInfo info)
    {
        _release = info.Launcher is { } r && Updater.IsNewer(r.Version) ? r : null;
        UpdateBanner.Visibility = _release is null ? Visibility.Collapsed : Visibility.Visible;
        if (_release is null) return;
        UpdateText.Text = $"Neue Launcher-Version {_release.Version}" + (_release.Mandatory ? " – Pflicht vor dem Spielen" : "");
        ChangelogText.Text = _release.Changelog ?? "";
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_release is not { } release) return;
        UpdateBtn.IsEnabled = false;
        try
        {
            using (var meter = new TransferMeter(release.Size, this))
                await Updater.UpdateAsync(App.Http, release, new SyncProgress<long>(meter.Set), CancellationToken.None);
            Application.Current.Shutdown();
        }
        catch (Exception ex) when (Expected(ex))
        {
            Say("Update fehlgeschlagen", ex.Message, DialogKind.Error);
            UpdateBtn.IsEnabled = true;
        }
    }
}
