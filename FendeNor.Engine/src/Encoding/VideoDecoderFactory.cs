using FendeNor.Engine.Diagnostics;

namespace FendeNor.Engine.Encoding;

/// <summary>
/// Picks the decoder for a stream: a hardware decoder when asked for and present, else the software
/// decoder of the raw-video path.
/// </summary>
public static class VideoDecoderFactory
{
    public static IVideoDecoder Create(int width, int height, VideoCodec codec, EncoderPreference preference)
    {
        if (preference == EncoderPreference.ForceHardware)
        {
            string reason = EncoderSettings.IsHardwareEncodeSupported()
                ? "no hardware decoder backend in this build"
                : "no hardware decoder: " + (EncoderSettings.HardwareUnavailableReason ?? "no GPU video engine");
            AppLogger.Warn("VideoDecoderFactory", $"Hardware decoder requested for {width}x{height} {codec}: {reason}.");
            return new UnavailableVideoDecoder("Hardware (none)", reason);
        }

        var decoder = new RawVideoDecoder();
        decoder.SetExpectedDimensions(width, height);
        AppLogger.Info("VideoDecoderFactory", $"Decoder: {decoder.BackendName} for {width}x{height} {codec}.");
        return decoder;
    }
}
