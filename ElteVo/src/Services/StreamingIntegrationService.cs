using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using FendeNor.Engine.Services;
using FendeNor.Engine.Network;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Models;
using FendeNor.Engine.Encoding;

namespace ElteVo.Services;

/// <summary>
/// Integrates FLStudioHostService (host) and StreamViewerService (viewer) with ElteVo's SignalR transport
/// </summary>
public sealed class StreamingIntegrationService : IDisposable
{
    private readonly HubConnection _hubConnection;
    private readonly string _sessionId;
    private readonly string _userId;
    private readonly string _username;
    private readonly bool _isHost;
    private readonly StreamingTier _tier;
    private readonly StreamQuality? _streamQuality;
    private readonly StreamFps? _streamFps;
    // Viewer only: a voice/cursor link that asks the host for no video (the background voice link).
    private readonly bool _viewerCursorOnly;
    // Hub handlers of this instance; disposed one by one so the other services sharing the
    // connection keep theirs (HubConnection.Remove(name) would drop every handler of that name).
    private readonly List<IDisposable> _hubSubscriptions = new();
    private string? _streamCapabilityToken;
    private DateTime _streamCapabilityExpiresAt;
    private CancellationTokenSource? _capabilityRefreshCts;

    // P2P support
    private readonly string _hostUserId;
    private FLStudioHostService? _hostService;
    private StreamViewerService? _viewerService;
    private CancellationTokenSource? _cts;
    private bool _disposed;
    /// <summary>
    /// Host UDP rendezvous bytes received over SignalR before the viewer service
    /// existed. They are handed to the next viewer service in WireViewerUdpSignaling().
    /// </summary>
    private byte[]? _pendingUdpRendezvous;

    /// <summary>
    /// Counts how many UDP-only "no video in time" failures the viewer has
    /// taken in this session. From 2 failures on, the reconnect loop only
    /// prefers the UDP candidate on odd attempts and waits for WebRTC otherwise.
    /// </summary>
    private int _udpOnlyPunchFailures;

    /// <summary>
    /// Window for UDP-only viewer bring-up. If no host video arrives within it,
    /// the UDP-only attempt is torn down and the viewer falls back to the WebRTC
    /// reconnect path.
    /// </summary>
    private const int UdpOnlyActivationTimeoutSeconds = 12;

    // Viewer tracking
    private bool _streamStarted;
    private StreamAuthHandler? _streamAuth;

    // Cap on buffered ICE candidates per pending peer. Defends against a
    // peer flooding the host with junk candidates while we wait for the
    // WebRTC transport to be wired up.
    private const int MaxPendingIcePerPeer = 64;

    // Viewer-side WebRTC transport
    private WebRtcTransport? _viewerTransport;
    private Task? _viewerReconnectTask;
    private int _viewerReconnectAttempt;

    private readonly ConcurrentDictionary<string, WebRtcTransport> _viewerTransports = new();
    private readonly ConcurrentDictionary<string, long> _transportCreatedAtMs = new();
    private readonly ConcurrentDictionary<string, string> _viewerUsernames = new();
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _viewerOfferLocks = new();
    private readonly ConcurrentDictionary<string, IReadOnlyList<WebRtcIceServerConfig>> _iceServersByTargetUser = new();
    private readonly ConcurrentDictionary<string, List<(string Candidate, string? SdpMid, ushort? SdpMLineIndex)>> _pendingRemoteIce = new();
    private readonly ConcurrentDictionary<string, string> _viewerSessions = new();
    private readonly ConcurrentDictionary<string, (string ViewerUsername, string SessionId)> _pendingOfferRequests = new();
    private readonly SemaphoreSlim _iceServersGate = new(1, 1);
    private TaskCompletionSource<bool> _viewerConnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Set when the server revoked this viewer: no reconnect is started after that.
    private volatile bool _viewerRevoked;

    public event Action<string>? StatusChanged;
    public event Action<string>? ErrorOccurred;
    public event Action? StreamStarted;
    public event Action? StreamStopped;
    public event Action<StreamViewerService>? ViewerReady;
    public string SessionId => _sessionId;

    /// <summary>
    /// Converts <see cref="StreamQuality"/> to a 0/1/2 index.
    /// </summary>
    private static int QualityToIndex(StreamQuality? q) => q switch { StreamQuality.Performance => 1, StreamQuality.Native => 2, _ => 0 };

    /// <summary>
    /// Converts a 0/1/2 server-authorized index to a <see cref="StreamQuality"/>.
    /// </summary>
    private static StreamQuality IndexToQuality(int i) => i switch { 1 => StreamQuality.Performance, 2 => StreamQuality.Native, _ => StreamQuality.Smooth };

    /// <summary>
    /// Converts <see cref="StreamFps"/> to a 0/1/2/3 index.
    /// </summary>
    private static int FpsToIndex(StreamFps? f) => f switch { StreamFps.Fps60 => 1, StreamFps.Fps80 => 2, StreamFps.Fps120 => 3, _ => 0 };

    /// <summary>
    /// Converts a 0/1/2/3 server-authorized index to a <see cref="StreamFps"/>.
    /// </summary>
    private static StreamFps IndexToFps(int i) => i switch { 3 => StreamFps.Fps120, 2 => StreamFps.Fps80, 1 => StreamFps.Fps60, _ => StreamFps.Fps30 };

    public FLStudioHostService? HostService => _hostService;
    public StreamViewerService? ViewerService => _viewerService;

    public StreamingIntegrationService(
        HubConnection hubConnection,
        string sessionId,
        string userId,
        string username,
        bool isHost,
        StreamingTier streamingTier,
        string hostUserId = "",
        StreamQuality? sharedQuality = null,
        StreamFps? sharedFps = null,
        bool viewerCursorOnly = false)
    {
        _hubConnection = hubConnection ?? throw new ArgumentNullException(nameof(hubConnection));
        _sessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
        _userId = userId ?? throw new ArgumentNullException(nameof(userId));
        // A null username becomes empty, and the host then skips SetHostUsername.
        _username = username ?? "";
        _isHost = isHost;
        _tier = streamingTier;
        _streamQuality = sharedQuality;
        _streamFps = sharedFps;
        _viewerCursorOnly = viewerCursorOnly && !isHost;
        // An empty hostUserId falls back to this user only in host mode. A viewer without one
        // stays empty, and UDP hints are then not sent.
        _hostUserId = !string.IsNullOrEmpty(hostUserId) ? hostUserId : (isHost ? userId : "");

        AppLogger.Trace($"[StreamingIntegration] Created - SessionId: {sessionId}, IsHost: {isHost}, UserId: {userId}, HostUserId: {_hostUserId}");

        SubscribeToSignalREvents();

        // Re-sign the stream on reconnect
        _hubConnection.Reconnected += OnHubReconnectedAsync;
    }

    private void SubscribeToSignalREvents()
    {
        // WebRTC signaling events
        _hubSubscriptions.Add(_hubConnection.On<string, string>("WebRtcOffer", (senderUserId, sdp) =>
        {
            OnWebRtcOfferReceived(senderUserId, sdp);
        }));

        _hubSubscriptions.Add(_hubConnection.On<string, string>("WebRtcAnswer", (senderUserId, sdp) =>
        {
            OnWebRtcAnswerReceived(senderUserId, sdp);
        }));

        _hubSubscriptions.Add(_hubConnection.On<string, string>("WebRtcIceCandidate", (senderUserId, candidateJson) =>
        {
            OnWebRtcIceCandidateReceived(senderUserId, candidateJson);
        }));

        // Legacy events (for backwards compat)
        _hubSubscriptions.Add(_hubConnection.On<string, string, string>("WebRtcOfferRequested", OnWebRtcOfferRequested));
        _hubSubscriptions.Add(_hubConnection.On<string, string>("UdpRendezvous", OnUdpRendezvousReceived));
        _hubSubscriptions.Add(_hubConnection.On<string, string>("UdpHint", OnUdpHintReceived));
        _hubSubscriptions.Add(_hubConnection.On<string, string, int, string, int, string>("P2PPeerInfo",
            (peerId, pubIp, pubPort, privIp, privPort, user) => OnP2PPeerInfoReceived(peerId, pubIp, pubPort, privIp, privPort, user)));
        // Host-ready notification: a viewer that never received the original
        // WebRtcOfferRequested re-sends the offer request when the server tells
        // us the host is actually streaming.
        _hubSubscriptions.Add(_hubConnection.On<string>("HostStreamReady", (hostId) => OnHostStreamReady(hostId)));

        AppLogger.Trace("[StreamingIntegration] Subscribed to WebRTC + legacy SignalR events");
    }

    private void UnsubscribeFromSignalREvents()
    {
        // Unbind the hub-reconnect handler so the now-stale service doesn't react
        // to the next reconnect.
        try { _hubConnection.Reconnected -= OnHubReconnectedAsync; } catch { /* ignore */ }
        foreach (var subscription in _hubSubscriptions)
            try { subscription.Dispose(); } catch { /* ignore */ }
        _hubSubscriptions.Clear();
    }

