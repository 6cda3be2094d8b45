using Concentus.Enums;
using Concentus.Structs;

namespace ElteVo.Services.Voice;

/// <summary>
/// Opus speech encoder for the voice path: mono 48 kHz float PCM in, one Opus packet out.
/// VOIP application with in-band FEC, so the receiver can rebuild a single lost frame.
/// </summary>
public sealed class OpusVoiceEncoder
{
    public const int SampleRate = 48000;
    public const int Channels = 1;

    // Enough for any single Opus packet (the format caps a frame at 1275 bytes).
    private const int MaxPacketBytes = 1275;

    private readonly object _gate = new();
    private readonly OpusEncoder _encoder;
    private readonly byte[] _packet = new byte[MaxPacketBytes];

    public OpusVoiceEncoder()
    {
        _encoder = new OpusEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = 48000;
        _encoder.UseInbandFEC = true;
        // Expect some loss so the encoder actually spends bits on FEC data.
        _encoder.PacketLossPercent = 10;
        _encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
    }

    /// <summary>Target bitrate in bits per second.</summary>
    public int Bitrate
    {
        get { lock (_gate) return _encoder.Bitrate; }
        set { lock (_gate) _encoder.Bitrate = Math.Clamp(value, 6000, 510000); }
    }

    /// <summary>
    /// Encodes one frame (2.5/5/10/20/40/60 ms of 48 kHz mono samples) into a new array.
    /// A frame of any other length gives an empty packet.
    /// </summary>
    public byte[] EncodeAlloc(ReadOnlySpan<float> pcm)
    {
        if (!IsValidFrameSize(pcm.Length)) return Array.Empty<byte>();
        lock (_gate)
        {
            int n = _encoder.Encode(pcm, pcm.Length, _packet.AsSpan(), _packet.Length);
            return n > 0 ? _packet.AsSpan(0, n).ToArray() : Array.Empty<byte>();
        }
    }

    private static bool IsValidFrameSize(int samples) =>
        samples is 120 or 240 or 480 or 960 or 1920 or 2880;
}
