using FendeNor.Engine.Encoding.Amf;

namespace FendeNor.Engine.Encoding.AmfDec;

/// <summary>
/// AMD hardware decoder (AMF through the FFmpeg components) with optional GPU-direct NV12 output.
/// It needs Windows, an AMD GPU and the loaded FFmpeg components; this build carries no AMF decode
/// backend, so it reports itself unavailable with the reason.
/// </summary>
public sealed class AmfDecoder(VideoCodec codec) : HardwareDecoderUnavailable(codec, "AMF (AMD)",
    !OperatingSystem.IsWindows() ? "AMF needs Windows."
    : !FFmpegRuntime.IsLoaded ? "Video components (FFmpeg) are not loaded."
    : "No AMF decode backend in this build.");
