namespace FendeNor.Engine.Encoding;

/// <summary>Human-readable name for a <see cref="VideoCodec"/> enum value.</summary>
public static class VideoCodecNames
{
    /// <summary>
    /// Unlisted enum values fall back to "H.264", the same as CodecName does.
    /// </summary>
    public static string Display(VideoCodec c) => c switch
    {
        VideoCodec.H264 => "H.264",
        VideoCodec.H265 => "HEVC (H.265)",
        _ => "H.264",
    };
}
