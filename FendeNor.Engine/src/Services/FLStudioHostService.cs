using System.Collections.Concurrent;
using System.Diagnostics;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Encoding.ZeroCopy;
using FendeNor.Engine.Input;
using FendeNor.Engine.Input.WindowRouting;
using FendeNor.Engine.Models;
using FendeNor.Engine.Network;

namespace FendeNor.Engine.Services;

/// <summary>
/// Host side of a stream: screen capture → encoder → <see cref="StreamBroadcaster"/> to every
/// viewer, plus everything viewers send back (voice, cursors and input, annotations, audio files,
/// MIDI, controller layouts).
/// </summary>
public sealed class FLStudioHostService : IDisposable
{
    private static readonly int CursorPaletteSize = OwnershipOutlineBuilder.PaletteSize;

    private readonly StreamingTier _tier;
    private readonly ScreenCaptureService _capture;
    private readonly IVideoEncoder _encoder;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, string> _usernames = new();
    private readonly ConcurrentDictionary<string, byte> _cursorColors = new();
    private readonly ConcurrentDictionary<string, FileTransferProtocol.Assembler> _fileAssemblers = new();
    private string _hostUsername = "";
    private bool _started;
    private bool _disposed;

    private bool _audioEnabled = true, _audioCompression = true;
    private int _audioBitrateKbps = 128;
    private StreamingTier _audioTier;
    private bool _remoteMidiEnabled;
    private string? _remoteMidiDevice;

    private FLStudioHostService(StreamingTier tier, ScreenCaptureService capture, IVideoEncoder encoder, int fps)
    {
        _tier = tier;
        _audioTier = tier;
        _capture = capture;
        _encoder = encoder;
        TargetFps = fps;
        Broadcaster = new StreamBroadcaster();
        Broadcaster.EnableRtpVideoTrack(fps, encoder.Codec);
        Broadcaster.ViewerLinked += OnViewerLinked;
        Broadcaster.ViewerUnlinked += OnViewerUnlinked;
        Broadcaster.ViewerMessageReceived += OnViewerMessage;
        AudioFileDrop.DropCompleted += OnDropCompleted;
        InputService = new RemoteInputService(() => GetCaptureRegion());
        InputService.DawWindowsChanged += w =>
        {
            bool open = w.Count > 0;
            if (open != _dawOpen)
            {
                _dawOpen = open;
                Broadcaster.Broadcast(new[] { StreamMessages.DawState, (byte)(open ? 1 : 0) });
            }
            DawWindowsChanged?.Invoke(w);
        };
        InputService.HostCooldownStarted += (hold, countdown) => Broadcaster.Broadcast(StreamMessages.BuildHostCooldown(hold, countdown));
        InputService.ColorForViewer = id => _cursorColors.TryGetValue(id, out var c) ? c : (byte)0;
        InputService.NameForViewer = id => _usernames.TryGetValue(id, out var n) ? n : id;
    }

    /// <summary>
    /// Builds the host pipeline for a plan and the server-approved quality/fps (a pick the plan does
    /// not allow is lowered to the plan's best). Throws <see cref="ScreenCaptureUnavailableException"/>
    /// when the screen cannot be captured.
    /// </summary>
    public static Task<FLStudioHostService> CreateWebRtcAsync(StreamingTier tier, bool webRtcOnly, CancellationToken ct,
        StreamQuality? quality = null, StreamFps? fps = null)
    {
        ct.ThrowIfCancellationRequested();
        var allowedQ = StreamingTierExtensions.GetAvailableQualities(tier).ToList();
        var allowedF = StreamingTierExtensions.GetAvailableFpsOptions(tier).ToList();
        var q = quality is { } rq && allowedQ.Contains(rq) ? rq : (quality is null ? allowedQ[0] : allowedQ[^1]);
        var f = fps is { } rf && allowedF.Contains(rf) ? rf : (fps is null ? allowedF[0] : allowedF[^1]);
        var (maxW, maxH) = q.GetDimensions();
        int fpsValue = f.GetFpsValue();

        var capture = new ScreenCaptureService(maxW, maxH, fpsValue);
        try
        {
            var region = capture.Region;
            var (w, h) = FitInside(region.W, region.H, maxW, maxH);
            capture.SetOutputSize(w, h);
            var codec = EncoderSettings.ResolveCodec();
            var encoder = VideoEncoderFactory.Create(w, h, tier.ComputeAdaptiveBitrate(w, h, fpsValue), fpsValue,
                EncoderSettings.UseHardware, codec, EncoderPreference.Auto);
            StreamDiagnostics.EncoderReason = encoder.IsAvailable
                ? $"{encoder.BackendName}, {w}x{h}@{fpsValue}"
                : $"{encoder.BackendName}: {encoder.LastError}";
            AppLogger.Info("FLStudioHost",
                $"Host pipeline: {region.W}x{region.H} screen → {w}x{h}@{fpsValue} ({q}/{f}, tier {tier}, webRtcOnly={webRtcOnly}), encoder {encoder.BackendName}.");
            return Task.FromResult(new FLStudioHostService(tier, capture, encoder, fpsValue) { _outW = w, _outH = h });
        }
        catch
        {
            capture.Dispose();
            throw;
        }
    }

