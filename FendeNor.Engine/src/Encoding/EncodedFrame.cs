namespace FendeNor.Engine.Encoding;

/// <summary>One encoded video access unit as it leaves an encoder.</summary>
public sealed class EncodedFrame : IDisposable
{
    public byte[] Payload { get; private set; }
    /// <summary>Capture time of the source frame (Stopwatch ticks).</summary>
    public long Timestamp { get; }
    /// <summary>Encoder output sequence number, starting at 1.</summary>
    public ulong Sequence { get; }
    public bool IsKeyFrame { get; }
    public VideoCodec Codec { get; }

    public EncodedFrame(byte[] payload, long timestamp, ulong sequence, bool isKeyFrame, VideoCodec codec)
    {
        Payload = payload ?? Array.Empty<byte>();
        Timestamp = timestamp;
        Sequence = sequence;
        IsKeyFrame = isKeyFrame;
        Codec = codec;
    }

    public void Dispose() => Payload = Array.Empty<byte>();
}
