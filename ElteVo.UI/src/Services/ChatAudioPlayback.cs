using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ArmDot.Client;

namespace ElteVo.UI.Services;

/// <summary>
/// Plays MP3 chat-message attachments on Windows (winmm MCI command interface) and macOS
/// (/usr/bin/afplay). One static "now playing" state is shared by every caller, so all of them
/// see the same playing/paused state. Never throws to callers: a UI toggle must not crash on a bad file.
/// Raises <see cref="Changed"/> on the caller's thread.
/// </summary>
[HideStrings]
internal static class ChatAudioPlayback
{
    /// <summary>
    /// Every command for the current file targets this one alias, so only one file is open at a
    /// time. Some pause commands spell the alias out literally, so renaming it means changing them
    /// too.
    /// </summary>
    private const string Alias = "flcchataudio";
    private static readonly object _lock = new();

    private static string? _currentPath;
    /// <summary>
    /// When true, the MCI alias holds _currentPath. WinClose resets it.
    /// </summary>
    private static bool _winOpen;                // MCI device open for _currentPath
    /// <summary>
    /// Non-null only while afplay was started for _currentPath. MacStop kills and clears it.
    /// </summary>
    private static Process? _macProc;            // afplay child for _currentPath

    public static event Action? Changed;

    public static string? CurrentPath { get { lock (_lock) return _currentPath; } }
    public static bool IsCurrent(string? path)
    {
        lock (_lock) { return _currentPath != null && string.Equals(_currentPath, path, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>True while <paramref name="path"/> is the current file and actually playing.</summary>
    public static bool IsPlaying(string? path)
    {
        lock (_lock)
        {
            if (!IsCurrentUnlocked(path)) return false;
            // Windows asks MCI for the mode. On macOS, a live afplay process counts as playing.
            return OperatingSystem.IsWindows()
                ? _winOpen && WinMode() == "playing"
                : _macProc is { HasExited: false };
        }
    }

    /// <summary>
    /// Play <paramref name="path"/> from its current position, or pause it if it is the current,
    /// playing file. Switching to a different file replaces whatever was current.
    /// </summary>
    public static void Toggle(string? path)
    {
        // A null or empty path does nothing and raises no Changed.
        if (string.IsNullOrEmpty(path)) return;
        lock (_lock)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    if (IsCurrentUnlocked(path) && _winOpen)
                    {
                        if (WinMode() == "playing") Win("pause flcchataudio");
                        else Win("play flcchataudio");
                    }
                    else
                    {
                        // The alias must be freed before it can be reused for a new file.
                        WinClose();
                        Win($"open \"{path}\" type mpegvideo alias {Alias}");
                        // Makes position, length and every "from" value milliseconds.
                        Win($"set {Alias} time format milliseconds");
                        Win($"play {Alias}");
                        _winOpen = true;
                        _currentPath = path;
                    }
                }
                else if (OperatingSystem.IsMacOS())
                {
                    // Read before MacStop, which clears _macProc. afplay cannot pause, so toggling
                    // the playing file stops it, and the next toggle starts again from the
                    // beginning.
                    bool sameAndPlaying = IsCurrentUnlocked(path) && _macProc is { HasExited: false };
                    MacStop();
                    if (!sameAndPlaying)
                    {
                        _macProc = Process.Start(new ProcessStartInfo("/usr/bin/afplay")
                        {
                            UseShellExecute = false, CreateNoWindow = true,
                            ArgumentList = { path }
                        });
                        _currentPath = path;
                    }
                }
            }
            catch { /* playback failure is cosmetic — never crash the UI */ }
        }
        // Raised after the lock is released, so handlers never run while other threads wait on it.
        RaiseChanged();
    }

    /// <summary>Seek the current file to <paramref name="ms"/>, preserving play/pause state (Windows).</summary>
    public static void Seek(string? path, int ms)
    {
        lock (_lock)
        {
            if (!OperatingSystem.IsWindows() || !IsCurrentUnlocked(path) || !_winOpen) return;
            try
            {
                // Read the mode first, because "play from" always leaves the device playing.
                // Pausing afterwards restores a paused state.
                bool playing = WinMode() == "playing";
                // Negative offsets are clamped to 0.
                Win($"play {Alias} from {Math.Max(0, ms)}");
                if (!playing) Win("pause flcchataudio");
            }
            catch { }
        }
        RaiseChanged();
    }

    /// <summary>Seek + set play state, opening the file first if it is not current (Windows).</summary>
    public static void SeekTo(string? path, int ms, bool play)
    {
        if (string.IsNullOrEmpty(path) || !OperatingSystem.IsWindows()) return;
        lock (_lock)
        {
            try
            {
                // Opened without playing. The "play from" below starts it at the requested point.
                if (!IsCurrentUnlocked(path) || !_winOpen)
                {
                    WinClose();
                    Win($"open \"{path}\" type mpegvideo alias {Alias}");
                    Win($"set {Alias} time format milliseconds");
                    _winOpen = true;
                    _currentPath = path;
                }
                Win($"play {Alias} from {Math.Max(0, ms)}");
                if (!play) Win("pause flcchataudio");
            }
            catch { }
        }
        RaiseChanged();
    }

