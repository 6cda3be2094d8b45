using System.Threading.Channels;

namespace FendeNor.Engine.Encoding;

/// <summary>A video decoder: encoded frames in, BGRA frames out through <see cref="DecodedFramesChannel"/>.</summary>
public interface IVideoDecoder : IDisposable
{
    string BackendName { get; }
    bool IsAvailable { get; }
    string? LastError { get; }

    void SetExpectedDimensions(int width, int height);

    /// <summary>Decodes the frame. Takes ownership: the frame is disposed by the decoder.</summary>
    bool TryEnqueue(EncodedFrame frame);

    ChannelReader<DecodedFrame> DecodedFramesChannel { get; }
}
