using System.Threading.Channels;
using FendeNor.Engine.Encoding.ZeroCopy;

namespace FendeNor.Engine.Encoding;

/// <summary>
/// Shared body of the GPU decoders this build has no backend for: each reports itself unavailable
/// with its reason, takes no frames, and the factories never pick it.
/// </summary>
public abstract class HardwareDecoderUnavailable : IVideoDecoder
{
    private readonly Channel<DecodedFrame> _out = Channel.CreateUnbounded<DecodedFrame>();

    protected HardwareDecoderUnavailable(VideoCodec codec, string backendName, string reason)
    {
        Codec = codec;
        BackendName = backendName;
        LastError = reason;
        _out.Writer.TryComplete();
    }

    public VideoCodec Codec { get; }
    public string BackendName { get; }
    public bool IsAvailable => false;
    public string? LastError { get; }
    public ChannelReader<DecodedFrame> DecodedFramesChannel => _out.Reader;

    /// <summary>LUID of the adapter the shared NV12 textures live on; zero when no adapter is open.</summary>
    public (long Low, long High) SharedAdapterLuid => (0, 0);

    /// <summary>Asks for shared GPU NV12 frames instead of CPU BGRA copies.</summary>
    public bool PreferGpuDirectOutput { get; set; }

    /// <summary>Shared-texture frames (GPU-direct output); never raised while unavailable.</summary>
    public event Action<SharedGpuNv12Frame>? GpuNv12FrameDecoded { add { } remove { } }

    public void SetExpectedDimensions(int width, int height) { }

    public bool TryEnqueue(EncodedFrame frame)
    {
        frame?.Dispose();
        return false;
    }

    public void Dispose() { }
}
