using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using ElteVo.Services;
using ElteVo.Services.SignalRService;
using ElteVo.UI;
using ElteVo.Utils;
using ElteVo.UI.Views;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Input.WindowRouting;
using FendeNor.Engine.Models;
using FendeNor.Engine.Network;
using FendeNor.Engine.Services;
using Microsoft.AspNetCore.SignalR.Client;

namespace ElteVo.UI.Services
{
    /// <summary>
    /// Coordinates ElteVo streaming (host side and client side) against the real signaling hub.
    /// </summary>
    [ArmDot.Client.HideStrings]
    [ArmDot.Client.ObfuscateControlFlow]
    internal static class StreamingCoordinator
    {
        // Who is streaming and which session the current/last watch refers to.
        private static string _streamSessionId = "";
        private static string _streamHostUsername = "";
        private static string _streamHostUserId = "";

        // Live streamer pushed by the server; lets the UI prompt a watcher to join.
        private static string _currentStreamerUserId = "";
        private static string _currentStreamerUsername = "";
        private static bool _initialized;
        private static bool _someoneElseStreaming;
        private static bool _busy;

        private static StreamingIntegrationService? _streamingService;
        private static ViewerWindow? _viewerWindow;

        // ------------------------------------------------------------------
        // Background voice link: a cursor-only viewer connection to the room's
        // host that carries voice while this user is not watching the stream.
        // It yields to the full viewer while watching and resumes afterwards.
        // ------------------------------------------------------------------
        private static string _voiceLinkSessionId = "";
        private static int _voiceLinkBusy;
        private static StreamingIntegrationService? _voiceLink;

        // Session I'm hosting (driving FL Studio) right now; "" when not hosting.
        private static string _hostingSessionId = "";
        private static StreamingIntegrationService? _hostSvc;
        private static bool _hostBusy;
        // Default ON for fresh installs.
        private const bool CursorIndicatorsDefault = true;

        // The live browser watching link (host side), if one is running.
        private static PublicWatchServer? _publicWatch;

        // Session created only to carry the browser watching link; "" when none.
        private static string _watchSoloSessionId = "";

        // Re-entrancy guard for StartPublicWatchAsync.
        private static bool _publicWatchBusy;

        // Wires the backend's inbound watch offer and reconnect events to the active
        // PublicWatchServer exactly once. Installed BEFORE StartPublicWatchAsync's
        // register call so an offer arriving immediately afterward finds a subscriber.
        private static bool _watchSignalingHooked;

        /// <summary>
        /// True while a viewer-side `ToggleWatch` call is waiting for the host's stream to go live.
        /// Set when the user clicks Watch but no one is currently broadcasting; cleared as soon as a
        /// session-joined or stream-state-changed event lands and we open the viewer window.
        /// </summary>
        private static bool _pendingWatch;

        // Timestamp when _pendingWatch was armed, milliseconds since system start. If the stream
        // does not go live within PendingWatchTimeoutMs the pending state is dropped.
        private static long _pendingWatchArmedAt;
        private const long PendingWatchTimeoutMs = 30000;

        private static int _lastRosterCount;

        // Tracks whether the encoder preference has been resolved.
        private static int _encPrefResolved;

        private static SessionTelemetryService? _hostTelemetry;

        /// <summary>
        /// Host-side overlay that paints each connected viewer's cursor. Created
        /// after the host pipeline is up and torn down in StopHosting.
        /// Closed on the UI thread.
        /// </summary>
        private static HostCursorOverlayWindow? _cursorOverlay;

        // Viewer-side MIDI relay created once per viewer connection.
        private static RemoteMidiInputRelay? _midiRelay;

        // Viewer-side telemetry (publishes this client's stats to the host) while watching.
        private static SessionTelemetryService? _viewerTelemetry;

        public static bool IsHosting => _hostSvc != null;
        public static FLStudioHostService? CurrentHostService => _hostSvc?.HostService;

