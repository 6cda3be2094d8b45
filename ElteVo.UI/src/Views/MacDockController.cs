using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using VisualTreeExt = Avalonia.VisualTree.VisualExtensions;
using LogicalAPI = Avalonia.LogicalTree.LogicalExtensions;

namespace ElteVo.UI.Views
{
    /// <summary>
    /// Docks the panel against the DAW's focused window, keeping the panel's right edge on the
    /// DAW's right edge. It falls back to a free-standing window when there is no DAW, no
    /// Accessibility grant, or no bounds probe in the native library.
    /// </summary>
    [ArmDot.Client.HideStrings]
    [ArmDot.Client.ObfuscateControlFlow]
    [SupportedOSPlatform("macos")]
    internal sealed class MacDockController : IDockController
    {
        private const string Lib = "ElteVoMacNative";
        /// <summary>
        /// Event code from the native window observer. Only process termination counts as a detach;
        /// a window-gone event from a live DAW just re-syncs.
        /// </summary>
        private const int EvtGone = 4;
        /// <summary>
        /// Full panel width. The UI is always laid out at this width, and collapsing only clips it
        /// down to the rightmost MenuCollapsedWidthDips.
        /// </summary>
        private const double OverlayWidthDips = 548.0;
        private const double MenuCollapsedWidthDips = 50.0;
        private const int FlFollowIntervalMs = 500;
        private const int FlSearchIntervalMs = 1000;
        private const int FlLivenessIntervalMs = 1500;
        // Auto-collapse timing: the panel holds its full width for this grace
        // period after the cursor leaves it before shrinking. Measured from when
        // the pointer exits the panel. Auth-flow latch is independent.
        private const int AutoCollapseGraceMs = 650;
        private const int MenuOpenMs = 200;
        private const int MenuCloseMs = 240;
        private readonly Window _win;
        private readonly Func<bool> _authActive;
        // Extra "stay expanded" condition for scenes the generic popup check
        // can't see, e.g. the log viewer popped out into its own window.
        // Null when not relevant.
        private readonly Func<bool>? _holdOpen;
        private DispatcherTimer? _timer;
        private DispatcherTimer? _collapseTimer;
        private int _dawPid;
        private int _selfPid;
        private bool _dawWasAttached;     // a DAW was found + tracked at least once this session
        private bool _dawIsFocused;
        private bool _menuCollapsed;
        private bool _axGranted;          // Accessibility confirmed — gates dock tracking
        private bool _loggedDegraded;     // log the "grant Accessibility" hint once
        private bool _floating;           // no DAW (or DAW closed) — run as an independent resizable window
        private double _dawX, _dawY, _dawW, _dawH;
        private bool _haveBounds;
        private nint _track;
        /// <summary>
        /// Holds the delegate instance passed to native code so the GC does not collect it while
        /// the observer can still call through it. Clear it only after untracking.
        /// </summary>
        private WindowCb? _trackCb;        // keep the delegate alive — the native side calls through it

        // C callback — mirrors flc_window_cb(int evt, double x, double y, w, h, void* user).
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WindowCb(int evt, double x, double y, double w, double h, nint user);

        [DllImport(Lib)] private static extern int flc_window_find_pid(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string bundleIdPrefix);