    /// <summary>Largest even size with the screen's aspect that fits in max W x H.</summary>
    internal static (int W, int H) FitInside(int srcW, int srcH, int maxW, int maxH)
    {
        if (srcW <= 0 || srcH <= 0) return (maxW & ~1, maxH & ~1);
        double scale = Math.Min(1.0, Math.Min((double)maxW / srcW, (double)maxH / srcH));
        int w = Math.Max(2, (int)(srcW * scale) & ~1);
        int h = Math.Max(2, (int)(srcH * scale) & ~1);
        return (w, h);
    }

    private int _outW, _outH;
    /// <summary>Whether a DAW window is open; null until the window poll has run (no poll = unknown, nothing is sent).</summary>
    private bool? _dawOpen;

    public StreamBroadcaster Broadcaster { get; }
    public RemoteInputService? InputService { get; }
    public AudioFileDropService AudioFileDrop { get; } = new();

    public event Action<string>? StatusChanged;
    public event Action<string>? ViewerConnected;
    public event Action<string>? ViewerDisconnected;
    /// <summary>Viewer voice: viewer id, Opus packet, frame ms, sequence, previous packet (for loss recovery).</summary>
    public event Action<string, byte[], int, byte, byte[]?>? ViewerVoiceReceived;
    /// <summary>Viewer pointer: viewer id, name, x and y (0..1 of the capture), colour index.</summary>
    public event Action<string, string, float, float, byte>? ViewerCursorMoved;
    public event Action<string>? ViewerCursorRemoved;
    public event EventHandler<AnnotationProtocol.Stroke>? AnnotationReceived;
    public event Action<string, bool>? AnnotationModeChanged;
    /// <summary>A viewer's MIDI controller layout JSON.</summary>
    public event Action<string, string>? ControllerLayoutReceived;
    /// <summary>Viewer MIDI (viewer id, status, data1, data2) while remote MIDI is on.</summary>
    public event Action<string, byte, byte, byte>? RemoteMidiReceived;
    /// <summary>DAW windows seen by the input router (raised from its poll thread).</summary>
    public event Action<List<DawWindow>>? DawWindowsChanged;

    // ── telemetry ───────────────────────────────────────────────────────────
    public string VideoEncoderBackend => _encoder.BackendName;
    public VideoCodec? CurrentVideoCodec => _encoder.IsAvailable ? _encoder.Codec : null;
    public bool IsVideoEncodingDisabled => !_encoder.IsAvailable;
    public bool IsRawVideoFallbackActive => _encoder is RawVideoEncoder;
    public int CaptureLatencyMs => _capture.LastGrabMs;
    public int EncodeLatencyMs { get; private set; } = -1;
    /// <summary>Time a frame waits on the host before it is handed to the links; -1 = not measured.</summary>
    public int HostBufferLatencyMs => -1;
    /// <summary>Video bits a second actually sent over the last second (all viewers).</summary>
    public long CurrentVideoBitrate { get; private set; }
    public int TargetFps { get; private set; }
    public int ViewerCount => Broadcaster.ViewerCount;
    public double AverageViewerRttMs => Broadcaster.AverageRttMs;
    /// <summary>The TCP carrier does not lose frames.</summary>
    public float MaxViewerLossPct => 0f;

    public (int X, int Y, int W, int H) GetCaptureRegion() => _capture.Region;

    private PublicWatchServer? _publicWatch;

