using System.Collections.Concurrent;
using ElteVo.Services.PluginBridge;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Network;
using FendeNor.Engine.Services;

namespace ElteVo.Services.Voice;

/// <summary>
/// Top-level orchestrator. Owns the lifecycle of capture + encode + send (host→viewers)
/// and receive + decode + push (viewer→host) flows.
///
/// Slot mapping:
///   slot ∈ [0..3] ⇒ instanceId = SlotToInstance[slot]
///   slot 0 is the local user's reserved slot.
///
/// Threading:
///   * Capture callback only enqueues frames into the send queue.
///   * Encoding + network send run on a dedicated sender thread; the send is
///     fire-and-forget via SendVoiceAsync.
///   * Decoder + bridge push happen on the thread raising ViewerVoiceReceived,
///     under a per-viewer lock.
///   * UserId ⇒ slot mapping is a volatile-published immutable swap.
/// </summary>
public sealed class VoiceManager
{
    public static VoiceManager Instance { get; } = new();

    /// <summary>Host reserves slot 0 for the local user. Guests fill 1..3.</summary>
    public const int SelfSlotIndex = 0;

    private readonly VoiceCaptureService _capture = new();
    private readonly VoiceOutputService _localMonitor = new();
    private VoiceSettings _settings = VoiceSettings.Load();

    /// <summary>Capture service singleton — exposed so the control panel can wire UI + meters.</summary>
    public VoiceCaptureService Capture => _capture;

    /// <summary>Local-monitor output service. Hear your own mic.</summary>
    public VoiceOutputService LocalMonitor => _localMonitor;

    /// <summary>Settings persisted across launches (devices, gain, quality).</summary>
    public VoiceSettings Settings => _settings;
    public bool SettingsMicEnabled => _settings.MicEnabled;

    /// <summary>Per-slot speaking state (for UI dots).</summary>
    public event Action<int, bool>? SlotSpeakingChanged;
    /// <summary>Local mic input level for VU meter (0..1 peak).</summary>
    public event Action<float>? LocalLevelChanged;

    // Per-slot instance ids.
    private readonly ConcurrentDictionary<int, string?> _slotToInstance = new();
    // viewerId ⇒ slotIndex. Volatile so the receive thread reads consistent snapshots
    // while the UI thread swaps the dictionary atomically.
    private volatile ConcurrentDictionary<string, int> _userIdToSlot = new(StringComparer.OrdinalIgnoreCase);

    // Decoder per viewer.
    private readonly OpusVoiceEncoder _encoder = new();
    private readonly ConcurrentDictionary<string, OpusVoiceDecoder> _decoders = new(StringComparer.OrdinalIgnoreCase);

    // Sequence bookkeeping for PLC.
    private readonly ConcurrentDictionary<string, VoiceRxState> _rxState = new(StringComparer.OrdinalIgnoreCase);
    private sealed class VoiceRxState
    {
        public int LastSeq = -1;
        public int LastFrameMs = 20;
    }

    private volatile StreamViewer? _viewerTransport;
    private FLStudioHostService? _hostService;
    private int _frameMs = 20;

    /// <summary>
    /// When true, captured mic frames are also pushed out through LocalMonitor
    /// so the local user hears their own microphone. Off by default.
    /// </summary>
    private volatile bool _selfMonitor;
    public bool SelfMonitorEnabled
    {
        get => _selfMonitor;
        set
        {
            if (_selfMonitor == value) return;
            _selfMonitor = value;
            // The monitor is started or stopped with the saved output device, so turning it on
            // uses the device chosen last.
            try { LocalMonitor.SetEnabled(value, Settings.OutputDeviceName); }
            catch { }
            try { SelfMonitorChanged?.Invoke(this, value); } catch { }
        }
    }

    public event EventHandler<bool>? SelfMonitorChanged;

