using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding.NvDec;

namespace FendeNor.Engine.Encoding;

/// <summary>
/// Process-wide encoder preferences (set by the UI from the local settings) and the codec choice that
/// follows from them and from what the machine can do.
/// </summary>
public static class EncoderSettings
{
    private static readonly Lazy<(bool Ok, string? Device, string? Error)> HardwareProbe = new(ProbeHardware);

    /// <summary>Use the GPU encoder when there is one. Default off: the engine's software path.</summary>
    public static bool UseHardware { get; set; }

    /// <summary>Keep full colour resolution (4:4:4) instead of 4:2:0.</summary>
    public static bool Chroma444Enabled { get; set; }

    /// <summary>True when a hardware video engine (NVENC/NVDEC via CUDA) answers on this machine. Probed once.</summary>
    public static bool IsHardwareEncodeSupported() => HardwareProbe.Value.Ok;

    /// <summary>Why the hardware probe failed (null when it succeeded).</summary>
    internal static string? HardwareUnavailableReason => HardwareProbe.Value.Error;

    /// <summary>
    /// Codec the host streams with: HEVC when hardware encoding is on and present, else H.264 (the
    /// codec every viewer can take).
    /// </summary>
    public static VideoCodec ResolveCodec()
        => UseHardware && IsHardwareEncodeSupported() ? VideoCodec.H265 : VideoCodec.H264;

    /// <summary>Codecs this machine can decode, most preferred first.</summary>
    public static IReadOnlyList<VideoCodec> ResolveDecodableCodecs()
        => IsHardwareEncodeSupported()
            ? new[] { VideoCodec.H265, VideoCodec.H264 }
            : new[] { VideoCodec.H264 };

    private static (bool, string?, string?) ProbeHardware()
    {
        try
        {
            if (NvdecInitConfig.TryInitCudaContext(out _, out _, out var device, out var error))
            {
                AppLogger.Info("EncoderSettings", $"Hardware video engine found: {device}.");
                return (true, device, null);
            }
            AppLogger.Info("EncoderSettings", $"No hardware video engine: {error}");
            return (false, null, error ?? "no hardware video engine");
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }
}