    /// <summary>Reopen the MCI device at its exact current position (Windows).</summary>
    public static void ReopenAt(string? path, bool keepPlaying)
    {
        if (string.IsNullOrEmpty(path) || !OperatingSystem.IsWindows()) return;
        lock (_lock)
        {
            if (!IsCurrentUnlocked(path) || !_winOpen) return;
            try
            {
                // Read the position before closing, because the close discards it. For example,
                // 42500 ms is replayed from 42500 on the reopened device.
                int pos = WinStatusInt("position");
                WinClose();
                Win($"open \"{path}\" type mpegvideo alias {Alias}");
                Win($"set {Alias} time format milliseconds");
                _winOpen = true;
                _currentPath = path;
                Win($"play {Alias} from {Math.Max(0, pos)}");
                if (!keepPlaying) Win("pause flcchataudio");
            }
            catch { }
        }
        RaiseChanged();
    }

    /// <summary>Total ms of the given file (0 if unknown) — Windows only.</summary>
    public static int ProbeLengthMs(string? path)
    {
        if (string.IsNullOrEmpty(path) || !OperatingSystem.IsWindows()) return 0;
        // Shares the playback lock so MCI calls never interleave across threads.
        lock (_lock)
        {
            try
            {
                // The probe uses its own alias so it never disturbs the playing device. Closing
                // first clears anything left under that alias.
                mciSendString("close flcprobe", null, 0, nint.Zero);
                // A nonzero return is an MCI error, which is reported as unknown length, 0.
                if (mciSendString($"open \"{path}\" type mpegvideo alias flcprobe", null, 0, nint.Zero) != 0) return 0;
                mciSendString("set flcprobe time format milliseconds", null, 0, nint.Zero);
                var sb = new StringBuilder(32);
                mciSendString("status flcprobe length", sb, sb.Capacity, nint.Zero);
                mciSendString("close flcprobe", null, 0, nint.Zero);
                // An empty or non-numeric reply yields 0.
                return int.TryParse(sb.ToString().Trim(), out int ms) ? ms : 0;
            }
            catch { try { mciSendString("close flcprobe", null, 0, nint.Zero); } catch { } return 0; }
        }
    }

    /// <summary>Current playback position in ms (Windows; 0 when idle or another file is current).</summary>
    public static int PositionMs(string? path) { lock (_lock) return OperatingSystem.IsWindows() && IsCurrentUnlocked(path) && _winOpen ? WinStatusInt("position") : 0; }
    public static int LengthMs(string? path) { lock (_lock) return OperatingSystem.IsWindows() && IsCurrentUnlocked(path) && _winOpen ? WinStatusInt("length") : 0; }

    public static void Stop()
    {
        lock (_lock)
        {
            if (OperatingSystem.IsWindows()) WinClose();
            else MacStop();
            // Clearing the path makes every IsCurrent and IsPlaying check false.
            _currentPath = null;
        }
        RaiseChanged();
    }

    // ── state helpers (call under _lock) ──

    private static bool IsCurrentUnlocked(string? path)
        => _currentPath != null && string.Equals(_currentPath, path, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Handler exceptions are swallowed so a subscriber cannot break a playback call.
    /// </summary>
    private static void RaiseChanged() { try { Changed?.Invoke(); } catch { } }

    // ── winmm MCI ──

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder? returnValue, int returnLength, nint callback);

    private static void Win(string cmd) => mciSendString(cmd, null, 0, nint.Zero);

    private static string WinMode()
    {
        var sb = new StringBuilder(32);
        mciSendString($"status {Alias} mode", sb, sb.Capacity, nint.Zero);
        return sb.ToString().Trim();
    }

    private static int WinStatusInt(string what)
    {
        var sb = new StringBuilder(32);
        mciSendString($"status {Alias} {what}", sb, sb.Capacity, nint.Zero);
        // An empty or unparsable reply yields 0.
        return int.TryParse(sb.ToString().Trim(), out int v) ? v : 0;
    }
    private static void WinClose()
    {
        // Safe to call repeatedly; it only closes when a device is open.
        if (!_winOpen) return;
        try { Win($"close {Alias}"); } catch { }
        _winOpen = false;
    }

    private static void MacStop()
    {
        // The process may exit between the check and Kill. The reference is dropped either way.
        try { if (_macProc is { HasExited: false }) _macProc.Kill(); } catch { }
        _macProc = null;
    }
}