    /// <summary>
    /// Tx send queue. The capture callback fires on NAudio's WASAPI thread and
    /// must only enqueue — encoding + network send happen on a dedicated
    /// "voice sender" thread so a slow Opus encode or a backed-up pipe write
    /// never starves the capture loop.
    ///
    /// Bounded to 3 frames (~60ms at 20ms frames). When it overflows we drop
    /// the OLDEST frame (the tail of queued audio) in favour of the newest —
    /// real-time voice prioritises latency over every intermediate sample.
    /// </summary>
    private const int SendQueueCapacity = 3;
    /// <summary>
    /// The bound of 3 is what makes TryAdd fail in OnLocalFrameCaptured, which triggers the
    /// drop-oldest path.
    /// </summary>
    private readonly BlockingCollection<float[]> _sendQueue = new(new ConcurrentQueue<float[]>(), SendQueueCapacity);
    private Thread? _senderThread;
    private CancellationTokenSource? _senderCts;

    private void StartSenderThread()
    {
        if (_senderThread != null) return;
        _senderCts = new CancellationTokenSource();
        _senderThread = new Thread(SenderLoop)
        {
            IsBackground = true,
            Name = "ElteVo.VoiceSender",
            Priority = ThreadPriority.Normal,
        };
        _senderThread.Start();
    }

