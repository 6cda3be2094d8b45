using FendeNor.Engine.Encoding;
using Xunit;

namespace ElteVo.Tests.Engine;

public class VideoPathTests
{
    private static CapturedFrame Gradient(int w, int h)
    {
        var bgra = new byte[w * 4 * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int o = (y * w + x) * 4;
                bgra[o] = (byte)(x * 255 / w); bgra[o + 1] = (byte)(y * 255 / h); bgra[o + 2] = 128; bgra[o + 3] = 255;
            }
        return new CapturedFrame(w, h, w * 4, bgra, bgra.Length, 1234);
    }

    [Theory]
    [InlineData(false, 6)] // NV12 4:2:0: colour rounding and chroma averaging
    [InlineData(true, 0)]  // 4:4:4 sends BGRA as is
    public async Task Software_encode_then_decode_gives_back_the_frame(bool chroma444, int tolerance)
    {
        using var encoder = VideoEncoderFactory.Create(64, 36, 1_000_000, 30, false, VideoCodec.H264, EncoderPreference.Auto, chroma444);
        using var decoder = VideoDecoderFactory.Create(64, 36, VideoCodec.H264, EncoderPreference.Auto);
        Assert.True(encoder.IsAvailable && decoder.IsAvailable);

        using var frame = Gradient(64, 36);
        var source = frame.Data.ToArray();
        Assert.True(encoder.TryEnqueueFrame(frame));
        var encoded = await encoder.EncodedFramesChannel.ReadAsync();
        Assert.Equal(1UL, encoded.Sequence);
        Assert.True(decoder.TryEnqueue(encoded));
        using var decoded = await decoder.DecodedFramesChannel.ReadAsync();

        Assert.Equal((64, 36, 1234L), (decoded.Width, decoded.Height, decoded.Timestamp));
        int worst = source.Zip(decoded.Pixels, (a, b) => Math.Abs(a - b)).Max();
        Assert.InRange(worst, 0, tolerance);
    }

    [Fact]
    public async Task Hardware_self_test_fails_cleanly_without_a_gpu()
    {
        var result = await HardwareEncoderSelfTest.RunAsync(width: 64, height: 36);
        Assert.False(result.Success);
        Assert.Contains("IsAvailable=false", result.ErrorMessage);
        Assert.False(EncoderSettings.IsHardwareEncodeSupported());
        Assert.Equal(new[] { VideoCodec.H264 }, EncoderSettings.ResolveDecodableCodecs());
    }
}
