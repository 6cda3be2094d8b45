using System.Runtime.InteropServices;
using FendeNor.Engine.Diagnostics;

namespace FendeNor.Engine.Encoding.Amf;

/// <summary>
/// The FFmpeg 7 shared libraries the AMD (AMF) / Intel (QSV) encoders run on. They live in the
/// per-user "ffmpeg" components folder and are loaded from there. This build has no download
/// source for them, so installing only succeeds when the libraries were placed in the folder.
/// </summary>
public static class FFmpegRuntime
{
    private static readonly object Gate = new();

    public static string ComponentsFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ElteVo", "ffmpeg");

    /// <summary>Library files FFmpeg 7 consists of on this OS.</summary>
    internal static IReadOnlyList<string> RequiredLibraries =>
        OperatingSystem.IsWindows()
            ? new[] { "avutil-59.dll", "swresample-5.dll", "swscale-8.dll", "avcodec-61.dll", "avformat-61.dll" }
            : OperatingSystem.IsMacOS()
                ? new[] { "libavutil.59.dylib", "libswresample.5.dylib", "libswscale.8.dylib", "libavcodec.61.dylib", "libavformat.61.dylib" }
                : new[] { "libavutil.so.59", "libswresample.so.5", "libswscale.so.8", "libavcodec.so.61", "libavformat.so.61" };

    public static bool IsLoaded { get; private set; }

    public static bool DllsPresentOnDisk()
        => RequiredLibraries.All(f => File.Exists(Path.Combine(ComponentsFolder, f)));

    /// <summary>Loads the libraries from the components folder; false (with the reason reported) when they are missing or do not load.</summary>
    public static Task<bool> EnsureLoadedWithProgressAsync(IProgress<double>? progress, IProgress<string>? message)
        => Task.Run(() =>
        {
            lock (Gate)
            {
                if (IsLoaded) { progress?.Report(1); return true; }
                if (!DllsPresentOnDisk())
                {
                    message?.Report("No download source for the video components in this build. Place the FFmpeg 7 libraries in " + ComponentsFolder + ".");
                    AppLogger.Warn("FFmpegRuntime", "Video components missing and no download source configured.");
                    return false;
                }
                var libs = RequiredLibraries;
                for (int i = 0; i < libs.Count; i++)
                {
                    message?.Report($"Loading {libs[i]}…");
                    if (!NativeLibrary.TryLoad(Path.Combine(ComponentsFolder, libs[i]), out _))
                    {
                        message?.Report($"{libs[i]} could not be loaded.");
                        AppLogger.Warn("FFmpegRuntime", $"{libs[i]} failed to load.");
                        return false;
                    }
                    progress?.Report((i + 1) / (double)libs.Count);
                }
                IsLoaded = true;
                AppLogger.Info("FFmpegRuntime", "FFmpeg components loaded.");
                return true;
            }
        });
}
