using System.Collections.Concurrent;
using ArmDot.Client;
using FendeNor.Engine.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ElteVo.Services.Voice;

/// <summary>
/// Microphone capture for voice. Prefers WASAPI (native device rate, then
/// resampled) and falls back to WinMM (opened at 48 kHz mono) when the device
/// is locked/exclusive (e.g. by FL Studio's ASIO driver). Frames are
/// RMS-gated for VAD / talking indicator and emitted at 48 kHz regardless
/// of the underlying device rate - the resampler is physically *here*, not
/// in the sender, so FrameCaptured always sees frames of the configured
/// duration at 48 kHz.
/// </summary>
[HideStrings]
[ObfuscateControlFlow]
public sealed class VoiceCaptureService : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 1;
    private readonly object _gate = new();
    private NAudio.Wave.IWaveIn? _capture;
    private string? _deviceName;
    private int _frameMs = 10;          // target emitted frame duration; 10 ms default
    private bool _pushToTalk;
    private bool _pttHeld;
    private bool _enabled;
    private float _gain = 1f;
    private int _deviceChannels = 1;
    private int _deviceRate = SampleRate;

    // Capture-side resampler. WASAPI may hand us frames at an arbitrary rate
    // (44.1 / 48 / 96 kHz, etc.); we need a uniform 48 kHz out to the encoder.
    private BufferedWaveProvider? _capturedBuffer;
    private ISampleProvider? _resampler;
    private float[] _accumulator = new float[SampleRate * 40 / 1000]; // preallocate for 40 ms, grown on demand
    private int _accumulatorFill;

    // VAD
    private const float VadOnThreshold = 0.012f;
    private const float VadOffThreshold = 0.006f;
    private DateTime _lastAboveUtc = DateTime.MinValue;
    private bool _isSpeaking;

    // Level reporting. Peak |x| across the frames since the last emit, throttled
    // to ~15 Hz. Pushed to LevelChanged regardless of PTT state so the UI
    // can show "input is live" while the user is calibrating the mic.
    private DateTime _lastLevelEmitUtc = DateTime.MinValue;
    private float _peakBetweenEmits;

    // Capture diagnostics: total bytes + inter-frame peak since last stats line.
    // Logged every 2 s so a healthy mic produces a steady rate the user can eyeball.
    private DateTime _lastStatsLogUtc = DateTime.MinValue;
    private long _bytesSinceStats;
    private int _callbacksSinceStats;
    private float _peakSinceStats;

    // Starvation detection. WASAPI shared-mode will sometimes start cleanly
    // but never deliver data when another app holds the device exclusively
    // (FL Studio's ASIO driver, OBS, etc). `_captureGotData` flips true the
    // first time DataAvailable fires with bytes; `_starvationWatchdog` checks
    // it 1.5 s after start and falls back to WinMM if still false.
    // `_pastFirstCallback` skips the initial WASAPI prime buffer so the
    // rate/channel/bit-depth/peak work in OnWasapiData doesn't run on it.
    private bool _captureGotData;
    private bool _pastFirstCallback;
    private DateTime _captureStartedUtc = DateTime.MinValue;
    private bool _triedWinMmFallback;
    private bool _usingWinMm;
    private Timer? _starvationWatchdog;

    // Serializes ALL WASAPI lifecycle ops (start/stop/rebuild) on one STA worker
    // thread so they never block the caller. Completed on Dispose.
    private readonly BlockingCollection<Action> _wasapiQueue = new();
    private Thread? _wasapiThread;
    private void EnsureWasapiThread()
    {
        if (_wasapiThread != null) return;
        _wasapiThread = new Thread(() =>
        {
            foreach (var action in _wasapiQueue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { AppLogger.Warn("Voice", $"WASAPI worker action threw: {ex.GetType().Name}: {ex.Message}"); }
            }
        }) { IsBackground = true, Name = "ElteVo.WasapiLifecycle" };
        // WASAPI COM objects are created and released on this one STA thread; the apartment has to
        // be set before Start.
        if (OperatingSystem.IsWindows()) _wasapiThread.SetApartmentState(ApartmentState.STA);
        _wasapiThread.Start();
    }



    public event Action<float[]>? FrameCaptured;
    public event Action<bool>? SpeakingChanged;

    /// <summary>
    /// Fires at ~15 Hz with the input peak (0..1, linear). Used by
    /// the UI to color a mic level bar so the user can verify their device
    /// is picking them up. Independent of <see cref="FrameCaptured"/>: keeps
    /// firing while push-to-talk is not held.
    /// </summary>
    public event Action<float>? LevelChanged;

    public bool IsRunning { get { lock (_gate) return _capture != null || _macCapture != null; } }
    public bool IsSpeaking => _isSpeaking;

    /// <summary>
    /// Lists every active capture endpoint, pairing the WASAPI FriendlyName
    /// (e.g. "Microphone (USB Audio CODEC)") with the endpoint id, then merges
    /// in WinMM device names that aren't already covered. If another app has
    /// the device open in exclusive mode the device still appears here,
    /// because enumeration doesn't open the device itself. On macOS the inputs
    /// come from AVFoundation.
    /// </summary>
    public static IReadOnlyList<DeviceInfo> ListInputDevices()
    {
        // On macOS, list every input via AVFoundation; fall back to a single
        // "Default input" entry when none is reported.
        if (OperatingSystem.IsMacOS())
        {
            var macOut = new System.Collections.Generic.List<DeviceInfo>();
            foreach (var d in MacAudioDevices.List(input: true))
                macOut.Add(new DeviceInfo(d.Name, d.Uid));
            if (macOut.Count == 0)
                macOut.Add(new DeviceInfo("Default input", null));
            return macOut;
        }
        var result = new List<DeviceInfo>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active))
            {
                if (!IsDuplicate(dev.FriendlyName))
                    result.Add(new DeviceInfo(dev.FriendlyName, dev.ID));
            }
        }
        catch { /* WASAPI enumeration may fail on very old platforms - fall through. */ }

        // Merge WinMM names (some drivers are only visible through WinMM).
        try
        {
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                var p = WaveInEvent.GetCapabilities(i).ProductName;
                if (string.IsNullOrEmpty(p)) continue;
                if (IsDuplicate(p)) continue;
                result.Add(new DeviceInfo(p, null));
            }
        }
        catch { }
        if (result.Count == 0)
            result.Add(new DeviceInfo("Default input", null));

        return result;

        // Fuzzy de-dup: WASAPI and WinMM name the same device differently (WinMM
        // truncates the product name), so a long shared prefix counts as the same device.
        bool IsDuplicate(string candidate)
        {
            foreach (var existing in result)
            {
                var existingName = existing.DisplayName;
                if (string.Equals(existingName, candidate, StringComparison.OrdinalIgnoreCase)) return true;
                var shorter = existingName.Length < candidate.Length ? existingName : candidate;
                var longer = existingName.Length < candidate.Length ? candidate : existingName;
                if (shorter.Length >= 12 && longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    public void SetEnabled(bool enabled)
    {
        AppLogger.Info("Voice", $"SetEnabled({enabled}) called");
        _enabled = enabled;
        try
        {
            EnsureWasapiThread();
            // _enabled is read when the worker runs, so the last of several rapid toggles decides
            // whether capture starts or stops.
            _wasapiQueue.Add(() => { lock (_gate) { if (_enabled) StartLocked(); else StopLocked(); } });
        }
        catch (Exception ex) { AppLogger.Warn("Voice", $"SetEnabled({enabled}) after dispose (ignored): {ex.GetType().Name}: {ex.Message}"); }
    }

    public void SetInputDevice(string? friendlyName)
    {
        const string Cat = "Voice";
        AppLogger.Info(Cat, $"SetInputDevice('{friendlyName ?? "(null)"}') called (enabled={_enabled})");
        // The device fields are set on the caller's thread before the restart is queued, so the
        // queued StartLocked sees the new name.
        _deviceName = friendlyName;
        _triedWinMmFallback = false;
        _usingWinMm = false;

        try
        {
            EnsureWasapiThread();
            _wasapiQueue.Add(() =>
            {
                lock (_gate)
                {
                    if (!_enabled) { AppLogger.Info("Voice", "Device stored; waiting for mic enable toggle."); return; }
                    StopLocked();
                    StartLocked();
                }
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Voice", $"SetInputDevice after dispose (ignored): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Accepts 10, 20, 40, or 60 ms. Other values snap up to the next of these
    /// (capped at 60 ms). Larger frames mean fewer packets per second at the
    /// cost of more end-to-end delay.
    /// </summary>
    public void SetFrameDurationMs(int ms)
    {
        // e.g. 15 → 20, 41 → 60, and 0 or negative → 10.
        ms = ms switch { <= 10 => 10, <= 20 => 20, <= 40 => 40, _ => 60 };
        _frameMs = ms;
        // Resize the Mac capture buffer too (harmless best-effort).
        try { _macCapture?.SetFrameSize(SampleRate * ms / 1000); } catch { }
    }

    public void SetInputGain(float gain)
        => _gain = Math.Clamp(gain, 0f, 4f);

    public void SetPushToTalk(bool enabled)
    {
        _pushToTalk = enabled;
        _pttHeld = false;
    }

    public void SetPushToTalkHeld(bool held) => _pttHeld = held;

    // Capture-side noise suppression: an energy noise gate with a 180 ms hold.
    // Takes effect for both the VAD speaking indicator AND the frames emitted
    // to peers.
    private bool _noiseSuppression;

    public void SetNoiseSuppression(bool enabled) => _noiseSuppression = enabled;

    // Capture-side compressor (on by default).
    private bool _compressor = true;

    public void SetCompressor(bool enabled) => _compressor = enabled;

    private volatile float _gainReductionDb;

    /// <summary>How far the compressor pulled the last captured frame down, in dB (positive).</summary>
    public float CompressorGainReductionDb => _gainReductionDb;

    // Compressor: envelope follower with fast attack / slow release driving a
    // 3:1 downward compressor above ~-18 dBFS, followed by fixed make-up gain.
    private const float KCompThreshold = 0.126f;
    private const float KCompSlope = -0.6666667f;
    private const float KCompMakeup = 2f;
    private const float KCompAttack = 0.00415f;
    private const float KCompRelease = 0.000174f;
    private float _compEnv;

    // Soft noise gate: ramps the per-sample GAIN (rather than hard-muting samples,
    // which clicks) between 1 and 0 over ~3 ms. The gate opens when the frame RMS
    // rises above NoiseGateThreshold and closes once it is below NoiseGateRelease
    // and 180 ms have passed since the last loud frame, so speech pauses / breaths /
    // the tail of a word are not cut off.
    private const float NoiseGateThreshold = 0.0035f;   // open level
    private const float NoiseGateRelease = 0.005f;      // close level
    private bool _gateOpen;
    private DateTime _gateLastAboveUtc = DateTime.MinValue;
    // Per-sample gain the gate is currently applying (1 = pass-through). Ramped toward
    // the open/closed target a tiny bit every sample so attack/release are click-free.
    private float _gateGain = 1f;

    private void StartLocked()
    {
        if (OperatingSystem.IsMacOS())
        {
            if (_macCapture != null) return;
            try
            {
                int frameSamples = SampleRate * _frameMs / 1000;
                _macCapture = new MacMicCapture(_deviceName, frameSamples, EmitFrame);
                AppLogger.Info("Voice", $"mac capture started: device='{_deviceName ?? "(default)"}'");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Voice", $"mac capture failed ('{_deviceName ?? "default"}'): {ex.Message}");
            }
            return;
        }

        if (_capture != null) return;
        // Linux has no capture device path; ELTEVO_MIC_WAV names a WAV file that stands in for the microphone.
        if (OperatingSystem.IsLinux() && Environment.GetEnvironmentVariable("ELTEVO_MIC_WAV") is { Length: > 0 } wav)
        {
            try { var mic = new WavFileMic(wav); mic.DataAvailable += OnWinMmData; mic.StartRecording(); _capture = mic; }
            catch (Exception ex) { AppLogger.Warn("Voice", $"WAV microphone '{wav}' failed: {ex.Message}"); }
            return;
        }
        _captureStartedUtc = DateTime.UtcNow;
        _captureGotData = false;
        _pastFirstCallback = false;
        // The resampler history and phase are reset so the first callback of a new capture does
        // not interpolate against samples from the previous one.
        _resPrev0 = _resPrev1 = _resPrev2 = 0f;
        _resPhase = 0d;

        // Once a starvation fallback has happened for this device, restarts go straight to WinMM;
        // SetInputDevice clears the flag so a new device tries WASAPI again.
        if (_triedWinMmFallback)
        {
            _usingWinMm = true;
            TryStartWinMm();
            return;
        }

        if (TryStartWasapi())
        {
            ArmStarvationWatchdog();
            return;
        }
        TryStartWinMm();
    }

    private bool TryStartWasapi()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();

            // Device-matching by *substring* rather than exact-name equality:
            // the WASAPI FriendlyName typically reads "Microphone (USB Audio
            // CODEC)" while the WinMM ProductName reads just "USB Audio CODEC",
            // both of which we want to match against the same saved user choice.
            // Falls back to the OS default communications capture endpoint when
            // the configured name doesn't appear in the live list.
            MMDevice? dev = null;
            if (!string.IsNullOrWhiteSpace(_deviceName))
            {
                foreach (var candidate in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active))
                {
                    if (candidate.FriendlyName.Equals(_deviceName, StringComparison.OrdinalIgnoreCase)
                        || candidate.FriendlyName.Contains(_deviceName, StringComparison.OrdinalIgnoreCase)
                        || (_deviceName.Length > 4 && _deviceName.StartsWith(
                                candidate.FriendlyName[..Math.Min(16, candidate.FriendlyName.Length)],
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        dev = candidate;
                        break;
                    }
                }
            }
            // Falls back to the default communications endpoint when no saved name is set or none
            // matched.
            dev ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);

            var capture = new WasapiCapture(dev, useEventSync: true, audioBufferMillisecondsLength: 20);
            // The native rate and channel count feed OnWasapiData's downmix and resample step, so
            // they must be set before recording starts.
            _deviceRate = capture.WaveFormat.SampleRate;
            _deviceChannels = capture.WaveFormat.Channels;

            // Resampling is done inline in OnWasapiData; no buffered provider.
            _capturedBuffer = null;
            _resampler = null;

            capture.DataAvailable   += OnWasapiData;
            capture.RecordingStopped += (_, args) =>
            {
                if (args.Exception != null)
                    AppLogger.Warn("Voice", $"WASAPI capture stopped: {args.Exception.Message}");
            };
            // The capture is stored only after StartRecording succeeds, so a throw leaves _capture
            // null for the WinMM fallback.
            capture.StartRecording();
            _capture = capture;
            AppLogger.Info("Voice", $"WASAPI capture started: device='{dev.FriendlyName}', " +
                                       $"nativeFmt={_deviceRate}Hz {_deviceChannels}ch " +
                                       $"bps={capture.WaveFormat.BitsPerSample} enc={capture.WaveFormat.Encoding}");
            return true;
        }
        catch (Exception ex)
        {
            const string Cat = "Voice";
            AppLogger.Warn(Cat, $"WASAPI capture failed ('{_deviceName ?? "default"}'): {ex.GetType().Name}: {ex.Message}");
            try { _capture?.Dispose(); } catch { }
            _capture = null;
            _capturedBuffer = null;
            _resampler = null;
            // Caller falls back to WinMM.
            return false;
        }
    }

    private bool TryStartWinMm()
    {
        int deviceNumber = 0;
        try
        {
            // If the configured name matches a WinMM device, prefer that index.
            if (!string.IsNullOrWhiteSpace(_deviceName))
            {
                int total = WaveInEvent.DeviceCount;
                for (int i = 0; i < total; i++)
                {
                    var c = WaveInEvent.GetCapabilities(i);
                    if (c.ProductName.Contains(_deviceName, StringComparison.OrdinalIgnoreCase)
                        || _deviceName.Contains(c.ProductName, StringComparison.OrdinalIgnoreCase))
                    {
                        deviceNumber = i;
                        break;
                    }
                }
            }

            // Buffer at least 20 ms per WinMM callback.
            int bufMs = Math.Max(_frameMs, 20);
            var waveIn = new WaveInEvent
            {
                DeviceNumber = deviceNumber,
                WaveFormat = new WaveFormat(SampleRate, 16, Channels),
                BufferMilliseconds = bufMs,
                NumberOfBuffers = 3
            };
            _deviceRate = SampleRate;       // WinMM is opened at 48 kHz mono; no resampling needed
            _deviceChannels = 1;
            waveIn.DataAvailable += OnWinMmData;
            waveIn.RecordingStopped += (_, args) =>
            {
                if (args.Exception != null)
                    AppLogger.Warn("Voice", $"WinMM capture stopped: {args.Exception.Message}");
            };
            waveIn.StartRecording();
            _capture = waveIn;
            const string Cat = "Voice";
            AppLogger.Info(Cat, $"WinMM capture started: device={deviceNumber} ('{_deviceName ?? "default"}'), bufMs={bufMs}");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Voice", $"WinMM capture failed: {ex.GetType().Name}: {ex.Message}");
            try { _capture?.Dispose(); } catch { }
            _capture = null;
            return false;
        }
    }

    private float[] _resampleScratch = new float[SampleRate * 40 / 1000]; // reusable scratch buffer for resampled frames (40 ms)
    // Catmull-Rom cubic-spline interpolator state: the last three mono samples
    // of the previous DataAvailable callback, plus the carried source-time phase.
    // Only matters when the device rate differs from 48 kHz.
    private float _resPrev0;   // x[-3]
    private float _resPrev1;   // x[-2]
    private float _resPrev2;   // x[-1]
    private double _resPhase;  // source-time offset carried across DataAvailable calls

    // Reusable WinMM accumulator so we don't re-allocate a fresh float[] every
    // DataAvailable callback. Same shape/contract as _accumulator above.
    private float[] _winmmAccum = new float[SampleRate * 60 / 1000]; // max frame duration (60 ms)
    private int _winmmFill;

    // Starvation recovery: if capture stays silent for 1.5 s after start,
    // tear down the dead WASAPI device AND rebuild it as WinMM (legacy MME),
    // which takes a different driver path and often works alongside FL Studio's
    // ASIO driver that's holding the WASAPI device exclusively. Called from the
    // watchdog Timer thread.
    private void ArmStarvationWatchdog()
    {
        try { _starvationWatchdog?.Dispose(); } catch { }
        // This is a one-shot timer: it fires once 1.5 s after start and is replaced each time it
        // is armed.
        _starvationWatchdog = new Timer(_ =>
        {
            try
            {
                bool stillStarved;
                // The state is read under the lock, but the restart is queued so the timer thread
                // never blocks on Stop/Start.
                lock (_gate) { stillStarved = _enabled && _capture != null && !_captureGotData && !_usingWinMm; }
                if (!stillStarved) return;

                AppLogger.Warn("Voice",
                    $"WASAPI delivered no samples in 1.5s on '{_deviceName ?? "(default)"}' - device is likely held by ASIO. " +
                    $"Falling back to WinMM (legacy MME) which uses a different driver path and often works alongside ASIO.");

                // Route through the worker; Stop/Start can block.
                EnsureWasapiThread();
                _wasapiQueue.Add(() => { lock (_gate) {
                    // Re-checked on the worker because the user may have disabled the mic between
                    // the timer firing and this action running.
                    if (!_enabled) return;
                    StopLocked();
                    _triedWinMmFallback = true;
                    _usingWinMm = true;
                    TryStartWinMm();
                } });
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Voice", $"Starvation watchdog threw (ignored): {ex.GetType().Name}: {ex.Message}");
            }
        }, null, dueTime: 1500, period: System.Threading.Timeout.Infinite);
    }

    private void StopLocked()
    {
        // Tear down whichever engine is running (Mac AVAudioEngine or the NAudio capture).
        if (_macCapture is { } mac)
        {
            try { mac.Dispose(); } catch { }
            _macCapture = null;
            // Listeners get a final false so the speaking indicator does not stay on after capture
            // stops.
            if (_isSpeaking) { _isSpeaking = false; try { SpeakingChanged?.Invoke(false); } catch { } }
        }
        if (_capture is null) return;
        try { _capture.StopRecording(); }
        catch { /* ignore */ }
        try { _capture.Dispose(); }
        catch { /* ignore */ }
        _capture = null;
        _capturedBuffer = null;
        _resampler = null;

        if (_isSpeaking)
        {
            _isSpeaking = false;
            try { SpeakingChanged?.Invoke(false); } catch { }
        }
    }

    private void OnWasapiData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        _captureGotData = true;        // watchdog uses this to detect device starvation
        _bytesSinceStats += e.BytesRecorded;   // cheap ivar adds, no locks
        _callbacksSinceStats++;

        // SKIP THE PRIME BUFFER: the first callback with data is the device's
        // prime buffer; skip it instead of running the rate-detect /
        // channel-extract / peak-estimate work on it.
        if (!_pastFirstCallback) { _pastFirstCallback = true; return; }

        var chCount = _deviceChannels;                              // 1 or 2
        var deviceRate = _deviceRate;                               // may be 44100/48000/96000/192000
        if (chCount <= 0 || deviceRate <= 0) return;

        // Downmix to mono FIRST, then resample (resampler works on mono),
        // averaging the channels of each interleaved frame.
        int bytesPerSample;
        if (_capture is WasapiCapture wasapi) bytesPerSample = wasapi.WaveFormat.BitsPerSample / 8;
        else bytesPerSample = 4;     // default to 32-bit samples
        bool isFloat = _capture is WasapiCapture w && w.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat;

        // WASAPI may hand us frames in whatever size the device negotiated - assume
        // nothing. Process this callback's data in place, updating the carried
        // resampler phase as output lands.
        int frameBytes = chCount * bytesPerSample;
        int srcFrames = e.BytesRecorded / frameBytes;            // source frames in this callback
        if (srcFrames <= 0) return;

        // Downmix into the mono source buffer (float32 or 16-bit LE supported).
        var monoSrc = new float[srcFrames];
        for (int i = 0; i < srcFrames; i++)
        {
            float sum = 0f;
            int baseOff = i * frameBytes;
            for (int c = 0; c < chCount; c++)
            {
                int off = baseOff + c * bytesPerSample;
                float s = isFloat
                    ? BitConverter.UInt32BitsToSingle((uint)e.Buffer[off] | ((uint)e.Buffer[off + 1] << 8)
                                                      | ((uint)e.Buffer[off + 2] << 16) | ((uint)e.Buffer[off + 3] << 24))
                    : (short)(e.Buffer[off] | (e.Buffer[off + 1] << 8)) / 32768f;
                sum += s;
            }
            monoSrc[i] = sum / chCount;
            float abs = monoSrc[i] < 0 ? -monoSrc[i] : monoSrc[i];
            if (abs > _peakSinceStats) _peakSinceStats = abs;
        }

        // Cubic-spline (Catmull-Rom) resample to 48 kHz, target-driven so callbacks
        // at different source rates land evenly at 48 kHz; _resPhase is the
        // source-time offset of the next output sample carried across calls.
        var srcStep = (double)deviceRate / SampleRate;
        int frameSamples = SampleRate * _frameMs / 1000;
        if (_accumulator.Length < frameSamples) _accumulator = new float[frameSamples];

        // Output positions are in source time starting from the carried phase, so the output grid
        // keeps going across callback boundaries without gaps or repeats.
        double srcPos = _resPhase;
        while (srcPos < srcFrames)
        {
            // SampleAt returns the input sample at integer index `idx` with
            // bounds clamping - negative indices read the trailing samples of
            // the previous callback (_resPrev0.._resPrev2); indices past the end
            // are padded with the last input of this callback.
            int n = (int)Math.Floor(srcPos);
            float frac = (float)(srcPos - n);

            // Catmull-Rom 4-tap weighting (t = frac):
            //   a = 0.5 * (x[n+1] - x[n-1])
            //   b = x[n-1] - 2.5 * x[n] + 2.0 * x[n+1] - 0.5 * x[n+2]
            //   c = 0.5 * (x[n+2] - x[n-1]) + 1.5 * (x[n] - x[n+1])
            //   y = ((c * t + b) * t + a) * t + x[n]
            float SampleAt(int idx)
            {
                // Index -1 is the newest sample from the previous callback and -3 the oldest; n is
                // never below -1 here, because the phase is non-negative.
                if (idx < 0) return idx == -1 ? _resPrev2 : (idx == -2 ? _resPrev1 : _resPrev0);
                if (idx >= srcFrames) return monoSrc[srcFrames - 1]; // pad right with last sample
                return monoSrc[idx];
            }
            var xm1 = SampleAt(n - 1);
            var x0  = SampleAt(n);
            var x1  = SampleAt(n + 1);
            var x2  = SampleAt(n + 2);

            var Cm1 = 0.5f * (x1 - xm1);
            var c1  = xm1 - 2.5f * x0 + 2f * x1 - 0.5f * x2;
            var c2  = 0.5f * (x2 - xm1) + 1.5f * (x0 - x1);

            _accumulator[_accumulatorFill++] = ((c2 * frac + c1) * frac + Cm1) * frac + x0;
            // A full frame is copied out before the accumulator is reused, because EmitFrame
            // modifies and forwards the array.
            if (_accumulatorFill >= frameSamples)
            {
                var frame = new float[frameSamples];
                Buffer.BlockCopy(_accumulator, 0, frame, 0, frameSamples * sizeof(float));
                _accumulatorFill = 0;
                EmitFrame(frame, frameSamples);
            }
            srcPos += srcStep;
        }

        // Carry the source-time offset relative to the next callback's origin.
        _resPhase = srcPos - srcFrames;

        // Preserve the trailing 3 mono samples so the next callback's
        // SampleAt(-1/-2/-3) negative-index lookups return data that actually
        // continues the signal (see SampleAt above).
        if (srcFrames >= 3)
        {
            _resPrev0 = monoSrc[srcFrames - 3];
            _resPrev1 = monoSrc[srcFrames - 2];
            _resPrev2 = monoSrc[srcFrames - 1];
        }
        else
        {
            for (int i = 0; i < srcFrames; i++)
            {
                _resPrev0 = _resPrev1;
                _resPrev1 = _resPrev2;
                _resPrev2 = monoSrc[i];
            }
        }

        // Periodic capture diagnostics: callbacks, bytes + inter-frame peak
        var now = DateTime.UtcNow;
        if ((now - _lastStatsLogUtc).TotalSeconds >= 2)
        {
            var peak = _peakSinceStats;
            AppLogger.Info("Voice", $"capture stats: callbacks={_callbacksSinceStats} bytes={_bytesSinceStats} peak={peak:F3}");
            _lastStatsLogUtc = now;
            _bytesSinceStats = 0;
            _callbacksSinceStats = 0;
            _peakSinceStats = 0f;
        }
    }


    // WinMM fallback path, used when WASAPI failed to open or delivered nothing
    // (device held exclusively by another app such as FL Studio's ASIO driver).
    // WinMM is opened at 48 kHz mono 16-bit, so the samples go straight into
    // the accumulator without resampling.
    private void OnWinMmData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded > 0) _captureGotData = true;   // watchdog uses this to detect device starvation

        // Two bytes per sample, because WinMM is opened as 16-bit mono; an odd trailing byte is
        // dropped.
        int frames = e.BytesRecorded / 2;          // 1 sample per frame at mono
        if (frames <= 0) return;

        int frameSamples = SampleRate * _frameMs / 1000;
        if (_winmmAccum.Length < frameSamples) _winmmAccum = new float[frameSamples];
        for (int i = 0; i < frames; i++)
        {
            short s = (short)(e.Buffer[i * 2] | (e.Buffer[i * 2 + 1] << 8));
            _winmmAccum[_winmmFill++] = s / 32768f;
            // The WinMM path keeps its own accumulator, so a switch from WASAPI does not mix in
            // leftover resampled samples.
            if (_winmmFill >= frameSamples)
            {
                var frame = new float[frameSamples];
                Buffer.BlockCopy(_winmmAccum, 0, frame, 0, frameSamples * sizeof(float));
                _winmmFill = 0;
                EmitFrame(frame, frameSamples);
            }
        }
    }

    private void EmitFrame(float[] pcm, int sampleCount)
    {
        // Apply input gain + compressor + soft clip, and compute peak/rms.
        float peak = 0f;
        float sumSq = 0f;
        float minCompGain = 1f;
        for (int i = 0; i < sampleCount; i++)
        {
            float s = pcm[i] * _gain;   // apply input gain
            if (_compressor)
            {
                float level = s < 0 ? -s : s;
                // A one-pole envelope: attack 0.00415 per sample (about 5 ms at 48 kHz) and
                // release 0.000174 (about 120 ms).
                _compEnv += (level > _compEnv ? KCompAttack : KCompRelease) * (level - _compEnv);
                // Gain = (env/threshold)^(-2/3), so output above threshold rises at one third of
                // the input rate, e.g. env 4× threshold gives gain about 0.40.
                float compGain = _compEnv > KCompThreshold ? MathF.Pow(_compEnv / KCompThreshold, KCompSlope) : 1f;
                if (compGain < minCompGain) minCompGain = compGain;
                s *= compGain * KCompMakeup;
            }
            float sign = s < 0 ? -1 : 1;
            float mag = s < 0 ? -s : s;
            // Soft-knee cap above 0.80 (clip safety): peaks are given a
            // smooth rolloff instead of a hard clamp.
            if (mag > 0.8f)
            {
                // Above 0.8 the excess is mapped by x/(1+x), so the magnitude approaches 1.0 and
                // never reaches it, e.g. an input of 1.0 gives 0.9.
                float x = (mag - 0.8f) / (1f - 0.8f);
                float softCap = x / (1f + x);          // cheap sigmoid soft cap, in (0,1)
                mag = 0.8f + softCap * (1f - 0.8f);
                s = sign * mag;
            }
            pcm[i] = s;
            if (mag > peak) peak = mag;
            sumSq += s * s;
        }
        var rms = MathF.Sqrt(sumSq / sampleCount);
        // Deepest reduction of this frame, before make-up gain (0 when the compressor is off).
        _gainReductionDb = _compressor ? -20f * MathF.Log10(minCompGain) : 0f;

        // Soft noise gate. Runs BEFORE the VAD/level/emit decisions so the
        // speaking indicator and the peers both agree on whether this is
        // "talking" or "silence", and the level bar reflects the post-gate
        // mic input.
        var now = DateTime.UtcNow;
        if (_noiseSuppression)
        {
            if (rms > NoiseGateThreshold)
            {
                _gateOpen = true;
                _gateLastAboveUtc = now;
            }
            else if (_gateOpen
                     && rms < NoiseGateRelease
                     && (now - _gateLastAboveUtc).TotalMilliseconds > 180)
            {
                _gateOpen = false;
            }

            // Apply the gate as a smoothly ramped *gain* (not a hard sample mute):
            // step toward the open/closed target by a fixed per-sample increment
            // (a full 0..1 swing takes ~3 ms). Because the gain moves a little every
            // sample instead of jumping, there is no click at gate open/close.
            float target = _gateOpen ? 1f : 0f;
            // 1000/(3·48000) ≈ 0.00694 per sample, so a full swing takes 144 samples, which is 3
            // ms.
            float step = 1000f / (3f * SampleRate);   // per-sample gain move
            float g = _gateGain;
            float postPeak = 0f;
            float postSum = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                if (g < target) g = MathF.Min(target, g + step);
                else if (g > target) g = MathF.Max(target, g - step);

                float s = pcm[i] * g;            // SCALE the sample by the ramped gain
                pcm[i] = s;
                float mag = s < 0 ? -s : s;
                if (mag > postPeak) postPeak = mag;
                postSum += s * s;
            }
            // The ramped gain carries over to the next frame, so a ramp can continue across a
            // frame boundary.
            _gateGain = g;

            peak = postPeak;
            rms = MathF.Sqrt(postSum / sampleCount);
        }

        // Track peak for the level meter.
        if (peak > _peakBetweenEmits) _peakBetweenEmits = peak;

        // Level emitter - throttled to one emit per 65 ms (~15 Hz).
        if ((now - _lastLevelEmitUtc).TotalMilliseconds >= 65)
        {
            _lastLevelEmitUtc = now;
            var p = _peakBetweenEmits;
            _peakBetweenEmits = 0f;
            try { LevelChanged?.Invoke(p); } catch { }
        }

        // Compute VAD on the *post-gate* rms so the speaking indicator reflects
        // what peers actually receive.
        UpdateSpeaking(rms);

        // Drop while PTT armed but not held.
        if (_pushToTalk && !_pttHeld) return;

        // Copy out because emit may be async and upstream may reuse the buffer it was sharing
        var frameSlice = sampleCount == pcm.Length ? pcm : pcm.AsSpan(0, sampleCount).ToArray();
        try { FrameCaptured?.Invoke(frameSlice); } catch { }
    }

    private void UpdateSpeaking(float rms)
    {
        var now = DateTime.UtcNow;

        // Remember when the signal was last above the VAD on-threshold.
        if (rms > VadOnThreshold) _lastAboveUtc = now;

        // Hysteresis VAD
        bool nowSpeaking = _isSpeaking
            ? rms > VadOffThreshold || (now - _lastAboveUtc).TotalMilliseconds < 250
            : rms > VadOnThreshold;

        if (nowSpeaking != _isSpeaking)
        {
            _isSpeaking = nowSpeaking;
            try { SpeakingChanged?.Invoke(_isSpeaking); } catch { }
        }
    }

    // macOS native capture (AVAudioEngine); used instead of NAudio on macOS.
    private MacMicCapture? _macCapture;

    public void Dispose()
    {
        // Once adding is complete, later SetEnabled or SetInputDevice calls throw on Add and that
        // exception is logged; the worker exits after it drains the queue.
        try { _wasapiQueue.CompleteAdding(); } catch { }   // lets the worker thread exit

        // The stop runs on the caller's thread under the lock, because the worker may already be
        // exiting.
        lock (_gate) StopLocked();
    }

    /// <summary>An input device: display name plus WASAPI endpoint id (null for WinMM / default entries).</summary>
    public sealed record DeviceInfo(string DisplayName, string? WasapiId);
}