        [DllImport(Lib)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool flc_window_focused_bounds(
            int pid, out double x, out double y, out double w, out double h);

        [DllImport(Lib, SetLastError = false)] private static extern nint flc_window_track(
            int pid, WindowCb cb, nint user);
        [DllImport(Lib, SetLastError = false)] private static extern void flc_window_untrack(nint track);

        [DllImport(Lib)] private static extern int flc_frontmost_pid();
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool flc_perm_accessibility([MarshalAs(UnmanagedType.I1)] bool prompt);

        public bool IsFloating => _floating;
        public bool IsMenuCollapsed => _menuCollapsed;

        // Internal animation state.
        private bool _apiAvailable = true;            // false → native lib lacks the bounds probe; run floating
        private double _currentVisibleDip = OverlayWidthDips;
        // Last window width we applied. Cached so we can short-circuit
        // identical updates instead of re-issuing window.Width every tick.
        private double _frameWidthDip = OverlayWidthDips;

        public MacDockController(Window win, Func<bool> authActive, Func<bool>? holdOpen = null)
        {
            _win = win;
            _authActive = authActive;
            _holdOpen = holdOpen;
            try { _selfPid = Environment.ProcessId; } catch { /* ignore */ }
        }

        public PixelRect? TrackedFlPixelRect
        {
            get
            {
                // Needs a DAW seen at least once plus non-degenerate cached bounds. The cache
                // survives a minimized DAW, so this can return the last position while the panel
                // is hidden.
                if (!_dawWasAttached || !_haveBounds || _dawW <= 0 || _dawH <= 0) return null;
                return new PixelRect((int)Math.Round(_dawX), (int)Math.Round(_dawY),
                                     (int)Math.Round(_dawW), (int)Math.Round(_dawH));
            }
        }

        public void Start()
        {
            // Start is a no-op while running; Stop nulls _timer, so Start can be called again
            // afterwards.
            if (_timer != null) return;

            // Probe the native lib once. An EntryPointNotFoundException means the
            // library predates flc_window_focused_bounds — degrade into floating
            // mode instead of failing at every later P/Invoke.
            try { _ = flc_window_focused_bounds(0, out _, out _, out _, out _); }
            catch (EntryPointNotFoundException) { _apiAvailable = false; }
            catch { /* any other failure → assume the call works, continue */ }

            // Accessibility is required both to detect DAW exit and to query
            // window bounds. Prompt once if not granted.
            try
            {
                // Asks silently first, so the system prompt only appears when access is actually
                // missing.
                _axGranted = flc_perm_accessibility(false);
                if (!_axGranted) _axGranted = flc_perm_accessibility(true);
            }
            catch { _axGranted = false; }

            FindDawPid();                 // only succeeds once Accessibility is actually granted
            // initial forces a bounds and Topmost apply even when nothing has changed since the
            // last probe.
            Sync(initial: true);

            // 500 ms when attached (responsive dock follow), 1 s while hunting a DAW.
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(_dawPid != 0 ? FlFollowIntervalMs : FlSearchIntervalMs),
            };
            // Sync re-chooses the interval on each tick, so the starting interval only covers the
            // first tick.
            _timer.Tick += (_, _) =>
            {
                var t0 = ElteVo.UI.Diagnostics.TickProfiler.Begin();
                try { Sync(initial: false); }
                catch { /* never let the dock timer kill the UI */ }
                ElteVo.UI.Diagnostics.TickProfiler.End("MacDockFollow", t0);
            };
            _timer.Start();

            // Re-target when the DAW selection changes (Settings → DAW target):
            // drop the old detection and re-search for the new profile.
            FendeNor.Engine.Models.DawTargetSettings.Changed += OnDawTargetChanged;
        }

        public void Stop()
        {
            // Unsubscribe first so a settings change cannot Post a Retarget after teardown.
            FendeNor.Engine.Models.DawTargetSettings.Changed -= OnDawTargetChanged;
            _timer?.Stop();
            _timer = null;
            _collapseTimer?.Stop();
            _collapseTimer = null;
            // Invalidate any in-flight animation callback — it'll see the
            // generation mismatch and bail before touching the dead window.
            // (Avalonia's RequestAnimationFrame loop has no explicit Stop;
            // generation is the canonical sentinel here.)
            System.Threading.Interlocked.Increment(ref _regionGeneration);
            RemoveTrack();
        }

        // DAW target changed in Settings: the running Follow timer still holds
        // the OLD app's pid, so without this the dock keeps tracking the old
        // DAW until the user restarts. Re-target on the UI thread.
        private void OnDawTargetChanged()
        {
            // Settings may raise Changed off the UI thread, and Retarget touches the window, so it
            // is marshalled.
            Dispatcher.UIThread.Post(Retarget);
        }

        private void Retarget()
        {
            // Untrack before clearing the pid so the old DAW's observer cannot re-sync against
            // stale state.
            RemoveTrack();
            _dawPid = 0;
            _dawWasAttached = false;
            _haveBounds = false;
            ElteVo.UI.Diagnostics.UiLog.Add("DAW target changed - re-searching for the selected DAW.");
            // Keep the window shown while the new DAW is searched for.
            if (!_win.IsVisible) _win.Show();
            // initial: true forces a fresh bounds apply for the new DAW even when coordinates
            // match the old one.
            try { Sync(initial: true); } catch { /* sync is best-effort */ }
        }

