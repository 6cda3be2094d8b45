using System;
using System.IO;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Services;

/// <summary>
/// The VST3 folder ElteVo installs its plug-ins into (Settings &gt; VST3 folder). The choice is kept
/// in overlay_config.json; a resync copies the plug-in bundles that ship beside the program
/// (the "VST3" folder next to the executable) into the chosen folder.
/// </summary>
internal static class VstInstaller
{
    private const string PathKey = "VstInstallPath";

    /// <summary>The saved folder, or the platform's standard VST3 folder when none was chosen.</summary>
    public static string CurrentPath => OverlaySettings.GetString(PathKey, DefaultPath);

    private static string DefaultPath =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3")
            : OperatingSystem.IsMacOS()
                ? "/Library/Audio/Plug-Ins/VST3"
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vst3");

    private static string BundledDir => Path.Combine(AppContext.BaseDirectory, "VST3");

    /// <summary>Saves <paramref name="path"/> as the install folder and copies the plug-ins there.</summary>
    public static void SetPathAndResync(string path)
    {
        OverlaySettings.SetString(PathKey, path);
        Resync(path);
    }

    private static void Resync(string target)
    {
        if (!Directory.Exists(BundledDir))
        {
            UiLog.Add($"VST3: no bundled plug-ins beside the program, nothing copied to {target}");
            return;
        }
        try
        {
            Directory.CreateDirectory(target);
            int copied = 0;
            // A VST3 plug-in is a ".vst3" bundle folder (or a single file on older hosts).
            foreach (var entry in Directory.EnumerateFileSystemEntries(BundledDir, "*.vst3"))
            {
                var dest = Path.Combine(target, Path.GetFileName(entry));
                if (Directory.Exists(entry)) CopyTree(entry, dest);
                else File.Copy(entry, dest, overwrite: true);
                copied++;
            }
            UiLog.Add($"VST3: {copied} plug-in(s) synced to {target}");
        }
        catch (Exception ex)
        {
            UiLog.Add($"VST3 sync to {target} failed: {ex.Message}");
        }
    }

    private static void CopyTree(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.EnumerateDirectories(source))
            CopyTree(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }
}
