using System.Threading.Channels;

namespace FendeNor.Engine.Encoding;

/// <summary>What the factories hand back when the asked-for backend cannot run here (IsAvailable = false).</summary>
internal sealed class UnavailableVideoEncoder : IVideoEncoder
{
    private readonly Channel<EncodedFrame> _out = Channel.CreateUnbounded<EncodedFrame>();

    public UnavailableVideoEncoder(string backendName, VideoCodec codec, string reason)
    {
        BackendName = backendName;
        Codec = codec;
        LastError = reason;
        _out.Writer.TryComplete();
    }

    public string BackendName { get; }
    public bool IsAvailable => false;
    public VideoCodec Codec { get; }
    public string? LastError { get; }
    public ChannelReader<EncodedFrame> EncodedFramesChannel => _out.Reader;
    public bool TryEnqueueFrame(CapturedFrame frame) => false;
    public void Dispose() { }
}

internal sealed class UnavailableVideoDecoder : IVideoDecoder
{
    private readonly Channel<DecodedFrame> _out = Channel.CreateUnbounded<DecodedFrame>();

    public UnavailableVideoDecoder(string backendName, string reason)
    {
        BackendName = backendName;
        LastError = reason;
        _out.Writer.TryComplete();
    }

    public string BackendName { get; }
    public bool IsAvailable => false;
    public string? LastError { get; }
    public ChannelReader<DecodedFrame> DecodedFramesChannel => _out.Reader;
    public void SetExpectedDimensions(int width, int height) { }

    public bool TryEnqueue(EncodedFrame frame)
    {
        frame?.Dispose();
        return false;
    }

    public void Dispose() { }
}