    /// <summary>
    /// Start streaming as host. Streams FL Studio over WebRTC native SRTP.
    /// </summary>
    public async Task InitializeAsHostAsync()
    {
        if (!_isHost)
            throw new InvalidOperationException("Not in host mode");

        if (_disposed)
            throw new ObjectDisposedException(nameof(StreamingIntegrationService));

        _cts = new CancellationTokenSource();

        try
        {
            StatusChanged?.Invoke("Initializing DAW streaming (WebRTC)...");

            // Issue the server-signed capability token BEFORE entering the encoder-init
            // block. This is the authoritative quality/fps that the encoder will use.
            // If issuance fails, the encoder is not started.
            var (ok, quality, fps, exp, isPro) = await Program.SignalRService.IssueStreamCapabilityAsync(
                _sessionId,
                QualityToIndex(_streamQuality),
                FpsToIndex(_streamFps)).ConfigureAwait(false);
            // An empty or whitespace token means the server refused. The method returns before any
            // encoder or capture is created.
            if (string.IsNullOrWhiteSpace(ok))
            {
                AppLogger.Warn("StreamingIntegration",
                    "Stream capability token issuance failed — refusing to start encoder. " +
                    "This means the server rejected the user's stream request (offline, expired " +
                    "session, or — for a cracked client — could not validate tier).");
                ErrorOccurred?.Invoke("Could not authorize stream with the server.");
                return;
            }
            _streamCapabilityToken = ok;
            // exp is Unix seconds. For example, 1700000000 becomes a UTC DateTime.
            _streamCapabilityExpiresAt = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;

            // The server's indices win over the requested ones. An unknown index falls back to
            // Smooth and Fps30.
            StreamQuality? effectiveQuality = IndexToQuality(quality);
            StreamFps? effectiveFps = IndexToFps(fps);
            // Logs only. The encoder always uses the server-returned values.
            if (quality != QualityToIndex(_streamQuality) ||
                fps != FpsToIndex(_streamFps))
            {
                AppLogger.Info("StreamingIntegration",
                    $"Server clamped stream capability from q={QualityToIndex(_streamQuality)}/f={FpsToIndex(_streamFps)} " +
                    $"to q={quality}/f={fps} (isPro={isPro}). " +
                    $"Encoder will use the signed values.");
            }

            // Create host service in WebRTC-only mode (no UDP broadcast server)
            AppLogger.Trace("[StreamingIntegration][IPDBG] before CreateWebRtcAsync");
            _hostService = await FLStudioHostService.CreateWebRtcAsync(
                _tier,
                true,
                _cts.Token,
                effectiveQuality,
                effectiveFps).ConfigureAwait(false);

            AppLogger.Trace("[StreamingIntegration][IPDBG] after CreateWebRtcAsync (host service created)");

            // Relay the host's UDP rendezvous to each viewer over SignalR.
            try
            {
                var rendezvousBroadcaster = _hostService.Broadcaster;
                if (rendezvousBroadcaster != null)
                {
                    // Removing before adding keeps the relay subscribed once even if this runs
                    // again on the same broadcaster.
                    rendezvousBroadcaster.UdpRendezvousReadyForViewer -= OnHostUdpRendezvousReady;
                    rendezvousBroadcaster.UdpRendezvousReadyForViewer += OnHostUdpRendezvousReady;
                }
            }
            catch (Exception rendEx)
            {
                AppLogger.Trace($"[StreamingIntegration] Failed to wire host UDP rendezvous relay: {rendEx.Message}");
            }

            // Enable RTP video track AFTER broadcaster is created (signed fps, 60 if unset)
            try
            {
                // The numeric value of the StreamFps member is passed as the RTP frame rate. If
                // unset, 60 is used.
                int rtpFps = effectiveFps.HasValue ? (int)effectiveFps.Value : 60;
                AppLogger.Trace("[StreamingIntegration][IPDBG] before ResolveCodec");
                var hostCodec = FendeNor.Engine.Encoding.EncoderSettings.ResolveCodec();
                AppLogger.Trace("[StreamingIntegration][IPDBG] before EnableRtpVideoTrack");
                _hostService.Broadcaster?.EnableRtpVideoTrack(rtpFps, hostCodec);
                AppLogger.Trace($"[StreamingIntegration] Host: RTP video track enabled (fps={rtpFps}, codec={hostCodec})");
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[StreamingIntegration] EnableRtpVideoTrack failed: {ex.Message}");
            }

            // Set the host username for WebRTC session admission
            if (!string.IsNullOrEmpty(_username))
            {
                _hostService.SetHostUsername(_username);
                AppLogger.Trace($"[StreamingIntegration] Host username: {_username}");
            }

            // Subscribe to host events
            _hostService.StatusChanged += OnHostStatusChanged;
            _hostService.ViewerConnected += OnViewerConnected;
            _hostService.ViewerDisconnected += OnViewerDisconnected;

            // Start hosting
            await _hostService.StartAsync(_cts.Token).ConfigureAwait(false);
            AppLogger.Trace("[StreamingIntegration] Host started in WebRTC mode (no UDP port)");

            StatusChanged?.Invoke("Streaming via WebRTC - waiting for viewers...");

            // Authenticate this P2P session with the server BEFORE notifying viewers
            // that the host is streaming.
            var (authOk, authError) = await TryStartStreamAuthWithRetryAsync(_cts.Token).ConfigureAwait(false);

            if (!authOk)
            {
                // Auth never succeeded — treat as fatal and tear the encoder down.
                AppLogger.Warn("StreamingIntegration",
                    $"Stream auth failed after retries: {authError}. " +
                    "Tearing down encoder + capture.");
                // On auth failure the host service is disposed and nulled. _streamStarted stays
                // false, so hub reconnects will not try to re-sign.
                try { _hostService?.Dispose(); } catch { }
                _hostService = null;
                ErrorOccurred?.Invoke(authError ?? "Failed to authenticate streaming session");
                return;
            }

            // Notify viewers the host is now streaming and authorised.
            try
            {
                await _hubConnection.InvokeAsync("NotifyHostStreamReady", _sessionId).ConfigureAwait(false);
            }
            catch (Exception empEx)
            {
                AppLogger.Warn("StreamingIntegration",
                    $"NotifyHostStreamReady failed (will retry on viewer offer request): {empEx.Message}");
            }

            // Register this activation with the stream auth handler (revocation and
            // roster updates), then start the capability refresh loop.
            try
            {
                _streamAuth = new StreamAuthHandler(_hubConnection, _sessionId, _userId, true);
                _streamAuth.Revoked += OnHostAuthRevoked;
                _streamAuth.RosterChanged += OnHostAuthRosterChanged;
                await _streamAuth.InitializeAsync().ConfigureAwait(false);
                // The refresh loop starts only after the auth handler initializes. If it throws,
                // no refresh loop runs.
                StartCapabilityRefreshLoop();
            }
            catch (Exception authEx)
            {
                AppLogger.Warn("StreamingIntegration", $"StreamAuthHandler init failed (non-fatal): {authEx.Message}");
            }

            // Marks the stream live before queued offers are processed. OnHubReconnectedAsync
            // reads this flag.
            _streamStarted = true;
            StreamStarted?.Invoke();
            StatusChanged?.Invoke("WebRTC streaming active - waiting for viewers...");

            // Process any pending offer requests that arrived before the host was ready
            await ProcessPendingOfferRequestsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] Host init error: {DescribeException(ex)}");
            // When screen-capture guidance applies, only that message is raised, and the exception
            // is rethrown.
            if (ScreenCaptureSupportHelper.TryBuildUserGuidance(ex, out var guidance))
            {
                ErrorOccurred?.Invoke($"Failed to start streaming.\n\n{guidance}");
                throw;
            }

            var errorMsg = ex.Message;

            // Provide actionable guidance for known error types
            if (ex is InvalidOperationException && errorMsg.Contains("DXGI", StringComparison.OrdinalIgnoreCase))
            {
                if (errorMsg.Contains("0x80070057", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorOccurred?.Invoke("Failed to start streaming: Screen capture initialization failed.\n\n" +
                        "This is usually caused by multi-monitor setups with different DPI/scaling settings.\n" +
                        "Try these fixes:\n" +
                        "• Set all monitors to 100% scaling (Settings > Display > Scale)\n" +
                        "• Move your DAW to your primary monitor\n" +
                        "• Close any other screen recording/sharing apps (OBS, Discord screen share, etc.)");
                }
                else if (errorMsg.Contains("another app", StringComparison.OrdinalIgnoreCase) ||
                         errorMsg.Contains("desktop duplication", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorOccurred?.Invoke("Failed to start streaming: Another application is using screen capture.\n\n" +
                        "Close any screen recording or sharing apps (OBS, Discord screen share, Shadowplay, etc.) and try again.");
                }
                else
                {
                    ErrorOccurred?.Invoke($"Failed to start streaming: {errorMsg}");
                }
            }
            else
            {
                ErrorOccurred?.Invoke($"Failed to start hosting: {errorMsg}");
            }

            // Every failure is still rethrown after the user message is raised.
            throw;
        }
    }

    internal static string DescribeException(Exception ex)
    {
        if (ex is null)
            return "(null exception)";

        var sb = new System.Text.StringBuilder();
        var current = ex;
        // Follows at most 8 exceptions down the inner chain, so a very deep chain stays bounded.
        for (var depth = 0; current is not null && depth < 8; current = current.InnerException, depth++)
        {
            if (depth > 0)
                sb.Append(" ---> ");
            sb.Append(current.GetType().FullName).Append(": ").Append(current.Message);
        }

        // Only the outermost exception's stack trace is appended.
        try { sb.Append('\n').Append(ex.StackTrace); } catch { /* stack may be unavailable */ }

        return sb.ToString();
    }

    /// <summary>
    /// Start streaming as viewer. Receives FL Studio stream from host,
    /// preferring the direct UDP lane and falling back to WebRTC.
    /// </summary>
    public async Task InitializeAsClientAsync()
    {
        if (_isHost)
            throw new InvalidOperationException("Not in viewer mode");

        if (_disposed)
            throw new ObjectDisposedException(nameof(StreamingIntegrationService));

        _cts = new CancellationTokenSource();

        // Reset the UDP-only failure counter at every explicit viewer connect so
        // the new session gets a fresh chance at the UDP-only path.
        Interlocked.Exchange(ref _udpOnlyPunchFailures, 0);

        try
        {
            StatusChanged?.Invoke("Connecting to host...");
            // Diagnostics are reset so reasons from a previous session do not show for this one.
            StreamDiagnostics.DisplayReason = null;
            StreamDiagnostics.DecoderReason = null;
            StreamDiagnostics.TransportReason = "Negotiating transport (UDP-first; WebRTC fallback)…";

            // Resolve ICE servers (TURN + STUN) from the server
            var iceServers = await ResolveIceServersAsync(_hostUserId).ConfigureAwait(false);

            // A single connection attempt for the cold start.
            const int raceAttempts = 1;

            // Continuations run asynchronously, so the transport's Connected callback is not held
            // up by whoever awaits the winner.
            var winnerTcs = new TaskCompletionSource<WebRtcTransport>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Track created transports so the ones not used can be disposed
            // after the race ends.
            var raceCandidates = new List<WebRtcTransport>(raceAttempts);
            var candidateLock = new object();
            var raceSettled = false;

            // Resolve the codec set ONCE per race so each attempt advertises the same set.
            IReadOnlyList<VideoCodec>? decodableCodecs = null;
            try { decodableCodecs = FendeNor.Engine.Encoding.EncoderSettings.ResolveDecodableCodecs(); }
            catch { }

            async Task RunRaceAttemptAsync(int attemptIndex)
            {
                if (attemptIndex > 0)
                {
                    // Later attempts are staggered by 400 ms each. With raceAttempts = 1, only
                    // attempt 0 runs and it starts at once.
                    try { await Task.Delay(400 * attemptIndex, _cts!.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
                // raceSettled stops late-starting attempts from creating transports once the race
                // has been decided.
                if (_disposed || raceSettled) return;

                var transport = new WebRtcTransport(false, iceServers);
                lock (candidateLock)
                {
                    raceCandidates.Add(transport);
                }
                if (decodableCodecs is not null)
                {
                    try { transport.EnableVideoTrack(false, 60, decodableCodecs); }
                    catch { /* non-fatal — SDP already wired the m-line */ }
                }

                // Clear stale signaling buffer from previous connections
                if (!string.IsNullOrEmpty(_hostUserId))
                    ClearPendingSignalingForPeer(_hostUserId);

                transport.IceCandidateGenerated += (candidate, sdpMid, sdpMLineIndex) =>
                {
                    var candJson = System.Text.Json.JsonSerializer.Serialize(
                        new { candidate, sdpMid, sdpMLineIndex });
                    _ = _hubConnection.InvokeAsync("RelayWebRtcIceCandidate",
                        _sessionId, _hostUserId, candJson);
                };

                transport.Connected += () =>
                {
                    // TrySetResult lets only the first transport to connect become the winner.
                    // Later Connected events are ignored.
                    if (winnerTcs.TrySetResult(transport))
                    {
                        raceSettled = true;
                        AppLogger.Trace($"[StreamingIntegration] WebRTC viewer transport connected (attempt #{attemptIndex + 1} won the race)!");
                    }
                };

                try
                {
                    // Publish the first attempt as the current viewer transport
                    if (attemptIndex == 0)
                        _viewerTransport = transport;

                    // Ask the host to create an offer for our newly created peer
                    await _hubConnection.InvokeAsync("RequestWebRtcOffer", _sessionId).ConfigureAwait(false);
                }
                catch (Exception raceEx)
                {
                    AppLogger.Trace($"[StreamingIntegration] Attempt #{attemptIndex + 1} RequestWebRtcOffer failed: {raceEx.Message}");
                }
            }

            var attempts = new Task[raceAttempts];
            for (var i = 0; i < raceAttempts; i++)
            {
                attempts[i] = RunRaceAttemptAsync(i);
            }

            await Task.WhenAll(attempts).ConfigureAwait(false);

            // After all attempts start, the first candidate remains the transport that offers and
            // ICE are routed to.
            lock (candidateLock)
            {
                if (raceCandidates.Count > 0)
                    _viewerTransport = raceCandidates[0];
            }

            StatusChanged?.Invoke("Connecting via direct UDP…");

            using var raceTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // The whole UDP-or-WebRTC wait is capped at 15 s. Disposal cancels it earlier through
            // the linked token.
            raceTimeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

            // UDP-first dispatch: poll every 150 ms until either the host's
            // rendezvous has arrived for a carrier with a negotiated codec (take
            // the direct UDP lane) or WebRTC ICE has connected (use WebRTC).
            WebRtcTransport? finalTransport = null;
            var raceCarrier = raceCandidates.Count > 0 ? raceCandidates[0] : null;
            try
            {
                while (true)
                {
                    // UDP-first requires both a buffered host rendezvous and a codec already
                    // negotiated on the carrier. A rendezvous without a codec keeps waiting.
                    if (raceCarrier is not null
                        && Volatile.Read(ref _pendingUdpRendezvous) is not null
                        && raceCarrier.NegotiatedVideoCodec is not null)
                    {
                        raceSettled = true;
                        StreamDiagnostics.TransportReason = "UPnP connection — direct UDP P2P (UDP-first): the host's rendezvous arrived first and media rides the UDP lane.";
                        AppLogger.Info("StreamingIntegration",
                            "[UDP] Rendezvous ready — taking the direct UDP lane (UDP-first), not waiting on WebRTC ICE.");
                        break;
                    }

                    if (winnerTcs.Task.IsCompleted)
                    {
                        // ICE completed. Honor ICE.
                        try { finalTransport = await winnerTcs.Task.ConfigureAwait(false); }
                        catch { finalTransport = null; }
                        break;
                    }

                    // Polls every 150 ms, about 100 checks within the 15 s cap.
                    await Task.Delay(150, raceTimeoutCts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                raceSettled = true;
            }

            // Keep the WebRTC winner, or the first candidate as the UDP-only
            // carrier when a rendezvous is pending. Dispose the rest.
            WebRtcTransport? udpOnlyCarrier = null;
            lock (candidateLock)
            {
                // The first candidate is kept as the UDP carrier only if WebRTC did not win and a
                // rendezvous is buffered.
                if (finalTransport is null
                    && Volatile.Read(ref _pendingUdpRendezvous) is not null
                    && raceCandidates.Count > 0)
                {
                    udpOnlyCarrier = raceCandidates[0];
                }

                foreach (var candidate in raceCandidates)
                {
                    if (!ReferenceEquals(candidate, finalTransport)
                        && !ReferenceEquals(candidate, udpOnlyCarrier))
                    {
                        // MarkSilentDispose is called before Dispose on losing candidates.
                        try { candidate.MarkSilentDispose(); } catch { /* ignore */ }
                        try { candidate.Dispose(); } catch { /* already disposed */ }
                    }
                }
                raceCandidates.Clear();
            }

            // With no WebRTC winner, UDP-only is tried first. If it fails or no carrier is left,
            // the reconnect loop takes over instead of reporting a hard error.
            if (finalTransport == null)
            {
                // WebRTC didn't win: try the direct UDP lane on the carrier.
                var udpStarted = udpOnlyCarrier is not null
                    && udpOnlyCarrier.NegotiatedVideoCodec is not null
                    && await TryStartUdpOnlyViewerAsync(udpOnlyCarrier).ConfigureAwait(false);
                if (udpStarted)
                {
                    if (!_disposed) await StartViewerAuthAsync().ConfigureAwait(false);
                    return;
                }

                try { udpOnlyCarrier?.MarkSilentDispose(); } catch { /* ignore */ }
                try { udpOnlyCarrier?.Dispose(); } catch { /* ignore */ }

                var carrierReason = Volatile.Read(ref _pendingUdpRendezvous) is null
                    ? "No host UDP rendezvous arrived AND WebRTC ICE never connected — retrying (host may be old, or both peers behind symmetric NAT with no TURN)."
                    : "Direct UDP punch failed and WebRTC ICE never connected — retrying.";
                StreamDiagnostics.TransportReason = carrierReason;
                StatusChanged?.Invoke("Connection failed. Retrying…");
                StartViewerReconnectLoop();
                return;
            }

            // Check if disposed while waiting
            if (_disposed)
            {
                try { finalTransport.Dispose(); } catch { /* ignore */ }
                return;
            }

            _viewerTransport = finalTransport;
            StreamDiagnostics.TransportReason = "WebRTC SRTP/UDP (ICE connected) — the direct UDP rendezvous did not arrive before WebRTC won the race. Video may still demote to UDP once the host's rendezvous lands.";

            // Unblock the stuck reconnect code
            _viewerConnected.TrySetResult(true);

            // Wire disconnect detection for auto-reconnect
            finalTransport.Disconnected += OnViewerTransportDisconnected;

            // Create the stream viewer in WebRTC mode
            StatusChanged?.Invoke("WebRTC connected! Initializing viewer...");

            // The viewer service is built on the assigned transport, which is the winner at this
            // point.
            _viewerService = await StreamViewerService.CreateWebRtcAsync(
                _viewerTransport,
                _cts.Token).ConfigureAwait(false);

            _viewerService.StatusChanged += s => StatusChanged?.Invoke(s);
            // Wiring right after creation drains any buffered rendezvous into the new service
            // before ConnectAsync runs.
            WireViewerUdpSignaling(_viewerService);

            await _viewerService.ConnectAsync(false, _viewerCursorOnly, _cts.Token).ConfigureAwait(false);

            if (!_disposed)
                ViewerReady?.Invoke(_viewerService);

            StatusChanged?.Invoke("Connected to host via WebRTC!");

            await StartViewerAuthAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            AppLogger.Trace("[StreamingIntegration] Viewer init cancelled");
        }
        catch (ObjectDisposedException)
        {
            AppLogger.Trace("[StreamingIntegration] Viewer init: service disposed during initialization");
        }
        catch (Exception ex)
        {
            var detail = BuildErrorDetail(ex);
            AppLogger.Trace($"[StreamingIntegration] Viewer init error: {detail}");
            ErrorOccurred?.Invoke($"Failed to initialize viewer ({ex.GetType().Name}): {ex.Message}");
        }
    }

    /// <summary>Loads the viewer's auth handler so revocations disconnect the viewer. Non-fatal.</summary>
    private async Task StartViewerAuthAsync()
    {
        try
        {
            _streamAuth = new StreamAuthHandler(_hubConnection, _sessionId, _userId, false);
            _streamAuth.Revoked += OnViewerAuthRevoked;
            await _streamAuth.InitializeAsync().ConfigureAwait(false);
        }
        catch (Exception authEx)
        {
            AppLogger.Warn("StreamingIntegration", $"Viewer StreamAuthHandler init failed (non-fatal): {authEx.Message}");
        }
    }

    // ========================================================================
    // Auth revocation handlers
    // ========================================================================

    /// <summary>
    /// Host stream should stop because the session is no longer authorized.
    /// Tear down the host service and surface a clear error.
    /// </summary>
    private void OnHostAuthRevoked(string reason)
    {
        AppLogger.Warn("StreamingIntegration", $"Host stream auth revoked: {reason}. Tearing down stream.");
        try
        {
            // "session_ended" maps to null, so no error is raised for it. Teardown still runs.
            var msg = reason switch
            {
                "refresh_failed"   => "Stream authorization lost. Reconnect to the server and try again.",
                "not_authorized"   => "You are no longer authorized to stream this session.",
                "session_ended"    => null,
                "stream_ended"     => "Stream ended.",
                _                  => $"Stream authorization revoked ({reason}).",
            };
            if (!string.IsNullOrEmpty(msg))
                ErrorOccurred?.Invoke(msg);
        }
        catch { /* delegate may not be wired in headless mode */ }

        // Revocation disposes the host service directly. The capability loop and _cts keep running
        // until Dispose.
        try { _hostService?.Dispose(); } catch { }

        _hostService = null;
        try { StreamStopped?.Invoke(); } catch { }
    }

    /// <summary>
    /// Fires whenever the host's roster changes. Any viewer transport whose
    /// viewer is no longer authorized is torn down.
    /// </summary>
    private void OnHostAuthRosterChanged()
    {
        var auth = _streamAuth;
        if (auth == null) return;
        var kicked = new List<string>();
        // Ids are collected before removal instead of removing while enumerating the dictionary.
        foreach (var kvp in _viewerTransports)
        {
            if (!auth.IsAuthorized(kvp.Key)) kicked.Add(kvp.Key);
        }
        foreach (var id in kicked)
        {
            if (_viewerTransports.TryRemove(id, out var transport))
            {
                AppLogger.Warn("StreamingIntegration",
                    $"Roster update: viewer {id} is no longer authorized — disposing transport.");
                try { transport.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Viewer-side revoke translator. Disconnects the viewer stream.
    /// </summary>
    private void OnViewerAuthRevoked(string reason)
    {
        AppLogger.Warn("StreamingIntegration", $"Viewer stream auth revoked: {reason}. Disconnecting.");
        _viewerRevoked = true;
        try
        {
            var msg = reason switch
            {
                "kicked_by_host"        => "You were removed from this stream by the host.",
                "removed_from_session"  => "You left the session.",
                "session_ended"         => null,
                "stream_ended"          => "The host stopped streaming.",
                "not_authorized"        => "You are no longer authorized to watch this stream.",
                "refresh_failed"        => "Lost connection to the ElteVo server.",
                _                        => $"Stream access revoked ({reason}).",
            };
            if (!string.IsNullOrEmpty(msg))
                ErrorOccurred?.Invoke(msg);
        }
        catch { }

        // The transport and service are disposed and nulled, but no reconnect is started, so a
        // revoked viewer stays disconnected (the silent dispose keeps its Disconnected handler,
        // which would start one, from running).
        try { _viewerTransport?.MarkSilentDispose(); } catch { }
        try { _viewerTransport?.Dispose(); } catch { }

        _viewerTransport = null;
        try { _viewerService?.Dispose(); } catch { }

        _viewerService = null;
        try { StreamStopped?.Invoke(); } catch { }
    }

    // ========================================================================
    // Viewer reconnection (WebRTC) — auto-retry on ICE failure
    // ========================================================================

    private void OnViewerTransportDisconnected()
    {
        AppLogger.Trace("[StreamingIntegration] WebRTC viewer transport disconnected");
        // Completing with false also marks the signal finished, so HostStreamReady stops
        // re-requesting until the reconnect loop installs a new one.
        _viewerConnected.TrySetResult(false); // unblock stuck reconnect code
        StartViewerReconnectLoop();
    }

    private void StartViewerReconnectLoop()
    {
        if (_disposed)
            return;
        if (_isHost || _viewerRevoked)
            return;
        // Only one reconnect loop runs at a time. Calls while it is active are ignored.
        if (_viewerReconnectTask != null && !_viewerReconnectTask.IsCompleted)
            return;

        AppLogger.Trace("[StreamingIntegration] Starting viewer reconnect loop");
        StatusChanged?.Invoke("Reconnecting…");
        // Task.Run keeps the loop off the caller's thread, which may be a transport event
        // callback.
        _viewerReconnectTask = Task.Run(() => ViewerReconnectLoopAsync());
    }

    /// <summary>
    /// Called when the viewer detects a stalled or dead stream.
    /// Unconditionally disposes the existing viewer transport and starts a full
    /// reconnect cycle via the reconnect loop.
    /// </summary>
    /// <param name="reason">Short tag for the reconnect log line (e.g. "WebRtcIceFailed").</param>
    public void ForceViewerHardReconnect(string reason)
    {
        if (_isHost)
        {
            AppLogger.Trace($"[StreamingIntegration] ForceViewerHardReconnect ignored on host (reason={reason})");
            return;
        }
        if (_disposed)
        {
            AppLogger.Trace($"[StreamingIntegration] ForceViewerHardReconnect ignored, service disposed (reason={reason})");
            return;
        }

        var hadTransport = _viewerTransport != null;
        var hadService = _viewerService != null;
        AppLogger.Info("StreamingIntegration",
            $"Forcing viewer hard reconnect — reason: {reason} " +
            $"(transport={hadTransport}, service={hadService}, hubConnected={IsHubConnected()})");

        StatusChanged?.Invoke("Reconnecting…");
        try { _viewerConnected.TrySetResult(false); } catch { }

        try
        {
            var oldTransport = _viewerTransport;
            if (oldTransport != null)
            {
                // The field is cleared before Dispose, so handlers reading it during teardown do
                // not route offers or ICE to a disposed transport.
                _viewerTransport = null; // Prevent reconnect loop from seeing a stale non-null transport
                try
                {
                    oldTransport.Dispose();
                    AppLogger.Trace($"[StreamingIntegration] ForceViewerHardReconnect: old transport disposed.");
                }
                catch (Exception disposeEx)
                {
                    AppLogger.Warn("StreamingIntegration", $"ForceViewerHardReconnect: old transport dispose threw: {disposeEx.GetType().Name}: {disposeEx.Message}");
                }
            }
            else
            {
                AppLogger.Trace($"[StreamingIntegration] ForceViewerHardReconnect: no existing transport to dispose.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] ForceViewerHardReconnect: dispose threw: {ex.Message}");
        }
        StartViewerReconnectLoop();
    }

    private bool IsHubConnected()
    {
        try { return _hubConnection?.State == HubConnectionState.Connected; }
        catch { return false; }
    }

    /// <summary>
    /// Reconnect loop with back-off.
    /// Cleans up the old transport and StreamViewerService, asks the host for a
    /// new offer, and takes either the direct UDP lane or the new WebRTC connection.
    /// After 2 UDP-only failures, the UDP candidate is only preferred on odd attempts.
    /// </summary>
    private async Task ViewerReconnectLoopAsync()
    {
        int[] delaysMs = { 200, 500, 1000, 2000, 5000 };

        while (!_disposed && !_viewerRevoked)
        {
            var attempt = Interlocked.Increment(ref _viewerReconnectAttempt);
            // Attempt numbers start at 1, so attempt 1 waits 200 ms, attempt 5 waits 5000 ms, and
            // every later attempt stays at the last entry, 5000 ms.
            int idx = Math.Min(attempt - 1, delaysMs.Length - 1);
            int delay = delaysMs[idx];
            StatusChanged?.Invoke($"Reconnecting in {delay} ms (attempt {attempt})…");
            AppLogger.Trace($"[StreamingIntegration] Viewer reconnect attempt {attempt} — waiting {delay} ms");

            try
            {
                await Task.Delay(delay, _cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (_disposed)
                break;

            try
            {
                // Clean up old connection
                try { _viewerService?.Dispose(); } catch { }
                _viewerService = null;
                try { _viewerTransport?.Dispose(); } catch { }
                _viewerTransport = null;

                // Make sure SignalR is connected before asking for a new offer.
                if (!await WaitForHubConnectedAsync(TimeSpan.FromSeconds(10), _cts?.Token ?? CancellationToken.None).ConfigureAwait(false))
                {
                    StatusChanged?.Invoke("SignalR not connected. Will retry…");
                    continue;
                }

                // Resolve ICE servers (TURN + STUN) from the server
                var iceServers = await ResolveIceServersAsync(_hostUserId).ConfigureAwait(false);

                var raceAttempts = 1;

                var winnerTcs = new TaskCompletionSource<WebRtcTransport>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var raceCandidates = new List<WebRtcTransport>(raceAttempts);
                var raceLock = new object();
                var raceSettled = false;

                IReadOnlyList<VideoCodec>? decodableCodecs = null;
                try { decodableCodecs = FendeNor.Engine.Encoding.EncoderSettings.ResolveDecodableCodecs(); }
                catch { }

                async Task RunReconnectAttemptAsync(int attemptIndex)
                {
                    if (attemptIndex > 0)
                    {
                        try { await Task.Delay(400 * attemptIndex, _cts?.Token ?? CancellationToken.None).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                    }
                    if (_disposed || raceSettled) return;

                    var transport = new WebRtcTransport(false, iceServers);
                    lock (raceLock)
                    {
                        raceCandidates.Add(transport);
                    }
                    // Advertise the decodable codec set on the viewer's m-line.
                    if (decodableCodecs is not null)
                    {
                        try { transport.EnableVideoTrack(false, 60, decodableCodecs); }
                        catch { /* non-fatal — SDP already wired the m-line */ }
                    }
                    if (!string.IsNullOrEmpty(_hostUserId))
                        ClearPendingSignalingForPeer(_hostUserId);
                    transport.IceCandidateGenerated += (candidate, sdpMid, sdpMLineIndex) =>
                    {
                        var candJson = System.Text.Json.JsonSerializer.Serialize(
                            new { candidate, sdpMid, sdpMLineIndex });
                        _ = _hubConnection.InvokeAsync("RelayWebRtcIceCandidate",
                            _sessionId, _hostUserId, candJson);
                    };
                    transport.Connected += () =>
                    {
                        if (winnerTcs.TrySetResult(transport))
                        {
                            raceSettled = true;
                            AppLogger.Trace($"[StreamingIntegration] Reconnect race: attempt #{attemptIndex + 1} won!");
                        }
                    };
                    try
                    {
                        if (attemptIndex == 0)
                            _viewerTransport = transport;
                        await _hubConnection.InvokeAsync("RequestWebRtcOffer", _sessionId).ConfigureAwait(false);
                    }
                    catch
                    {
                        // The race below times out if no offer arrives.
                    }
                }

                var attempts = new Task[raceAttempts];
                for (var i = 0; i < raceAttempts; i++)
                {
                    attempts[i] = RunReconnectAttemptAsync(i);
                }

                await Task.WhenAll(attempts).ConfigureAwait(false);

                lock (raceLock)
                {
                    if (raceCandidates.Count > 0)
                        _viewerTransport = raceCandidates[0];
                }

                // Each reconnect attempt gets a fresh pending signal, so HostStreamReady can
                // trigger a new offer request during this attempt.
                _viewerConnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Before two UDP-only failures, every attempt prefers the UDP carrier. From two
                // failures on, only odd attempts do. With 3 failures, attempt 2 waits only for
                // WebRTC and attempt 3 tries UDP again.
                var preferUdpCandidate = Volatile.Read(ref _udpOnlyPunchFailures) < 2
                                         || (attempt % 2) == 1;
                StatusChanged?.Invoke(preferUdpCandidate
                    ? $"Connecting via direct UDP (attempt {attempt})…"
                    : $"Waiting for WebRTC connection (attempt {attempt})…");

                using var raceTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
                raceTimeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

                // UDP-first dispatch on reconnect: take the rendezvous as soon as
                // it arrives, otherwise wait (up to 15s) for the WebRTC winner.
                WebRtcTransport? newTransport = null;
                var raceCarrier = raceCandidates.Count > 0 ? raceCandidates[0] : null;
                var reconnectStart = DateTime.UtcNow;
                try
                {
                    while (true)
                    {
                        if (preferUdpCandidate
                            && raceCarrier is not null
                            && Volatile.Read(ref _pendingUdpRendezvous) is not null
                            && raceCarrier.NegotiatedVideoCodec is not null)
                        {
                            raceSettled = true;
                            AppLogger.Info("StreamingIntegration",
                                $"[UDP] Reconnect attempt {attempt}: rendezvous ready — taking the direct UDP lane (UDP-first).");
                            break;
                        }

                        if (winnerTcs.Task.IsCompleted)
                        {
                            try
                            {
                                newTransport = await winnerTcs.Task.ConfigureAwait(false);
                            }
                            catch
                            {
                                newTransport = null;
                            }
                            var connectMs = (DateTime.UtcNow - reconnectStart).TotalMilliseconds;
                            AppLogger.Info("StreamingIntegration",
                                $"Viewer reconnect attempt {attempt}: WebRTC transport connected in {connectMs:F0}ms.");
                            break;
                        }

                        await Task.Delay(150, raceTimeoutCts.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    raceSettled = true;
                    var elapsed = DateTime.UtcNow - reconnectStart;
                    AppLogger.Warn("StreamingIntegration",
                        $"Viewer reconnect attempt {attempt}: timed out after {elapsed.TotalMilliseconds:F0}ms " +
                        $"(per-attempt timeout {15}s, candidates spawned={raceCandidates.Count}).");
                }

                // The UDP lane is taken only when WebRTC did not win, UDP is preferred on this
                // attempt, the carrier has a negotiated codec, and a rendezvous is buffered.
                if (newTransport is null && preferUdpCandidate && raceCarrier is not null
                    && raceCarrier.NegotiatedVideoCodec is not null
                    && Volatile.Read(ref _pendingUdpRendezvous) is not null)
                {
                    // Keep only the UDP carrier and bring up the UDP-only viewer on it.
                    lock (raceLock)
                    {
                        foreach (var candidate in raceCandidates)
                        {
                            // Every candidate except the carrier is disposed. The carrier becomes
                            // the viewer transport inside TryStartUdpOnlyViewerAsync.
                            if (!ReferenceEquals(candidate, raceCarrier))
                            {
                                try { candidate.MarkSilentDispose(); } catch { /* ignore */ }
                                try { candidate.Dispose(); } catch { /* already disposed */ }
                            }
                        }
                        raceCandidates.Clear();
                    }

                    var takeUdpCarrier = await TryStartUdpOnlyViewerAsync(raceCarrier).ConfigureAwait(false);
                    if (takeUdpCarrier)
                    {
                        // Resetting the attempt counter makes the next outage start again from the
                        // 200 ms delay.
                        Interlocked.Exchange(ref _viewerReconnectAttempt, 0);
                        break;
                    }

                    try { raceCarrier.MarkSilentDispose(); } catch { /* ignore */ }
                    try { raceCarrier.Dispose(); } catch { /* already disposed */ }
                    StatusChanged?.Invoke("Direct UDP failed. Will retry…");
                    // continue goes back through Interlocked.Increment, so each failed UDP attempt
                    // also lengthens the next delay.
                    continue; // → top of while loop
                }

                lock (raceLock)
                {
                    foreach (var candidate in raceCandidates)
                    {
                        // With newTransport null, this disposes every candidate.
                        if (!ReferenceEquals(candidate, newTransport))
                        {
                            try { candidate.MarkSilentDispose(); } catch { /* ignore */ }
                            try { candidate.Dispose(); } catch { /* already disposed */ }
                        }
                    }
                    raceCandidates.Clear();
                }

                if (newTransport is null)
                {
                    StatusChanged?.Invoke("WebRTC timed out. Will retry…");
                    continue; // → top of while loop
                }

                if (_disposed)
                {
                    try { newTransport.Dispose(); } catch { }
                    break;
                }

                _viewerTransport = newTransport;
                _viewerConnected.TrySetResult(true);
                newTransport.Disconnected += OnViewerTransportDisconnected;
                StatusChanged?.Invoke("Reconnected! Initializing viewer…");

                // Create and connect the StreamViewerService
                var viewerService = await StreamViewerService.CreateWebRtcAsync(
                    newTransport,
                    _cts?.Token ?? CancellationToken.None).ConfigureAwait(false);

                viewerService.StatusChanged += s => StatusChanged?.Invoke(s);
                // The service is connected before it is published or wired, so a failure here
                // leaves _viewerService at null for the next attempt's cleanup.
                await viewerService.ConnectAsync(false, _viewerCursorOnly, _cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                // The service is published only after ConnectAsync succeeds. A rendezvous arriving
                // meanwhile goes to the buffer, and the next line drains it.
                _viewerService = viewerService;
                WireViewerUdpSignaling(viewerService);
                Interlocked.Exchange(ref _viewerReconnectAttempt, 0);

                if (!_disposed)
                    ViewerReady?.Invoke(viewerService);

                StatusChanged?.Invoke("Reconnected to host via WebRTC!");
                AppLogger.Trace($"[StreamingIntegration] Viewer reconnected on attempt {attempt}");

                break; // success — exit reconnect loop
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break; // Service was disposed during reconnect
            }
            catch (Exception ex)
            {
                AppLogger.Warn("StreamingIntegration", $"Viewer reconnect attempt {attempt} failed: {ex.GetType().Name}: {ex.Message}");
                StatusChanged?.Invoke($"Reconnect failed. Will retry… ({ex.Message})");
            }
        }
    }

    /// <summary>
    /// Re-signs the host stream after the hub reconnects and re-announces it to viewers.
    /// </summary>
    private async Task OnHubReconnectedAsync(string? newConnectionId)
    {
        AppLogger.Trace($"[StreamingIntegration] Hub reconnected (new connId={newConnectionId}). " +
            $"IsHost={_isHost}, StreamStarted={_streamStarted}");
        // ICE server lists, which may carry credentials issued for the old connection, are dropped
        // on every hub reconnect, for viewers as well as hosts, so the next transport fetches
        // fresh ones.
        _iceServersByTargetUser.Clear();

        // Only a host that has fully started needs re-signing. _streamStarted is set only after
        // auth succeeds in InitializeAsHostAsync.
        if (!_isHost || !_streamStarted)
            return;

        try
        {
            var (resigned, error) = await TryStartStreamAuthWithRetryAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            if (resigned)
            {
                AppLogger.Trace("[StreamingIntegration] Stream re-signed after hub reconnect");
                try
                {
                    await _hubConnection.InvokeAsync("NotifyHostStreamReady", _sessionId).ConfigureAwait(false);
                }
                catch (Exception notifyEx)
                {
                    AppLogger.Trace($"[StreamingIntegration] NotifyHostStreamReady after re-sign failed: {notifyEx.Message}");
                }
                return;
            }
            AppLogger.Trace($"[StreamingIntegration] Stream re-sign FAILED after hub reconnect: {error}");
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] OnHubReconnectedAsync re-sign threw: {ex.Message}");
        }
    }

    /// <summary>
    /// Attempts to bring up the UDP-only viewer path on the carrier and waits
    /// for host video within the activation window.
    /// </summary>
    /// <returns>Whether valid host video was observed.</returns>
    private async Task<bool> TryStartUdpOnlyViewerAsync(WebRtcTransport carrier)
    {
        if (_disposed || carrier is null) return false;
        if (Volatile.Read(ref _pendingUdpRendezvous) is null) return false;

        AppLogger.Info("StreamingIntegration",
            $"[UDP] WebRTC ICE never connected — starting a UDP-only viewer from the SignalR rendezvous (CGNAT / symmetric-NAT path).");
        StatusChanged?.Invoke("Connecting via direct UDP (WebRTC blocked)…");

        // Adopt the carrier as the viewer transport rather than spinning up a fresh one.
        _viewerTransport = carrier;

        try
        {
            var udpOnlyService = await StreamViewerService.CreateWebRtcAsync(
                carrier,
                _cts!.Token).ConfigureAwait(false);
            _viewerService = udpOnlyService;

            udpOnlyService.StatusChanged += s => StatusChanged?.Invoke(s);
            WireViewerUdpSignaling(udpOnlyService);

            await udpOnlyService.ConnectAsync(true, _viewerCursorOnly, _cts.Token).ConfigureAwait(false);

            // Polls every 250 ms for up to UdpOnlyActivationTimeoutSeconds (12 s), about 48
            // checks. Any nonzero video byte count counts as success.
            var deadline = DateTime.UtcNow.AddSeconds(UdpOnlyActivationTimeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                // Returns true on disposal even though no video arrived, so the caller stops
                // rather than falling back to WebRTC.
                if (_disposed) return true;

                if (udpOnlyService.VideoBytesReceived > 0)
                {
                    // A successful UDP-only start resets the failure count, so later reconnects
                    // prefer UDP on every attempt again.
                    Interlocked.Exchange(ref _udpOnlyPunchFailures, 0);
                    _viewerConnected.TrySetResult(true);
                    if (!_disposed) ViewerReady?.Invoke(udpOnlyService);

                    StreamDiagnostics.TransportReason =
                        "UPnP connection — direct UDP P2P (UDP-only): video punched through over the SignalR-rendezvoused UDP lane (CGNAT / symmetric NAT path).";

                    StatusChanged?.Invoke("Connected to host — UPnP connection (direct P2P).");
                    AppLogger.Info("StreamingIntegration",
                        $"[UDP] UDP-only viewer is receiving video — WebRTC was not needed.");
                    return true;
                }

                await Task.Delay(250, _cts.Token).ConfigureAwait(false);
            }

            // A timed-out UDP-only attempt raises the failure count that decides
            // preferUdpCandidate in the reconnect loop.
            Interlocked.Increment(ref _udpOnlyPunchFailures);
            AppLogger.Warn("StreamingIntegration",
                $"[UDP] UDP-only path produced no video in time — falling back to WebRTC reconnect " +
                $"(punch failures={Volatile.Read(ref _udpOnlyPunchFailures)}).");

            try { udpOnlyService.Dispose(); } catch { /* ignore */ }
            if (ReferenceEquals(_viewerService, udpOnlyService))
                _viewerService = null;

            _viewerTransport = null;
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as success only when the service is being disposed. Callers
            // treat true as "stop retrying", so shutdown ends the reconnect loop instead of
            // starting another attempt.
            return _disposed;
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _udpOnlyPunchFailures);
            AppLogger.Warn("StreamingIntegration",
                $"[UDP] UDP-only viewer start failed: {ex.GetType().Name}: {ex.Message}");

            try { _viewerService?.Dispose(); } catch { /* ignore */ }
            _viewerService = null;
            _viewerTransport = null;
            return false;
        }
    }

    private async Task ProcessPendingOfferRequestsAsync()
    {
        if (_pendingOfferRequests.IsEmpty) return;

        AppLogger.Trace($"[StreamingIntegration] Processing {_pendingOfferRequests.Count} pending offer request(s)...");
        foreach (var kvp in _pendingOfferRequests)
        {
            var viewerUserId = kvp.Key;
            var (viewerUsername, sessionId) = kvp.Value;
            try
            {
                // Pending entries are replayed through the same session and username registration
                // as a live request before the offer is created.
                if (!string.IsNullOrEmpty(sessionId))
                    _viewerSessions[viewerUserId] = sessionId;
                if (!string.IsNullOrEmpty(viewerUsername) && _hostService != null)
                    _hostService.RegisterViewerUsername(viewerUserId, viewerUsername);
                // A viewer that already has a transport is skipped, so a queued request does not
                // replace a connection made in the meantime.
                if (!_viewerTransports.ContainsKey(viewerUserId))
                {
                    AppLogger.Trace($"[StreamingIntegration] Processing pending offer for {viewerUsername} ({viewerUserId})");
                    await CreateWebRtcOfferForViewer(viewerUserId).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[StreamingIntegration] Error processing pending offer for {viewerUserId}: {DescribeException(ex)}");
            }
        }
        _pendingOfferRequests.Clear();
    }

    // ========== WebRTC-based signaling handlers ==========

    /// <summary>
    /// Server notifies the host whenever a viewer requests a WebRTC offer
    /// (e.g. on initial connect or after an auto-reconnect).
    /// Host creates a dedicated WebRTC transport for this viewer and sends the offer back.
    /// </summary>
    private async void OnWebRtcOfferRequested(string viewerUserId, string viewerUsername, string sessionId)
    {
        try
        {
            if (!_isHost)
            {
                AppLogger.Trace($"[StreamingIntegration] Ignoring WebRtcOfferRequested - not host");
                return;
            }

            AppLogger.Trace($"[StreamingIntegration] Host received WebRtcOfferRequested from {viewerUsername} ({viewerUserId}) for session {sessionId}");

            if (!string.IsNullOrEmpty(viewerUsername))
                _viewerUsernames[viewerUserId] = viewerUsername;

            // Cache the viewer's session ID so offers, ICE and the UDP
            // rendezvous are routed to that viewer's session.
            if (!string.IsNullOrEmpty(sessionId))
                _viewerSessions[viewerUserId] = sessionId;

            if (_hostService?.Broadcaster == null)
            {
                AppLogger.Trace($"[StreamingIntegration] Host not ready yet - queuing offer request from {viewerUsername} ({viewerUserId})");
                // Keyed by viewer, so repeated requests before the host is ready keep only the
                // latest username and session per viewer.
                _pendingOfferRequests[viewerUserId] = (viewerUsername ?? "", sessionId ?? "");
                return;
            }

            if (!string.IsNullOrEmpty(viewerUsername))
                _hostService.RegisterViewerUsername(viewerUserId, viewerUsername);

            await CreateWebRtcOfferForViewer(viewerUserId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] Error handling WebRtcOfferRequested: {DescribeException(ex)}");
        }
    }

    private async void OnWebRtcOfferReceived(string senderUserId, string sdpOffer)
    {
        try
        {
            // A viewer answers only when a transport exists. An offer arriving before one is
            // created, or after it is disposed, is dropped.
            if (!_isHost && _viewerTransport is not null)
            {
                StatusChanged?.Invoke("Processing WebRTC offer...");
                // No ConfigureAwait here, so when a synchronization context is present the answer
                // is relayed on the handler's context.
                var sdpAnswer = await _viewerTransport.AcceptOfferAsync(sdpOffer);

                // Send SDP answer back to host
                await _hubConnection.InvokeAsync("RelayWebRtcAnswer",
                    _sessionId, senderUserId, sdpAnswer).ConfigureAwait(false);

                StatusChanged?.Invoke("WebRTC answer sent, negotiating...");
            }
            // Host does NOT receive WebRTC offers — offers are always created host→viewer
            // in CreateWebRtcOfferForViewer(). A stray offer at the host is ignored.
        }
        catch (Exception ex)
        {
            AppLogger.Error("StreamingIntegration", $"OnWebRtcOfferReceived: {ex.GetType().Name}: {ex.Message}");
            try { ErrorOccurred?.Invoke($"WebRTC negotiation failed: {ex.Message}"); } catch { }
        }
    }

    private void OnWebRtcAnswerReceived(string senderUserId, string sdpAnswer)
    {
        try
        {
            AppLogger.Info("StreamingIntegration",
                $"OnWebRtcAnswerReceived from={senderUserId} " +
                $"isHost={_isHost} dictHas={_viewerTransports.ContainsKey(senderUserId)} " +
                $"sdpLen={sdpAnswer?.Length ?? 0}");
            // Answers are matched by sender id. An answer for a viewer whose transport was removed
            // is logged and discarded.
            if (_isHost && _viewerTransports.TryGetValue(senderUserId, out var viewerTransport))
            {
                viewerTransport.AcceptAnswer(sdpAnswer);
            }
            else if (_isHost)
            {
                // Host received an answer for an unknown viewer (e.g. the
                // viewer was torn down before the answer arrived).
                AppLogger.Warn("StreamingIntegration",
                    $"Dropping WebRTC answer from {senderUserId}: no matching active transport (sdpLen={sdpAnswer?.Length ?? 0}).");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("StreamingIntegration", $"OnWebRtcAnswerReceived: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Host-side listener: forwards the host's UDP rendezvous bytes to the viewer
    /// over SignalR, addressed to the viewer's known session (or this session otherwise).
    /// </summary>
    private void OnHostUdpRendezvousReady(string viewerUserId, byte[] rendezvousBytes)
    {
        try
        {
            if (_hubConnection is null || rendezvousBytes is null || rendezvousBytes.Length == 0) return;
            if (string.IsNullOrEmpty(viewerUserId)) return;

            // Routed to the viewer's own session when known. Otherwise it goes to this service's
            // session, and an empty result sends nothing.
            var targetSessionId = _viewerSessions.TryGetValue(viewerUserId, out var sid) && !string.IsNullOrEmpty(sid) ? sid : _sessionId;
            if (string.IsNullOrEmpty(targetSessionId)) return;

            var base64 = Convert.ToBase64String(rendezvousBytes);
            // Fire-and-forget, so a failed relay is not observed here.
            _ = _hubConnection.InvokeAsync("RelayUdpRendezvous", targetSessionId, viewerUserId, base64);
            AppLogger.Info("StreamingIntegration",
                $"[UDP] Relayed host UDP rendezvous to viewer {viewerUserId} over SignalR via session {targetSessionId} ({rendezvousBytes.Length} B).");
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] OnHostUdpRendezvousReady threw: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Apply a viewer UDP punch hint delivered over SignalR: feed it into the host
    /// broadcaster so it can punch the viewer without waiting for its first datagram.
    /// </summary>
    private void OnUdpHintReceived(string senderUserId, string payloadBase64)
    {
        try
        {
            var broadcaster = _hostService?.Broadcaster;
            // Hints arriving before the host broadcaster exists are dropped, not buffered.
            if (broadcaster is null || string.IsNullOrEmpty(payloadBase64)) return;
            byte[] bytes;
            // A malformed base64 payload is ignored.
            try { bytes = Convert.FromBase64String(payloadBase64); }
            catch { return; }
            broadcaster.InjectViewerHint(senderUserId, bytes);
            AppLogger.Info("StreamingIntegration",
                $"[UDP] Received viewer UDP hint from {senderUserId} over SignalR ({bytes.Length} B).");
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] OnUdpHintReceived threw: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Viewer-side receiver for the host's UDP rendezvous. Applies it to the
    /// current viewer, or buffers it until a viewer service exists.
    /// </summary>
    private void OnUdpRendezvousReceived(string senderUserId, string payloadBase64)
    {
        try
        {
            if (string.IsNullOrEmpty(payloadBase64)) return;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(payloadBase64); }
            catch { return; }

            // The field is read into a local once, so a concurrent dispose that nulls it cannot
            // cause a null dereference between the check and the call.
            var cur = _viewerService;
            if (cur is not null)
            {
                cur.Viewer.InjectUdpRendezvous(bytes);
                AppLogger.Info("StreamingIntegration",
                    $"[UDP] Applied host UDP rendezvous from {senderUserId} over SignalR ({bytes.Length} B).");
            }
            else
            {
                // Only the latest rendezvous is kept. A second one arriving before a viewer
                // service exists replaces the first.
                Interlocked.Exchange(ref _pendingUdpRendezvous, bytes);
                AppLogger.Info("StreamingIntegration",
                    $"[UDP] Buffered host UDP rendezvous from {senderUserId} (viewer service not ready yet).");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] OnUdpRendezvousReceived threw: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Attach the UDP hint listener to a newly created StreamViewerService and
    /// drain any buffered host rendezvous bytes into it.
    /// </summary>
    private void WireViewerUdpSignaling(StreamViewerService? vs)
    {
        try
        {
            if (vs?.Viewer is null) return;
            vs.Viewer.UdpHintReady -= OnViewerUdpHintReady;
            vs.Viewer.UdpHintReady += OnViewerUdpHintReady;
            // Exchange to null hands the buffered rendezvous to exactly one viewer service, even
            // when two wire-ups race.
            var pending = Interlocked.Exchange(ref _pendingUdpRendezvous, null);
            if (pending is not null)
            {
                vs.Viewer.InjectUdpRendezvous(pending);
                AppLogger.Info("StreamingIntegration",
                    "[UDP] Drained buffered host UDP rendezvous into the new viewer service.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] WireViewerUdpSignaling threw: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// A viewer punch hint is ready: relay it to the host over SignalR so host
    /// and viewer can punch each other.
    /// </summary>
    private void OnViewerUdpHintReady(byte[] hintBytes)
    {
        try
        {
            if (_hubConnection is null || hintBytes is null || hintBytes.Length == 0) return;
            // Without a host id there is nowhere to send the hint, so it is discarded.
            if (string.IsNullOrEmpty(_sessionId) || string.IsNullOrEmpty(_hostUserId)) return;
            var base64 = Convert.ToBase64String(hintBytes);
            _ = _hubConnection.InvokeAsync("RelayUdpHint", _sessionId, _hostUserId, base64);
            AppLogger.Info("StreamingIntegration",
                $"[UDP] Relayed viewer UDP hint to host {_hostUserId} over SignalR ({hintBytes.Length} B).");
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] OnViewerUdpHintReady threw: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void FlushPendingRemoteIce(string? peerUserId, WebRtcTransport? transport)
    {
        if (string.IsNullOrEmpty(peerUserId) || transport is null)
            return;
        // The batch is taken out of the dictionary first, so candidates arriving during the flush
        // start a new bucket instead of being lost in one being cleared.
        if (!_pendingRemoteIce.TryRemove(peerUserId, out var batch) || batch is null)
            return;
        (string Candidate, string? SdpMid, ushort? SdpMLineIndex)[] drain;
        lock (batch)
        {
            if (batch.Count == 0)
                return;
            // Copied under the lock and applied outside it, so a slow AddIceCandidate does not
            // block the receive handler.
            drain = batch.ToArray();
            batch.Clear();
        }
        foreach (var item in drain)
        {
            try
            {
                transport.AddIceCandidate(item.Candidate, item.SdpMid, item.SdpMLineIndex);
            }
            catch (Exception ex)
            {
                // Corrupt buffered candidate should not take down the WebRTC
                // handshake; skip and keep flushing the rest.
                AppLogger.Trace($"[StreamingIntegration] Flush AddIceCandidate failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Called before creating a new transport for a peer — discards any ICE
    /// candidates buffered from a previous (now-abandoned) offer attempt so
    /// they can't be applied to the wrong PeerConnection.
    /// </summary>
    private void ClearPendingSignalingForPeer(string? peerUserId)
    {
        if (string.IsNullOrWhiteSpace(peerUserId))
            return;
        // Removing the bucket and then clearing it means a reference held by a concurrent receiver
        // cannot repopulate the dictionary entry.
        if (_pendingRemoteIce.TryRemove(peerUserId, out var batch) && batch is not null)
        {
            try { lock (batch) batch.Clear(); } catch { /* best-effort */ }
        }
    }

    private void OnWebRtcIceCandidateReceived(string senderUserId, string candidateJson)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(candidateJson);
            var root = doc.RootElement;
            // A missing "candidate" property throws and the candidate is dropped. A JSON null
            // candidate becomes an empty string.
            var candidate = root.GetProperty("candidate").GetString() ?? "";
            string? sdpMid = root.TryGetProperty("sdpMid", out var mid) ? mid.GetString() : null;
            // GetUInt16 throws when the index is not a number in 0..65535. The catch below then
            // drops the candidate.
            ushort? sdpMLineIndex = root.TryGetProperty("sdpMLineIndex", out var idx)
                ? idx.GetUInt16() : null;

            // Route to the right peer's transport
            if (_isHost && _viewerTransports.TryGetValue(senderUserId, out var viewerTransport))
                viewerTransport.AddIceCandidate(candidate, sdpMid, sdpMLineIndex);
            else if (!_isHost && _viewerTransport is not null)
                _viewerTransport.AddIceCandidate(candidate, sdpMid, sdpMLineIndex);
            else
            {
                // No transport for this peer yet — buffer the candidate, capped
                // per sender to bound memory in case a peer floods with junk.
                var bucket = _pendingRemoteIce.GetOrAdd(senderUserId, _ => new List<(string, string?, ushort?)>());
                // The list is locked because a flush or clear can run on another thread. Once a
                // sender has 64 buffered candidates, the rest are dropped without notice.
                lock (bucket)
                {
                    if (bucket.Count < MaxPendingIcePerPeer)
                        bucket.Add((candidate, sdpMid, sdpMLineIndex));
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] OnWebRtcIceCandidateReceived ERROR: {ex.GetType().Name}: {ex.Message}");
            AppLogger.Trace($"[StreamingIntegration] Error handling ICE candidate: {DescribeException(ex)}");
        }
    }

    private static string BuildErrorDetail(Exception ex)
    {
        try
        {
            return ex.ToString();
        }
        catch
        {
            return ex.GetType().Name + ": " + ex.Message;
        }
    }

    private async void OnP2PPeerInfoReceived(string peerId, string publicIp, int publicPort, string privateIp, int privatePort, string username)
    {
        try
        {
            AppLogger.Trace("[StreamingIntegration] P2P peer info - PeerId:" + peerId + " Username:" + username);

            if (!string.IsNullOrEmpty(username))
                _viewerUsernames[peerId] = username;

            if (_isHost && _hostService != null)
            {
                if (!string.IsNullOrEmpty(username))
                    _hostService.RegisterViewerUsername(peerId, username);

                await CreateWebRtcOfferForViewer(peerId).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] OnP2PPeerInfoReceived error: {DescribeException(ex)}");
        }
    }

    /// <summary>
    /// Server notified all session participants that the host is now streaming.
    /// A viewer that is not yet connected re-sends its offer request.
    /// </summary>
    private void OnHostStreamReady(string hostId)
    {
        try
        {
            AppLogger.Trace($"[StreamingIntegration] HostStreamReady received from {hostId}");
            // Re-requests an offer only while a viewer transport exists and the current connect
            // signal is still pending. A connected viewer, or one already in a failed state,
            // ignores this notification.
            if (!_isHost
                && _viewerTransport is not null
                && !_viewerConnected.Task.IsCompleted)
            {
                AppLogger.Trace("[StreamingIntegration] Re-sending RequestWebRtcOffer since host is now ready...");
                StatusChanged?.Invoke("Host is ready - requesting WebRTC offer...");
                _ = _hubConnection.InvokeAsync("RequestWebRtcOffer", _sessionId);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamingIntegration] Error in OnHostStreamReady: {DescribeException(ex)}");
        }
    }

    /// <summary>
    /// Creates a dedicated WebRTC transport and offer for one viewer and sends
    /// the offer to that viewer's session.
    /// </summary>
    private async Task CreateWebRtcOfferForViewer(string viewerUserId)
    {
        if (_hostService?.Broadcaster == null) return;

        // Refuse to issue a WebRTC offer to a viewer that isn't in the
        // server-authorised roster we know about locally.
        if (_streamAuth is not null && !_streamAuth.IsAuthorized(viewerUserId))
        {
            AppLogger.Warn("StreamingIntegration", $"Refusing WebRTC offer for {viewerUserId}: not in authorized roster.");
            return;
        }

        // Per-viewer offer lock: prevents concurrent offer creation for the same viewer.
        var viewerOfferLock = _viewerOfferLocks.GetOrAdd(viewerUserId, _ => new SemaphoreSlim(1, 1));
        // A per-viewer semaphore serializes offer creation, so two quick offer requests from one
        // viewer never build two transports at once. Different viewers do not block each other.
        await viewerOfferLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed || _hostService?.Broadcaster == null) return;
            // Reuse an existing transport only while it is connected or still
            // within its handshake window; otherwise dispose it and create a new one.
            const int ViewerTransportHandshakeWindowMs = 12000;
            if (_viewerTransports.TryGetValue(viewerUserId, out var existingTransport))
            {
                // A connected transport is kept and the request is ignored. Reconnecting viewers
                // rely on the transport being disconnected or past the handshake window to get a
                // fresh offer.
                var alive = existingTransport.IsConnected;
                if (alive)
                {
                    AppLogger.Trace($"[StreamingIntegration] Ignoring duplicate WebRtcOfferRequested for {viewerUserId} — transport is already connected.");
                    return;
                }
                if (_transportCreatedAtMs.TryGetValue(viewerUserId, out var createdAt))
                {
                    // TickCount64 is monotonic milliseconds, so the transport's age is unaffected
                    // by wall-clock changes. A transport created 5000 ms ago is still inside the
                    // 12000 ms window and is left alone.
                    var ageMs = Environment.TickCount64 - createdAt;
                    if (ageMs < ViewerTransportHandshakeWindowMs)
                    {
                        AppLogger.Trace($"[StreamingIntegration] Ignoring duplicate WebRtcOfferRequested for {viewerUserId} — handshake in flight ({ageMs} ms old, window {ViewerTransportHandshakeWindowMs} ms).");
                        return;
                    }
                }
                // Past the 12 s window and not connected, the old transport is treated as a failed
                // handshake and replaced.
                if (_viewerTransports.TryRemove(viewerUserId, out var stale))
                {
                    AppLogger.Trace($"[StreamingIntegration] Disposing stale WebRTC transport for {viewerUserId} before re-creating (handshake timed out).");
                    try { stale.Dispose(); } catch { /* idempotent */ }
                }
            }
            // Drop ICE buffered from any prior handshake so it can't hit the new PeerConnection.
            ClearPendingSignalingForPeer(viewerUserId);

            AppLogger.Trace($"[StreamingIntegration] Creating WebRTC offer for viewer: {viewerUserId}");
            StatusChanged?.Invoke($"Setting up WebRTC for viewer {viewerUserId}...");

            var iceServers = await ResolveIceServersAsync(viewerUserId).ConfigureAwait(false);
            var transport = _hostService.Broadcaster.CreateWebRtcViewerTransport(viewerUserId, iceServers);

            // Remove from dictionary if this transport disconnects
            transport.Disconnected += () =>
            {
                // The removal is guarded by ReferenceEquals, so a late Disconnected from an old
                // transport cannot evict a newer transport created for the same viewer.
                if (_viewerTransports.TryGetValue(viewerUserId, out var t) && ReferenceEquals(t, transport))
                {
                    _viewerTransports.TryRemove(viewerUserId, out _);
                    _transportCreatedAtMs.TryRemove(viewerUserId, out _);
                    AppLogger.Trace($"[StreamingIntegration] Removed disconnected transport for {viewerUserId}");
                }
                try { transport.Dispose(); } catch { }
            };

            // Initialize the peer connection FIRST
            await transport.InitializeAsync().ConfigureAwait(false);

            // Then register in dictionary
            _viewerTransports[viewerUserId] = transport;
            _transportCreatedAtMs[viewerUserId] = Environment.TickCount64;

            // Resolve the viewer's own session ID for targeted ICE/offer delivery.
            var viewerSessionId = _viewerSessions.TryGetValue(viewerUserId, out var sid) && !string.IsNullOrEmpty(sid) ? sid : _sessionId;

            // Subscribe to outbound ICE candidates
            transport.IceCandidateGenerated += (candidate, sdpMid, sdpMLineIndex) =>
            {
                var candJson = System.Text.Json.JsonSerializer.Serialize(
                    new { candidate, sdpMid, sdpMLineIndex });
                _ = _hubConnection.InvokeAsync("RelayWebRtcIceCandidate",
                    viewerSessionId, viewerUserId, candJson);
            };

            // Create offer
            var sdpOffer = await transport.CreateOfferAsync();

            // Send offer via SignalR to the specific viewer session.
            await _hubConnection.InvokeAsync("RelayWebRtcOffer",
                viewerSessionId, viewerUserId, sdpOffer).ConfigureAwait(false);
            AppLogger.Trace($"[StreamingIntegration] Sent SDP offer to {viewerUserId} via session {viewerSessionId}");

            StatusChanged?.Invoke("WebRTC offer sent to viewer - negotiating...");
        }
        catch (Exception ex)
        {
            // If initialization fails mid-flight, prevent a stale dictionary entry.
            if (_viewerTransports.TryRemove(viewerUserId, out var failed))
            {
                try { failed.Dispose(); } catch { /* already disposed */ }
            }
            _transportCreatedAtMs.TryRemove(viewerUserId, out _);
            AppLogger.Trace($"[StreamingIntegration] Error creating WebRTC offer for {viewerUserId}: {DescribeException(ex)}");
        }
        finally
        {
            viewerOfferLock.Release();
        }
    }

    /// <summary>
    /// Refresh the server-signed stream capability token at 80% of its TTL
    /// (at least every 30 seconds apart). Stops the stream if the server declines.
    /// </summary>
    private void StartCapabilityRefreshLoop()
    {
        _capabilityRefreshCts = CancellationTokenSource.CreateLinkedTokenSource(_cts!.Token);
        var ct = _capabilityRefreshCts.Token;
        // The loop is linked to _cts, so Dispose, which cancels both sources, ends it.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Refresh roughly 80% of the way through the TTL.
                    var now = DateTime.UtcNow;
                    var untilExpiry = _streamCapabilityExpiresAt - now;
                    // Sleeps for 80% of the time left on the token, but never less than 30
                    // seconds. A token expiring in 300 s is refreshed after 240 s. A token
                    // expiring in 20 s, or one already expired (a negative span), waits the 30 s
                    // floor.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(30, untilExpiry.TotalSeconds * 0.8)), ct).ConfigureAwait(false);

                    var (token, quality, fps, exp, _) = await Program.SignalRService.IssueStreamCapabilityAsync(
                        _sessionId,
                        QualityToIndex(_streamQuality),
                        FpsToIndex(_streamFps)).ConfigureAwait(false);
                    // A declined refresh stops the host service, raises StreamStopped (the
                    // coordinator ends the session) and ends the loop. A throw from
                    // the call ends it as well, through the outer catch.
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        AppLogger.Warn("StreamingIntegration", "Capability refresh failed — server declined to re-issue. Stopping stream.");
                        ErrorOccurred?.Invoke("Your stream session was revoked by the server.");
                        try { _hostService?.Dispose(); } catch { }

                        _hostService = null;
                        try { StreamStopped?.Invoke(); } catch { }
                        break;
                    }

                    // Adopt the new token and its expiry.
                    _streamCapabilityToken = token;
                    _streamCapabilityExpiresAt = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
                }
            }
            catch (OperationCanceledException) { /* expected */ }
            catch (Exception ex)
            {
                AppLogger.Trace($"[StreamingIntegration] Capability refresh loop crashed: {ex.Message}");
            }
        }, ct);
    }

    /// <summary>
    /// Invokes StartP2PStreamAuth with short retries on short SignalR reconnect windows.
    /// </summary>
    private async Task<(bool, string?)> TryStartStreamAuthWithRetryAsync(CancellationToken token)
    {
        // Back-off from 0ms (fast path) through 4.5 seconds — covers transient SignalR gaps
        // during reconnect bursts.
        int[] delaysMs = { 0, 250, 750, 1_500, 3_000, 4_500 };
        string? lastError = null;
        // Six tries with 0, 250, 750, 1500, 3000 and 4500 ms pauses, about 10 s of delay in total,
        // plus up to 5 s of hub wait per try.
        for (int attempt = 0; attempt < delaysMs.Length; attempt++)
        {
            if (token.IsCancellationRequested)
                return (false, "Streaming start cancelled");
            if (delaysMs[attempt] > 0)
            {
                try { await Task.Delay(delaysMs[attempt], token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return (false, "Streaming start cancelled"); }
            }

            if (!await WaitForHubConnectedAsync(TimeSpan.FromSeconds(5), token).ConfigureAwait(false))
            {
                lastError = "SignalR connection not ready";
                AppLogger.Trace($"[StreamingIntegration] StartP2PStreamAuth attempt {attempt + 1}: hub not connected (state={_hubConnection.State})");
                continue;
            }

            try
            {
                var ok = await _hubConnection.InvokeAsync<bool>(
                    "StartP2PStreamAuth", _sessionId, 0, cancellationToken: token).ConfigureAwait(false);
                if (ok)
                {
                    if (attempt > 0)
                        AppLogger.Trace($"[StreamingIntegration] StartP2PStreamAuth succeeded on attempt {attempt + 1}");
                    return (true, null);
                }
                // A false from the server counts as a retryable failure, like an exception.
                lastError = "server denied (likely connection re-auth or session not visible yet)";
                AppLogger.Trace($"[StreamingIntegration] StartP2PStreamAuth attempt {attempt + 1} returned false");
            }
            catch (OperationCanceledException)
            {
                return (false, "Streaming start cancelled");
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                AppLogger.Trace($"[StreamingIntegration] StartP2PStreamAuth attempt {attempt + 1} threw: {ex.Message}");
            }
        }
        // The last recorded error is put into the message, or just "." if there was none.
        var finalError = "Failed to authenticate streaming session"
            + (string.IsNullOrEmpty(lastError) ? "." : ": " + lastError + ".")
            + " The connection to the server is unstable - please retry in a moment.";
        return (false, finalError);
    }

    /// <summary>
    /// Polls the SignalR connection state for up to <paramref name="timeout"/>.
    /// Returns true as soon as the connection is up, or false if it times out.
    /// </summary>
    private async Task<bool> WaitForHubConnectedAsync(TimeSpan timeout, CancellationToken token)
    {
        // Fast-path: already connected → return synchronously.
        if (_hubConnection.State == HubConnectionState.Connected) return true;

        // Polls every 150 ms. A final state check after the deadline catches a connection that
        // came up during the last delay.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (token.IsCancellationRequested) return false;
            if (_hubConnection.State == HubConnectionState.Connected) return true;
            try { await Task.Delay(150, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }
        }
        return _hubConnection.State == HubConnectionState.Connected;
    }

    private async Task<IReadOnlyList<WebRtcIceServerConfig>> ResolveIceServersAsync(string? targetUserId = null)
    {
        var cacheKey = GetIceServerCacheKey(targetUserId);
        if (_iceServersByTargetUser.TryGetValue(cacheKey, out var cachedIceServers))
            return cachedIceServers;

        // Double-checked cache. The first lookup avoids the gate, and the second one, under the
        // gate, stops two callers from both querying the hub for the same key.
        await _iceServersGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_iceServersByTargetUser.TryGetValue(cacheKey, out cachedIceServers))
                return cachedIceServers;

            try
            {
                var iceServers = await _hubConnection.InvokeAsync<List<WebRtcIceServerConfig>>(
                    "GetWebRtcIceServers",
                    targetUserId).ConfigureAwait(false);

                cachedIceServers = NormalizeIceServers(iceServers);
                _iceServersByTargetUser[cacheKey] = cachedIceServers;
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[StreamingIntegration] Failed to fetch ICE server configuration: {ex.Message}");
                AppLogger.Trace($"[StreamingIntegration] Failed to fetch ICE server configuration: {ex.GetType().Name}: {ex.Message}");
                // A failed fetch caches an empty list, so later calls skip the hub and run with no
                // ICE servers until the cache is cleared on hub reconnect.
                cachedIceServers = Array.Empty<WebRtcIceServerConfig>();
                _iceServersByTargetUser[cacheKey] = cachedIceServers;
            }

            return cachedIceServers;
        }
        finally
        {
            _iceServersGate.Release();
        }
    }

    private static IReadOnlyList<WebRtcIceServerConfig> NormalizeIceServers(IEnumerable<WebRtcIceServerConfig>? candidates)
    {
        if (candidates is null)
            return Array.Empty<WebRtcIceServerConfig>();

        var iceServers = new List<WebRtcIceServerConfig>();
        foreach (var iceServer in candidates)
        {
            // Entries with no non-blank URL are dropped. URLs are trimmed and deduplicated
            // case-insensitively, and blank credentials become null.
            if (iceServer?.Urls is null || iceServer.Urls.Count == 0)
                continue;

            var urls = iceServer.Urls
                .Where(static url => !string.IsNullOrWhiteSpace(url))
                .Select(static url => url.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (urls.Count == 0)
                continue;

            iceServers.Add(new WebRtcIceServerConfig
            {
                Urls = urls,
                Username = string.IsNullOrWhiteSpace(iceServer.Username) ? null : iceServer.Username.Trim(),
                Credential = string.IsNullOrWhiteSpace(iceServer.Credential) ? null : iceServer.Credential.Trim(),
                DisplayName = NormalizeIceServerMetadata(iceServer.DisplayName),
                LocationLabel = NormalizeIceServerMetadata(iceServer.LocationLabel),
                City = NormalizeIceServerMetadata(iceServer.City),
                Region = NormalizeIceServerMetadata(iceServer.Region),
                Country = NormalizeIceServerMetadata(iceServer.Country),
                CountryCode = NormalizeIceServerMetadata(iceServer.CountryCode),
                Latitude = iceServer.Latitude,
                Longitude = iceServer.Longitude,
            });
        }

        // An empty result is returned as the shared empty array rather than an empty list.
        return iceServers.Count > 0 ? iceServers : Array.Empty<WebRtcIceServerConfig>();
    }

    private static string GetIceServerCacheKey(string? targetUserId)
    {
        // A null or blank target shares the single "__default__" cache entry. Other ids are
        // trimmed, so " a" and "a" share an entry.
        return string.IsNullOrWhiteSpace(targetUserId) ? "__default__" : targetUserId.Trim();
    }

    private static string DescribeIceServerSelection(IReadOnlyList<WebRtcIceServerConfig> iceServers)
    {
        if (iceServers.Count == 0)
            return "none";

        return string.Join(", ", iceServers
            .Take(4)
            .Select(FormatIceServerLabel));
    }

    private static string FormatIceServerLabel(WebRtcIceServerConfig iceServer)
    {
        var label = NormalizeIceServerMetadata(iceServer.LocationLabel)
            ?? NormalizeIceServerMetadata(iceServer.DisplayName)
            ?? iceServer.Urls.FirstOrDefault();
        return string.IsNullOrWhiteSpace(label) ? "unknown" : label;
    }

    private static string? NormalizeIceServerMetadata(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string GetHostUserId()
    {
        if (!string.IsNullOrEmpty(_hostUserId))
            return _hostUserId;

        // Fallback: the first peer we know about
        foreach (var kvp in _viewerUsernames)
            return kvp.Key;
        return "";
    }

    // Event handlers
    private void OnHostStatusChanged(string status)
    {
        try { StatusChanged?.Invoke(status); } catch { }
    }

    private void OnViewerConnected(string viewerIdOrIp)
    {
        try { StatusChanged?.Invoke($"Viewer connected: {viewerIdOrIp}"); } catch { }
    }

    private void OnViewerDisconnected(string viewerIdOrIp)
    {
        try { StatusChanged?.Invoke($"Viewer disconnected: {viewerIdOrIp}"); } catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so reconnect loops and offer handlers that check _disposed bail
        // out during teardown.
        _disposed = true;

        // Cancel and dispose the capability refresh loop BEFORE the viewer/
        // host services so it stops issuing capability tokens.
        try { _capabilityRefreshCts?.Cancel(); _capabilityRefreshCts?.Dispose(); _capabilityRefreshCts = null; }
        catch { }
        // Cancelling _cts stops the reconnect delays and the UDP-only wait before their objects
        // are disposed below.
        try { _cts?.Cancel(); _cts?.Dispose(); _cts = null; } catch { /* ignore */ }
        // Stop the stream-auth handler before the transports are torn down.
        try
        {
            if (_streamAuth is not null)
            {
                // Both revoke handlers are removed because the same field holds either the host or
                // the viewer handler.
                _streamAuth.Revoked -= OnHostAuthRevoked;
                _streamAuth.Revoked -= OnViewerAuthRevoked;
                _streamAuth.RosterChanged -= OnHostAuthRosterChanged;
                _streamAuth.Dispose();
                _streamAuth = null;
            }
        }
        catch { }

        // Waits up to 2 s for the reconnect loop to exit before disposing the service and
        // transport it may still be touching.
        try { _viewerReconnectTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _viewerService?.Dispose(); _viewerService = null; } catch { }
        try { _viewerTransport?.Dispose(); _viewerTransport = null; } catch { }

        foreach (var kvp in _viewerTransports)
            try { kvp.Value.Dispose(); } catch { }

        _viewerTransports.Clear();
        foreach (var kvp in _viewerOfferLocks)
            try { kvp.Value.Dispose(); } catch { }

        _viewerOfferLocks.Clear();
        // The gate is disposed while hub events are still subscribed, so a late call into
        // ResolveIceServersAsync can throw. Each such path is inside a catch.
        try { _iceServersGate.Dispose(); } catch { }
        try
        {
            if (_hostService != null)
            {
                _hostService.StatusChanged -= OnHostStatusChanged;
                _hostService.ViewerConnected -= OnViewerConnected;
                _hostService.ViewerDisconnected -= OnViewerDisconnected;
                _hostService.Dispose();
                _hostService = null;
            }
        }
        catch { }

        // Hub handlers are removed last, so events arriving during teardown see _disposed or null
        // fields instead of half-disposed objects.
        UnsubscribeFromSignalREvents();
    }
}
