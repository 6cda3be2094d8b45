using FendeNor.Engine.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ElteVo.Services.Voice;

/// <summary>
/// Routes decoded voice audio to the host machine's local speakers so the host
/// user hears all guests in the room, and (optionally) their own mic
/// for self-monitor. Auto-converts the 48 kHz mono float pipeline used by the
/// codec to whatever format the chosen output device actually negotiates —
/// this avoids the WASAPI shared-mode rejection that happens when we feed
/// 48 kHz audio to a 44.1 kHz card.
///
/// Sample-rate conversion is a 4-point Hermite cubic — much better
/// at preserving voice intelligibility at the 48kHz<->44.1kHz ratio than
/// linear interpolation, with negligible CPU cost.
/// </summary>
public sealed class VoiceOutputService : IDisposable
{
    public const int SourceSampleRate = 48000;

    private readonly object _gate = new();
    private WasapiOut? _out;
    private BufferedWaveProvider? _buffer;
    private WaveFormat? _deviceFormat;
    private string? _deviceId;
    private string? _friendlyName;
    private bool _enabled;
    private double _srcCursor;            // position inside the current 48kHz input
    private float _prev0;                // 3 samples of look-back for Hermite
    private float _prev1;
    private float _prev2;
    private MacAudioOut? _macOut;

