using System.Threading.Channels;
using FendeNor.Engine.Encoding.Amf;
using FendeNor.Engine.Encoding.ZeroCopy;

namespace FendeNor.Engine.Encoding.AmfDec;

/// <summary>
/// AMD hardware decoder (AMF through the FFmpeg components) with optional GPU-direct NV12 output.
/// It needs Windows, an AMD GPU and the loaded FFmpeg components; this build carries no AMF decode
/// backend, so it reports itself unavailable with the reason, and the factories never pick it.
/// </summary>
public sealed class AmfDecoder : IVideoDecoder
{
    private readonly Channel<DecodedFrame> _out = Channel.CreateUnbounded<DecodedFrame>();

    public AmfDecoder(VideoCodec codec)
    {
        Codec = codec;
        LastError = !OperatingSystem.IsWindows() ? "AMF needs Windows."
            : !FFmpegRuntime.IsLoaded ? "Video components (FFmpeg) are not loaded."
            : "No AMF decode backend in this build.";
        _out.Writer.TryComplete();
    }

    public VideoCodec Codec { get; }
    public string BackendName => "AMF (AMD)";
    public bool IsAvailable => false;
    public string? LastError { get; }
    public ChannelReader<DecodedFrame> DecodedFramesChannel => _out.Reader;

    /// <summary>LUID of the adapter the shared NV12 textures live on; zero when no adapter is open.</summary>
    public (long Low, long High) SharedAdapterLuid => (0, 0);

    /// <summary>Asks for shared GPU NV12 frames instead of CPU BGRA copies.</summary>
    public bool PreferGpuDirectOutput { get; set; }

    /// <summary>Shared-texture frames (GPU-direct output); never raised while unavailable.</summary>
    public event Action<SharedGpuNv12Frame>? GpuNv12FrameDecoded;

    public void SetExpectedDimensions(int width, int height) { }

    public bool TryEnqueue(EncodedFrame frame)
    {
        frame?.Dispose();
        return false;
    }

    public void Dispose() { }
}
