using System.Collections.Concurrent;
using ElteVo.Services.PluginBridge;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Network;
using FendeNor.Engine.Services;

namespace ElteVo.Services.Voice;

/// <summary>
/// Top-level orchestrator. Owns the lifecycle of capture + encode + send (viewer→host over the
/// viewer link, host→viewers through the broadcaster) and receive + decode + push flows (into the
/// plug-in bridge slot and the local speakers). Also keeps the user's voice state: mic, deafen,
/// per-user mutes (for me / for everyone), the voice changer (Pro) and the mic self-test.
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
    /// <summary>Speaking state per user id (the local user included), raised when it changes.</summary>
    public event Action<string, bool>? UserSpeakingChanged;
    public event Action<bool>? MicEnabledChanged;
    public event Action<bool>? DeafenedChanged;
    public event Action<string>? VoiceEffectChanged;
    /// <summary>A user's mute (for me or for everyone) changed; the argument is the user id.</summary>
    public event Action<string>? UserMuteChanged;

    /// <summary>Signed-in user's id: the speaker id of this client's own voice.</summary>
    public string LocalUserId { get; set; } = "";

    public bool MicEnabled => _settings.MicEnabled;

    private volatile bool _deafened;
    /// <summary>Deafened: nobody is played on this machine's speakers, and the mic is not sent.</summary>
    public bool Deafened
    {
        get => _deafened;
        set
        {
            if (_deafened == value) return;
            _deafened = value;
            // Undeafened while the mic still hears speech: shown speaking again at once.
            RefreshLocalSpeaking();
            try { DeafenedChanged?.Invoke(value); } catch { }
        }
    }

    /// <summary>The voice changer is a Pro feature; Free users only get "none".</summary>
    public static bool VoiceEffectsUnlocked =>
        global::ElteVo.Program.CurrentUser?.HasActiveProSubscription() == true;

    /// <summary>
    /// The voice changer effect applied to the outgoing mic. Without Pro it reads "none" and a
    /// pick of anything else is refused; unknown ids are refused as well.
    /// </summary>
    public string VoiceEffectId
    {
        get => VoiceEffectsUnlocked && VoiceEffects.IsKnown(_settings.VoiceEffectId) ? _settings.VoiceEffectId : VoiceEffects.NoneId;
        set
        {
            if (!VoiceEffects.IsKnown(value)) return;
            if (value != VoiceEffects.NoneId && !VoiceEffectsUnlocked) return;
            if (value == VoiceEffectId && value == _settings.VoiceEffectId) return;
            _settings.VoiceEffectId = value;
            _settings.Save();
            try { VoiceEffectChanged?.Invoke(value); } catch { }
        }
    }

    private readonly VoiceEffects.State _effectState = new();

    private volatile bool _selfTest;
    /// <summary>
    /// Mic self-test: the mic runs (even while muted) and is played back to this user with the
    /// effect applied; nothing is sent to anyone while it runs.
    /// </summary>
    public bool SelfTestActive
    {
        get => _selfTest;
        set
        {
            if (_selfTest == value) return;
            _selfTest = value;
            _capture.SetEnabled(value || _settings.MicEnabled);
            UpdateLocalMonitor();
        }
    }

    /// <summary>How far the mic compressor is pulling the voice down right now, in dB.</summary>
    public float CompressorGainReductionDb => _capture.CompressorGainReductionDb;

    // Per-user mutes. "For me": not played or bridged here. "For everyone" (host only): the host
    // neither plays nor relays that user's voice to the others.
    private readonly ConcurrentDictionary<string, byte> _mutedLocally = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _sessionMuted = new(StringComparer.Ordinal);

    public bool IsUserMutedLocally(string userId) => !string.IsNullOrEmpty(userId) && _mutedLocally.ContainsKey(userId);
    public bool IsUserSessionMuted(string userId) => !string.IsNullOrEmpty(userId) && _sessionMuted.ContainsKey(userId);

    public void SetUserMutedLocally(string userId, bool muted)
    {
        if (string.IsNullOrEmpty(userId) || userId == LocalUserId) return;
        bool changed = muted ? _mutedLocally.TryAdd(userId, 0) : _mutedLocally.TryRemove(userId, out _);
        if (!changed) return;
        if (muted) RaiseUserSpeaking(userId, false);
        try { UserMuteChanged?.Invoke(userId); } catch { }
    }

    /// <summary>Host only: mutes a participant for the whole session. Ignored while not hosting.</summary>
    public void SetUserSessionMuted(string userId, bool muted)
    {
        if (string.IsNullOrEmpty(userId) || userId == LocalUserId || _hostService == null) return;
        bool changed = muted ? _sessionMuted.TryAdd(userId, 0) : _sessionMuted.TryRemove(userId, out _);
        if (!changed) return;
        if (muted) RaiseUserSpeaking(userId, false);
        try { UserMuteChanged?.Invoke(userId); } catch { }
    }

    // Last speaking state per user, so the event fires on changes only.
    private readonly ConcurrentDictionary<string, bool> _speaking = new(StringComparer.Ordinal);

    private void RaiseUserSpeaking(string userId, bool speaking)
    {
        if (string.IsNullOrEmpty(userId)) return;
        bool was = _speaking.TryGetValue(userId, out var w) && w;
        if (was == speaking) return;
        _speaking[userId] = speaking;
        try { UserSpeakingChanged?.Invoke(userId, speaking); } catch { }
    }

    private void RaiseLocalSpeaking(bool speaking)
    {
        try { SlotSpeakingChanged?.Invoke(SelfSlotIndex, speaking); } catch { }
        RaiseUserSpeaking(LocalUserId, speaking);
    }

    /// <summary>Shows the local user speaking when the mic is on, hears speech, and is neither deafened nor in self-test.</summary>
    private void RefreshLocalSpeaking() => RaiseLocalSpeaking(_capture.IsSpeaking && _settings.MicEnabled && !_deafened && !_selfTest);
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
        public long LastHeardMs;
    }

    // A speaker who mutes, deafens or leaves just stops sending, so one not heard for this long is
    // shown as no longer speaking.
    private const int SpeakingHoldMs = 400;
    private readonly System.Threading.Timer _speakingExpiry;

    private void ExpireSilentSpeakers()
    {
        long now = Environment.TickCount64;
        foreach (var (id, rx) in _rxState)
            // Under the speaker's lock, so a packet arriving now cannot be undone by a stale "silent".
            lock (rx)
            {
                if (now - rx.LastHeardMs <= SpeakingHoldMs) continue;
                if (!_speaking.TryGetValue(id, out var on) || !on) continue;
                if (SlotForUserId(id) is int slot)
                    try { SlotSpeakingChanged?.Invoke(slot, false); } catch { }
                RaiseUserSpeaking(id, false);
            }
    }

    private volatile StreamViewer? _viewerTransport;
    private volatile FLStudioHostService? _hostService;
    private int _frameMs = 20;
    private byte _hostVoiceSeq;

    // Speakers: one output per remote speaker (the system mixes them).
    private readonly ConcurrentDictionary<string, VoiceOutputService> _playback = new(StringComparer.Ordinal);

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
            UpdateLocalMonitor();
            try { SelfMonitorChanged?.Invoke(this, value); } catch { }
        }
    }

    private void UpdateLocalMonitor()
    {
        // The monitor is started or stopped with the saved output device, so turning it on
        // uses the device chosen last.
        try { LocalMonitor.SetEnabled(_selfMonitor || _selfTest, Settings.OutputDeviceName); }
        catch { }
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
                bool selfTest = _selfTest;
                // Frames still queued when the mic is off (or the user is deafened) are thrown
                // away here rather than sent; the self-test still hears them.
                if (!selfTest && (!_settings.MicEnabled || _deafened)) continue;
                // Respect PTT wiring: if PTT is set, only move frames while the
                // capture source is actually gated open.
                if (_settings.PushToTalk && !_capture.IsRunning) continue;

                var effect = VoiceEffectId;
                if (effect != VoiceEffects.NoneId)
                {
                    try { VoiceEffects.Apply(effect, _effectState, pcm, pcm.Length); }
                    catch { }
                }

                if (_selfMonitor || selfTest)
                {
                    try { LocalMonitor.Push(pcm, pcm.Length); }
                    catch { }
                }
                // Nobody else hears the self-test.
                if (selfTest) continue;

                // The bridge receives the local mic on slot 0's instance before any network send,
                // so this still happens when no viewer transport is bound.
                var iid = GetSlotInstance(SelfSlotIndex);
                try
                {
                    PluginBridgeServer.Instance.SendAudio(iid, pcm.AsSpan(), 48000, 1, pcm.Length);
                }
                catch { }

                var viewer = _viewerTransport;
                var host = _hostService;
                if (viewer == null && host == null) continue;
                try
                {
                    var packet = _encoder.EncodeAlloc(pcm.AsSpan());
                    // An empty packet means nothing to send for this frame; it is skipped, not
                    // sent as an empty payload.
                    if (packet.Length == 0) continue;
                    // The label is the frame's real length (capture may still run at its own
                    // default size before the persisted preset is applied).
                    int frameMs = pcm.Length * 1000 / 48000;
                    // The send is not awaited so a slow network write never holds up the next
                    // frame; faults in the returned task go unobserved here.
                    if (viewer != null) _ = viewer.SendVoiceAsync(packet, frameMs);
                    // Hosting: everyone watching hears the host.
                    host?.BroadcastVoice(LocalUserId, packet, frameMs, _hostVoiceSeq++);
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
        // A muted or deafened user is never shown speaking.
        _capture.SpeakingChanged += speaking =>
            RaiseLocalSpeaking(speaking && _settings.MicEnabled && !_deafened && !_selfTest);
        _capture.LevelChanged += lv =>
        {
            try { LocalLevelChanged?.Invoke(lv); }
            catch { }
        };
        // The sender thread starts in the constructor, so it runs for the whole lifetime of the
        // singleton.
        StartSenderThread();
        _speakingExpiry = new System.Threading.Timer(_ => ExpireSilentSpeakers(), null, 200, 200);
    }

    /// <summary>
    /// Binds the viewer link (full viewer or background voice link) that carries this user's mic
    /// to the host and everyone else's voice back; null unbinds it.
    /// </summary>
    public void BindViewerTransport(StreamViewer? viewer)
    {
        var old = _viewerTransport;
        if (ReferenceEquals(old, viewer)) return;
        if (old != null)
        {
            try { old.VoiceReceived -= OnSpeakerVoiceReceived; }
            catch { }
        }
        _viewerTransport = viewer;
        if (viewer != null)
            viewer.VoiceReceived += OnSpeakerVoiceReceived;
    }

    public void BindHostService(FLStudioHostService? host)
    {
        if (ReferenceEquals(_hostService, host)) return;
        // Unsubscribing the old host first stops packets from being decoded twice after a rebind.
        if (_hostService != null)
        {
            try { _hostService.ViewerVoiceReceived -= OnViewerVoiceReceived; }
            catch { }
            try { _hostService.IsViewerVoiceMuted = null; }
            catch { }
        }
        _hostService = host;
        if (host != null)
        {
            host.ViewerVoiceReceived += OnViewerVoiceReceived;
            // Session-wide mutes are enforced where all voice passes: the host's relay.
            host.IsViewerVoiceMuted = IsUserSessionMuted;
        }
        else if (!_sessionMuted.IsEmpty)
        {
            var ids = _sessionMuted.Keys.ToList();
            _sessionMuted.Clear();
            foreach (var id in ids)
                try { UserMuteChanged?.Invoke(id); } catch { }
        }
    }

    public void SetSlotInstance(int slotIndex, string? instanceId)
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
        bool changed = _settings.MicEnabled != enabled;
        _capture.SetEnabled(enabled || _selfTest);
        _settings.MicEnabled = enabled;
        _settings.Save();
        // A quick off/on can leave the capture running (the worker sees only the last toggle), so
        // turning the mic back on shows speech it already hears.
        RefreshLocalSpeaking();
        if (changed)
        {
            try { MicEnabledChanged?.Invoke(enabled); } catch { }
        }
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
        foreach (var output in _playback.Values)
        {
            try { output.SetDevice(name); }
            catch { }
        }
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
            // A mic saved as on starts capturing at sign-in.
            _capture.SetEnabled(Settings.MicEnabled || _selfTest);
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
    /// voice packet. Decodes participant audio and feeds it to the plugin
    /// bridge slot and the host's speakers.
    /// </summary>
    private void OnViewerVoiceReceived(string viewerId, byte[] opus, int frameMs, byte seq, byte[]? prevOpus)
        => ReceiveVoice(viewerId, opus, frameMs, seq, prevOpus);

    /// <summary>Viewer side: the host's voice, or another viewer's relayed by the host.</summary>
    private void OnSpeakerVoiceReceived(string speakerId, byte[] opus, int frameMs, byte seq)
        => ReceiveVoice(speakerId, opus, frameMs, seq, null);

    private void ReceiveVoice(string speakerId, byte[] opus, int frameMs, byte seq, byte[]? prevOpus)
    {
        if (string.IsNullOrEmpty(speakerId) || opus == null || opus.Length == 0) return;
        if (speakerId == LocalUserId) return;
        // Muted users are not decoded at all: not heard, not bridged, not shown speaking.
        if (IsUserMutedLocally(speakerId) || IsUserSessionMuted(speakerId)) return;
        // A speaker with no slot in the current user map is still heard; only the bridge needs a slot.
        int slot = _userIdToSlot.TryGetValue(speakerId, out var s) ? s : -1;
        var rx = _rxState.GetOrAdd(speakerId, _ => new VoiceRxState());
        // Locking on the per-viewer state serialises decode for one viewer, so the sequence check
        // and the decoder state always move together; different viewers decode in parallel.
        lock (rx)
        {
            rx.LastHeardMs = Environment.TickCount64;
            OnViewerVoiceReceivedLocked(speakerId, slot, rx, opus, frameMs, seq, prevOpus);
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
        var iid = slot >= 0 ? GetSlotInstance(slot) : null;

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
                if (samples > 0) ForwardDecodedAudio(viewerId, iid, fec, samples);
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
                    if (samples > 0) ForwardDecodedAudio(viewerId, iid, plc, samples);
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
                ForwardDecodedAudio(viewerId, iid, frameBuf, n);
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
                if (slot >= 0)
                {
                    try { SlotSpeakingChanged?.Invoke(slot, speaking); } catch { }
                }
                RaiseUserSpeaking(viewerId, speaking);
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
    /// as a native FL input bus, and to the speakers unless deafened.
    /// </summary>
    private void ForwardDecodedAudio(string speakerId, string? instanceId, float[] pcm, int sampleCount)
    {
        if (!string.IsNullOrEmpty(instanceId))
        {
            try
            {
                PluginBridgeServer.Instance.SendAudio(
                    instanceId, new ReadOnlySpan<float>(pcm, 0, sampleCount),
                    48000, 1, sampleCount);
            }
            catch { }
        }
        if (_deafened) return;
        try
        {
            var output = _playback.GetOrAdd(speakerId, _ =>
            {
                var o = new VoiceOutputService();
                o.SetEnabled(true, Settings.OutputDeviceName);
                return o;
            });
            output.Push(pcm, sampleCount);
        }
        catch { }
    }
}