    private void SenderLoop()
    {
        // The token is read once at thread start; _senderCts is set before Start, so it is never
        // null here.
        var token = _senderCts!.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                float[]? pcm;
                try
                {
                    pcm = _sendQueue.Take(token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (pcm == null) continue;
                // Frames still queued when the mic is off are thrown away here rather than sent.
                if (!_settings.MicEnabled) continue;
                // Respect PTT wiring: if PTT is set, only move frames while the
                // capture source is actually gated open.
                if (_settings.PushToTalk && !_capture.IsRunning) continue;

                // The bridge receives the local mic on slot 0's instance before any network send,
                // so this still happens when no viewer transport is bound.
                var iid = GetSlotInstance(SelfSlotIndex);
                try
                {
                    PluginBridgeServer.Instance.SendAudio(iid!, pcm.AsSpan(), 48000, 1, pcm.Length);
                }
                catch { }

                if (_selfMonitor)
                {
                    try { LocalMonitor.Push(pcm, pcm.Length); }
                    catch { }
                }

                var viewer = _viewerTransport;
                if (viewer == null) continue;
                try
                {
                    var packet = _encoder.EncodeAlloc(pcm.AsSpan());
                    // An empty packet means nothing to send for this frame; it is skipped, not
                    // sent as an empty payload.
                    if (packet.Length == 0) continue;
                    // The send is not awaited so a slow network write never holds up the next
                    // frame; faults in the returned task go unobserved here.
                    _ = viewer.SendVoiceAsync(packet, _frameMs);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Voice", $"Sender loop crashed: {ex.Message}");
        }
    }

    public VoiceManager()
    {
        _capture.FrameCaptured += OnLocalFrameCaptured;
        _capture.SpeakingChanged += speaking =>
        {
            try { SlotSpeakingChanged?.Invoke(SelfSlotIndex, speaking); }
            catch { }
        };
        _capture.LevelChanged += lv =>
        {
            try { LocalLevelChanged?.Invoke(lv); }
            catch { }
        };
        // The sender thread starts in the constructor, so it runs for the whole lifetime of the
        // singleton.
        StartSenderThread();
    }

    public void BindViewerTransport(StreamViewer viewer)
    {
        _viewerTransport = viewer;
    }

    public void BindHostService(FLStudioHostService host)
    {
        // Unsubscribing the old host first stops packets from being decoded twice after a rebind.
        if (_hostService != null)
        {
            try { _hostService.ViewerVoiceReceived -= OnViewerVoiceReceived; }
            catch { }
        }
        _hostService = host;
        if (host != null)
            host.ViewerVoiceReceived += OnViewerVoiceReceived;
    }

    public void SetSlotInstance(int slotIndex, string instanceId)
    {
        // Only slots 0 to 3 are valid; other indexes are ignored without error.
        if (slotIndex < 0 || slotIndex > 3) return;
        _slotToInstance[slotIndex] = instanceId;
    }

    public string? GetSlotInstance(int slotIndex) =>
        _slotToInstance.TryGetValue(slotIndex, out var v) ? v : null;

    public void UpdateSlotUserMap(IReadOnlyList<string?> slotUserIds)
    {
        var newMap = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // At most four slots are mapped; extra entries are ignored. If a user id appears twice,
        // the later slot wins.
        for (int i = 0; i < slotUserIds.Count && i < 4; i++)
        {
            var uid = slotUserIds[i];
            if (!string.IsNullOrEmpty(uid)) newMap[uid] = i;
        }
        // A whole new dictionary is published with one volatile write, so readers see either the
        // old map or the new one, never a mix.
        _userIdToSlot = newMap;
    }

    public int? SlotForUserId(string userId) =>
        _userIdToSlot.TryGetValue(userId, out var slot) ? slot : (int?)null;

    public void SetMicEnabled(bool enabled)
    {
        _capture.SetEnabled(enabled);
        _settings.MicEnabled = enabled;
        _settings.Save();
        // Drain any queued frames so we don't ship a burst of stale audio
        // the instant the user flips back the mic on.
        if (!enabled)
        {
            // TryTake never blocks, so this empties only what is queued right now.
            while (_sendQueue.TryTake(out _)) { }
        }
    }

    public void SetInputDevice(string? name)
    {
        _capture.SetInputDevice(name);
        _settings.InputDeviceName = name;
        _settings.Save();
    }

    public void SetInputGain(float gain)
    {
        _capture.SetInputGain(gain);
        _settings.InputGain = gain;
        _settings.Save();
    }

    public void SetPushToTalk(bool ptt)
    {
        _capture.SetPushToTalk(ptt);
        _settings.PushToTalk = ptt;
        _settings.Save();
    }

    public void SetQualityPreset(int kbps, int frameMs)
    {
        // The preset is given in kbps and the encoder takes bits per second: 48 becomes 48000.
        _encoder.Bitrate = kbps * 1000;
        _frameMs = frameMs;
        try { _capture.SetFrameDurationMs(frameMs); }
        catch { }
        _settings.QualityBitrateKbps = kbps;
        _settings.QualityFrameMs = frameMs;
        _settings.Save();
    }

    /// <summary>
    /// Toggle the RNNoise ML denoiser on the capture chain. Takes effect on the
    /// next capture frame. Disable for a completely unprocessed mic path.
    /// </summary>
    public void SetNoiseSuppression(bool enabled)
    {
        _capture.SetNoiseSuppression(enabled);
        _settings.NoiseSuppression = enabled;
        _settings.Save();
    }

    /// <summary>Toggle the aggressive dynamics compressor.</summary>
    public void SetCompressor(bool enabled)
    {
        _capture.SetCompressor(enabled);
        _settings.Compressor = enabled;
        _settings.Save();
    }

    /// <summary>Persisted output / monitor device name (paired with Settings.OutputDeviceName).</summary>
    public string? OutputDeviceName => Settings.OutputDeviceName;

    /// <summary>Fires after SetOutputDevice succeeds. UI can listen to keep dropdown in sync.</summary>
    public event Action<string?>? OutputDeviceChanged;

    /// <summary>
    /// Switch the output device — affects LocalMonitor (self-hear).
    /// Persisted; null name = default device.
    /// </summary>
    public void SetOutputDevice(string? name)
    {
        _settings.OutputDeviceName = name;
        _settings.Save();
        try { LocalMonitor.SetDevice(name); }
        catch { }
        try { OutputDeviceChanged?.Invoke(name); } catch { }
    }

    /// <summary>Apply all persisted settings once at app start.</summary>
    public void ApplyPersistedSettings()
    {
        try
        {
            // An empty saved name leaves the capture service on its current device instead of
            // forcing a lookup.
            if (!string.IsNullOrEmpty(Settings.InputDeviceName))
                _capture.SetInputDevice(Settings.InputDeviceName);
            _capture.SetInputGain(Settings.InputGain);
            _capture.SetPushToTalk(Settings.PushToTalk);
            _capture.SetNoiseSuppression(Settings.NoiseSuppression);
            _capture.SetCompressor(Settings.Compressor);
            _capture.SetFrameDurationMs(Settings.QualityFrameMs);
            _encoder.Bitrate = Settings.QualityBitrateKbps * 1000;
            _frameMs = Settings.QualityFrameMs;
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[VoiceManager] ApplyPersistedSettings failed: {ex.Message}");
        }
    }

    private void OnLocalFrameCaptured(float[] pcmMono48k)
    {
        // Non-blocking enqueue. If the sender is lagging, drop the OLDEST
        // queued frame (the one with the most stale audio) so the newest
        // voice wins — matching real-time conference semantics where latency
        // matters far more than perfect sample continuity.
        if (!_sendQueue.TryAdd(pcmMono48k))
        {
            // Overflow — pop one old frame and retry once. Counts as a drop
            // for telemetry purposes (the receiver will PLC across the gap).
            try { _viewerTransport?.NoteVoiceFrameDropped(); }
            catch { }
            try
            {
                // One oldest frame is removed to make room. The retry can still fail if the sender
                // raced in, in which case the new frame is lost.
                if (_sendQueue.TryTake(out _)) { }
            }
            catch { }
            _sendQueue.TryAdd(pcmMono48k);
        }
    }

    /// <summary>
    /// Inbound voice handler — invoked by the host service for each viewer
    /// voice packet. Decodes participant audio and feeds it straight to the
    /// plugin bridge.
    /// </summary>
    private void OnViewerVoiceReceived(string viewerId, byte[] opus, int frameMs, byte seq, byte[]? prevOpus)
    {
        // Packets from a viewer with no slot in the current user map are ignored, so no decoder or
        // receive state is created for them.
        if (!_userIdToSlot.TryGetValue(viewerId, out var slot)) return;
        var rx = _rxState.GetOrAdd(viewerId, _ => new VoiceRxState());
        // Locking on the per-viewer state serialises decode for one viewer, so the sequence check
        // and the decoder state always move together; different viewers decode in parallel.
        lock (rx)
        {
            OnViewerVoiceReceivedLocked(viewerId, slot, rx, opus, frameMs, seq, prevOpus);
        }
    }

    /// <summary>The actual decode/PLC work, run under the per-viewer lock.</summary>
    private void OnViewerVoiceReceivedLocked(
        string viewerId, int slot, VoiceRxState rx, byte[] opus, int frameMs, byte seq, byte[]? prevOpus)
    {
        var decoder = _decoders.GetOrAdd(viewerId, _ => new OpusVoiceDecoder());
        // If the viewer changed its frame duration mid-stream, the decoder state
        // is stale — reinit to be safe.
        if (rx.LastFrameMs > 0 && frameMs != rx.LastFrameMs)
        {
            decoder = new OpusVoiceDecoder();
            _decoders[viewerId] = decoder;
        }

        int frameSamples = 48000 * Math.Max(frameMs, 1) / 1000;
        var iid = GetSlotInstance(slot);

        // Sequence-gap concealment: number of frames missing between the last
        // accepted packet and this one.
        int gapFrames;
        if (rx.LastSeq < 0) gapFrames = 0;
        else
        {
            // Sequence numbers are one byte and wrap, so the difference is taken mod 256. Example:
            // last 254, now 1 gives (1 - 254) & 0xFF = 3, meaning two frames lost.
            int dSeq = (seq - rx.LastSeq) & 0xFF;
            if (dSeq == 0) return; // duplicate
            // A difference over 128 is read as a packet older than the last one accepted; it is
            // dropped and does not move LastSeq back.
            if (dSeq > 128) return; // reordered/late — drop
            gapFrames = dSeq - 1;
        }

        if (gapFrames == 1)
        {
            // Single lost frame, sized by the previous packet's duration:
            // decode the carried previous frame if the sender included one,
            // otherwise recover it via Opus in-band FEC from this packet,
            // otherwise fall back to PLC.
            int lostSamples = 48000 * Math.Max(rx.LastFrameMs > 0 ? rx.LastFrameMs : frameMs, 1) / 1000;
            // 48000 * 60 / 1000 = 2880 samples, enough for a 60 ms frame at 48 kHz. Rent may hand
            // back a larger array, so only the returned sample count is forwarded.
            var fec = System.Buffers.ArrayPool<float>.Shared.Rent(48000 * 60 / 1000);
            try
            {
                int samples = 0;
                if (prevOpus is { Length: > 0 })
                    samples = decoder.Decode(prevOpus, fec);
                if (samples <= 0) samples = decoder.DecodeFec(opus, lostSamples, fec);
                if (samples <= 0) samples = decoder.DecodePlc(lostSamples, fec);
                if (samples > 0) ForwardDecodedAudio(iid!, slot, fec, samples);
            }
            catch { }
            finally { System.Buffers.ArrayPool<float>.Shared.Return(fec); }
        }
        else if (gapFrames > 1)
        {
            // Longer gap: up to 8 concealment frames at this packet's frame size.
            int plcFrames = Math.Min(gapFrames, 8); // cap at 8 PLC frames
            var plc = System.Buffers.ArrayPool<float>.Shared.Rent(48000 * 60 / 1000);
            try
            {
                for (int i = 0; i < plcFrames; i++)
                {
                    // On the LAST concealment frame, decode the carried previous
                    // frame (not PLC) when it is available and the whole gap is covered.
                    int samples = 0;
                    // The carried previous frame is the one just before this packet. It is only
                    // placed last when the cap did not cut the gap, so it stays next to the
                    // current frame.
                    if (i == plcFrames - 1 && gapFrames == plcFrames && prevOpus is { Length: > 0 })
                    {
                        samples = decoder.Decode(prevOpus, plc);
                    }
                    if (samples <= 0) samples = decoder.DecodePlc(frameSamples, plc);
                    if (samples > 0) ForwardDecodedAudio(iid!, slot, plc, samples);
                }
            }
            catch { }
            finally { System.Buffers.ArrayPool<float>.Shared.Return(plc); }
        }

        var frameBuf = System.Buffers.ArrayPool<float>.Shared.Rent(48000 * 60 / 1000);
        try
        {
            int n = decoder.Decode(opus, frameBuf);
            if (n > 0)
            {
                ForwardDecodedAudio(iid!, slot, frameBuf, n);
                float peak = 0f;
                for (int i = 0; i < n; i++)
                {
                    float s = frameBuf[i];
                    // This sums squares, so the test below is RMS, not peak. Example: a steady
                    // 0.02 amplitude gives an RMS of 0.02, above 0.012, so the slot counts as
                    // speaking.
                    peak += s * s;
                }
                bool speaking = MathF.Sqrt(peak / n) > 0.012f;
                try { SlotSpeakingChanged?.Invoke(slot, speaking); } catch { }
            }
        }
        catch { }
        finally
        {
            System.Buffers.ArrayPool<float>.Shared.Return(frameBuf);
        }
        // LastSeq and LastFrameMs only move after a packet is accepted; duplicates and late
        // packets return earlier and leave them alone.
        rx.LastSeq = seq;
        rx.LastFrameMs = frameMs;
    }

    /// <summary>
    /// Push one decoded participant frame through the bridge pipe so it appears
    /// as a native FL input bus.
    /// </summary>
    private void ForwardDecodedAudio(string instanceId, int slot, float[] pcm, int sampleCount)
    {
        try
        {
            PluginBridgeServer.Instance.SendAudio(
                instanceId, new ReadOnlySpan<float>(pcm, 0, sampleCount),
                48000, 1, sampleCount);
        }
        catch { }
    }
}
