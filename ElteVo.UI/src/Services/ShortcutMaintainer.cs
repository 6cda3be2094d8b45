/*
 * Keeps Windows shortcuts aimed at the running executable each time EnsureShortcuts is called. It
 * first rewrites any top-level .lnk in the user and common desktop and Programs folders and the
 * taskbar pin folder whose target is named ElteVo.exe. It then deletes that legacy file beside the
 * executable. Next it repoints existing ElteVo.lnk files, and creates one on the user desktop or
 * Start menu only where neither scope already has one. Links are read and written through the
 * WScript.Shell COM object, and EnsureShortcuts catches all exceptions so startup never fails
 * here.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Services;

[SupportedOSPlatform("windows")]
internal static class ShortcutMaintainer
{
    private const string ShortcutFileName = "ElteVo.lnk";
    private const string ShortcutDescription = "ElteVo";
    private const string LegacyExeName = "ElteVo.exe";

    public static void EnsureShortcuts()
    {
        try
        {
            // ProcessPath can be null; without an existing executable there is nothing to point
            // links at, so the method does nothing.
            string exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                return;
            // GetDirectoryName returns null for a root path; the empty fallback makes
            // RemoveLegacyExe skip deletion.
            string workDir = Path.GetDirectoryName(exe) ?? string.Empty;

            // SafeFolder yields an empty string when a folder lookup throws, and every later step
            // skips empty folders.
            string desktop = SafeFolder(Environment.SpecialFolder.DesktopDirectory);
            string commonDesktop = SafeFolder(Environment.SpecialFolder.CommonDesktopDirectory);
            string startMenu = SafeFolder(Environment.SpecialFolder.Programs);
            string commonStart = SafeFolder(Environment.SpecialFolder.CommonPrograms);
            string taskbarPin = TaskbarPinDir();

            string[] desktopDirs = [desktop, commonDesktop];
            string[] startDirs = [startMenu, commonStart];

            // Links to the legacy executable are repointed on every start, including taskbar pins.
            foreach (string dir in new[] { desktop, commonDesktop, startMenu, commonStart, taskbarPin })
            {
                RepointLegacyTargets(dir, exe, workDir);
            }
            // Runs after the repointing above, so links that targeted the old file already aim at
            // the running executable when it is deleted.
            RemoveLegacyExe(workDir, exe);

            // A link in either the user or the common folder counts. For example, an ElteVo.lnk
            // only on the common desktop sets hasDesktop, so no per-user desktop link is added.
            // New links are only ever written to the per-user folders.
            bool hasDesktop = false, hasStart = false;
            foreach (string dir in desktopDirs)
                hasDesktop |= RepointIfPresent(dir, exe, workDir);
            foreach (string dir in startDirs)
                hasStart |= RepointIfPresent(dir, exe, workDir);

            if (!hasDesktop && !string.IsNullOrEmpty(desktop))
                WriteShortcut(Path.Combine(desktop, ShortcutFileName), exe, workDir);
            if (!hasStart && !string.IsNullOrEmpty(startMenu))
                WriteShortcut(Path.Combine(startMenu, ShortcutFileName), exe, workDir);
        }
        catch (Exception ex)
        {
            try { AppLogger.Trace("[ShortcutMaintainer] " + ex.Message); }
            catch { }
        }
    }

    /// <summary>
    /// Roaming AppData folder that holds taskbar-pinned .lnk files; an empty result makes
    /// RepointLegacyTargets skip it.
    /// </summary>
    private static string TaskbarPinDir()
    {
        try
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
        }
        catch { return string.Empty; }
    }

    private static void RepointLegacyTargets(string dir, string exe, string workDir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return;
        string[] links;
        try { links = Directory.GetFiles(dir, "*.lnk", SearchOption.TopDirectoryOnly); } // top-level only
        catch { return; }

        foreach (string lnk in links)
        {
            try
            {
                string target = ReadTarget(lnk);
                if (string.IsNullOrEmpty(target))
                    continue;
                // Matches by file name only, so a link to ElteVo.exe in any folder is
                // redirected; a link already pointing at the running executable is left alone.
                if (string.Equals(Path.GetFileName(target), LegacyExeName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(target, exe, StringComparison.OrdinalIgnoreCase))
                    WriteShortcut(lnk, exe, workDir);
            }
            catch { /* one bad .lnk must not abort the loop */ }
        }
    }

    /// <summary>
    /// Skips when the running executable is itself ElteVo.exe, so the process never deletes its own
    /// file; a failed delete, such as a locked file, is only logged.
    /// </summary>
    private static void RemoveLegacyExe(string workDir, string currentExe)
    {
        if (string.IsNullOrEmpty(workDir))
            return;
        try
        {
            string legacy = Path.Combine(workDir, LegacyExeName);
            if (!File.Exists(legacy))
                return;
            if (string.Equals(legacy, currentExe, StringComparison.OrdinalIgnoreCase))
                return;
            File.Delete(legacy);
            try { AppLogger.Trace("[ShortcutMaintainer] Removed legacy ElteVo.exe"); } catch { }
        }
        catch (Exception ex)
        {
            try { AppLogger.Trace("[ShortcutMaintainer] Could not remove legacy exe: " + ex.Message); } catch { }
        }
    }

    private static string SafeFolder(Environment.SpecialFolder f)
    {
        try { return Environment.GetFolderPath(f); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns true whenever ElteVo.lnk exists, even if reading or rewriting it failed, so a
    /// damaged link suppresses creation of a new one rather than being overwritten.
    /// </summary>
    private static bool RepointIfPresent(string dir, string exe, string workDir)
    {
        if (string.IsNullOrEmpty(dir))
            return false;
        string lnk = Path.Combine(dir, ShortcutFileName);
        if (!File.Exists(lnk))
            return false;
        try
        {
            if (!string.Equals(ReadTarget(lnk), exe, StringComparison.OrdinalIgnoreCase))
                WriteShortcut(lnk, exe, workDir);
        }
        catch { /* exists already — do not recreate blindly */ }
        return true;
    }

    /// <summary>
    /// Uses late-bound WScript.Shell, where CreateShortcut loads the existing link without saving
    /// it. Returns empty when the ProgID is not registered, which callers treat as having no
    /// target.
    /// </summary>
    private static string ReadTarget(string lnkPath)
    {
        dynamic? shell = null;
        try
        {
            Type? t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null)
                return string.Empty;
            shell = Activator.CreateInstance(t);
            dynamic shortcut = shell!.CreateShortcut(lnkPath);
            return (string)(shortcut.TargetPath ?? string.Empty);
        }
        finally
        {
            Release(shell);
        }
    }

    /// <summary>
    /// Creates the link's folder first so Save has somewhere to write, and overwrites an existing
    /// link in place. IconLocation "exe,0" selects the first icon resource in the executable.
    /// </summary>
    private static void WriteShortcut(string lnkPath, string exe, string workDir)
    {
        dynamic? shell = null;
        try
        {
            string? lnkDir = Path.GetDirectoryName(lnkPath);
            if (!string.IsNullOrEmpty(lnkDir))
                Directory.CreateDirectory(lnkDir);

            Type? t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null)
                return;
            shell = Activator.CreateInstance(t);
            dynamic shortcut = shell!.CreateShortcut(lnkPath);
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = workDir;
            shortcut.IconLocation = exe + ",0";
            shortcut.Description = ShortcutDescription;
            shortcut.Save();
            try { AppLogger.Trace("[ShortcutMaintainer] Set " + lnkPath + " → " + exe); }
            catch { }
        }
        finally
        {
            Release(shell);
        }
    }

    /// <summary>
    /// ReleaseComObject throws for non-COM objects, hence the IsComObject check; null is ignored
    /// when the shell object was never created.
    /// </summary>
    private static void Release(object? comObj)
    {
        if (comObj is not null && System.Runtime.InteropServices.Marshal.IsComObject(comObj))
        {
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(comObj); }
            catch { /* best-effort */ }
        }
    }
}
