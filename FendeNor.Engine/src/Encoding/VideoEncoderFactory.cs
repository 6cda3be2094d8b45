using FendeNor.Engine.Diagnostics;

namespace FendeNor.Engine.Encoding;

/// <summary>
/// Picks the encoder for a stream. Hardware encoders need a GPU video engine; when there is none,
/// ForceHardware gives an unavailable encoder (with the reason in LastError) and the other
/// preferences fall back to the software raw-video encoder.
/// </summary>
public static class VideoEncoderFactory
{
    public static IVideoEncoder Create(
        int width, int height, int bitrate, int fps, bool preferHardware, VideoCodec preferredCodec,
        EncoderPreference preference, bool? chroma444 = null)
    {
        bool fullChroma = chroma444 ?? EncoderSettings.Chroma444Enabled;
        bool tryHardware = preference == EncoderPreference.ForceHardware
                           || (preference == EncoderPreference.Auto && preferHardware);

        if (tryHardware)
        {
            // No hardware encoder backend is built into this engine, so a present GPU still ends here.
            string reason = EncoderSettings.IsHardwareEncodeSupported()
                ? "no hardware encoder backend in this build"
                : "no hardware encoder: " + (EncoderSettings.HardwareUnavailableReason ?? "no GPU video engine");
            if (preference == EncoderPreference.ForceHardware)
            {
                AppLogger.Warn("VideoEncoderFactory", $"Hardware encoder requested for {width}x{height}@{fps} {preferredCodec}: {reason}.");
                return new UnavailableVideoEncoder("Hardware (none)", preferredCodec, reason);
            }
            AppLogger.Info("VideoEncoderFactory", $"{reason}; using the software raw-video encoder.");
        }

        var encoder = new RawVideoEncoder(preferredCodec, fullChroma);
        AppLogger.Info("VideoEncoderFactory",
            $"Encoder: {encoder.BackendName} {width}x{height}@{fps} (bitrate target {bitrate / 1e6:F1} Mbps does not apply to raw video).");
        return encoder;
    }

    /// <summary>Same as the other overload; named as the viewer loopback test calls it.</summary>
    public static IVideoEncoder Create(
        int width, int height, int bitrate, int targetFps, bool preferHardware, VideoCodec codec,
        EncoderPreference preference)
        => Create(width, height, bitrate, targetFps, preferHardware, codec, preference, null);
}
