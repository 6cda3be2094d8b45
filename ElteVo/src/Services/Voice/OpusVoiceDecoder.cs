using ArmDot.Client;
using Concentus.Enums;
using Concentus.Structs;

namespace ElteVo.Services.Voice;

/// <summary>Per-peer Opus speech decoder -> mono 48 kHz float PCM.</summary>
[HideStrings]
[ObfuscateControlFlow]
public sealed class OpusVoiceDecoder : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 1;

    private readonly OpusDecoder _decoder;

    public OpusVoiceDecoder()
    {
        _decoder = new OpusDecoder(SampleRate, Channels);
    }

    /// <summary>
    /// Decode an Opus packet into PCM. An empty packet decodes nothing.
    /// Returns the number of samples written (mono); the whole of
    /// <paramref name="outPcm"/> is offered to the decoder as frame capacity.
    /// </summary>
    public int Decode(ReadOnlySpan<byte> opus, float[] outPcm)
        => DecodeImpl(opus, outPcm, decodeFec: false);

    /// <summary>
    /// Decode the previous Opus frame using this frame's inband FEC. Only valid
    /// after a gap. Call it immediately before decoding the current packet. Uses
    /// the last good frame's size as the count (capped at the buffer length) -
    /// never a max-size decode, so no huge allocation.
    /// </summary>
    public int DecodeFec(ReadOnlySpan<byte> opus, int frameSamples, float[] outPcm)
    {
        if (opus.IsEmpty) return 0;
        // The count is capped at the buffer length so the span slice below never overruns outPcm;
        // a zero or negative frame size yields nothing.
        var want = Math.Min(outPcm.Length, frameSamples);
        if (want <= 0) return 0;
        try
        {
            // FEC recovers the frame before this packet, so the decoder state must not yet have
            // advanced past the gap.
            return _decoder.Decode(opus, outPcm.AsSpan(0, want), want, decode_fec: true);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Opus' own packet-loss concealment (empty payload decode), no FEC data required.</summary>
    public int DecodePlc(int frameSamples, float[] outPcm)
    {
        // A frameSamples larger than the buffer is cut to outPcm.Length, e.g. 960 requested into a
        // 480-sample buffer decodes 480.
        var want = Math.Min(outPcm.Length, frameSamples);
        try
        {
            return _decoder.Decode(ReadOnlySpan<byte>.Empty, outPcm.AsSpan(0, want), want, decode_fec: false);
        }
        catch
        {
            // On failure the slot is filled with silence of the requested length, so the caller
            // still gets a full frame for the gap.
            Array.Clear(outPcm, 0, want);
            return want;
        }
    }

    private int DecodeImpl(ReadOnlySpan<byte> opus, float[] outPcm, bool decodeFec)
    {
        if (opus.IsEmpty) return 0;
        try
        {
            var n = _decoder.Decode(opus, outPcm.AsSpan(), outPcm.Length, decodeFec);
            // Decoder errors and non-positive counts both collapse to 0, so callers treat them as
            // nothing written.
            return n > 0 ? n : 0;
        }
        catch
        {
            return 0;
        }
    }

    public void Dispose() { /* nothing to free explicitly */ }
}
