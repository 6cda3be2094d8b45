using FendeNor.Engine.Models;
using Xunit;

namespace ElteVo.Tests.Engine;

public class StreamingTierTests
{
    [Fact]
    public void Basic_is_pinned_to_hd30_and_pro_lists_keep_index_order()
    {
        Assert.Equal(new[] { StreamQuality.HD }, StreamingTierExtensions.GetAvailableQualities(StreamingTier.Free));
        Assert.Equal(new[] { StreamFps.Fps30 }, StreamingTierExtensions.GetAvailableFpsOptions(StreamingTier.Basic));
        Assert.Equal(new[] { 0, 1, 2 }, StreamingTierExtensions.GetAvailableQualities(StreamingTier.Pro).Select(q => (int)q));
        Assert.Equal(new[] { 30, 60, 80, 120 }, StreamingTierExtensions.GetAvailableFpsOptions(StreamingTier.Pro).Select(f => f.GetFpsValue()));
    }

    [Fact]
    public void Adaptive_bitrate_is_clamped_to_the_plan()
    {
        Assert.Equal(StreamingTierExtensions.BasicMaxBitrate, StreamingTier.Basic.ComputeAdaptiveBitrate(1920, 1080, 60));
        Assert.Equal(12_441_600, StreamingTier.Pro.ComputeAdaptiveBitrate(1920, 1080, 60));
        Assert.Equal(StreamingTierExtensions.ProMaxBitrate, StreamingTier.Pro.ComputeAdaptiveBitrate(2560, 1440, 120));
        Assert.Equal(StreamingTierExtensions.MinBitrate, StreamingTier.Pro.ComputeAdaptiveBitrate(320, 180, 30));
    }
}
