using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Services;

/// <summary>
/// Developer-mode performance log. While running, TickProfiler records the instrumented ticks and
/// a 100 ms UI-thread heartbeat measures how long the UI thread stalled; every 5 s one line with
/// the worst stall and the busiest ticks goes to the UI log (Logs tab). Start and Stop are
/// idempotent.
/// </summary>
internal static class UiPerfMonitor
{
    private static readonly TimeSpan Beat = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan ReportEvery = TimeSpan.FromSeconds(5);

    private static DispatcherTimer? _timer;
    private static Window? _owner;
    private static readonly Stopwatch _sinceBeat = new();
    private static readonly Stopwatch _sinceReport = new();
    private static double _worstStallMs;
    private static int _beats;

    public static void Start(Window owner)
    {
        if (_timer != null) return;
        _owner = owner;
        owner.Closed += OnOwnerClosed;
        TickProfiler.Enabled = true;
        _worstStallMs = 0;
        _beats = 0;
        _sinceBeat.Restart();
        _sinceReport.Restart();
        _timer = new DispatcherTimer(Beat, DispatcherPriority.Background, (_, _) => OnBeat());
        _timer.Start();
        UiLog.Add("[perf] monitor on");
    }

    public static void Stop()
    {
        if (_timer == null) return;
        _timer.Stop();
        _timer = null;
        if (_owner != null) _owner.Closed -= OnOwnerClosed;
        _owner = null;
        TickProfiler.Enabled = false;
        UiLog.Add("[perf] monitor off");
    }

    private static void OnOwnerClosed(object? sender, EventArgs e) => Stop();

    private static void OnBeat()
    {
        // A beat that arrives late means the UI thread was busy for the difference.
        var stall = _sinceBeat.Elapsed.TotalMilliseconds - Beat.TotalMilliseconds;
        _sinceBeat.Restart();
        if (stall > _worstStallMs) _worstStallMs = stall;
        _beats++;

        if (_sinceReport.Elapsed < ReportEvery) return;
        var seconds = _sinceReport.Elapsed.TotalSeconds;
        _sinceReport.Restart();
        UiLog.Add($"[perf] ui stall max {Math.Max(0, _worstStallMs):F0} ms, {_beats / seconds:F1} beats/s · {TickProfiler.ReportAndReset()}");
        _worstStallMs = 0;
        _beats = 0;
    }
}