        // ───────────────────────── DAW follow ─────────────────────────

        private void Sync(bool initial)
        {
            // Native lib lacks the bounds probe → run as a standalone window.
            if (!_apiAvailable) { EnterFloating(false); return; }

            // Re-polls the grant without prompting each tick, so granting it in System Settings
            // enables docking without a restart.
            if (!_axGranted)
            {
                try { _axGranted = flc_perm_accessibility(false); } catch { }
                if (!_axGranted)
                {
                    if (!_loggedDegraded)
                    {
                        _loggedDegraded = true;
                        ElteVo.UI.Diagnostics.UiLog.Add("Docking paused - grant ElteVo Accessibility in System Settings > Privacy & Security to glue the panel to your DAW.");
                    }
                    SetInterval(FlSearchIntervalMs);
                    EnterFloating(false);            // overlay shown so you still see + fix the state
                    return;
                }
                ElteVo.UI.Diagnostics.UiLog.Add("Accessibility granted - DAW docking active.");
                // A pid found before the grant could not install the observer, because
                // InstallTrack requires _axGranted.
                if (_dawPid != 0) InstallTrack();     // (re)install the window observer now
            }

            // DAW supervision rule: quit is seen via the window observer
            // (EvtGone → Sync); this probe is the belt-and-braces for a missed
            // event, never the only detection path.
            if (_dawPid != 0 && !ProcessAlive(_dawPid))
            {
                // The pid may have been reused or the DAW quit without an event; dropping it sends
                // the next block back to searching.
                RemoveTrack();
                _dawPid = 0;
            }

            if (_dawPid == 0)
            {
                FindDawPid();
                if (_dawPid == 0)
                {
                    SetInterval(FlSearchIntervalMs);
                    // The flag only picks the log message; EnterFloating is idempotent, so
                    // repeated searches log once.
                    EnterFloating(becauseDawClosed: _dawWasAttached);  // standalone window; keep hunting for a come-back
                    return;
                }
            }

            // Attached and the observer is live: slow the belt-and-braces probe.
            // Until the observer is confirmed live, keep the faster follow cadence.
            var watching = _track != IntPtr.Zero;
            // With a live observer, bounds changes arrive as events and the timer is only a
            // liveness check.
            SetInterval(watching ? FlLivenessIntervalMs : FlFollowIntervalMs);
            SyncBounds(initial);
            ApplyTopmost(initial);
        }

        private void SyncBounds(bool force)
        {
            if (_dawPid == 0) return;
            bool ok;
            double x = 0, y = 0, w = 0, h = 0;
            try { ok = flc_window_focused_bounds(_dawPid, out x, out y, out w, out h); }
            catch { return; }   // native call failed — keep the last good bounds

            // A zero or negative size counts as "no focused window", the same as a false return.
            if (!ok || w <= 0 || h <= 0)
            {
                // DAW process exists but no focused window (minimized / no document open).
                // Keep the last bounds so we re-snap the instant it returns.
                if (_dawWasAttached && _haveBounds) { if (_win.IsVisible) _win.Hide(); _dawIsFocused = false; }
                else EnterFloating(false);   // never bounds-locked to the DAW → standalone window
                return;
            }

            // Must run before the bounds cache is written, because ExitFloatingAndDock clears
            // _haveBounds to force this apply.
            if (_floating) ExitFloatingAndDock();   // DAW appeared → glue the panel to it

            _dawWasAttached = true;
            if (!_win.IsVisible) _win.Show();

            // Half-a-DIP tolerance absorbs float jitter from the native bounds, so the window is
            // not moved on every probe.
            if (!force && _haveBounds
                && Math.Abs(x - _dawX) <= 0.5 && Math.Abs(y - _dawY) <= 0.5
                && Math.Abs(w - _dawW) <= 0.5 && Math.Abs(h - _dawH) <= 0.5)
                return;

            _dawX = x; _dawY = y; _dawW = w; _dawH = h; _haveBounds = true;
            // Height follows the DAW directly; width is owned by the collapse state through
            // ApplyWindowFrame.
            _win.Height = h;
            // Re-snap the right edge to the new DAW bounds at the current width.
            ApplyWindowFrame(_frameWidthDip, force: true);
        }

