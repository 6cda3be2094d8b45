namespace FendeNor.Engine.Encoding.NvDec;

/// <summary>
/// NVIDIA hardware decoder (NVDEC through CUDA) with optional GPU-direct NV12 output. Construction
/// opens a CUDA context (<see cref="NvdecInitConfig.TryInitCudaContext"/>); without an NVIDIA GPU
/// that fails and the decoder reports itself unavailable with the reason. This build carries no
/// NVDEC parser binding, so it stays unavailable even with a GPU.
/// </summary>
public sealed class NvdecDirectDecoder(VideoCodec codec) : HardwareDecoderUnavailable(codec, "NVDEC (NVIDIA)",
    NvdecInitConfig.TryInitCudaContext(out _, out _, out var device, out var error)
        ? $"No NVDEC parser binding in this build (GPU {device})."
        : "NVDEC unavailable: " + error);