    /// <summary>Snapshot of every active output endpoint on the system.</summary>
    public static IReadOnlyList<DeviceInfo> ListOutputDevices()
    {
        // macOS: list CoreAudio devices with the same DeviceInfo record shape
        // as Windows.
        if (OperatingSystem.IsMacOS())
        {
            var mac = new List<DeviceInfo>();
            foreach (var d in MacAudioDevices.List(false))
                mac.Add(new DeviceInfo(d.Name, d.Uid));
            if (mac.Count == 0)
                mac.Add(new DeviceInfo("Default output", string.Empty));
            return mac;
        }
        var list = new List<DeviceInfo>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                list.Add(new DeviceInfo(dev.FriendlyName, dev.ID));
        }
        catch { }
        if (list.Count == 0) list.Add(new DeviceInfo("Default output", string.Empty));
        return list;
    }

    public string? CurrentDeviceFriendlyName
    {
        get { lock (_gate) return _friendlyName; }
    }

    public bool IsRunning
    {
        get { lock (_gate) return _out != null || _macOut != null; }
    }

    /// <summary>
    /// Toggle local-monitor mode. <paramref name="deviceFriendlyName"/> may be
    /// null/empty → default render endpoint.
    /// </summary>
    public void SetEnabled(bool enabled, string? deviceFriendlyName)
    {
        lock (_gate)
        {
            _enabled = enabled;
            if (!enabled) { StopLocked(); return; }
            _friendlyName = deviceFriendlyName;
            RestartLocked();
        }
    }

    /// <summary>
    /// Live-switch output device without disabling. Tears down and rebuilds the
    /// WasapiOut, keeping the same enabled state.
    /// </summary>
    public void SetDevice(string? friendlyName)
    {
        lock (_gate)
        {
            if (_friendlyName == friendlyName) return;
            _friendlyName = friendlyName;
            if (_enabled) RestartLocked();
        }
    }

    /// <summary>
    /// Push a 48 kHz mono float frame for playback. Resamples into the device
    /// format on the fly. Drops the frame if the device provider is mid-rebuild.
    /// Hermite-cubic interpolation: 4-point, sub-cent CPU on a 50/s path; meaningfully
    /// cleaner voice reproduction than linear, especially near 48↔44.1 kHz boundaries.
    /// </summary>
    public void Push(float[] mono48k, int sampleCount)
    {
        // macOS: the raw 48k-mono float frame goes straight to MacAudioOut.
        if (OperatingSystem.IsMacOS())
        {
            // The reference is copied under the lock and used outside it, so a device restart is
            // never blocked by a push.
            MacAudioOut? mout; lock (_gate) mout = _macOut;
            mout?.Push(mono48k, sampleCount);
            return;
        }
        BufferedWaveProvider? buf;
        WaveFormat? fmt;
        // Buffer and format are read as a pair under the lock, so a push never resamples to one
        // device's format into another's buffer.
        lock (_gate) { buf = _buffer; fmt = _deviceFormat; }
        if (buf == null || fmt == null || sampleCount <= 0) return;

        int dstRate = fmt.SampleRate;
        int dstChannels = fmt.Channels;
        bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat
            || (fmt is WaveFormatExtensible ext && ext.ToStandardWaveFormat().Encoding == WaveFormatEncoding.IeeeFloat);
        // Input samples consumed per output sample. Example: 48000 / 44100 ≈ 1.088, so a
        // 960-sample frame gives about 882 output samples.
        double ratio = (double)SourceSampleRate / dstRate; // input samples per output sample

        // Sliding window: sample(-3) -> _prev0, (-2) -> _prev1,
        // (-1) -> _prev2, then the new in-frame samples at 0..sampleCount-1.
        // Indices past the end of the frame clamp to its last sample.
        float SampleAt(int idx)
        {
            // Reads past the end repeat the last sample, because the next frame has not arrived
            // yet when this one is resampled.
            if (idx >= 0) return idx < sampleCount ? mono48k[idx] : (sampleCount > 0 ? mono48k[sampleCount - 1] : 0f);
            return idx == -1 ? _prev2 : idx == -2 ? _prev1 : _prev0; // -3/-2/-1
        }
        static float Hermite(float xm1, float x0, float x1, float x2, float t)
        {
            float c0 = x0;
            float c1 = 0.5f * (x1 - xm1);
            float c2 = xm1 - 2.5f * x0 + 2f * x1 - 0.5f * x2;
            float c3 = 0.5f * (x2 - xm1) + 1.5f * (x0 - x1);
            return ((c3 * t + c2) * t + c1) * t + c0;
        }

        // 1) Generate float stream at the device's rate via Hermite + sliding window.
        int estimatedOut = (int)(((sampleCount - _srcCursor) / ratio)) + 8;
        if (estimatedOut <= 0) estimatedOut = 1;
        var floatBuf = new float[estimatedOut];
        int emitted = 0;
        while (_srcCursor < sampleCount && emitted < estimatedOut)
        {
            int i = (int)Math.Floor(_srcCursor);
            float frac = (float)(_srcCursor - i);
            float xm1 = SampleAt(i - 1);
            float x0 = SampleAt(i);
            float x1 = SampleAt(i + 1);
            float x2 = SampleAt(i + 2);
            floatBuf[emitted++] = Hermite(xm1, x0, x1, x2, frac);
            _srcCursor += ratio;
        }
        // The leftover fraction moves into the next frame's coordinates so the output stays
        // continuous across frames.
        _srcCursor -= sampleCount;
        // Slide the look-back window: keep the last three samples of this frame.
        if (sampleCount >= 3)
        {
            _prev0 = mono48k[sampleCount - 3];
            _prev1 = mono48k[sampleCount - 2];
            _prev2 = mono48k[sampleCount - 1];
        }
        else
        {
            // Frame was short — shift the whole window forward by sampleCount positions.
            for (int i = 0; i < sampleCount; i++)
            {
                _prev0 = _prev1;
                _prev1 = _prev2;
                _prev2 = mono48k[i];
            }
        }

        int destSampleBytes = fmt.BitsPerSample / 8;
        int totalSamples = emitted * dstChannels;
        int totalBytes = totalSamples * destSampleBytes;
        if (totalBytes <= 0) return;

        var dest = new byte[totalBytes];
        int p = 0;
        for (int i = 0; i < emitted; i++)
        {
            float s = floatBuf[i];
            if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
            for (int c = 0; c < dstChannels; c++)
            {
                if (isFloat)
                {
                    uint u = BitConverter.SingleToUInt32Bits(s);
                    dest[p++] = (byte)(u & 0xFF);
                    dest[p++] = (byte)((u >> 8) & 0xFF);
                    dest[p++] = (byte)((u >> 16) & 0xFF);
                    dest[p++] = (byte)((u >> 24) & 0xFF);
                }
                else
                {
                    // Clamping above keeps s in [-1, 1], so this product fits in a short.
                    short v = (short)Math.Round(s * 32767f);
                    dest[p++] = (byte)(v & 0xFF);
                    dest[p++] = (byte)((v >> 8) & 0xFF);
                }
            }
        }

        try
        {
            // If more than 120 ms is already queued, the backlog is dropped so self-monitor
            // latency cannot keep growing.
            if (buf.BufferedDuration.TotalMilliseconds > 120) buf.ClearBuffer();
            buf.AddSamples(dest, 0, dest.Length);
        }
        catch { /* device format changed underneath us — next push retries */ }
    }

    public void Dispose()
    {
        lock (_gate) { StopLocked(); }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Internals
    // ─────────────────────────────────────────────────────────────────────

    private void RestartLocked()
    {
        StopLocked();
        // macOS → MacAudioOut opened on the chosen output device.
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                _macOut = new MacAudioOut(_friendlyName, 1);
                AppLogger.Info("Voice", $"mac output opened: '{_friendlyName ?? "(default)"}'");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Voice", $"mac output open failed ('{_friendlyName ?? "default"}'): {ex.Message}");
            }
            return;
        }
        try
        {
            MMDevice? dev = null;
            using (var enumerator = new MMDeviceEnumerator())
            {
                if (!string.IsNullOrWhiteSpace(_friendlyName))
                {
                    foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                    {
                        // A substring match is accepted, so a partial saved name can still find
                        // its device; the first match in enumeration order wins.
                        if (d.FriendlyName.Equals(_friendlyName, StringComparison.OrdinalIgnoreCase)
                            || d.FriendlyName.Contains(_friendlyName, StringComparison.OrdinalIgnoreCase))
                        {
                            dev = d;
                            break;
                        }
                    }
                }
                // If no name is saved or no device matches, the default multimedia render device
                // is used.
                dev ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);

                _deviceId = dev.ID;
                var w = new WasapiOut(dev, AudioClientShareMode.Shared, useEventSync: true, latency: 30);
                // The buffer is built on the format WASAPI negotiated in shared mode, which is why
                // Push resamples and converts to that format.
                _deviceFormat = w.OutputWaveFormat;

                var buf = new BufferedWaveProvider(_deviceFormat)
                {
                    BufferDuration = TimeSpan.FromMilliseconds(200),
                    DiscardOnBufferOverflow = true,
                    ReadFully = true,
                };
                _buffer = buf;
                w.Init(buf);
                w.Play();
                _out = w;
                // The resampler state is reset so samples from the previous device do not leak
                // into the new stream.
                _srcCursor = 0;
                _prev0 = _prev1 = _prev2 = 0f;

                AppLogger.Info("Voice", $"Output device opened: '{dev.FriendlyName}' fmt={_deviceFormat.SampleRate}Hz {_deviceFormat.Channels}ch enc={_deviceFormat.Encoding}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Voice", $"Output open failed ('{_friendlyName ?? "default"}'): {ex.GetType().Name}: {ex.Message}");
            // Partly built objects are torn down so IsRunning stays false after a failed open.
            StopLocked();
        }
    }

    private void StopLocked()
    {
        try { _macOut?.Dispose(); } catch { }
        _macOut = null;
        try { _out?.Stop(); } catch { }
        try { _out?.Dispose(); } catch { }
        _out = null;
        _buffer = null;
        _deviceFormat = null;
        _deviceId = null;
        _srcCursor = 0;
        _prev0 = _prev1 = _prev2 = 0f;
    }
    public sealed record DeviceInfo(string DisplayName, string Id);
}
