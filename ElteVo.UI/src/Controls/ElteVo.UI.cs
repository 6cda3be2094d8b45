namespace ElteVo.UI.Controls;

using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

[global::ArmDot.Client.ObfuscateControlFlow]
[global::ArmDot.Client.HideStrings]
internal static class ConnectionTestPopup
{
    private static bool _open;

    public static void Show()
    {
        if (_open) return;

        var shown = SettingsModal.Open(540);
        // No modal was shown, so _open stays false and a later Show can try again.
        if (shown is null) return;
        _open = true;
        var (panel, close) = shown.Value;

        panel.Children.Add(SettingsModal.Heading("Connection test"));
        panel.Children.Add(SettingsModal.SubText(
            "Checking what's blocking your stream connection on this PC…"));

        var verdict = new TextBlock
        {
            Text = "Running test…",
            Foreground = new SolidColorBrush(SettingsModal.Title),
            FontFamily = new FontFamily("Segoe UI"), FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap,
        };
        panel.Children.Add(verdict);

        var report = new TextBox
        {
            MinHeight = 200, MaxHeight = 300,
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, monospace"), FontSize = 11,
            Padding = new Thickness(8),
            Background = new SolidColorBrush(SettingsModal.Field),
            Foreground = new SolidColorBrush(SettingsModal.Title),
            BorderBrush = new SolidColorBrush(SettingsModal.Hairline),
            BorderThickness = new Thickness(1),
            Text = "",
        };
        panel.Children.Add(report);

        var buttons = SettingsModal.ButtonRow();
        var copy = SettingsModal.ActionButton("Copy", false, 96);
        copy.Click += (_, _) =>
        {
            try
            {
                var top = TopLevel.GetTopLevel(report);
                // The clipboard write is not awaited, and failures here are ignored.
                if (top?.Clipboard is { } cb) _ = cb.SetTextAsync(report.Text ?? "");
            }
            catch { }
        };
        buttons.Children.Add(copy);
        var closeBtn = SettingsModal.ActionButton("Close", false, 96);
        closeBtn.Click += (_, _) => { _open = false; close(); };
        buttons.Children.Add(closeBtn);
        var run = SettingsModal.ActionButton("Run again", true, 96);
        buttons.Children.Add(run);
        panel.Children.Add(buttons);

        int token = 0;

        async System.Threading.Tasks.Task RunAsync()
        {
            // Each run takes a new token. A run whose token is no longer current leaves its
            // results unused.
            int mine = ++token;
            // This stays disabled until the run completes, so Run again cannot overlap a run in
            // progress.
            run.IsEnabled = false;
            verdict.Text = "Running test…";
            verdict.Foreground = new SolidColorBrush(SettingsModal.Title);
            report.Text = "";
            try
            {
                var ice = await ElteVo.Services.SignalRService.SignalRService.Instance.GetWebRtcIceServersAsync();
                var result = await FendeNor.Engine.Network.NetworkDiagnostics.RunAsync(ice, new Uri(ElteVo.Services.ServerConfig.BaseUrl).Host);
                // The popup may have closed, or a newer run may have started, while the awaits
                // were pending. Only the latest run still showing may touch the controls.
                if (mine != token || !_open) return;
                verdict.Text = result.Verdict;
                // The first color marks a symmetric or CGNAT NAT, blocked UDP or failed DNS. The
                // second is used otherwise.
                verdict.Foreground = new SolidColorBrush(
                    (result.NatType is "symmetric" or "cgnat" || result.UdpBlocked || !result.DnsOk)
                        ? Color.FromRgb(0xE0, 0x6C, 0x5A)
                        : Color.FromRgb(0x9A, 0xD0, 0x7A));
                report.Text = result.ToText();
                run.IsEnabled = true;
            }
            catch (Exception ex)
            {
                if (mine != token || !_open) return;
                verdict.Text = "Test failed to run.";
                report.Text = ex.ToString();
                run.IsEnabled = true;
            }
        }
        run.Click += async (_, _) => await RunAsync();
        // The first test starts as soon as the popup opens.
        _ = RunAsync();
    }
}

[global::ArmDot.Client.ObfuscateControlFlow]
[global::ArmDot.Client.HideStrings]
internal static class FfmpegPopup
{
    static bool _open; static bool _installing;