        private void ApplyTopmost(bool force)
        {
            if (_floating) return;   // standalone window owns its own stacking — no always-on-top
            if (_dawPid == 0 || !_win.IsVisible) return;
            bool focused;
            try
            {
                var front = flc_frontmost_pid();
                // Our own process counts as focused too, so clicking the panel does not drop it
                // behind other apps.
                focused = front != 0 && (front == _dawPid || front == _selfPid);
            }
            catch { return; }     // stacking query failed — leave z-order alone (don't flip-flop Topmost on transient errors)
            // Topmost is only written on change, or when forced, to avoid re-ordering the window
            // every tick.
            if (!force && focused == _dawIsFocused) return;
            _dawIsFocused = focused;
            _win.Topmost = focused;   // DAW frontmost → panel joins above it; DAW behind → panel sinks with it
        }

        // Cadence switch: only mutate the shared DispatcherTimer when the
        // interval actually changes (avoids resetting the tick phase ~every
        // probe and makes the switch observable).
        private void SetInterval(int ms)
        {
            // Setting Interval restarts the timer phase, so an unconditional write every tick
            // would keep postponing the next tick.
            if (_timer != null && _timer.Interval.TotalMilliseconds != ms)
                _timer.Interval = TimeSpan.FromMilliseconds(ms);
        }

        private static bool ProcessAlive(int pid)
        {
            // Any lookup failure, including a pid that no longer exists, reads as dead.
            try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
            catch { return false; }
        }