    /// <summary>Feeds the browser watch link from this host's capture (null detaches it).</summary>
    public void AttachPublicWatch(PublicWatchServer? server)
    {
        if (ReferenceEquals(_publicWatch, server)) return;
        _publicWatch?.AttachSource(null);
        _publicWatch = server;
        server?.AttachSource(_capture);
    }

    public void SetHostUsername(string username) => _hostUsername = username ?? "";

    public void RegisterViewerUsername(string viewerId, string username)
    {
        if (!string.IsNullOrEmpty(viewerId) && !string.IsNullOrWhiteSpace(username)) _usernames[viewerId] = username;
    }

    public Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started) return Task.CompletedTask;
        _started = true;
        var token = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token).Token;
        if (_encoder.IsAvailable)
        {
            CaptureEncoderBridge.Connect(_capture, _encoder);
            _capture.Start(token);
            _ = Task.Run(() => PumpVideoAsync(token));
        }
        _ = Task.Run(() => StatsLoopAsync(token));
        InputService?.Start(token);
        ApplyAudioDiagnostics();
        StatusChanged?.Invoke(_encoder.IsAvailable
            ? $"Streaming {_outW}x{_outH}@{TargetFps} ({_encoder.BackendName})."
            : $"Video encoding unavailable: {_encoder.LastError}");
        return Task.CompletedTask;
    }

    private async Task PumpVideoAsync(CancellationToken ct)
    {
        var reader = _encoder.EncodedFramesChannel;
        try
        {
            while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (reader.TryRead(out var frame))
                {
                    using (frame)
                    {
                        EncodeLatencyMs = (int)Stopwatch.GetElapsedTime(frame.Timestamp).TotalMilliseconds;
                        Broadcaster.SendVideo(frame);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLogger.Warn("FLStudioHost", "Video pump stopped: " + ex.Message); }
    }

    private async Task StatsLoopAsync(CancellationToken ct)
    {
        long lastBytes = Broadcaster.BytesSent;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(1000, ct).ConfigureAwait(false);
                long bytes = Broadcaster.BytesSent;
                CurrentVideoBitrate = Math.Max(0, bytes - lastBytes) * 8;
                lastBytes = bytes;
                Broadcaster.Broadcast(StreamMessages.BuildHostStats(CaptureLatencyMs, EncodeLatencyMs, HostBufferLatencyMs));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Applies a new size/rate to the running stream without restarting it. The raw-video path has
    /// no bitrate control, so <paramref name="bitrateBps"/> is only logged.
    /// </summary>
    public void ApplyQualityChange(int bitrateBps, int width, int height, int fps)
    {
        var region = _capture.Region;
        var (w, h) = FitInside(region.W, region.H, width, height);
        _capture.SetOutputSize(w, h);
        _capture.SetFps(fps);
        _outW = w; _outH = h;
        TargetFps = fps;
        AppLogger.Info("FLStudioHost", $"Quality change: {w}x{h}@{fps}, target {bitrateBps / 1e6:F1} Mbps ({_encoder.BackendName}).");
    }

    // ── audio settings ──────────────────────────────────────────────────────
    public void SetAudioTier(StreamingTier tier) { _audioTier = tier; ApplyAudioDiagnostics(); }
    public void SetAudioEnabled(bool enabled) { _audioEnabled = enabled; ApplyAudioDiagnostics(); }
    public void SetAudioCompression(bool enabled) { _audioCompression = enabled; ApplyAudioDiagnostics(); }
    public void SetAudioBitrate(int kbps) { _audioBitrateKbps = Math.Clamp(kbps, 96, 510); ApplyAudioDiagnostics(); }
    public void SetPrivacyGuardEnabled(bool enabled) => _capture.PrivacyGuard = enabled;

    /// <summary>
    /// Publishes the audio codec the settings ask for (Basic always compresses, at 128 kbps). Host
    /// audio capture has no backend in this build, so capture is reported as not running.
    /// </summary>
    private void ApplyAudioDiagnostics()
    {
        bool compress = _audioTier != StreamingTier.Pro || _audioCompression;
        int kbps = _audioTier != StreamingTier.Pro ? 128 : _audioBitrateKbps;
        StreamDiagnostics.AudioCodec = !_audioEnabled ? "off" : compress ? $"Opus {kbps} kbps" : "PCM (lossless)";
        StreamDiagnostics.AudioCapturing = false;
        StreamDiagnostics.AudioFramesFlowing = false;
        StreamDiagnostics.AudioReason = _audioEnabled ? "Host audio capture is not available in this build." : null;
    }

    /// <summary>Viewers muted for the whole session by the host: their voice is neither raised nor relayed.</summary>
    public Func<string, bool>? IsViewerVoiceMuted { get; set; }

    /// <summary>Sends the host's own voice (one Opus packet) to every viewer, tagged with <paramref name="speakerId"/>.</summary>
    public void BroadcastVoice(string speakerId, byte[] opus, int frameMs, byte seq)
    {
        if (opus == null || opus.Length == 0) return;
        Broadcaster.Broadcast(StreamMessages.BuildSpeakerVoice(speakerId, opus, frameMs, seq));
    }

    public void ConfigureRemoteMidi(bool enabled, string? outputDevice)
    {
        _remoteMidiEnabled = enabled;
        _remoteMidiDevice = outputDevice;
        AppLogger.Info("FLStudioHost", $"Remote MIDI {(enabled ? "on" : "off")} (output: {outputDevice ?? "default"}).");
    }

    public void RemoveViewerCursorByUser(string userId, string username)
    {
        if (string.IsNullOrEmpty(userId)) return;
        _cursorColors.TryRemove(userId, out _);
        InputService?.RemoveViewer(userId);
        ViewerCursorRemoved?.Invoke(userId);
        BroadcastColorRoster();
    }

    // ── viewer links and messages ───────────────────────────────────────────

    private void OnViewerLinked(string viewerId)
    {
        AssignColor(viewerId, null);
        if (_dawOpen is { } open) Broadcaster.SendTo(viewerId, new[] { StreamMessages.DawState, (byte)(open ? 1 : 0) });
        StatusChanged?.Invoke($"{NameOf(viewerId)} is watching.");
        ViewerConnected?.Invoke(viewerId);
    }

    private void OnViewerUnlinked(string viewerId)
    {
        _fileAssemblers.TryRemove(viewerId, out _);
        RemoveViewerCursorByUser(viewerId, NameOf(viewerId));
        StatusChanged?.Invoke($"{NameOf(viewerId)} stopped watching.");
        ViewerDisconnected?.Invoke(viewerId);
    }

    private string NameOf(string viewerId) => _usernames.TryGetValue(viewerId, out var n) ? n : viewerId;

    private void OnViewerMessage(string viewerId, byte[] m)
    {
        if (m.Length == 0) return;
        switch (m[0])
        {
            case StreamMessages.ViewerHello when m.Length >= 2:
                Broadcaster.SetWantsVideo(viewerId, (m[1] & 1) == 0);
                RegisterViewerUsername(viewerId, System.Text.Encoding.UTF8.GetString(m, 2, m.Length - 2));
                break;
            case StreamMessages.Voice:
                if (IsViewerVoiceMuted?.Invoke(viewerId) == true) break;
                if (StreamMessages.TryReadVoice(m, out var opus, out var frameMs, out var seq, out var prev))
                {
                    ViewerVoiceReceived?.Invoke(viewerId, opus, frameMs, seq, prev);
                    // Everyone else in the session hears this viewer too.
                    Broadcaster.Broadcast(StreamMessages.BuildSpeakerVoice(viewerId, opus, frameMs, seq), viewerId);
                }
                break;
            case StreamMessages.CursorColor when m.Length >= 2:
                AssignColor(viewerId, m[1]);
                break;
            case StreamMessages.ControllerLayout:
                ControllerLayoutReceived?.Invoke(viewerId, StreamMessages.ReadText(m));
                break;
            case StreamMessages.Midi when m.Length >= 4:
                if (_remoteMidiEnabled) RemoteMidiReceived?.Invoke(viewerId, m[1], m[2], m[3]);
                break;
            case StreamMessages.IntraRefresh:
                AppLogger.Trace($"[FLStudioHost] {viewerId} intra-refresh preference ignored: every raw frame is a key frame.");
                break;
            case StreamMessages.PointerMove or StreamMessages.PointerButton or StreamMessages.PointerWheel or StreamMessages.Key:
                HandleInput(viewerId, m);
                break;
            case AnnotationProtocol.StrokePacket:
                if (AnnotationProtocol.TryReadStroke(m, m.Length, out var stroke))
                {
                    AnnotationReceived?.Invoke(this, stroke);
                    Broadcaster.Broadcast(m, viewerId);
                }
                break;
            case AnnotationProtocol.ModePacket:
                if (AnnotationProtocol.TryReadMode(m, m.Length, out var who, out var on))
                {
                    AnnotationModeChanged?.Invoke(viewerId, on);
                    Broadcaster.Broadcast(m, viewerId);
                }
                break;
            case FileTransferProtocol.OfferPacket:
                if (FileTransferProtocol.TryReadOffer(m, m.Length, out var tid, out var name, out var total))
                {
                    var asm = _fileAssemblers.GetOrAdd(viewerId, _ => new FileTransferProtocol.Assembler());
                    if (!AudioFileDrop.Enabled)
                        Broadcaster.SendTo(viewerId, FileTransferProtocol.BuildAckPacket(tid, FileTransferProtocol.AckStatus.RejectedDisabled, "Audio file drop is disabled in host settings."));
                    else if (!asm.TryBegin(tid, name, total, out var why))
                        Broadcaster.SendTo(viewerId, FileTransferProtocol.BuildAckPacket(tid, why, $"File of {total:N0} bytes refused."));
                }
                break;
            case FileTransferProtocol.ChunkPacket:
                if (FileTransferProtocol.TryReadChunk(m, m.Length, out var cid, out var idx, out var data)
                    && _fileAssemblers.TryGetValue(viewerId, out var assembler)
                    && assembler.TryAddChunk(cid, idx, data, out var fileName, out var bytes))
                {
                    // Off the receive thread: writing the file and the DAW hand-off may take a while.
                    _ = Task.Run(() => AudioFileDrop.HandleIncoming(viewerId, cid, fileName, bytes));
                }
                break;
        }
    }

    private void HandleInput(string viewerId, byte[] m)
    {
        var input = InputService;
        var e = RemoteInputEvent.TryParse(m);
        if (e is null) return;
        if (e.Value.HasPosition && (input?.CursorIndicatorsEnabled ?? true))
            ViewerCursorMoved?.Invoke(viewerId, NameOf(viewerId), e.Value.NormX, e.Value.NormY,
                _cursorColors.TryGetValue(viewerId, out var c) ? c : (byte)0);
        input?.Handle(viewerId, e.Value);
    }

    private void OnDropCompleted(string viewerId, int transferId, FileTransferProtocol.AckStatus status, string message)
        => Broadcaster.SendTo(viewerId, FileTransferProtocol.BuildAckPacket(transferId, status, message));

    /// <summary>Gives the viewer the colour it asked for when free, else the first free one; tells everyone the roster.</summary>
    private void AssignColor(string viewerId, byte? wanted)
    {
        byte pick;
        lock (_cursorColors)
        {
            var taken = _cursorColors.Where(kv => kv.Key != viewerId).Select(kv => kv.Value).ToHashSet();
            if (wanted is { } w && w < CursorPaletteSize && !taken.Contains(w)) pick = w;
            else if (wanted is null && _cursorColors.TryGetValue(viewerId, out var existing)) pick = existing;
            else
            {
                pick = 0;
                for (byte i = 0; i < CursorPaletteSize; i++) if (!taken.Contains(i)) { pick = i; break; }
            }
            _cursorColors[viewerId] = pick;
        }
        Broadcaster.SendTo(viewerId, new[] { StreamMessages.CursorColorAssigned, pick });
        BroadcastColorRoster();
    }

    private void BroadcastColorRoster()
    {
        ushort mask = 0;
        foreach (var c in _cursorColors.Values) if (c < CursorPaletteSize) mask |= (ushort)(1 << c);
        var msg = new byte[3];
        msg[0] = StreamMessages.CursorColorRoster;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(msg.AsSpan(1), mask);
        Broadcaster.Broadcast(msg);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        try { _publicWatch?.AttachSource(null); } catch { }
        try { _capture.Dispose(); } catch { }
        try { _encoder.Dispose(); } catch { }
        try { InputService?.Dispose(); } catch { }
        Broadcaster.Dispose();
        AppLogger.Info("FLStudioHost", "Host pipeline stopped.");
    }
}