    public static bool Show(TextBlock? inlineStatus)
    {
        bool present;
        // A failed presence check counts as not installed, which leaves Install enabled.
        try { present = FendeNor.Engine.Encoding.Amf.FFmpegRuntime.DllsPresentOnDisk()
                        || FendeNor.Engine.Encoding.Amf.FFmpegRuntime.IsLoaded; }
        catch { present = false; }

        if (inlineStatus is not null)
            inlineStatus.Text = present
                ? "Installed. Hardware video encoding is ready."
                : "Not installed. Click to download the video components.";
        // The inline status above is refreshed even when the popup is already open. Only a second
        // popup is prevented.
        if (_open) return present;

        // The predicate stays false while an install runs.
        var shown = SettingsModal.Open(440, () => !_installing);
        if (shown is null) return present;
        _open = true; _installing = false;
        var (panel, close) = shown.Value;

        panel.Children.Add(SettingsModal.Heading("Video components"));
        var status = new TextBlock
        {
            Text = present ? "Installed. Hardware video encoding is ready."
                           : "Not installed yet. Click Install to download (~60 MB).",
            Foreground = new SolidColorBrush(SettingsModal.Sub),
            FontFamily = new FontFamily("Segoe UI"), FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 14), TextWrapping = TextWrapping.Wrap,
        };
        panel.Children.Add(status);

        var fill = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xE7, 0x65)),
            CornerRadius = new CornerRadius(3),
            Height = 6, Width = 0, HorizontalAlignment = HorizontalAlignment.Left,
        };
        var track = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)),
            CornerRadius = new CornerRadius(3), Height = 6, Child = fill,
        };
        panel.Children.Add(track);
        // Before layout the track is 0 wide and SetFrac does nothing, so an already installed bar
        // is filled once the track has a size.
        track.SizeChanged += (_, _) => { if (present) SetFrac(1); };

        var buttons = SettingsModal.ButtonRow();
        var closeBtn = SettingsModal.ActionButton("Close", false, 96);
        closeBtn.Click += (_, _) => { if (_installing) return; _open = false; close(); };
        buttons.Children.Add(closeBtn);
        var install = SettingsModal.ActionButton(present ? "Installed" : "Install", true, 120);
        install.IsEnabled = !present;
        buttons.Children.Add(install);
        panel.Children.Add(buttons);

        void SetFrac(double frac)
        {
            frac = Math.Clamp(frac, 0, 1);
            // Until the track has been measured, the fill keeps its current width.
            if (track.Bounds.Width > 0) fill.Width = track.Bounds.Width * frac;
        }

        install.Click += async (_, _) =>
        {
            if (_installing) return;
            _installing = true;
            install.IsEnabled = false; closeBtn.IsEnabled = false;
            install.Content = "Installing…"; SetFrac(0);

            // Progress<T> created on the UI thread posts its callbacks back there, so these can
            // set control properties directly.
            var pct = new Progress<double>(SetFrac);
            var msg = new Progress<string>(s => { try { status.Text = s; } catch { } });
            bool ok = false;
            try { ok = await FendeNor.Engine.Encoding.Amf.FFmpegRuntime.EnsureLoadedWithProgressAsync(pct, msg); }
            catch (Exception ex) { ElteVo.UI.Diagnostics.UiLog.Add("[FFmpeg] install threw: " + ex.Message); }

            // This resets whether the install succeeded, threw or returned false, so Close works
            // again.
            _installing = false; closeBtn.IsEnabled = true;
            if (ok)
            {
                SetFrac(1);
                status.Text = "Installed. Hardware video encoding is ready.";
                install.Content = "Installed";
                if (inlineStatus is not null) inlineStatus.Text = "Installed. Hardware video encoding is ready.";
                try { ElteVo.Utils.NotificationManager.Success("Video components ready", "FFmpeg is installed. AMD/Intel hardware encoding is now available.", null, 3); } catch { }
            }
            else
            {
                status.Text = "Install failed. Check your connection and try again.";
                install.IsEnabled = true; install.Content = "Retry";
                try { ElteVo.Utils.NotificationManager.Error("Install failed", "Could not download the video components. Please try again.", null, 0); } catch { }
            }
        };

        return present;
    }
}

/// <summary>
/// Per-ScrollViewer smoothed mouse-wheel scrolling. Wheel input nudges a target
/// offset, and a frame-paced clock eases the viewer toward it each frame, so a
/// single notch glides instead of jumping a few lines. Applied app-wide by hooking
/// ScrollViewer's wheel event, so every viewer picks it up. Per-viewer state lives
/// in a weak table, and the clock only runs while something is still gliding.
/// </summary>
[global::ArmDot.Client.ObfuscateControlFlow]
[global::ArmDot.Client.HideStrings]
public static class SmoothScroll
{
    /// <summary>
    /// Entries do not keep a viewer alive, so state goes away with its viewer.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollViewer, State> States = new();

    [global::ArmDot.Client.ObfuscateControlFlow]
    [global::ArmDot.Client.HideStrings]
    sealed class State { public double Target; public bool TickAttached; public bool StickBottom; }

