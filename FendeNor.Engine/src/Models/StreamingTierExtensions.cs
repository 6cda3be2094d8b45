namespace FendeNor.Engine.Models;

/// <summary>
/// What each plan may stream. The lists keep index order (quality 0 HD, 1 FullHD, 2 QHD; fps 0 30,
/// 1 60, 2 80, 3 120) because the settings combos are read back by index. Basic (= Free) is pinned
/// to HD at 30 fps.
/// </summary>
public static class StreamingTierExtensions
{
    /// <summary>Bitrate ceiling of the Basic plan, in bits per second.</summary>
    public const int BasicMaxBitrate = 6_000_000;
    /// <summary>Bitrate ceiling of the Pro plan, in bits per second.</summary>
    public const int ProMaxBitrate = 40_000_000;
    /// <summary>Floor for any plan, in bits per second.</summary>
    public const int MinBitrate = 1_500_000;

    private static readonly StreamQuality[] BasicQualities = { StreamQuality.HD };
    private static readonly StreamQuality[] ProQualities = { StreamQuality.HD, StreamQuality.FullHD, StreamQuality.QHD };
    private static readonly StreamFps[] BasicFps = { StreamFps.Fps30 };
    private static readonly StreamFps[] ProFps = { StreamFps.Fps30, StreamFps.Fps60, StreamFps.Fps80, StreamFps.Fps120 };

    public static IEnumerable<StreamQuality> GetAvailableQualities(StreamingTier tier)
        => tier == StreamingTier.Pro ? ProQualities : BasicQualities;

    public static IEnumerable<StreamFps> GetAvailableFpsOptions(StreamingTier tier)
        => tier == StreamingTier.Pro ? ProFps : BasicFps;

    /// <summary>
    /// Target bitrate for a stream of the given size and rate: 0.1 bit a pixel a frame, kept between
    /// <see cref="MinBitrate"/> and the plan's ceiling. Example: 1920x1080@60 gives 12.4 Mbps on Pro,
    /// 6 Mbps on Basic.
    /// </summary>
    public static int ComputeAdaptiveBitrate(this StreamingTier tier, int width, int height, int fps)
    {
        long raw = (long)Math.Max(0, width) * Math.Max(0, height) * Math.Max(0, fps) / 10;
        int ceiling = tier == StreamingTier.Pro ? ProMaxBitrate : BasicMaxBitrate;
        return (int)Math.Clamp(raw, MinBitrate, ceiling);
    }
}
