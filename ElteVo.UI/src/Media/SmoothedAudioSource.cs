/*
 * Buffers raw audio bytes between a network writer thread and a playback reader thread, and treats
 * them as 16-bit little-endian samples. Write appends into a ring. When the cap would be exceeded,
 * it first discards the oldest bytes down to the target and schedules a fade-in. Read always
 * returns the requested length: after a shortfall it fades out the real tail, pads with silence,
 * and keeps outputting silence until the resume level is rebuffered, then fades back in.
 */
using System;
using System.Threading;

using ArmDot.Client;

using NAudio.Wave;

namespace ElteVo.UI.Media;

// 收聽管線的緩衝音源。內含一環形位元組緩衝（容量為上限的兩倍），寫入端可持續塞入；
// 超過上限時從最舊的部分丟掉，只留到目標量，並在下一段播出時漸入，避免接縫爆音。
// 讀取端資料不足時會補靜音、把最後一段漸出，然後重新緩衝到 resume 量才再播。
[HideStrings]
[ObfuscateControlFlow]
public sealed class SmoothedAudioSource : IWaveProvider, IDisposable
{
    private readonly WaveFormat _format;
    private readonly int _maxBytes, _targetBytes, _resumeBytes;
    private readonly object _lock = new();
    private readonly byte[] _ring; // 2× maxBytes
    private int _read, _write, _count;
    private long _totalRead;
    /// <summary>漸入／漸出涵蓋的 16 位元取樣數。</summary>
    private const int FadeSamples = 256;

    public SmoothedAudioSource(WaveFormat format, int maxBufferBytes, int targetBufferBytes)
    {
        _format = format ?? throw new ArgumentNullException(nameof(format));
        // The cap is at least 4096 bytes, so the target clamp range below is never empty.
        _maxBytes = Math.Max(4096, maxBufferBytes);
        // target 夾在 [2048, max] 之間，避免 Write 的丟棄量計算失效
        _targetBytes = Math.Clamp(targetBufferBytes, 2048, _maxBytes);
        // The resume level is half the target but at least 2048: a target of 8000 gives 4000, and
        // a target of 3000 gives 2048.
        _resumeBytes = Math.Clamp(_targetBytes / 2, 2048, _targetBytes);
        // Positions wrap modulo the ring length, and _read equal to _write can mean empty or full,
        // so only _count tracks the fill.
        _ring = new byte[_maxBytes * 2];
    }

    private volatile float _gain = 1f;

    /// <summary>音量，夾在 [0,1]。</summary>
    public float Gain
    {
        get => _gain;
        set => _gain = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>目前緩衝中可讀的位元組數。</summary>
    public int BufferedBytes { get { lock (_lock) { return _count; } } }

    /// <summary>標記不連續處：接下來播出的音源會漸入。</summary>
    public void MarkDiscontinuity() { if (_disposed) return; lock (_lock) { _fadeInPending = true; } }

    /// <summary>寫入端（網路讀取執行緒）。超過上限時丟掉最舊的資料直到剩目標量，並標記漸入。</summary>
    public void Write(byte[] data, int offset, int count)
    {
        if (_disposed || data == null || count <= 0) return;
        lock (_lock)
        {
            // 丟棄量以 4 位元組對齊
            if (_count + count > _maxBytes)
            {
                // Example with max 16000 and target 8000: _count 15000 plus count 2000 exceeds the
                // cap, so drop is 9000. That leaves 6000, and 8000 after the copy. Math.Min stops
                // the drop from passing the buffered data.
                var drop = _count + count - _targetBytes; drop = drop / 4 * 4; drop = Math.Min(drop, _count);
                if (drop > 0) { _read = (_read + drop) % _ring.Length; _count -= drop; _fadeInPending = true; }
            }
            // A copy that crosses the ring end is split into a tail part and a part starting at
            // index 0.
            var first = Math.Min(count, _ring.Length - _write);
            Buffer.BlockCopy(data, offset, _ring, _write, first);
            if (count > first) Buffer.BlockCopy(data, offset + first, _ring, 0, count - first);
            _write = (_write + count) % _ring.Length;
            _count += count;
        }
    }

    /// <summary>讀取端（播出執行緒）：一律回傳要求的長度，不足處補靜音。</summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        if (buffer == null || count <= 0) return 0;
        if (_disposed) { Array.Clear(buffer, offset, count); return count; }
        int realRead;
        bool fadeIn;
        lock (_lock)
        {
            // While priming, the whole request is answered with silence until _count reaches the
            // resume level, yet Position still advances.
            if (_priming)
                if (_count >= _resumeBytes) { _priming = false; _fadeInPending = true; }  // 緩衝夠了，漸入開播
                else { Array.Clear(buffer, offset, count); Interlocked.Add(ref _totalRead, count); return count; }
            // Example: a count of 1000 with 602 buffered reads 600. The last 2 bytes stay
            // buffered, the other 400 output bytes are zeroed, and priming starts.
            realRead = Math.Min(count, _count); realRead = realRead / 4 * 4;  // 以 4 位元組對齊
            if (realRead > 0)
            {
                var first = Math.Min(realRead, _ring.Length - _read);
                Buffer.BlockCopy(_ring, _read, buffer, offset, first);
                if (realRead > first) Buffer.BlockCopy(_ring, 0, buffer, offset + first, realRead - first);
                _read = (_read + realRead) % _ring.Length; _count -= realRead;
            }
            // A pending fade-in is consumed only by a read that plays real data, so it survives
            // silent reads.
            fadeIn = _fadeInPending && realRead > 0; if (fadeIn) _fadeInPending = false;
            // 資料不足：重新緩衝
            if (realRead < count) _priming = true;
        }
        Interlocked.Add(ref _totalRead, count);
        if (realRead < count) Array.Clear(buffer, offset + realRead, count - realRead);
        if (realRead > 0)
        {
            if (fadeIn) ApplyLinearFade(buffer, offset, realRead, false);
            if (realRead < count) ApplyLinearFade(buffer, offset, realRead, true); // 不足時把最後一段漸出
            var g = _gain;   // 單次快照
            // Gain is read once, outside the lock. Near 0 the real bytes are zeroed, and near 1
            // scaling is skipped.
            if (g <= 0.0001f) Array.Clear(buffer, offset, realRead);
            else if (g < 0.999f) ApplyGain(buffer, offset, realRead, g);
        }
        return count;
    }