        // Observer callback thread → marshal onto the UI thread, then react.
        private void OnTrackEvent(int evt, double x, double y, double w, double h, nint user)
        {
            // The native callback runs off the UI thread, and everything below touches the window.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Only treat *process termination* as detach; a window-gone event
                    // while the DAW is still running just re-syncs the bounds.
                    if (evt == EvtGone && _dawPid != 0 && !ProcessAlive(_dawPid))
                    {
                        Sync(initial: false);
                        return;
                    }
                    // Non-forced, so an event with unchanged bounds costs only a native query.
                    SyncBounds(force: false);
                    ApplyTopmost(force: false);
                }
                catch { /* never let a failed re-sync kill the observer */ }
            });
        }

        private void InstallTrack()
        {
            // Always removes the previous observer first, so at most one native track handle is
            // live.
            RemoveTrack();
            if (_dawPid == 0 || !_axGranted) return;
            try
            {
                _trackCb = OnTrackEvent;
                // user is passed as zero; the callback reaches state through the delegate's
                // captured instance.
                _track = flc_window_track(_dawPid, _trackCb, IntPtr.Zero);
            }
            catch { _track = IntPtr.Zero; }
        }

        private void RemoveTrack()
        {
            // The handle is cleared even if untrack throws, so it is never freed twice.
            if (_track != IntPtr.Zero) { try { flc_window_untrack(_track); } catch { } _track = IntPtr.Zero; }
            _trackCb = null;
        }

        private void FindDawPid()
        {
            try
            {
                // With no profile configured, FL Studio is the default target.
                var prefix = (FendeNor.Engine.Models.DawTargetSettings.ActiveProfile
                              ?? FendeNor.Engine.Models.DawProfiles.FlStudio).ResolveMacBundlePrefix();
                if (string.IsNullOrEmpty(prefix)) return;   // no profile selected

                var pid = flc_window_find_pid(prefix);
                // A pid of zero or below means no match. Our own pid is rejected so the panel
                // never docks to itself.
                if (pid <= 0 || pid == _selfPid) return;

                _dawPid = pid;
                // A new pid invalidates the bounds cache so the first probe always applies.
                _haveBounds = false;
                InstallTrack();   // event-driven DAW follow instead of idle polling
            }
            catch { /* MVP: no bundle match → stays independent. */ }
        }

        // ───────────────────────── Menu collapse ─────────────────────────

        public void OnRailPointerEntered()
        {
            // Mouse over the icon rail → open the menu now, no grace. This is a
            // deliberate gesture that doesn't need the trigger-idle period.
            _collapseTimer?.Stop();
            _menuCollapsed = false;
            // The collapsed flag is still cleared, so re-docking starts expanded.
            if (_floating) return;   // standalone window has no overlay to expand beside the DAW
            AnimateRegionTo(OverlayWidthDips);
        }

        public void OnPanelPointerEntered()
        {
            // Cancel any pending collapse — but DON'T interrupt an in-flight close
            // animation. OnRailPointerEntered handles the open path.
            if (!_menuCollapsed) _collapseTimer?.Stop();
        }

        public void OnPanelPointerExited()
        {
            // Auth keeps the panel open; a floating window never collapses.
            if (_authActive() || _floating) return;
            // Reset-and-restart so a wandering pointer doesn't collapse mid-reveal.
            _collapseTimer ??= CreateCollapseTimer();
            // Stop then Start restarts the grace period from the latest exit: 650 ms after the
            // last exit, not the first.
            _collapseTimer.Stop();
            _collapseTimer.Start();
        }

        private DispatcherTimer CreateCollapseTimer()
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AutoCollapseGraceMs) };
            t.Tick += (_, _) =>
            {
                // If the auth flow snuck back on, or a context menu / device picker
                // is open (would render outside the 50-px width even post-collapse),
                // hold the menu open and try again in a moment.
                if (_authActive() || _floating) { t.Stop(); return; }
                // Leaving the timer running retries every 650 ms until the popup closes.
                if (HasOpenPopupOrModal()) return;   // keep the tick running, retry next interval
                t.Stop();
                _menuCollapsed = true;
                AnimateRegionTo(MenuCollapsedWidthDips);
            };
            return t;
        }

        private bool HasOpenPopupOrModal()
        {
            try
            {
                // A throwing holdOpen is treated as "not held", and the popup walks still run.
                if (_holdOpen?.Invoke() == true) return true;
            }
            catch { /* never let a failed check kill the tick */ }
            // Walk both visual *and* logical children: a ComboBox drop-down is a
            // logical-tree-only child, so GetVisualDescendants() never reaches it.
            try
            {
                foreach (var v in VisualTreeExt.GetVisualDescendants(_win))
                    if (v is Popup { IsOpen: true })
                        return true;
            }
            catch { /* visual walk failed — fall through to logical walk */ }
            try
            {
                foreach (var l in LogicalAPI.GetLogicalDescendants(_win))
                    if (l is Popup { IsOpen: true })
                        return true;
            }
            catch { }
            return false;
        }

        public void ForceExpanded()
        {
            // Used for auth. It applies the full width at once with no tween, and cancels both a
            // pending and an in-flight collapse.
            _collapseTimer?.Stop();
            // Interrupt any in-flight close so the auth-flow open isn't tween-shrunk
            // partway through.
            System.Threading.Interlocked.Increment(ref _regionGeneration);
            _menuCollapsed = false;
            ApplySteadyState(OverlayWidthDips);
        }

        public void CollapseAfterAuth()
        {
            if (_floating) return;   // nothing to collapse — the window isn't overlaying the DAW
            _menuCollapsed = true;
            AnimateRegionTo(MenuCollapsedWidthDips);
        }

        // ── Content-clip animation ──
        //
        // One RequestAnimationFrame loop drives content.Clip toward the target
        // width. The window's right edge stays pinned to the DAW, so the panel
        // slides in from the right while the clip widens or narrows.

        // Bumped whenever an in-flight animation should abort (target change or
        // window teardown). The per-frame callback reads this on each tick and
        // exits if it no longer matches the value it was started with.
        private int _regionGeneration;

        private void AnimateRegionTo(double targetDip)
        {
            // Taking a new generation cancels any earlier Tick loop before this one starts.
            int gen = System.Threading.Interlocked.Increment(ref _regionGeneration);
            bool opening = targetDip > _currentVisibleDip;

            if (opening)
            {
                // Keep the current visible width clipped, then jump the window to
                // full width so the growing clip reveals the panel from the right.
                SetClip(_currentVisibleDip);    // keep current visible width on screen
                // The window widens before the frame loop starts, so growing the clip reveals the
                // panel from the right instead of stretching the window.
                ApplyWindowFrame(OverlayWidthDips);   // jump the window to full width (right edge pinned)
            }

            // When already at the target there is nothing to animate; settle straight into the
            // steady state.
            if (Math.Abs(_currentVisibleDip - targetDip) < 0.5)
            {
                ApplySteadyState(targetDip);    // no-op / settle
                return;
            }

            double from = _currentVisibleDip, to = targetDip;
            int durationMs = opening ? MenuOpenMs : MenuCloseMs;
            long startTs = Stopwatch.GetTimestamp();

            // Driven per-frame: each tick, progress in [0,1] → eased → update the clip.
            void Tick(TimeSpan _)
            {
                if (System.Threading.Volatile.Read(ref _regionGeneration) != gen)
                    return;     // cancelled by a later call or Stop()
                // Elapsed time comes from Stopwatch, not the frame argument, so dropped frames
                // shorten the tween instead of stretching it.
                double t = (Stopwatch.GetTimestamp() - startTs) * 1000.0 / Stopwatch.Frequency;
                // Example: 120 ms into a 240 ms close gives p = 0.5 and eased = 0.5, so the clip
                // sits halfway between from and to.
                double p = Math.Min(1.0, t / durationMs);
                // cubic ease-out for open (snappy reveal), ease-in-out cubic for close (smooth settle)
                double eased = opening
                    ? 1.0 - Math.Pow(1.0 - p, 3)
                    : (p < 0.5 ? 4 * p * p * p : 1.0 - Math.Pow(-2 * p + 2, 3) / 2);
                // The final frame goes through ApplySteadyState, which drops the clip and shrinks
                // the window to the collapsed width.
                if (p >= 1.0)
                {
                    ApplySteadyState(to);
                    return;
                }
                double wNow = from + (to - from) * eased;
                _currentVisibleDip = wNow;
                SetClip(wNow);
                _win.RequestAnimationFrame(Tick);
            }

            _win.RequestAnimationFrame(Tick);
        }

        private void ApplySteadyState(double visibleDip)
        {
            _currentVisibleDip = visibleDip;
            // Any target within half a DIP of full counts as expanded; everything else settles to
            // 50.
            bool steadyExpanded = visibleDip >= OverlayWidthDips - 0.5;
            if (_win.Content is Visual root) root.Clip = null;
            ApplyWindowFrame(steadyExpanded ? OverlayWidthDips : MenuCollapsedWidthDips);
        }

        private void SetClip(double visibleDip)
        {
            try
            {
                if (_win.Content is not Visual root) return;
                // Show the rightmost `visibleDip` DIPs of the (always full-width) UI.
                root.Clip = visibleDip >= OverlayWidthDips - 0.5
                    ? null
                    : new RectangleGeometry(new Rect(OverlayWidthDips - visibleDip, 0, visibleDip, 100_000));
            }
            catch { /* clip failed — content stays at full width, just overflows */ }
        }

        /// Apply `widthDip` to the native window and keep its right edge pinned
        /// to the DAW's right edge. Called when the panel width changes and
        /// whenever the DAW bounds change.
        private void ApplyWindowFrame(double widthDip, bool force = false)
        {
            // No writes while floating; the width cache is then reset by both floating
            // transitions.
            if (_floating) return;   // standalone window owns its own position
            // Short-circuit when the width is already applied.
            // `force` bypasses the skip so SyncBounds's right-edge re-snap
            // still writes the new DAW-pinned position even at the same width.
            if (!force && Math.Abs(_frameWidthDip - widthDip) < 0.5) return;
            _frameWidthDip = widthDip;
            try
            {
                _win.Width = widthDip;
                // Pin the right edge to the DAW's right edge each time we change
                // width — Avalonia.Window.Width grows from its left edge by
                // default.
                if (_haveBounds)
                {
                    // DAW bounds are used as pixel coordinates directly; the width is rounded in
                    // DIPs and subtracted from the DAW's right edge.
                    int rightEdgePx = (int)Math.Round(_dawX + _dawW);
                    int dawTopPx = (int)Math.Round(_dawY);
                    _win.Position = new PixelPoint(rightEdgePx - (int)Math.Round(widthDip), dawTopPx);
                }
            }
            catch { /* MVP: skip this tick */ }
        }

        // ── Floating-mode transitions (no DAW yet, or DAW closed) ──────────

        /// Drop the dock and become a normal independent window, kept alive
        /// through the DAW's absence. Idempotent.
        private void EnterFloating(bool becauseDawClosed)
        {
            // Idempotent, so searching ticks can call this every time without re-centering the
            // window or re-logging.
            if (_floating) return;
            _floating = true;
            // Tear down the docking machinery so a stale observer / slow cadence
            // doesn't fight the user's window manipulation.
            RemoveTrack();
            _dawPid = 0;
            _dawWasAttached = false;
            _dawIsFocused = false;
            _haveBounds = false;
            // Stop the panel-collapse animation; run a full 548-wide window.
            _collapseTimer?.Stop();
            // Cancels any collapse tween so it cannot re-clip the now full-width floating window.
            System.Threading.Interlocked.Increment(ref _regionGeneration);
            _menuCollapsed = false;
            _currentVisibleDip = OverlayWidthDips;
            _frameWidthDip = OverlayWidthDips;
            try
            {
                if (_win.Content is Visual root) root.Clip = null;     // restore full-width content
                _win.ShowInTaskbar = true;                              // it's a real app window now
                _win.Topmost = false;
                _win.CanResize = true;
                _win.MinWidth = OverlayWidthDips;                       // 548 floor
                // The floating window keeps a 548 × 640 minimum size; ExitFloatingAndDock resets
                // both to 0.
                _win.MinHeight = 640;
                CenterOnScreen();
                if (!_win.IsVisible) _win.Show();
            }
            catch { /* MVP: best effort */ }
            ElteVo.UI.Diagnostics.UiLog.Add(becauseDawClosed
                ? "DAW closed - ElteVo keeps running as an independent window (re-docks when the DAW returns)."
                : "No DAW found - running as an independent window (auto-docks when the DAW starts).");
        }

        /// Centre the floating window on the screen it's on, at full overlay
        /// width and a height fitted to the screen's working area.
        private void CenterOnScreen()
        {
            try
            {
                var screen = _win.Screens?.ScreenFromWindow(_win) ?? _win.Screens?.Primary;
                if (screen == null) return;
                var wa = screen.WorkingArea;
                // Example: a 1000-tall working area gives 880. A 600-tall area clamps to 640, then
                // caps at 600 on the next line.
                double h = Math.Clamp(wa.Height - 120, 640, 900);
                if (h > wa.Height) h = wa.Height;
                _win.Width = OverlayWidthDips;
                _win.Height = h;
                _win.Position = new PixelPoint(
                    wa.X + Math.Max(0, (int)Math.Round((wa.Width - OverlayWidthDips) / 2.0)),
                    wa.Y + Math.Max(0, (int)Math.Round((wa.Height - h) / 2.0)));
            }
            catch { }
        }

        /// DAW came back while we were floating → snap back into the dock and
        /// resume tracking/always-on-top. Idempotent.
        private void ExitFloatingAndDock()
        {
            if (!_floating) return;
            _floating = false;
            // Cleared so the caller's SyncBounds skips its equality shortcut and positions the
            // window.
            _haveBounds = false;          // force a bounds apply on the next tick
            _currentVisibleDip = OverlayWidthDips;
            _frameWidthDip = OverlayWidthDips;
            try
            {
                if (_win.Content is Visual root) root.Clip = null;
                _win.MinWidth = 0;                                      // drop the floating-mode floor
                _win.MinHeight = 0;
                _win.CanResize = false;
                _win.Width = OverlayWidthDips;
                _win.ShowInTaskbar = false;   // back to a panel glued to the DAW
            }
            catch { /* MVP: SyncBounds will re-apply on the next tick */ }
            // Floating mode removed the observer, so it is re-installed for the DAW that has just
            // reappeared.
            InstallTrack();
            ElteVo.UI.Diagnostics.UiLog.Add("DAW detected - snapping ElteVo onto it.");
        }
    }
}
