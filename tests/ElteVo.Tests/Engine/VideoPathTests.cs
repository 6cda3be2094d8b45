using ElteVo.UI.Services;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Input.WindowRouting;
using FendeNor.Engine.Services;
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

    [Fact]
    public void Privacy_guard_draws_the_cover_over_a_window_that_is_not_the_DAWs()
    {
        PrivacyCoverArt.EnsureRegistered();
        var bgra = Enumerable.Repeat((byte)200, 1000 * 500 * 4).ToArray();   // a 2000x1000 screen in a 1000x500 frame
        var windows = new List<DawWindow>
        {
            new() { Title = "Messages - private", Left = 0, Top = 0, Width = 1600, Height = 800 },
            new() { Title = "FL Studio 21", Left = 1000, Top = 0, Width = 1000, Height = 1000 },   // above it
        };
        ScreenCaptureService.DrawPrivacyCover(bgra, 1000, 500, (0, 0, 2000, 1000), windows, "FL Studio");

        var (cover, cw, ch) = ScreenCaptureService.PrivacyCoverArt[0];   // the wide banner fits 800x400, centred at 20,112
        byte Px(int x, int y) => bgra[(y * 1000 + x) * 4 + 1];
        Assert.Equal(cover[0], Px(5, 5));
        Assert.True(Enumerable.Range(20, 480).All(x => Enumerable.Range(112, ch).All(y => Px(x, y) == cover[(y - 112) * cw + x - 20])));
        Assert.Equal(200, Px(600, 200));   // the DAW window on top stays clear
        Assert.Equal(200, Px(5, 450));     // no window there
    }
}
