using System.Threading.Channels;

namespace FendeNor.Engine.Encoding;

/// <summary>A video encoder: BGRA frames in, encoded frames out through <see cref="EncodedFramesChannel"/>.</summary>
public interface IVideoEncoder : IDisposable
{
    string BackendName { get; }
    bool IsAvailable { get; }
    VideoCodec Codec { get; }
    string? LastError { get; }

    /// <summary>Encodes (or queues) the frame. The caller keeps ownership of <paramref name="frame"/>.</summary>
    bool TryEnqueueFrame(CapturedFrame frame);

    ChannelReader<EncodedFrame> EncodedFramesChannel { get; }
}
