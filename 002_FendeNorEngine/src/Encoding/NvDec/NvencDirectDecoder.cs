using System.Threading.Channels;
using FendeNor.Engine.Encoding.ZeroCopy;

namespace FendeNor.Engine.Encoding.NvDec;

/// <summary>
/// NVIDIA hardware decoder (NVDEC through CUDA) with optional GPU-direct NV12 output. Construction
/// opens a CUDA context (<see cref="NvdecInitConfig.TryInitCudaContext"/>); without an NVIDIA GPU
/// that fails and the decoder reports itself unavailable with the reason. This build carries no
/// NVDEC parser binding, so it stays unavailable even with a GPU, and the factories never pick it.
/// </summary>
public sealed class NvencDirectDecoder : IVideoDecoder
{
    private readonly Channel<DecodedFrame> _out = Channel.CreateUnbounded<DecodedFrame>();

    public NvencDirectDecoder(VideoCodec codec)
    {
        Codec = codec;
        LastError = NvdecInitConfig.TryInitCudaContext(out _, out _, out var device, out var error)
            ? $"No NVDEC parser binding in this build (GPU {device})."
            : "NVDEC unavailable: " + error;
        _out.Writer.TryComplete();
    }

    public VideoCodec Codec { get; }
    public string BackendName => "NVDEC (NVIDIA)";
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
