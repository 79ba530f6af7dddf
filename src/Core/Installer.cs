/*
 * Installs the running launcher executable into a folder, registers it under the current user's
 * uninstall key and manages its Start menu and desktop links. InstallAsync copies the executable,
 * then writes the Steam files, the registry entry and the requested links, in that order. Register
 * reads the copied executable's size, so it must follow the copy. IsInstalled compares the
 * registered InstallLocation with the running folder, and Uninstall hands removal of that folder
 * to a separate command shell.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ConvoyLauncher.Core;

// Installation/Einrichtung: Der Launcher kopiert sich selbst (Standard:
// %LOCALAPPDATA%\Programs\ConvoyLauncher, Nutzerrechte, kein UAC), trägt eine
// Deinstallation unter "Installierte Apps" ein und legt optional Start-Menü- und
// Desktop-Verknüpfung an.
public static class Installer
{
    /// <summary>
    /// The key lies under HKEY_CURRENT_USER, so reading, writing and deleting it need only user
    /// rights.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;
    const string AppId = "BratetraConvoyLauncher";
    const string DefaultAppName = "Convoy Launcher";
    public const string ExeName = "ConvoyLauncher.exe";

    public static string AppName =>
        !string.IsNullOrWhiteSpace(LauncherConfig.Current.AppName) ? LauncherConfig.Current.AppName! : DefaultAppName;

    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ConvoyLauncher");

    static string AppDir => AppContext.BaseDirectory.TrimEnd('\\');

    // Der Setup-Installer wird am Dateinamen erkannt (enthält "setup").
    public static bool IsSetupExe => Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
        .Contains("setup", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any registry error is reported as null, the same as having no registration.
    /// </summary>
    public static string? InstalledDir { get {
        try { using var k = Registry.CurrentUser.OpenSubKey(UninstallKey); return k?.GetValue("InstallLocation") as string; }
        catch { return null; } } }
    /// <summary>
    /// True only when the registered folder is the one this process runs from, compared
    /// case-insensitively after full-path normalization, so a copy started elsewhere counts as not
    /// installed.
    /// </summary>
    public static bool IsInstalled => InstalledDir is { } d
        && string.Equals(Path.GetFullPath(d).TrimEnd('\\'), AppDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Link names follow the current AppName, so links saved under a different name are not found
    /// here.
    /// </summary>
    static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
    static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");

    public static bool HasDesktopShortcut => File.Exists(DesktopLink);

    // steam_api64.dll und steam_appid.txt sind als Ressource eingebettet und werden
    // bei Bedarf in den Zielordner geschrieben.
    public static void EnsureSteamFiles(string? dir = null)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Each file is written only when missing, so existing copies are never replaced; a missing
        // resource or a write error skips just that file.
        foreach (var name in new[] { "steam_api64.dll", "steam_appid.txt" })
        {
            var dest = Path.Combine(dir ?? AppDir, name);
            if (File.Exists(dest)) continue;
            try
            {
                using var s = assembly.GetManifestResourceStream(name);
                if (s == null) continue;
                using var f = File.Create(dest);
                s.CopyTo(f);
            }
            catch { }
        }
    }

    public static async Task<string> InstallAsync(string dir, bool desktop, bool startMenu,
        IProgress<double>? progress)
    {
        Directory.CreateDirectory(dir);
        var src = Environment.ProcessPath ?? throw new InvalidOperationException("Installer-Pfad unbekannt.");
        var target = Path.Combine(dir, ExeName);

        // When the running executable already is the target, as for a rerun from the install
        // folder, the copy is skipped and only the registration and links are redone.
        if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            // Alte Installation darf nicht mehr laufen, sonst ist die Zieldatei gesperrt
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
            {
                try
                {
                    // Reading MainModule can throw Win32Exception, for example when access is
                    // denied; such processes are skipped, while the IOException for a match
                    // reaches the caller.
                    if (string.Equals(p.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Der Launcher läuft gerade. Bitte schließe ihn und starte die Installation erneut.");
                }
                catch (System.ComponentModel.Win32Exception) { }
            }

            // Kopie in .new, dann Move über die Zieldatei
            await using (var s = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
            await using (var d = new FileStream(target + ".new", FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
            {
                var buf = new byte[1 << 20];
                long done = 0;
                int n;
                while ((n = await s.ReadAsync(buf)) > 0)
                {
                    await d.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    // The copy reports 0 to 0.95, leaving the rest for the later steps; for a 20
                    // MiB file, after 10 MiB this is 0.95 * 10 / 20 = 0.475, and Math.Max avoids
                    // dividing by zero for an empty source.
                    progress?.Report(0.95 * done / Math.Max(1, s.Length));
                }
            }
            // Writing to .new first keeps an existing target intact if the copy fails; the move
            // then overwrites it.
            File.Move(target + ".new", target, true);
        }

        EnsureSteamFiles(dir);
        Register(dir);
        if (startMenu) CreateShortcut(StartMenuLink, target, dir);
        if (desktop) CreateShortcut(DesktopLink, target, dir);
        progress?.Report(1);
        return target;
    }

    public static void Register(string dir)
    {
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        var exe = Path.Combine(dir, ExeName);
        k.SetValue("DisplayName", AppName);
        k.SetValue("DisplayVersion", Updater.CurrentText);
        k.SetValue("DisplayIcon", exe + ",0");
        // Publisher is what AppName adds to the default name, so "Convoy Launcher Nord" gives
        // "Nord"; the plain default name leaves nothing and the fixed fallback is used.
        k.SetValue("Publisher", AppName.Replace(DefaultAppName, "").Trim() is { Length: > 0 } p ? p : "BRATETRA");
        k.SetValue("InstallLocation", dir);
        k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The size is given in KiB as a DWORD, so 5,242,880 bytes gives 5120; this throws when the
        // executable is not yet in dir.
        k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
    }

    public static void RefreshRegistration()
    {
        // Rewrites values such as DisplayVersion only for the registered copy; failures are
        // ignored.
        if (!IsInstalled) return;
        try
        {
            Register(AppDir);
        }
        catch { }
    }

    public static void SetDesktopShortcut(bool on)
    {
        // Uses the running executable rather than InstalledDir, so the link points to whichever
        // copy is running.
        var exe = Environment.ProcessPath!;
        if (on) CreateShortcut(DesktopLink, exe, Path.GetDirectoryName(exe)!);
        else if (File.Exists(DesktopLink)) File.Delete(DesktopLink);
    }

    /// <summary>
    /// Links and the registry entry are removed first, each failure ignored. Then cmd.exe tries
    /// rmdir up to ten times, waiting about a second per round via two pings, and exits once the
    /// folder is gone, giving this process time to end. Its working directory is the temp folder so
    /// the shell does not hold the folder open.
    /// </summary>
    public static void Uninstall()
    {
        foreach (var l in new[] { StartMenuLink, DesktopLink })
            try { if (File.Exists(l)) File.Delete(l); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }

        // Der laufende Launcher liegt im Ordner: nach dessen Ende per Hilfsprozess entfernen
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c for /l %i in (1,1,10) do (ping -n 2 127.0.0.1 >nul & rmdir /s /q \"{AppDir}\" 2>nul & if not exist \"{AppDir}\" exit)")
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }

    // COM-Zugriff zur Laufzeit binden (WScript.Shell), damit kein zusätzliches Interop-Paket nötig ist
    static void CreateShortcut(string link, string target, string workDir)
    {
        // Throws when WScript.Shell is not registered; in InstallAsync this happens after the copy
        // and registration are done.
        var t = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Verknüpfungen werden nicht unterstützt.");
        var shell = Activator.CreateInstance(t)!;
        try
        {
            // Nothing is written to disk until Save.
            dynamic sc = shell.GetType().InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, [link])!;
            sc.TargetPath = target;
            sc.WorkingDirectory = workDir;
            sc.IconLocation = target + ",0";
            sc.Description = AppName;
            sc.Save();
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }
}