    /// <summary>
    /// Applies a linear fade over the first (or last) FadeSamples real samples.
    /// </summary>
    private static void ApplyLinearFade(byte[] buffer, int offset, int realBytes, bool fadeOut)
    {
        var totalSamples = realBytes / 2;
        var samples = Math.Min(FadeSamples, totalSamples);
        if (samples <= 0)
        {
            return;
        }

        var start = fadeOut ? totalSamples - samples : 0;
        for (var i = 0; i < samples; i++)
        {
            // With 256 fade samples, fade-in factors run from 0 and 1/256 up to 255/256. Fade-out
            // factors run from 255/256 down to 0, so the last real sample before the padded
            // silence becomes 0.
            var factor = fadeOut
                ? (float)(samples - 1 - i) / samples
                : (float)i / samples;
            var byteIndex = offset + (start + i) * 2;
            // Bytes are combined little-endian, and the short cast restores the sign before
            // scaling.
            var sample = (short)(buffer[byteIndex] | (buffer[byteIndex + 1] << 8));
            var scaled = (int)(sample * factor);
            buffer[byteIndex] = (byte)(scaled & 0xFF);
            buffer[byteIndex + 1] = (byte)((scaled >> 8) & 0xFF);
        }
    }


    private static void ApplyGain(byte[] buffer, int offset, int realBytes, float gain)
    {
        var samples = realBytes / 2;
        for (int i = 0, byteIndex = offset; i < samples; i++, byteIndex += 2)
        {
            var sample = (short)(buffer[byteIndex] | (buffer[byteIndex + 1] << 8));
            var scaled = (int)(sample * gain);
            if (scaled > short.MaxValue)
            {
                scaled = short.MaxValue;
            }
            else if (scaled < short.MinValue)
            {
                scaled = short.MinValue;
            }

            buffer[byteIndex] = (byte)(scaled & 0xFF);
            buffer[byteIndex + 1] = (byte)((scaled >> 8) & 0xFF);
        }
    }

    public WaveFormat WaveFormat => _format;
    public bool CanSeek => false;
    public long Position { get => Interlocked.Read(ref _totalRead); set { } }
    public long Length => BufferedBytes;

    /// <summary>標記為已釋放：之後 Write 不再收資料，Read 只回傳靜音。</summary>
    public void Dispose() { _disposed = true; }

    /// <summary>
    /// Volatile so that Write, Read and MarkDiscontinuity see Dispose without taking _lock.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// _fadeInPending and _priming are read and written only under _lock.
    /// </summary>
    private bool _fadeInPending;
    /// <summary>重新緩衝中：緩衝量到 resume 量之前只輸出靜音。</summary>
    private bool _priming;
}
