using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Diagnostics;

/// <summary>
/// The developer console: while developer mode is on, every line the engine logs
/// (<see cref="AppLogger"/>) is mirrored into the UI log that the Logs tab shows and copies.
/// </summary>
public static class DevConsole
{
    private static readonly object Gate = new();
    private static bool _enabled;

    /// <summary>Idempotent: enabling twice attaches the mirror once.</summary>
    public static void SetEnabled(bool enabled)
    {
        lock (Gate)
        {
            if (_enabled == enabled) return;
            _enabled = enabled;
            if (enabled) AppLogger.LineWritten += Mirror;
            else AppLogger.LineWritten -= Mirror;
        }
    }

    private static void Mirror(string line) => UiLog.Add(line);
}