    /// <summary>Subscribe once at startup. Safe to call repeatedly (no-op after the first).</summary>
    public static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        // Tunnel routing runs this before inner handlers such as the content presenter, and any
        // earlier handler that set Handled is respected in OnWheel.
        ScrollViewer.PointerWheelChangedEvent.AddClassHandler<ScrollViewer>(OnWheel, RoutingStrategies.Tunnel);
    }

    static bool _hooked;

    /// <summary>
    /// Scroll the viewer to its very bottom. Layout runs on a later dispatch, so
    /// the end offset can't be measured synchronously; this waits for a fresh layout
    /// (Loaded priority), reads the real extent, snaps there, and then re-checks
    /// at Background priority in case the content was still growing. Re-checks only
    /// while the viewer actually sits at the measured bottom, at most twice.
    /// </summary>
    public static void ScrollToEnd(ScrollViewer sv)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => GlideToMeasuredEnd(sv, 2), Avalonia.Threading.DispatcherPriority.Loaded);
    }

    static void GlideToMeasuredEnd(ScrollViewer sv, int retriesLeft)
    {
        sv.UpdateLayout();
        double bottom = ScrollableHeight(sv);
        // Snap immediately rather than gliding; the follow-up pass below catches any
        // layout that settles a tick later.
        sv.Offset = sv.Offset.WithY(bottom);
        // An in-flight glide would otherwise keep easing back toward its old target.
        if (States.TryGetValue(sv, out var state)) state.Target = bottom;
        if (retriesLeft <= 0) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Only re-check while the viewer still sits at the measured bottom, so a user who
            // scrolled away is not pulled back. With 2 retries, it snaps at most three times.
            if (sv.Offset.Y >= bottom - 0.5) GlideToMeasuredEnd(sv, retriesLeft - 1);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    static void OnWheel(ScrollViewer sv, PointerWheelEventArgs e)
    {
        if (e.Handled) return;
        double maxOffset = ScrollableHeight(sv);
        if (maxOffset <= 0) return;

        // Wheel input with any modifier key held is left to other handlers.
        if (e.KeyModifiers != KeyModifiers.None) return;

        // If the pointer is over a nested scroller that can scroll itself, leave the
        // input to that scroller instead of scrolling this one.
        if (e.Source is Visual hovered)
        {
            for (Visual? v = hovered; v != null && v != sv; v = v.GetVisualParent())
            {
                if (v is ScrollViewer child && ScrollableHeight(child) > 0) return;
            }
        }

        var state = States.GetOrCreateValue(sv);
        // With no glide in flight, the target restarts from the real offset, so scrolling done by
        // other means since the last glide is not undone. During a glide, notches add up on the
        // running target.
        if (!state.TickAttached) state.Target = sv.Offset.Y;

        // One wheel notch moves the target by 120 offset units.
        state.Target = Math.Max(0, Math.Min(maxOffset, state.Target - e.Delta.Y * 120.0));
        // Within half a pixel of the end counts as following the bottom. TickCore then tracks the
        // end as content grows.
        state.StickBottom = state.Target >= maxOffset - 0.5;

        if (!state.TickAttached)
        {
            state.TickAttached = true;
            RequestTick(sv, state);
        }
        e.Handled = true;
    }

    static void RequestTick(ScrollViewer sv, State state)
    {
        var top = TopLevel.GetTopLevel(sv);
        // With no TopLevel no frame can be requested, so the clock stops. The next wheel input
        // restarts it.
        if (top == null) { state.TickAttached = false; return; }
        top.RequestAnimationFrame(_ => Tick(sv, state));
    }

    static void Tick(ScrollViewer sv, State state)
    {
        long t = Diagnostics.TickProfiler.Begin();
        try { TickCore(sv, state); }
        finally { Diagnostics.TickProfiler.End("SmoothScroll", t); }
    }

    static void TickCore(ScrollViewer sv, State state)
    {
        double maxOffset = ScrollableHeight(sv);
        // If content shrinks until nothing scrolls, the glide ends without moving.
        if (maxOffset <= 0) { state.TickAttached = false; return; }

        // Content height can change while gliding; keep a bottom-following viewer pinned
        // to the real end instead of to a stale target.
        if (state.StickBottom) state.Target = maxOffset;
        state.Target = Math.Max(0, Math.Min(maxOffset, state.Target));

        double cur = sv.Offset.Y;
        double diff = state.Target - cur;
        // Close enough: land exactly on the target and stop the clock until the next wheel input.
        if (Math.Abs(diff) < 0.5)
        {
            sv.Offset = sv.Offset.WithY(state.Target);
            state.TickAttached = false;
            return;
        }

        // Eased ~22%-of-distance-per-frame pursuit with a 1px floor.
        double step = diff * 0.22;
        // Without the 1px floor the last few pixels would shrink geometrically and take many
        // frames. A diff of 100 steps 22, and a diff of 3 steps 1 rather than 0.66.
        if (Math.Abs(step) < 1) step = Math.Sign(diff) * 1;

        sv.Offset = sv.Offset.WithY(cur + step);
        RequestTick(sv, state);
    }

    static double ScrollableHeight(ScrollViewer sv) =>
        Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
}