        // Relays host-side open-window changes to subscribers (e.g. multi-cursor settings)
        // on the Avalonia UI thread. The host service fires this from a background poll
        // thread; we marshal before invoking so subscribers can touch UI controls directly.
        public static event Action<List<FendeNor.Engine.Input.WindowRouting.DawWindow>>? DawWindowsChanged;
        private static void OnHostDawWindowsChanged(List<FendeNor.Engine.Input.WindowRouting.DawWindow> windows)
        {
            try
            {
                // The host raises this from a background poll thread; posting makes subscribers
                // run on the UI thread, and both try blocks keep a subscriber or dispatcher fault
                // from reaching that thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try { DawWindowsChanged?.Invoke(windows); } catch { }
                });
            }
            catch { }
        }

        // The host's side of a viewer's file drop: the same toast the viewer gets from the ACK.
        private static void OnHostAudioFileDropped(string viewerId, int transferId, FileTransferProtocol.AckStatus status, string message)
        {
            try
            {
                if (status == FileTransferProtocol.AckStatus.Success) NotificationManager.Success("File received", message);
                else NotificationManager.Warning("File refused", message);
            }
            catch { }
        }

        // Relays host-side multi-cursor state changes (activate/deactivate, with a reason)
        // to subscribers (the settings row), marshaled to the Avalonia UI thread exactly like
        // DawWindowsChanged.
        public static event Action<string>? MultiCursorStateChanged;
        private static void OnHostMultiCursorStateChanged(string reason)
        {
            try
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try { MultiCursorStateChanged?.Invoke(reason); } catch { }
                });
            }
            catch { }
        }

        public static WindowRoutingMode WindowRoutingMode
        {
            get
            {
                // The live map wins while hosting; otherwise the persisted value is clamped to
                // 0..2 and cast.
                var live = CurrentHostService?.InputService?.WindowRouter.Map.Mode;
                // Clamp the stored value into the known range before the cast.
                return live ?? (WindowRoutingMode)(byte)Math.Clamp(
                    OverlaySettings.GetInt("WindowRoutingMode", (int)WindowRoutingMode.Off), 0, 2);
            }
        }
        public static void SetWindowRoutingMode(WindowRoutingMode mode)
        {
            try { OverlaySettings.SetInt("WindowRoutingMode", (int)mode); } catch { }
            try { CurrentHostService?.InputService?.WindowRouter.Map.SetMode(mode); } catch { }
            // Turning routing off discards every preview outline at once.
            if (mode == WindowRoutingMode.Off) { try { ClearPreviewOutlines(); } catch { } }
            AppLogger.Info(nameof(StreamingCoordinator), $"Window routing mode → {mode}");
        }

        public static bool WindowRoutingConcurrent
        {
            get
            {
                var live = CurrentHostService?.InputService?.WindowRouter.Map.ConcurrentInput;
                return live ?? OverlaySettings.GetBool("WindowRoutingConcurrent", true);
            }
        }

        public static void SetWindowRoutingConcurrent(bool enabled)
        {
            try { OverlaySettings.SetBool("WindowRoutingConcurrent", enabled); } catch { }
            try { CurrentHostService?.InputService?.WindowRouter.Map.SetConcurrentInput(enabled); } catch { }
        }

        // --- Host-only feature toggles, flipped from the Window routing settings drawer. ---------

        /// <summary>Remote cursor overlay on/off. Live on the running service when hosting,
        /// otherwise persisted as the default for the next session.</summary>
        public static bool MultiCursorEnabled
        {
            get
            {
                var live = CurrentHostService?.InputService?.IsMultiCursorRequested;
                return live ?? OverlaySettings.GetBool("MultiCursorEnabled", false);
            }
        }

        /// <summary>True while the multi-cursor service is actually active. No host service
        /// means nothing can be active.</summary>
        public static bool MultiCursorActive =>
            CurrentHostService?.InputService?.IsMultiCursorActive ?? false;

        /// <summary>Human-readable multi-cursor status; "not hosting" without a host service.
        /// Drawn as a hint under the toggle.</summary>
        public static string MultiCursorStatus =>
            CurrentHostService?.InputService?.MultiCursorStatus ?? "not hosting";

        public static bool MultiCursorIdleNoSession => CurrentHostService is null;

        public static void SetMultiCursorEnabled(bool enabled)
        {
            try { OverlaySettings.SetBool("MultiCursorEnabled", enabled); } catch { }
            try { CurrentHostService?.InputService?.SetMultiCursorEnabled(enabled); } catch { }
            AppLogger.Info(nameof(StreamingCoordinator),
                $"Multi-cursor → {(enabled ? "on" : "off")} ({MultiCursorStatus})");
        }

        /// <summary>Per-viewer cursor indicators on the host desktop. Independent of MultiCursorEnabled.</summary>
        public static bool CursorIndicatorsEnabled
        {
            get => OverlaySettings.GetBool("CursorIndicatorsEnabled", CursorIndicatorsDefault);
        }

        public static void SetCursorIndicatorsEnabled(bool enabled)
        {
            try { OverlaySettings.SetBool("CursorIndicatorsEnabled", enabled); } catch { }
            try { CurrentHostService?.InputService?.SetCursorIndicatorsEnabled(enabled); } catch { }
            AppLogger.Info(nameof(StreamingCoordinator),
                $"Per-viewer cursor indicators → {(enabled ? "on" : "off")} ({MultiCursorStatus})");
        }

        // --- Allot / Don't Touch assignment forwarding into the host's window routing map. -------

        public static List<FendeNor.Engine.Input.WindowRouting.DawWindow> GetDawWindows() =>
            CurrentHostService?.InputService?.WindowRouter.Map.GetWindows()
            ?? new List<FendeNor.Engine.Input.WindowRouting.DawWindow>();

        public static string? GetWindowOwner(string windowId) =>
            CurrentHostService?.InputService?.WindowRouter.Map.GetOwner(windowId);

        public static void AssignWindow(string viewerId, string windowId) =>
            CurrentHostService?.InputService?.WindowRouter.Map.Assign(viewerId, windowId);

        public static void UnassignWindow(string windowId) =>
            CurrentHostService?.InputService?.WindowRouter.Map.UnassignWindow(windowId);

        /// <summary>Toggle one viewer's Don't Touch (Block) on a window; returns the new state.</summary>
        public static bool ToggleWindowBlock(string viewerId, string windowId) =>
            CurrentHostService?.InputService?.WindowRouter.Map.ToggleExclusion(viewerId, windowId) ?? false;

        public static bool IsWindowBlocked(string viewerId, string windowId) =>
            CurrentHostService?.InputService?.WindowRouter.Map.IsExcluded(viewerId, windowId) ?? false;

        // The stream-settings picker's names for the same Don't Touch state.
        public static bool ViewerWindowBlocked(string viewerId, string windowId) => IsWindowBlocked(viewerId, windowId);

        public static void BlockViewerFromWindow(string viewerId, string windowId)
        {
            if (!IsWindowBlocked(viewerId, windowId)) ToggleWindowBlock(viewerId, windowId);
        }

        public static void UnblockViewerFromWindow(string viewerId, string windowId)
        {
            if (IsWindowBlocked(viewerId, windowId)) ToggleWindowBlock(viewerId, windowId);
        }

        /// <summary>Count of controllable viewers who have this window on their Don't Touch list,
        /// for the row's tally.</summary>
        public static int BlockedCountForWindow(string windowId)
        {
            RemoteInputService? input = CurrentHostService?.InputService;
            if (input is null) return 0;
            int n = 0;
            // Only controllable non-host viewers are counted, so a block left on a disconnected
            // viewer does not show in the tally.
            foreach (var (id, _, _) in GetControllableViewers())
            {
                if (input.WindowRouter.Map.IsExcluded(id, windowId)) n++;
            }
            return n;
        }

        /// <summary>Connected non-host viewers as (Id, display name, color index), alphabetical by
        /// name. The host viewer is excluded.</summary>
        public static List<(string Id, string Name, byte Color)> GetControllableViewers()
        {
            var list = new List<(string, string, byte)>();
            try
            {
                var cursors = CurrentHostService?.InputService?.GetViewerCursors();
                if (cursors is null) return list;
                foreach (var kv in cursors)
                {
                    var v = kv.Value;
                    // Host entries and entries without a viewer id are skipped; a blank username
                    // falls back to the viewer id for display.
                    if (v.IsHost || string.IsNullOrEmpty(v.ViewerId)) continue;
                    list.Add((v.ViewerId, string.IsNullOrWhiteSpace(v.Username) ? v.ViewerId : v.Username, v.ColorIndex));
                }
                // Sorted case-insensitively by display name; any failure returns what was
                // collected so far.
                list.Sort((a, b) => string.Compare(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            return list;
        }

        /// <summary>The viewer's cursor color as 0xAARRGGBB, for tinting the per-window legend chips.</summary>
        public static uint ViewerColorArgb(byte colorIndex) =>
            FendeNor.Engine.Input.WindowRouting.OwnershipOutlineBuilder.ArgbForColorIndex(colorIndex);

        public static void SetPreviewOutline(string windowId, byte? colorIndex) =>
            CurrentHostService?.InputService?.SetPreviewOutline(windowId, colorIndex);

        public static void ClearPreviewOutlines() =>
            CurrentHostService?.InputService?.ClearPreviewOutlines();

        // ============================================================
        // Browser WATCH path (host side) - PublicWatchServer.
        //
        // Attached to the same FLStudioHostService as the native share.
        // The UI gets a shareable link plus a live watcher roster.
        // ============================================================

        /// <summary>Makes sure the hub's watch signaling events are routed to the active
        /// <see cref="PublicWatchServer"/> before anyone's offer might arrive. Idempotent.</summary>
        private static void EnsureWatchSignalingHooked()
        {
            // Set before subscribing, so the handlers are attached once for the life of the
            // process; they read _publicWatch on each event, so they follow whichever server is
            // current.
            if (_watchSignalingHooked) return;
            _watchSignalingHooked = true;

            SignalRService.Instance.WatchOfferReceived += (viewerId, viewerName, sdp) =>
            {
                var server = _publicWatch;
                // Offers that arrive with no running server are dropped without an answer.
                if (server is null || !server.IsRunning) return;
                // Handling runs off the hub's event thread so building the answer does not block
                // other hub callbacks.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        string answer = await server.HandleOfferAsync(viewerId, viewerName, sdp).ConfigureAwait(false);
                        // An empty answer means the server declined the offer; nothing is sent
                        // back.
                        if (!string.IsNullOrEmpty(answer))
                            await SignalRService.Instance.SubmitWatchAnswerAsync(viewerId, answer).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn(nameof(StreamingCoordinator), "Watch offer handling failed: " + Describe(ex));
                    }
                });
            };

            // Re-register the watch link after the hub reconnects.
            SignalRService.Instance.ReauthenticatedAfterReconnect += (_, _) =>
            {
                var server = _publicWatch;
                if (server is null || !server.IsRunning) return;
                _ = Task.Run(async () =>
                {
                    try { await SignalRService.Instance.RegisterWatchLinkAsync(server.Token).ConfigureAwait(false); } catch { }
                });
            };
        }

        /// <summary>
        /// Creates and starts the host's browser watching link. A solo host with no server session
        /// gets one created first, so the link works with nobody else in the room.
        /// </summary>
        public static async Task<PublicWatchStartResult> StartPublicWatchAsync()
        {
            // A plain bool guard: a second call during start returns a failure result instead of
            // starting a second server.
            if (_publicWatchBusy) return PublicWatchFail("Still working on the previous request.");
            _publicWatchBusy = true;
            bool createdSolo = false;
            try
            {
                var host = _hostSvc?.HostService;
                if (host is null)
                {
                    // Not hosting yet: refuse inside someone else's session, otherwise open a
                    // solo session and wait for the host pipeline to come up.
                    string myIdEarly = ElteVo.Program.CurrentUser?.Id ?? "";
                    // Refused only when in a session hosted by someone else; with no session, or
                    // in one's own session, a solo session is created.
                    if (!string.IsNullOrEmpty(_streamSessionId) &&
                        !string.Equals(_streamHostUserId, myIdEarly, StringComparison.Ordinal))
                    {
                        return PublicWatchFail("You are in someone else's session. Leave it first to start your own link.");
                    }
                    string soloId = await SignalRService.Instance.CreateSoloSessionAsync().ConfigureAwait(false);
                    if (string.IsNullOrEmpty(soloId))
                        return PublicWatchFail(
                            "Could not create a session on the server. Check your connection and try again.");
                    // Recorded before waiting for the host so any failure below can leave the solo
                    // session through PublicWatchFailAfterSolo.
                    _watchSoloSessionId = soloId;
                    createdSolo = true;

                    // The solo session's join event starts hosting on another task; this polls for
                    // up to 30 seconds for that host service to appear.
                    host = await WaitForHostServiceAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    if (host is null)
                        return await PublicWatchFailAfterSolo(
                            "The stream did not start. Try again, and check Settings if it keeps failing.").ConfigureAwait(false);
                }

                if (host.IsVideoEncodingDisabled)
                {
                    return createdSolo
                        ? await PublicWatchFailAfterSolo("Video encoding is off, so there is nothing to stream to a browser.").ConfigureAwait(false)
                        : PublicWatchFail("Video encoding is off, so there is nothing to stream to a browser.");
                }

                var server = _publicWatch;
                if (server is not null && server.IsRunning)
                {
                    // Re-attaching the running server lets a restarted host pipeline pick up an
                    // existing link.
                    host.AttachPublicWatch(server);
                    return new PublicWatchStartResult
                    {
                        Ok = true,
                        Link = server.Link,
                        LanLink = server.LanLink,
                        ExternallyReachable = server.ExternallyReachable,
                        Port = server.Port,
                        Message = "Already running."
                    };
                }

                // Hooked before RegisterWatchLinkAsync below so an offer arriving straight after
                // registration already finds a handler.
                EnsureWatchSignalingHooked();

                server = new PublicWatchServer();
                // ICE servers are fetched BEFORE the server starts. A fetch failure leaves the
                // server's own fallback in place and never blocks the link from coming up.
                try
                {
                    var iceServers = await SignalRService.Instance.GetWebRtcIceServersAsync().ConfigureAwait(false);
                    if (iceServers != null && iceServers.Count > 0) server.SetIceServers(iceServers);
                }
                catch (Exception ex)
                {
                    AppLogger.Trace("[StreamingCoordinator] Watch ICE fetch failed (STUN-only fallback): " + Describe(ex));
                }
                var started = await server.StartAsync(CancellationToken.None).ConfigureAwait(false);
                if (!started.Ok)
                {
                    try { server.Dispose(); } catch { }
                    // The failure result from StartAsync is returned as is; the solo session is
                    // still left first when one was created here.
                    if (createdSolo) await PublicWatchFailAfterSolo(started.Message).ConfigureAwait(false);
                    return started;
                }

                // Publish the link token to the backend.
                bool registered = await SignalRService.Instance.RegisterWatchLinkAsync(server.Token).ConfigureAwait(false);
                if (!registered)
                {
                    // Never hand out a link nobody can resolve.
                    try { server.Dispose(); } catch { }
                    return createdSolo
                        ? await PublicWatchFailAfterSolo("Could not publish the link. Check your connection and try again.").ConfigureAwait(false)
                        : PublicWatchFail("Could not publish the link. Check your connection and try again.");
                }

                server.WatchersChanged += _ =>
                    Dispatcher.UIThread.Post(() =>
                    {
                        try { PublicWatchWatchersChanged?.Invoke(server.WatcherNames); } catch { }
                    });

                // The field is set only after the link is registered, so offer and reconnect
                // handlers never act on a server that failed to start or publish.
                _publicWatch = server;
                host.AttachPublicWatch(server);

                return started;
            }
            catch (Exception ex)
            {
                AppLogger.Warn(nameof(StreamingCoordinator), "StartPublicWatchAsync failed: " + Describe(ex));
                // A solo session created by this call is left on any unexpected failure, matching
                // the explicit failure paths.
                return createdSolo ? await PublicWatchFailAfterSolo("Could not start the watch link.").ConfigureAwait(false) : PublicWatchFail("Could not start the watch link.");
            }
            finally
            {
                // Released in finally so every return path, including exceptions, allows another
                // attempt.
                _publicWatchBusy = false;
            }
        }

        private static async Task<FLStudioHostService?> WaitForHostServiceAsync(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            // Checks every 250 ms; a 30 s timeout gives up after roughly 120 checks.
            while (DateTime.UtcNow < deadline)
            {
                var svc = _hostSvc?.HostService;
                if (svc is not null) return svc;
                await Task.Delay(250).ConfigureAwait(false);
            }
            // One last read after the deadline, so a service that appeared during the final delay
            // is still returned.
            return _hostSvc?.HostService;
        }

        public static async Task StopPublicWatchAsync()
        {
            var server = _publicWatch;
            // Cleared before the async teardown so the offer and reconnect handlers stop using
            // this server immediately.
            _publicWatch = null;
            try { _hostSvc?.HostService?.AttachPublicWatch(null); } catch { }
            if (server is not null)
            {
                try { await SignalRService.Instance.UnregisterWatchLinkAsync().ConfigureAwait(false); } catch { }
                try { await server.StopAsync().ConfigureAwait(false); } catch { }
                try { server.Dispose(); } catch { }
            }

            string soloId = _watchSoloSessionId;
            _watchSoloSessionId = "";
            // The solo session is left only if it is still the current session and at most one
            // participant (this user) is in it; if others joined, the session stays.
            if (!string.IsNullOrEmpty(soloId) &&
                string.Equals(_streamSessionId, soloId, StringComparison.Ordinal) &&
                _lastRosterCount <= 1)
            {
                try { await SignalRService.Instance.LeaveCollaborationSessionAsync().ConfigureAwait(false); } catch { }
                Dispatcher.UIThread.Post(ResetAfterSession);
            }
        }

        /// <summary>Fires with the current watcher display names whenever that list changes. Raised on the
        /// Avalonia UI thread so the overlay can update controls without a second dispatch.</summary>
        public static event Action<string[]>? PublicWatchWatchersChanged;

        public static string[] PublicWatchWatchers => _publicWatch?.WatcherNames ?? Array.Empty<string>();
        public static bool IsPublicWatchRunning => _publicWatch?.IsRunning ?? false;
        public static string? PublicWatchLink => _publicWatch?.Link;

        // Failure results carry only a message; every link field stays at its defaults.
        private static PublicWatchStartResult PublicWatchFail(string message) =>
            new PublicWatchStartResult { Ok = false, Message = message };

        /// <summary>
        /// Shares the leave rule of StopPublicWatchAsync; the solo id is cleared either way so it
        /// is never left twice.
        /// </summary>
        private static async Task<PublicWatchStartResult> PublicWatchFailAfterSolo(string message)
        {
            string soloId = _watchSoloSessionId;
            _watchSoloSessionId = "";
            if (!string.IsNullOrEmpty(soloId) &&
                string.Equals(_streamSessionId, soloId, StringComparison.Ordinal) &&
                _lastRosterCount <= 1)
            {
                try { await SignalRService.Instance.LeaveCollaborationSessionAsync().ConfigureAwait(false); } catch { }
                Dispatcher.UIThread.Post(ResetAfterSession);
            }
            return PublicWatchFail(message);
        }

        /// <summary>True while this client is watching a stream.</summary>
        public static bool IsWatching => _streamingService != null;
        public static bool SomeoneStreaming => _someoneElseStreaming;

        /// <summary>
        /// The host's own capture size, for laying the native share window out at it
        /// up front. Reads the live capture when hosting; otherwise the host's
        /// primary display as the best known estimate (what "Host Stream" captures
        /// by default). (0,0) when unknown - the window's stock size applies.
        /// </summary>
        public static (int W, int H) GetHostStreamSize()
        {
            // Best source: the LIVE capture region - exactly what the viewer gets.
            try
            {
                var svc = _hostSvc?.HostService;
                if (svc is not null)
                {
                    // A live capture region with zero width or height is treated as unknown and
                    // falls through to the primary screen.
                    var (_, _, w, h) = svc.GetCaptureRegion();
                    if (w > 0 && h > 0) return (w, h);
                }
            }
            catch { }
            // No capture running (e.g. watching from the session list):
            // Host Stream captures the primary display by default, so the
            // primary's bounds are an accurate estimate.
            try
            {
                var scr = (Avalonia.Application.Current?.ApplicationLifetime
                    as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Screens?.Primary;
                var b = scr?.Bounds;
                if (b is { Width: > 0, Height: > 0 }) return (b.Value.Width, b.Value.Height);
            }
            catch { }
            return (0, 0);
        }

        // uid → (w, h) of that host's last successful stream. Lets a reconnecting watcher
        // open the viewer at the right size before the new session's Config lands.
        private static readonly ConcurrentDictionary<string, (int W, int H)> _hostSizeByUser =
            new ConcurrentDictionary<string, (int W, int H)>();

        public static void RememberHostStreamSize(string hostUserId, int w, int h)
        {
            // Empty ids and non-positive sizes are ignored, so a remembered size is always usable
            // as is.
            if (string.IsNullOrEmpty(hostUserId) || w <= 0 || h <= 0) return;
            _hostSizeByUser[hostUserId] = (w, h);
        }

        private static (int W, int H) TryGetRememberedHostSize(string hostUserId)
        {
            if (string.IsNullOrEmpty(hostUserId) ||
                !_hostSizeByUser.TryGetValue(hostUserId, out var s))
                return (0, 0);
            return s;
        }

        /// <summary>Username of whoever is currently streaming in the room, falling back to the session host.</summary>
        public static string StreamerUsername => _currentStreamerUsername.Length > 0
            ? _currentStreamerUsername
            : _streamHostUsername;

        /// <summary>Fires on the UI thread whenever the WATCH button state should change.</summary>
        public static event Action<bool, string, bool>? WatchStateChanged;

        /// <summary>
        /// Wire the room's streaming events. Idempotent. Must run AFTER
        /// CoreBootstrap.InitializeShared (it subscribes to the live
        /// FriendsManager / SignalRService instances).
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            // Resolve the hardware-encoding preference off the calling thread.
            System.Threading.Tasks.Task.Run(() => EnsureEncoderPreferenceResolved());
            VstBridge.EnsureStarted();

            SignalRService.Instance.CollaborationSessionJoined += (_, e) =>
            {
                try
                {
                    var info = e.SessionData;
                    if (info is null) return;
                    var myId = ElteVo.Program.CurrentUser?.Id ?? "";
                    // Computed before the session fields below are overwritten; used to decide
                    // whether a switch of rooms also stops hosting.
                    var iHostNew = !string.IsNullOrEmpty(myId) &&
                                    string.Equals(info.HostUserId, myId, StringComparison.Ordinal);

                    // Switched into a different room while still watching or hosting the old one?
                    // Stop first so nothing stale keeps running. A host joining their own new
                    // session keeps the host pipeline; StartHostingAsync sorts it out.
                    if (!string.IsNullOrEmpty(_streamSessionId) &&
                        !string.Equals(_streamSessionId, info.SessionId, StringComparison.Ordinal))
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            StopWatching(resumeVoice: !iHostNew);
                            if (!iHostNew) StopHosting();
                        });
                    }

                    _streamSessionId   = info.SessionId;
                    _streamHostUsername = info.HostUsername;
                    _streamHostUserId  = info.HostUserId;
                    // With no participant list the roster counts as 1, which lets a solo watch
                    // link leave its session later.
                    _lastRosterCount   = info.Participants?.Count ?? 1;

                    // Seed who is streaming RIGHT NOW from the lobby snapshot, so a user who
                    // joins after the host went live sees the stream without waiting for the
                    // next SessionStreamStateUpdate.
                    _currentStreamerUserId  = info.StreamerUserId ?? "";
                    _currentStreamerUsername = info.StreamerUsername ?? "";
                    // A stream this user is sending does not count as someone else streaming, so
                    // the Watch button does not offer one's own stream.
                    _someoneElseStreaming = info.IsStreaming &&
                                             !string.Equals(_currentStreamerUserId, myId, StringComparison.Ordinal);

                    RaiseWatchState();
                    MaybeStartPendingWatch();
                    // The host of the joined session starts hosting; everyone else gets the
                    // background voice link instead.
                    if (!string.IsNullOrEmpty(myId) && string.Equals(info.HostUserId, myId, StringComparison.Ordinal))
                        _ = Task.Run(() => StartHostingAsync(info.SessionId));
                    else
                        _ = Task.Run(() => EnsureVoiceLinkAsync(info.SessionId, info.HostUserId));
                }
                catch (Exception ex)
                {
                    AppLogger.Trace("[StreamingCoordinator] session-joined capture failed: " + ex.Message);
                }
            };

            SignalRService.Instance.SessionStreamStateChanged += (_, e) =>
            {
                try
                {
                    var state = e.State;
                    if (state is null) return;
                    // Only react to the session we're actually in.
                    if (!string.IsNullOrEmpty(_streamSessionId) &&
                        !string.Equals(state.SessionId, _streamSessionId, StringComparison.Ordinal))
                        return;

                    var myId = ElteVo.Program.CurrentUser?.Id ?? "";
                    _currentStreamerUserId   = state.StreamerUserId ?? "";
                    _currentStreamerUsername = state.StreamerUsername ?? "";
                    _someoneElseStreaming = state.IsStreaming &&
                                             !string.Equals(_currentStreamerUserId, myId, StringComparison.Ordinal);

                    // Watching ends when the stream stops; the voice link is resumed so talk keeps
                    // working.
                    if (!state.IsStreaming && IsWatching)
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            StopWatching(resumeVoice: true);
                            try { NotificationManager.Info("Stream", "The stream ended."); } catch { }
                        });
                    }
                    RaiseWatchState();
                    MaybeStartPendingWatch();
                }
                catch (Exception ex)
                {
                    AppLogger.Trace("[StreamingCoordinator] stream-state failed: " + ex.Message);
                }
            };

            var friends = ElteVo.Program.FriendsManager;
            if (friends != null)
            {
                friends.RoomLeft += (_, _) =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(ResetAfterSession);
                friends.RoomJoined += (_, _) => RaiseWatchState();
                friends.CollaborationUserLeft += (userId, username) =>
                {
                    try
                    {
                        _hostSvc?.HostService?.RemoveViewerCursorByUser(userId, username);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Trace("[StreamingCoordinator] leaver cursor cleanup failed: " + ex.Message);
                    }
                };
            }

            CoreBootstrap.LoggedOut += () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(ResetAfterSession);
        }

        /// <summary>
        /// Returns (quality, fps) for the streaming service constructor.
        /// Uses the settings-page value, falling back to 1080p60.
        /// </summary>
        private static (StreamQuality?, StreamFps?) ResolveSavedStreamSettings(StreamingTier tier)
        {
            // Basic is pinned to the lowest preset regardless of the saved pick.
            if (tier == StreamingTier.Basic)
                return ((StreamQuality?)StreamQuality.HD, (StreamFps?)StreamFps.Fps30);

            int savedQualityIdx = OverlaySettings.GetInt("StreamQualityIndex", -1);
            int savedFpsIdx = OverlaySettings.GetInt("StreamFpsIndex", -1);

            // Both indexes must have been saved; if either is missing (-1) the 1080p60 default
            // applies.
            if (savedQualityIdx >= 0 && savedFpsIdx >= 0)
            {
                // Index mapping: 1 is FullHD, 2 is QHD, anything else including 0 or an unknown
                // index is HD. The same mapping is used in ApplyLiveStreamSettings and must stay
                // in step.
                StreamQuality q = savedQualityIdx switch
                {
                    1 => StreamQuality.FullHD,
                    2 => StreamQuality.QHD,
                    _ => StreamQuality.HD
                };
                // Index mapping: 3 is 120, 2 is 80, 1 is 60, anything else is 30 fps.
                StreamFps fps = savedFpsIdx switch
                {
                    3 => StreamFps.Fps120,
                    2 => StreamFps.Fps80,
                    1 => StreamFps.Fps60,
                    _ => StreamFps.Fps30
                };
                return (q, fps);
            }

            return (StreamQuality.FullHD, StreamFps.Fps60);
        }

        /// <summary>
        /// Applies the streaming-settings quality/FPS pick to the currently
        /// running host encoder. No-op when not hosting. Routed through
        /// FLStudioHostService.ApplyQualityChange with the tier's adaptive bitrate.
        /// Called by StreamingSettingsForm on Save.
        /// </summary>
        public static void ApplyLiveStreamSettings(int qualityIndex, int fpsIndex)
        {
            try
            {
                var svc = _hostSvc?.HostService;
                if (svc is null) return;
                StreamQuality quality = qualityIndex switch
                {
                    1 => StreamQuality.FullHD,
                    2 => StreamQuality.QHD,
                    _ => StreamQuality.HD
                };
                StreamFps fps = fpsIndex switch
                {
                    3 => StreamFps.Fps120,
                    2 => StreamFps.Fps80,
                    1 => StreamFps.Fps60,
                    _ => StreamFps.Fps30
                };

                var (width, height) = quality.GetDimensions();
                int fpsValue = fps.GetFpsValue();
                var userTier = ElteVo.Program.CurrentUser?.GetStreamingTier() ?? StreamingTier.Basic;
                // The bitrate is derived from the tier, resolution and frame rate, so a change of
                // any of them changes the target; the encoder is updated in place rather than
                // restarted.
                int targetBitrate = userTier.ComputeAdaptiveBitrate(width, height, fpsValue);
                svc.ApplyQualityChange(targetBitrate, width, height, fpsValue);
                AppLogger.Info(nameof(StreamingCoordinator),
                    $"Live stream settings applied: {width}x{height}@{fpsValue}, " +
                    $"{targetBitrate / 1_000_000.0:F1} Mbps adaptive (no restart).");
            }
            catch (Exception ex)
            {
                AppLogger.Warn(nameof(StreamingCoordinator),
                    "Live stream settings apply failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Push the audio settings (tier / enabled / compression / bitrate) to the host service.
        /// Basic always compresses; other tiers follow the "CompressAudioEnabled" setting.
        /// </summary>
        private static void PushAudioSettingsToHost(FLStudioHostService? host, StreamingTier tier)
        {
            if (host is null) return;
            try
            {
                // Basic is forced to compress regardless of the setting; other tiers compress only
                // when CompressAudioEnabled is on.
                bool compressEligible = tier == StreamingTier.Basic;
                host.SetAudioTier(tier);
                host.SetAudioEnabled(OverlaySettings.GetBool("ShareAudioEnabled", true));
                host.SetAudioCompression(compressEligible || OverlaySettings.GetBool("CompressAudioEnabled", false));
                // Range clamped to match the UI slider (96-510 kbps).
                host.SetAudioBitrate(Math.Clamp(
                    OverlaySettings.GetInt("AudioCompressBitrateKbps", 510), 96, 510));
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[StreamingCoordinator] PushAudioSettingsToHost failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Push every host-side input setting (block input, mouse priority, cooldown trigger and
        /// durations, touch mode, multi-cursor, window routing, audio file drop, blur) from OverlaySettings
        /// onto the running service.
        /// </summary>
        private static void PushHostInputSettingsToHost(FLStudioHostService? host)
        {
            if (host is null) return;
            // Read once so the value logged at the end is the one that was applied.
            bool mousePriority = OverlaySettings.GetBool("HostMousePriorityEnabled", true);
            try
            {
                // "Block hardware input from this computer". Default OFF.
                host.InputService?.SetInputBlocked(
                    OverlaySettings.GetBool("BlockInputEnabled", false));
            }
            catch { }
            try
            {
                host.InputService?.SetHostMousePriorityEnabled(mousePriority);
            }
            catch { }
            try
            {
                // The stored integer is clamped to 0..2 before the cast so a corrupted or
                // out-of-range setting still maps to a defined trigger value.
                host.InputService?.SetHostCooldownTrigger(
                    (HostCooldownTrigger)System.Math.Clamp(
                        OverlaySettings.GetInt("HostCooldownTrigger", 0), 0, 2));
            }
            catch { }
            try { host.InputService?.SetHostCooldown(OverlaySettings.GetInt("ViewerCooldownHoldMs", 700), OverlaySettings.GetInt("ViewerCooldownCountdownMs", 1500)); } catch { }
            try { host.InputService?.SetTouchModeEnabled(OverlaySettings.GetBool("TouchV2Enabled", false)); } catch { }
            try
            {
                if (host.InputService is not null)
                {
                    // Remove then add keeps exactly one subscription even though this method runs
                    // after init, on every StreamStarted and on every live settings save.
                    host.InputService.MultiCursorActivated   -= OnHostMultiCursorStateChanged;
                    host.InputService.MultiCursorDeactivated -= OnHostMultiCursorStateChanged;
                    host.InputService.MultiCursorActivated   += OnHostMultiCursorStateChanged;
                    host.InputService.MultiCursorDeactivated += OnHostMultiCursorStateChanged;
                    host.InputService.SetMultiCursorEnabled(OverlaySettings.GetBool("MultiCursorEnabled", false));
                    host.InputService.SetCursorIndicatorsEnabled(CursorIndicatorsEnabled);
                }
            }
            catch { }
            try
            {
                // Clamped into the known range before the cast, as in WindowRoutingMode above.
                host.InputService?.WindowRouter.Map.SetMode(
                    (WindowRoutingMode)(int)(byte)Math.Clamp(
                        OverlaySettings.GetInt("WindowRoutingMode", (int)WindowRoutingMode.Off), 0, 2));
            }
            catch { }
            try
            {
                host.InputService?.WindowRouter.Map.SetConcurrentInput(
                    OverlaySettings.GetBool("WindowRoutingConcurrent", true));
            }
            catch { }
            try
            {
                if (host.InputService is not null)
                {
                    // Same unsubscribe-then-subscribe pattern so repeated pushes never stack
                    // duplicate DawWindowsChanged handlers.
                    host.DawWindowsChanged -= OnHostDawWindowsChanged;
                    host.DawWindowsChanged += OnHostDawWindowsChanged;
                }
            }
            catch { }
            try
            {
                host.AudioFileDrop.Enabled = OverlaySettings.GetBool("AudioFileDropEnabled", true);
                host.AudioFileDrop.DropCompleted -= OnHostAudioFileDropped;
                host.AudioFileDrop.DropCompleted += OnHostAudioFileDropped;
            }
            catch { }
            try
            {
                host.SetPrivacyGuardEnabled(true);
            }
            catch { }
            AppLogger.Info(nameof(StreamingCoordinator), $"Host input settings pushed: mousePriority={mousePriority}, aiBlur=True, " +
                $"inputBlocked={OverlaySettings.GetBool("BlockInputEnabled", false)}, touchV2={OverlaySettings.GetBool("TouchV2Enabled", false)}");
        }

        /// <summary>
        /// Re-apply the persisted host input settings on the running host FLStudioHostService
        /// (and the invisible-cursors setting on its cursor overlay).
        /// Called by the Settings panel Save path so an edit made while hosting takes effect.
        /// </summary>
        public static void ApplyHostInputSettingsLive()
        {
            try { PushHostInputSettingsToHost(_hostSvc?.HostService); }
            catch { }
            _cursorOverlay?.ApplyCaptureVisibility();
        }

        /// <summary>
        /// Ensures the client's hardware-encoding and Chroma 4:4:4 preferences are resolved exactly
        /// once before any encoder is created. Idempotent on subsequent calls (interlocked).
        ///
        /// Resolution order for hardware encoding:
        ///   1. Persisted setting "UseHardwareEncoding". A stored OFF is promoted to ON once
        ///      on a capable machine (flag HwEncAutoPromoted); after that it is left alone.
        ///   2. No persisted setting: auto-detect whether hardware encoding is supported.
        ///   3. Any failure → leave engine default (software) untouched.
        /// </summary>
        public static void EnsureEncoderPreferenceResolved()
        {
            // Interlocked.Exchange claims the one resolution before any work runs, so a concurrent
            // or later call returns at once even if the first call is still resolving or later
            // failed; a failed resolve is never retried in this process.
            if (System.Threading.Interlocked.Exchange(ref _encPrefResolved, 1) == 1) return;
            try
            {
                bool resolved;

                if (OverlaySettings.HasKey("UseHardwareEncoding"))
                {
                    resolved = OverlaySettings.GetBool("UseHardwareEncoding", true);

                    // One-time promotion of a stored OFF on a capable machine.
                    bool alreadyPromoted = OverlaySettings.GetBool("HwEncAutoPromoted", false);
                    if (!resolved && !alreadyPromoted)
                    {
                        try
                        {
                            if (FendeNor.Engine.Encoding.EncoderSettings.IsHardwareEncodeSupported())
                            {
                                resolved = true;
                                OverlaySettings.SetBool("UseHardwareEncoding", true);
                                AppLogger.Info(nameof(StreamingCoordinator),
                                    "One-time HW-encode auto-promotion: capable GPU detected, flipping UseHardwareEncoding=true.");
                            }
                        }
                        catch { /* probe is best-effort */ }
                        OverlaySettings.SetBool("HwEncAutoPromoted", true);
                    }
                }
                else
                {
                    // No local value yet → auto-detect from GPU capability.
                    bool hw = false;
                    try { hw = FendeNor.Engine.Encoding.EncoderSettings.IsHardwareEncodeSupported(); }
                    catch { /* probe is best-effort */ }
                    resolved = hw;
                    OverlaySettings.SetBool("UseHardwareEncoding", hw);
                    OverlaySettings.SetBool("HwEncAutoPromoted", true);
                    AppLogger.Info(nameof(StreamingCoordinator), "First-launch auto-detect: hardware encoding " +
                        (hw ? "ENABLED" : "DISABLED") + " (no persisted setting).");
                }

                FendeNor.Engine.Encoding.EncoderSettings.UseHardware = resolved;
                AppLogger.Info(nameof(StreamingCoordinator), $"Encoder preference resolved: UseHardware={resolved}.");

                // Chroma 4:4:4 comes from the local setting, default off.
                bool chroma = OverlaySettings.GetBool("UseChroma444", false);
                FendeNor.Engine.Encoding.EncoderSettings.Chroma444Enabled = chroma;
                AppLogger.Info(nameof(StreamingCoordinator), $"Chroma 4:4:4 preference resolved: Chroma444Enabled={chroma}.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn(nameof(StreamingCoordinator), $"Encoder preference resolve failed ({ex.Message}) - engine default (software) stays.");
            }
        }

        /// <summary>
        /// Synchronously override the resolved hardware-encoding preference. Used by the
        /// Settings UI toggle so changes take effect immediately.
        /// </summary>
        public static void ApplyHardwareEncodingSetting(bool enabled)
        {
            FendeNor.Engine.Encoding.EncoderSettings.UseHardware = enabled;
            // Any explicit UI toggle (in either direction) is a real user choice - stops first-run promotion.
            OverlaySettings.SetBool("HwEncAutoPromoted", true);
        }

        /// <summary>
        /// Synchronously apply and persist the Chroma 4:4:4 preference.
        /// </summary>
        public static void ApplyChroma444Setting(bool enabled)
        {
            FendeNor.Engine.Encoding.EncoderSettings.Chroma444Enabled = enabled;
            OverlaySettings.SetBool("UseChroma444", enabled);
        }

        /// <summary>
        /// Start the host pipeline for <paramref name="sessionId"/> and then go live on the server.
        /// Ignored while a previous start is still running or when this session is already hosted.
        /// Initialization is tried twice before giving up.
        /// </summary>
        /// <param name="sessionId">The session whose host pipeline to start.</param>
        private static async Task StartHostingAsync(string sessionId)
        {
            // A plain bool guard, not interlocked: it stops a second session-joined event from
            // starting a parallel host pipeline while one start is in progress.
            if (_hostBusy) return;
            _hostBusy = true;
            try
            {
                // Joining the same session again keeps the running pipeline; any other session
                // goes through StopHosting first.
                if (_hostSvc != null && string.Equals(_hostingSessionId, sessionId, StringComparison.Ordinal))
                    return;
                EnsureEncoderPreferenceResolved();
                StopHosting();

                var hubConnection = SignalRService.Instance.GetHubConnection();
                if (hubConnection is null)
                {
                    try { NotificationManager.Error("Streaming Error", "No connection to server"); } catch { }
                    return;
                }

                var tier = ElteVo.Program.CurrentUser?.GetStreamingTier() ?? StreamingTier.Basic;
                var (savedQuality, savedFps) = ResolveSavedStreamSettings(tier);
                string myId = ElteVo.Program.CurrentUser?.Id ?? "";
                string myName = ElteVo.Program.CurrentUser?.Username ?? "";
                try
                {
                    if (!string.IsNullOrEmpty(myId))
                        FendeNor.Engine.Security.EngineActivation.ActivateForUser(myId, tier);
                }
                catch (Exception ex)
                {
                    AppLogger.Trace("[StreamingCoordinator] Engine activation failed: " + ex.Message);
                }

                const int maxAttempts = 2;
                const int retryDelayMs = 1500;
                for (int attempt = 0; attempt < maxAttempts; attempt++)
                {
                    var svc = new StreamingIntegrationService(
                        hubConnection, sessionId, myId, myName, isHost: true,
                        streamingTier: tier,
                        hostUserId: myId,
                        sharedQuality: savedQuality,
                        sharedFps: savedFps);
                    // The service is published before InitializeAsHostAsync so code running during
                    // init (and WaitForHostServiceAsync) can see it; on failure the catch below
                    // clears both fields again.
                    _hostSvc = svc;
                    _hostingSessionId = sessionId;
                    svc.StatusChanged += status => AppLogger.Trace($"[Streaming] Host status: {status}");
                    svc.ErrorOccurred += error =>
                    {
                        AppLogger.Trace($"[Streaming] Host error: {error}");
                        try { NotificationManager.Error("Streaming Error", error); } catch { }
                    };

                    // Re-apply the host settings whenever the stream (re)starts.
                    svc.StreamStarted += () =>
                    {
                        var host = svc.HostService;
                        if (host is null) return;
                        PushHostInputSettingsToHost(host);
                        PushAudioSettingsToHost(host, tier);
                        try { ElteVo.Services.Voice.VoiceManager.Instance.BindHostService(host); }
                        catch { /* voice channel is optional */ }
                        try { host.ConfigureRemoteMidi(OverlaySettings.GetBool("RemoteMidiEnabled", true), OverlaySettings.GetString("RemoteMidiOutputDeviceName")); }
                        catch { }
                    };
                    // A stream the server stopped (a refused capability refresh, a revoked
                    // authorisation) ends the session as the host's End session does, so the
                    // guests are told.
                    svc.StreamStopped += () => Dispatcher.UIThread.Post(() =>
                    {
                        if (ReferenceEquals(_hostSvc, svc)) _ = HostRadialMenuController.EndSessionAsync();
                    });
                    try { PrivacyCoverArt.EnsureRegistered(); } catch { }

                    try
                    {
                        await svc.InitializeAsHostAsync().ConfigureAwait(false);
                        // A refused capability token or stream auth leaves no host service (the
                        // service has told the user): nothing goes live.
                        if (svc.HostService is null) { StopHosting(); return; }
                        // Pushed right after init as well, so the settings apply even when
                        // StreamStarted fired before its handler could see a HostService.
                        PushHostInputSettingsToHost(svc.HostService);
                        PushAudioSettingsToHost(svc.HostService, tier);
                        try { ElteVo.Services.Voice.VoiceManager.Instance.BindHostService(svc.HostService); }
                        catch { /* voice channel is optional */ }
                        try { VstBridge.AttachHost(svc.HostService); }
                        catch { /* editor IPC is optional - never block hosting */ }
                        try { SessionChat.AttachHost(svc.HostService?.Broadcaster); }
                        catch { /* chat is optional - never block hosting */ }
                        // If the browser-watch link is already up, attach it now.
                        try
                        {
                            if (_publicWatch?.IsRunning ?? false) svc.HostService?.AttachPublicWatch(_publicWatch);
                        }
                        catch { /* watch link is optional - never block hosting */ }
                        try { svc.HostService?.ConfigureRemoteMidi(OverlaySettings.GetBool("RemoteMidiEnabled", true), OverlaySettings.GetString("RemoteMidiOutputDeviceName")); }
                        catch { }
                        CreateHostCursorOverlay(svc);
                        StartHostTelemetry(sessionId, svc, savedQuality);
                        try { HostRadialMenuController.Install(); } catch { }
                        // Success leaves the retry loop; only this path reaches the go-live call
                        // below.
                        break;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error(nameof(StreamingCoordinator), "Host init failed: " + Describe(ex));
                        _hostSvc = null;
                        _hostingSessionId = "";
                        try { svc.Dispose(); } catch { }
                        // With maxAttempts 2 this is the second failure: the user is told once and
                        // the method returns without asking the server to go live.
                        if (attempt == maxAttempts - 1)
                        {
                            try { NotificationManager.Error("Streaming Error", "Could not start the stream."); } catch { }
                            return;
                        }
                    }
                    // Reached only after a failed attempt, so a retry waits 1500 ms; a successful
                    // attempt breaks out before this delay.
                    await Task.Delay(retryDelayMs).ConfigureAwait(false);
                }

                // The host pipeline is up: go live on the server.
                try
                {
                    var result = await SignalRService.Instance.StartSessionStreamAsync(sessionId).ConfigureAwait(false);
                    AppLogger.Info(nameof(StreamingCoordinator), $"Host auto-go-live StartSessionStream: success={result?.Success}, reason={result?.Reason ?? "-"}");
                }
                catch (Exception ex)
                {
                    AppLogger.Warn(nameof(StreamingCoordinator), "Host auto-go-live StartSessionStream threw: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[StreamingCoordinator] StartHostingAsync failed: " + ex.Message);
            }
            finally
            {
                // Released in finally so every early return and failure leaves hosting startable
                // again, and the Watch button is refreshed with the final state.
                _hostBusy = false;
                RaiseWatchState();
            }
        }

        /// <summary>Exception chain (type and message of each inner exception) for logging.</summary>
        private static string Describe(Exception ex)
        {
            var sb = new StringBuilder();
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (sb.Length > 0) sb.Append(" ← ");
                string message;
                try { message = current.Message; }
                catch { message = "?"; }
                sb.Append(current.GetType().Name).Append(": ").Append(message);
            }
            return sb.Length > 0 ? sb.ToString() : "(null)";
        }

        /// <summary>
        /// Starts the host-side telemetry service for this session, fed by
        /// BuildHostTelemetrySnapshot.
        /// </summary>
        private static void StartHostTelemetry(string sessionId, StreamingIntegrationService svc,
            FendeNor.Engine.Models.StreamQuality? quality)
        {
            try
            {
                // The previous telemetry instance is disposed before being replaced so two host
                // publishers never run for the same client.
                _hostTelemetry?.Dispose();
                _hostTelemetry = new SessionTelemetryService(sessionId, isHost: true,
                    snapshotProvider: () => BuildHostTelemetrySnapshot(svc, quality));
                _hostTelemetry.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[StreamingCoordinator] telemetry start failed: " + ex.Message);
            }
        }

        private static TelemetrySnapshot? BuildHostTelemetrySnapshot(StreamingIntegrationService svc,
            FendeNor.Engine.Models.StreamQuality? quality)
        {
            var host = svc.HostService;
            // No host service means no snapshot at all (null), rather than a snapshot of zeros.
            if (host is null) return null;
            var s = new TelemetrySnapshot { IsHost = true };
            try
            {
                s.Gpu = FendeNor.Engine.Diagnostics.GpuInfo.PrimaryAdapterName();
                s.EncoderBackend = host.VideoEncoderBackend;
                s.EncoderDetail = FendeNor.Engine.Diagnostics.StreamDiagnostics.EncoderReason ?? "";

                // Codec currently on the wire.
                try
                {
                    var codec = host.CurrentVideoCodec;
                    if (codec is not null)
                        s.Codec = FendeNor.Engine.Encoding.VideoCodecNames.Display(codec.Value);
                }
                catch { /* leaves snapshot's Codec field as the empty-default */ }

                // Live values straight off the host service.
                s.CaptureMs   = host.CaptureLatencyMs;
                s.EncodeMs    = host.EncodeLatencyMs;
                s.HostBufferMs = host.HostBufferLatencyMs;
                // Non-positive bitrate or fps are reported as -1 so the snapshot can tell unknown
                // from a real zero.
                s.BitrateMbps = host.CurrentVideoBitrate > 0 ? host.CurrentVideoBitrate / 1_000_000.0 : -1;
                s.Fps         = host.TargetFps > 0 ? host.TargetFps : -1;

                s.ViewerCount = host.ViewerCount;
                double rtt = host.AverageViewerRttMs;
                s.RttMs = rtt;
                // Example: an average RTT of 40 ms gives a one-way estimate of 20 ms; a negative
                // RTT means unknown and stays -1.
                s.NetworkMs = rtt >= 0 ? rtt / 2.0 : -1;
                s.LossPct = host.MaxViewerLossPct;

                // Subscription tier of the signed-in user.
                try
                {
                    s.Tier = ElteVo.Program.CurrentUser?.GetStreamingTier().ToString()
                             ?? FendeNor.Engine.Models.StreamingTier.Basic.ToString();
                }
                catch { }

                // Output dimensions of the quality preset, when one is known.
                try
                {
                    if (quality is StreamQuality q)
                    {
                        var (w, h) = q.GetDimensions();
                        s.Width = w;
                        s.Height = h;
                    }
                }
                catch { }

                // Health evaluation from the encoder, network and audio inputs.
                bool swEnc = !host.IsRawVideoFallbackActive &&
                              (host.VideoEncoderBackend?.IndexOf("software", StringComparison.OrdinalIgnoreCase) >= 0);
                bool audioEnabled = OverlaySettings.GetBool("ShareAudioEnabled", true);
                s.AudioEnabled = audioEnabled;
                s.AudioCapturing = FendeNor.Engine.Diagnostics.StreamDiagnostics.AudioCapturing;
                s.AudioFramesFlowing = FendeNor.Engine.Diagnostics.StreamDiagnostics.AudioFramesFlowing;
                s.AudioErrorCode = FendeNor.Engine.Diagnostics.StreamDiagnostics.AudioErrorCode;
                s.AudioError = FendeNor.Engine.Diagnostics.StreamDiagnostics.AudioReason ?? "";
                s.AudioCodec = FendeNor.Engine.Diagnostics.StreamDiagnostics.AudioCodec ?? "";

                var hostInputs = new FendeNor.Engine.Diagnostics.HealthInputs
                {
                    IsHost = true,
                    SoftwareEncoder = swEnc,
                    LossPct = host.MaxViewerLossPct,
                    RttMs = rtt,
                    AudioEnabled = audioEnabled,
                    AudioCapturing = s.AudioCapturing,
                    AudioFramesFlowing = s.AudioFramesFlowing,
                    AudioErrorCode = s.AudioErrorCode,
                    AudioError = s.AudioError,
                };
                var (color, reasons) = FendeNor.Engine.Diagnostics.SessionHealth.Evaluate(hostInputs);
                s.Health = color;
                s.HealthReasons = reasons;
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[StreamingCoordinator] host snapshot failed: {ex.Message}");
            }
            // A failure partway through still returns the partly filled snapshot, with IsHost
            // already set.
            return s;
        }

        /// <summary>
        /// Mounts the host translucent overlay that paints every
        /// connected viewer's cursor over the host's captured screen.
        /// Idempotent - second call drops the prior overlay first.
        /// Skipped when <paramref name="svc"/> is no longer the current host service.
        /// </summary>
        private static void CreateHostCursorOverlay(StreamingIntegrationService svc)
        {
            // Windows and macOS only.
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) return;

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Only build the overlay for the svc that's CURRENTLY the host's service.
                    // A retry attempt (or a leftover svc from a previous session) calling back
                    // here must not steal subscribers from the active one.
                    if (!ReferenceEquals(_hostSvc, svc)) return;

                    var host = svc.HostService;
                    if (host is null)
                    {
                        AppLogger.Warn(nameof(StreamingCoordinator),
                            "Cursor overlay skipped - HostService is null after init.");
                        return;
                    }

                    // A second call for the same host closes the earlier overlay first, so only
                    // one overlay window exists at a time.
                    try { _cursorOverlay?.Close(); } catch { }
                    var win = new HostCursorOverlayWindow(
                        captureRegionProvider: () => host.GetCaptureRegion());
                    _cursorOverlay = win;

                    host.ViewerCursorMoved   += win.UpdateCursor;
                    host.ViewerCursorRemoved += win.RemoveCursor;
                    // Annotations painted on the host desktop.
                    host.AnnotationReceived  += (_, stroke) => win.ApplyAnnotation(stroke);
                    host.AnnotationModeChanged += win.SetAnnotating;
                    host.ViewerCursorRemoved += id => win.ClearAnnotations(id);
                    // Viewer cursor shapes come from the input service's shape table.
                    var input = host.InputService;
                    if (input is not null)
                    {
                        win.ShapeLookup = cursorId =>
                            input.TryGetCursorShape(cursorId, out var sh) ? sh : null;
                        input.ViewerCursorShapeChanged += (viewerId, cursorId, shape) =>
                        {
                            FendeNor.Engine.Input.MultiCursor.FlMultiCursorService.CursorShape? resolved = null;
                            if (cursorId != 0) input.TryGetCursorShape(cursorId, out resolved);
                            win.SetViewerShape(viewerId, cursorId, resolved);
                        };
                    }
                    win.Show();
                    AppLogger.Info(nameof(StreamingCoordinator), "Host cursor overlay created (viewer cursors will render on the host screen).");
                }
                catch (Exception ex)
                {
                    AppLogger.Error(nameof(StreamingCoordinator), "CreateHostCursorOverlay failed: " + ex.Message);
                }
            });
        }

        /// <summary>Close the overlay + dispose the host service if we own it. Idempotent.</summary>
        private static void StopHosting()
        {
            var svc = _hostSvc;
            // Fields are cleared first so IsHosting and CurrentHostService report not hosting
            // immediately, before any teardown step below can throw or block.
            _hostSvc = null;
            _hostingSessionId = "";
            try { HostRadialMenuController.Uninstall(); } catch { }
            try { VstBridge.DetachHost(); } catch { }
            try { SessionChat.DetachHost(); } catch { }
            // The field is cleared before the flush starts, so a new StartHostTelemetry never sees
            // the stopping instance; the flush task is not awaited.
            try { var t = _hostTelemetry; _hostTelemetry = null; t?.StopAndFlushAsync(); } catch { }

            var overlay = _cursorOverlay;
            _cursorOverlay = null;
            if (overlay is not null)
            {
                // StopHosting can run on a background thread (from StartHostingAsync) or on the UI
                // thread (from ResetAfterSession); the overlay is a window, so it is closed inline
                // when already on the UI thread and posted otherwise.
                if (Dispatcher.UIThread.CheckAccess()) Close();
                else Dispatcher.UIThread.Post(Close);

                void Close()
                {
                    // svc was captured before _hostSvc was cleared, so the handlers come off the
                    // same host service the overlay was subscribed to, even if a new host service
                    // has been assigned by the time the post runs.
                    var h = svc?.HostService;
                    if (h is not null)
                    {
                        try { h.ViewerCursorMoved   -= overlay.UpdateCursor; } catch { }
                        try { h.ViewerCursorRemoved -= overlay.RemoveCursor; } catch { }
                    }
                    try { overlay.Close(); } catch { }
                }
            }

            if (svc is not null)
            {
                // Disposing the host service is pushed off the calling thread so a slow teardown
                // cannot block the UI thread or the start path that called StopHosting.
                _ = Task.Run(() =>
                {
                    try { svc.Dispose(); } catch { }
                });
            }
        }

        /// <summary>Tears down stream link / viewer window when the session or account ends.</summary>
        private static void ResetAfterSession()
        {
            // The browser-watch link belongs to the session: tear it down with it.
            var watch = _publicWatch;
            if (watch is not null)
            {
                _publicWatch = null;
                _watchSoloSessionId = "";
                _ = Task.Run(async () =>
                {
                    try { await watch.StopAsync().ConfigureAwait(false); } catch { }
                    try { watch.Dispose(); } catch { }
                });
            }

            StopHosting();
            StopWatching();
            StopVoiceLink();
            _streamSessionId = "";
            _streamHostUsername = "";
            _streamHostUserId = "";
            _currentStreamerUserId = "";
            _currentStreamerUsername = "";
            _someoneElseStreaming = false;
            _pendingWatch = false;
            RaiseWatchState();
        }

        private static void RaiseWatchState()
        {
            void Fire()
            {
                // The button shows as active only inside a session and while someone else streams
                // or this user is watching.
                bool watching = !string.IsNullOrEmpty(_streamSessionId) &&
                                (_someoneElseStreaming || IsWatching);
                try { WatchStateChanged?.Invoke(watching, StreamerUsername, IsWatching); }
                catch { /* subscriber errors never propagate */ }
            }

            if (Dispatcher.UIThread.CheckAccess()) Fire();
            else Dispatcher.UIThread.Post(Fire);
        }

        /// <summary>
        /// Click handler for the Watch button. Opens the player window if someone is
        /// streaming and we're not already watching; closes it if we are. While no one
        /// is streaming, a click arms (or cancels) waiting for the stream.
        /// </summary>
        public static async void ToggleWatch()
        {
            // _busy is shared with MaybeStartPendingWatch so a click and an automatic open cannot
            // both start a viewer.
            if (_busy) return;
            _busy = true;
            try
            {
                string sid = _streamSessionId;
                if (string.IsNullOrEmpty(sid))
                {
                    try { NotificationManager.Info("Stream", "No one is streaming right now."); } catch { }
                    return;
                }

                if (IsWatching)
                {
                    // Exit Watch: close the viewer and hand voice back to the background link.
                    _pendingWatch = false;
                    StopWatching(resumeVoice: true);
                    return;
                }

                // A second click while waiting for the stream cancels the wait.
                if (_pendingWatch)
                {
                    _pendingWatch = false;
                    try { NotificationManager.Info("Stream", "Stopped waiting for the stream."); } catch { }
                    return;
                }

                if (_someoneElseStreaming)
                {
                    string hostId = string.IsNullOrEmpty(_currentStreamerUserId)
                        ? _streamHostUserId : _currentStreamerUserId;
                    string hostName = string.IsNullOrEmpty(_currentStreamerUsername)
                        ? _streamHostUsername : _currentStreamerUsername;
                    // Falls back to the session host when the server has not named a streamer.
                    await InitializeViewerAsync(sid, hostName, hostId);
                    return;
                }

                // No one's streaming right now - arm the pending flag and wait for the next
                // session update that flips IsStreaming to true, at which point
                // MaybeStartPendingWatch will open the viewer for us.
                _pendingWatch = true;
                // TickCount64 is monotonic, so the 30 s timeout is not affected by clock changes.
                _pendingWatchArmedAt = Environment.TickCount64;
                try { NotificationManager.Info("Stream", "Waiting for the host to start streaming..."); } catch { }
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[StreamingCoordinator] ToggleWatch failed: " + ex.Message);
            }
            finally
            {
                _busy = false;
                RaiseWatchState();
            }
        }

        /// <summary>
        /// Called from both the session-joined and stream-state-changed handlers. If the user had
        /// previously clicked WATCH while no one was streaming, this picks up the deferred intent
        /// and opens the viewer now.
        /// </summary>
        private static void MaybeStartPendingWatch()
        {
            if (!_pendingWatch) return;
            // Time-bound: if no live stream arrives within PendingWatchTimeoutMs the wait is
            // stale and we drop the deferred intent so a late update can't open the viewer
            // long after the user clicked.
            if (Environment.TickCount64 - _pendingWatchArmedAt > PendingWatchTimeoutMs)
            {
                _pendingWatch = false;
                return;
            }
            if (IsWatching || _busy || !_someoneElseStreaming) return;
            string sid = _streamSessionId;
            if (string.IsNullOrEmpty(sid)) return;

            _pendingWatch = false;
            // _busy is set here before posting and released in the post, so the Watch button stays
            // inert until the open finishes.
            _busy = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                string hostId = string.IsNullOrEmpty(_currentStreamerUserId)
                    ? _streamHostUserId : _currentStreamerUserId;
                string hostName = string.IsNullOrEmpty(_currentStreamerUsername)
                    ? _streamHostUsername : _currentStreamerUsername;
                try
                {
                    await InitializeViewerAsync(sid, hostName, hostId);
                }
                catch (Exception ex)
                {
                    AppLogger.Trace("[StreamingCoordinator] pending-watch open failed: " + ex.Message);
                }
                finally
                {
                    _busy = false;
                    RaiseWatchState();
                }
            });
        }

        /// <summary>
        /// Open the viewer window and join the host's stream.
        /// </summary>
        private static async Task InitializeViewerAsync(string sessionId, string hostUsername, string hostUserId)
        {
            // Any previous viewer is stopped without resuming voice, since the voice link is
            // stopped next anyway.
            StopWatching();
            // Stop the voice link BEFORE the full viewer spins up - the full viewer carries
            // its own voice transport. The link resumes when the viewer closes.
            StopVoiceLink();

            HubConnection? hubConnection = SignalRService.Instance.GetHubConnection();
            if (hubConnection == null)
            {
                try { NotificationManager.Error("Streaming Error", "No connection to server"); } catch { }
                return;
            }

            var tier = ElteVo.Program.CurrentUser?.GetStreamingTier() ?? StreamingTier.Basic;
            var svc = new StreamingIntegrationService(
                hubConnection, sessionId,
                ElteVo.Program.CurrentUser?.Id ?? "",
                ElteVo.Program.CurrentUser?.Username ?? "",
                isHost: false,
                streamingTier: tier,
                hostUserId: hostUserId);
            // Set before init so IsWatching is true at once, which keeps EnsureVoiceLinkAsync from
            // starting a competing link.
            _streamingService       = svc;
            svc.StatusChanged      += status => AppLogger.Info("Streaming", "Status: " + status);
            svc.ErrorOccurred      += error =>
            {
                AppLogger.Trace("[Streaming] Error: " + error);
                try { NotificationManager.Error("Streaming Error", error); } catch { }
            };
            // A revoked viewer (kicked, no longer authorised) is disconnected: its window closes.
            svc.StreamStopped += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(_streamingService, svc)) StopWatching();
                _ = ElteVo.Program.FriendsManager?.ResyncSessionRosterAsync();
            });

            var win = new ViewerWindow(hostUsername);
            // Size the window from the previous successful stream of this host right
            // away instead of waiting for the live Config.
            var (rw, rh) = TryGetRememberedHostSize(hostUserId);
            if (rw > 0 && rh > 0)
            {
                try { win.ApplyInitialStreamSize(rw, rh); }
                catch { /* optional pre-size */ }
            }
            // Assigned before handlers are attached so the Disconnected reference check recognises
            // this window.
            _viewerWindow = win;

            // Forward the window's hard-reconnect request to the streaming service.
            win.HardReconnectRequested += reason =>
            {
                try { _streamingService?.ForceViewerHardReconnect(reason); }
                catch { }
            };

            win.Disconnected += () =>
            {
                // A window that is no longer the current one must not tear down its successor.
                if (!ReferenceEquals(_viewerWindow, win)) return;
                _viewerWindow = null;
                var dyingSvc = _streamingService;
                _streamingService = null;
                try { _midiRelay?.Dispose(); } catch { }
                _midiRelay = null;
                try
                {
                    var vt = _viewerTelemetry;
                    _viewerTelemetry = null;
                    vt?.StopAndFlushAsync();
                }
                catch { }
                // Dispose the streaming service off the UI thread.
                if (dyingSvc != null)
                {
                    _ = Task.Run(() =>
                    {
                        try { dyingSvc.Dispose(); } catch { }
                    });
                }
                ResumeVoiceLink();
                RaiseWatchState();
            };

            win.Show();

            // Viewer-side telemetry: publish this client's own stats from the viewer window.
            try
            {
                _viewerTelemetry?.Dispose();
                // The provider reads _viewerWindow on each call, so after the window closes it
                // yields null.
                _viewerTelemetry = new SessionTelemetryService(sessionId, isHost: false,
                    snapshotProvider: () => _viewerWindow?.GetTelemetrySnapshot());
                _viewerTelemetry.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[StreamingCoordinator] viewer telemetry start failed: " + ex.Message);
            }

            // Once the viewer connection is ready: identity, voice, MIDI relay, then attach it
            // to the window. Best-effort.
            svc.ViewerReady += (StreamViewerService viewerService) =>
            {
                try
                {
                    string? username = ElteVo.Program.CurrentUser?.Username;
                    if (!string.IsNullOrWhiteSpace(username))
                        viewerService.SetViewerIdentity(username);
                }
                catch { }
                try
                {
                    ElteVo.Services.Voice.VoiceManager.Instance.BindViewerTransport(viewerService.Viewer);
                }
                catch { /* voice channel is optional - never let it block streaming */ }
                // Remote MIDI: relay the viewer's MIDI keyboard to the host.
                // The relay is created once and reused for later connections.
                try
                {
                    // The relay outlives one connection: later ViewerReady events reattach the
                    // same relay to the new viewer.
                    if (_midiRelay is null)
                    {
                        _midiRelay = new RemoteMidiInputRelay();
                        _midiRelay.StatusChanged += m =>
                            { try { NotificationManager.Warning("Remote MIDI", m); } catch { } };
                    }
                    _midiRelay.AttachViewer(viewerService.Viewer);
                    bool enabled = OverlaySettings.GetBool("RemoteMidiEnabled", true);
                    string? midiInput = OverlaySettings.GetString("RemoteMidiInputDeviceName");
                    _midiRelay.Configure(enabled, midiInput);
                    // Send the local controller's layout to the host.
                    if (enabled && !string.IsNullOrWhiteSpace(midiInput))
                    {
                        try
                        {
                            var profile = ElteVo.Services.MidiControllers.MidiControllerProfiles.MatchByName(midiInput);
                            _ = viewerService.Viewer?.SendControllerLayoutAsync(
                                profile.ToJson(), System.Threading.CancellationToken.None);
                        }
                        catch { /* best-effort */ }

                        VstBridge.BroadcastLocalControllerLayout();
                    }
                }
                catch (Exception midiEx)
                {
                    AppLogger.Trace("[StreamingCoordinator] MIDI relay setup failed: " + midiEx.Message);
                }
                Dispatcher.UIThread.Post(() =>
                {
                    // Reads the current window when the post runs; if watching ended meanwhile,
                    // the service is not attached.
                    var window = _viewerWindow;
                    if (window is null) return;
                    try
                    {
                        window.AttachViewerService(viewerService, viewerService.Viewer);
                        window.NotifyConnectionRestored();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error(nameof(StreamingCoordinator), "AttachViewerService failed: " + ex.Message);
                    }
                });
            };
            RaiseWatchState();

            // Connection runs on the thread pool; teardown during connect surfaces as disposed or
            // cancelled and is swallowed.
            await Task.Run(async () =>
            {
                try { await svc.InitializeAsClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { /* torn down before the connection finished */ }
                catch (OperationCanceledException) { /* same race, OperationCanceledException flavor */ }
                catch (Exception ex) { AppLogger.Trace("[StreamingCoordinator] viewer connect failed: " + ex.Message); }
            });
        }

        /// <summary>
        /// Connect a cursor-only viewer link for this session that carries voice while not watching.
        /// No-op if we're the host or already watching.
        /// </summary>
        private static async Task EnsureVoiceLinkAsync(string sessionId, string hostUserId)
        {
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(hostUserId)) return;
            // A pending watch also skips the link, because the full viewer is about to take the
            // voice transport.
            if (IsWatching || _pendingWatch) return;  // full viewer already owns the voice transport
            string myId = ElteVo.Program.CurrentUser?.Id ?? "";
            if (string.IsNullOrEmpty(myId)) return;
            if (string.Equals(hostUserId, myId, StringComparison.Ordinal)) return;

            // Re-entrancy guard so two concurrent starts can't orphan a link.
            if (Interlocked.CompareExchange(ref _voiceLinkBusy, 1, 0) != 0) return;
            try
            {
                // A link already connected to this session is kept; one for another session is
                // stopped below.
                if (_voiceLink != null &&
                    string.Equals(_voiceLinkSessionId, sessionId, StringComparison.Ordinal))
                {
                    return;  // already connected to this room
                }

                StopVoiceLink();

                HubConnection? hubConnection = SignalRService.Instance.GetHubConnection();
                if (hubConnection == null)
                {
                    AppLogger.Warn(nameof(StreamingCoordinator), "Voice link skipped: no hub connection.");
                    return;
                }

                var tier = ElteVo.Program.CurrentUser?.GetStreamingTier() ?? StreamingTier.Basic;
                var svc = new StreamingIntegrationService(
                    hubConnection, sessionId,
                    myId,
                    ElteVo.Program.CurrentUser?.Username ?? "",
                    isHost: false,
                    streamingTier: tier,
                    hostUserId: hostUserId,
                    viewerCursorOnly: true);
                // Published before connecting so a stop during connect finds and disposes this
                // link.
                _voiceLink = svc;
                _voiceLinkSessionId = sessionId;
                svc.StatusChanged += s => AppLogger.Info("VoiceLink", s);
                svc.ErrorOccurred += e => AppLogger.Trace("[VoiceLink] " + e);
                // Revoked (kicked, session gone): the dead link is let go, so a later start opens a
                // new one, and the roster is pulled again so the Session tab follows.
                svc.StreamStopped += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(_voiceLink, svc)) StopVoiceLink();
                    _ = ElteVo.Program.FriendsManager?.ResyncSessionRosterAsync();
                });
                svc.ViewerReady += viewerService =>
                {
                    // Superseded by another link since this one was handed out.
                    if (!ReferenceEquals(_voiceLink, svc)) return;
                    // The full viewer owns the voice transport while watching.
                    if (IsWatching) return;
                    // Hand the live transport to VoiceManager. A binding fault here must never
                    // take the link down with it.
                    try
                    {
                        ElteVo.Services.Voice.VoiceManager.Instance.BindViewerTransport(viewerService.Viewer);
                        AppLogger.Info("VoiceLink", $"Voice is live in session {sessionId} without watching — mic → host, host + everyone else → speakers.");
                    }
                    catch (Exception ex) { AppLogger.Warn("VoiceLink", "Binding voice to the link failed: " + ex.Message); }
                };

                await Task.Run(async () =>
                {
                    try { await svc.InitializeAsClientAsync().ConfigureAwait(false); }
                    // Same swallow as the other InitializeAsClientAsync call site: the link
                    // may be torn down before the connection finishes.
                    catch (ObjectDisposedException) { /* teardown raced the connection */ }
                    catch (OperationCanceledException) { /* same teardown-race flavor */ }
                    catch (Exception ex) { AppLogger.Trace("[StreamingCoordinator] voice link connect failed: " + ex.Message); }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[StreamingCoordinator] EnsureVoiceLinkAsync failed: " + ex.Message);
            }
            finally
            {
                // Released in finally so failures do not leave the link permanently blocked.
                Interlocked.Exchange(ref _voiceLinkBusy, 0);
            }
        }

        /// <summary>Tear down the room-wide cursor/voice link if one is running. Idempotent.</summary>
        private static void StopVoiceLink()
        {
            StreamingIntegrationService? svc = _voiceLink;
            // Fields are cleared first so a ViewerReady from the old link fails its reference
            // check.
            _voiceLink = null;
            _voiceLinkSessionId = "";
            if (svc is null) return;
            // Drop the link's voice transport from VoiceManager BEFORE disposing it.
            try { ElteVo.Services.Voice.VoiceManager.Instance.BindViewerTransport(null); } catch { }
            _ = Task.Run(() => { try { svc.Dispose(); } catch { } });
        }

        /// <summary>
        /// Re-open the voice link after a watch ends, so "Exit Watch" leaves talk
        /// working. Uses the current session state; does nothing without one.
        /// </summary>
        private static void ResumeVoiceLink()
        {
            string sid = _streamSessionId;
            string hostId = _streamHostUserId;
            if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(hostId)) return;
            // Session values are read now and passed along, so a later change does not alter which
            // room this call targets.
            _ = Task.Run(() => EnsureVoiceLinkAsync(sid, hostId));
        }

        /// <summary>
        /// Close the viewer window and tear the streaming client down. Idempotent.
        ///
        /// Also nulls the _streamingService field synchronously so a following rejoin
        /// doesn't tear down the new pipeline.
        /// </summary>
        public static void StopWatching(bool resumeVoice = false)
        {
            var win = _viewerWindow;
            // Both fields are cleared before closing, so the window's Disconnected handler sees it
            // is no longer current and returns early.
            _viewerWindow = null;
            var svc = _streamingService;
            _streamingService = null;
            // The relay is disposed here as well as in Disconnected; the null after disposal keeps
            // either path from disposing it twice.
            try { _midiRelay?.Dispose(); } catch { }
            _midiRelay = null;
            try { var vt = _viewerTelemetry; _viewerTelemetry = null; vt?.StopAndFlushAsync(); } catch { }
            if (win is not null)
            {
                try { win.Close(); } catch { }
            }
            if (svc is not null)
            {
                // Disposal runs off the calling thread, which is often the UI thread.
                _ = Task.Run(() =>
                {
                    try { svc.Dispose(); } catch { }
                });
            }
            // Watching had taken the voice transport away from the background link; put it
            // back when watching ends.
            if (resumeVoice) ResumeVoiceLink();
            RaiseWatchState();
        }
    }
}
