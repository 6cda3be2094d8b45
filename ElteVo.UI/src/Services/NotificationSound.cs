using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform;
using ElteVo.Storage;
using FendeNor.Engine.Diagnostics;

using ArmDot.Client;
namespace ElteVo.UI.Services;

/// <summary>
/// Plays the notification sound on a thread-pool thread, never the UI
/// thread: Windows — the bundled mp3 decoded by NAudio out a WASAPI device;
/// macOS — /usr/bin/afplay on the same mp3. Both fail soft: any error is
/// swallowed and produces silence. A 250ms cooldown keeps a burst of
/// notifications from stacking into noise.
/// </summary>
[HideStrings, ObfuscateControlFlow]
internal static class NotificationSound
{
    private static readonly object _lock = new();
    private static readonly TimeSpan Cooldown = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// MinValue ensures the first Play is never throttled.
    /// </summary>
    private static DateTime _lastUtc = DateTime.MinValue;
    private static string? _path;

    public static void Play()
    {
        lock (_lock)
        {
            // Check and set happen under one lock, so only one of several concurrent callers
            // within 250 ms plays. The others are dropped, not queued.
            if (DateTime.UtcNow - _lastUtc < Cooldown) return;
            _lastUtc = DateTime.UtcNow;
        }
        Task.Run(PlayCore);
    }

    private static void PlayCore()
    {
        try
        {
            var path = EnsureSoundFile();
            // Null means extraction failed; the result is silence.
            if (path == null) return;

            if (OperatingSystem.IsWindows())
            {
                PlayViaWasapi(path);
            }
            else if (OperatingSystem.IsMacOS())
            {
                // afplay ships with macOS and decodes mp3 out the default
                // device; ArgumentList (quoting-free) keeps the path intact.
                var psi = new ProcessStartInfo("/usr/bin/afplay")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add("-v");
                // The same 0.6 level as the WASAPI path.
                psi.ArgumentList.Add("0.6");
                psi.ArgumentList.Add(path);
                Process.Start(psi);
            }
        }
        catch { }
    }

    private static void PlayViaWasapi(string path)
    {
        try
        {
            // WasapiOut.Play() is non-blocking, so the output and the
            // source are disposed when playback stops.
            var source = new NAudio.Wave.AudioFileReader(path);
            var soundOut = new NAudio.Wave.WasapiOut();
            soundOut.Init(source);
            // A separate try, so a device that rejects the volume change still plays at its
            // default level.
            try { soundOut.Volume = 0.6f; } catch { }
            // Subscribed before Play so the stop is not missed. The closure keeps both objects
            // alive until playback ends.
            soundOut.PlaybackStopped += (_, _) =>
            {
                try { soundOut.Dispose(); } catch { }
                try { source.Dispose(); } catch { }
            };
            soundOut.Play();
        }
        catch (Exception ex)
        {
            try { AppLogger.Warn("NotificationSound", $"WASAPI play failed: {ex.Message}"); } catch { }
        }
    }

    /// <summary>
    /// Resolves a real filesystem path for the bundled sound: the asset is
    /// extracted once to notification.mp3 under the app data root and
    /// reused, because both NAudio and afplay need a path, not an Avalonia
    /// asset stream.
    /// </summary>
    private static string? EnsureSoundFile()
    {
        try
        {
            // The cached path is reused only while the file still exists and is non-empty.
            // Otherwise the asset is extracted again.
            if (_path != null && File.Exists(_path) && new FileInfo(_path).Length > 0)
                return _path;

            var dir = AppPaths.Root;
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, "notification.mp3");
            // A leftover empty file is treated as missing and rewritten. FileMode.Create truncates
            // it.
            if (!File.Exists(target) || new FileInfo(target).Length == 0)
            {
                using var src = AssetLoader.Open(new Uri("avares://ElteVo.UI/Assets/Sounds/notification.mp3"));
                using var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read);
                src.CopyTo(dst);
            }
            _path = target;
            return target;
        }
        catch { return null; }
    }
}
