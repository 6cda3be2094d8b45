using FendeNor.Engine.Encoding;
using FendeNor.Engine.Network;
using Xunit;

namespace ElteVo.Tests.Engine;

public class WebRtcTransportTests
{
    [Fact]
    public async Task Offer_answer_connects_carries_video_and_messages_and_reports_the_close()
    {
        using var host = new WebRtcTransport(true, null);
        using var viewer = new WebRtcTransport(false, null);
        host.EnableVideoTrack(true, 30, new[] { VideoCodec.H264 });
        viewer.EnableVideoTrack(false, 60, new[] { VideoCodec.H265, VideoCodec.H264 });

        var hostUp = new TaskCompletionSource();
        var viewerUp = new TaskCompletionSource();
        var viewerDown = new TaskCompletionSource();
        var gotFrame = new TaskCompletionSource<EncodedFrame>();
        var gotMessage = new TaskCompletionSource<byte[]>();
        host.Connected += () => hostUp.TrySetResult();
        viewer.Connected += () => viewerUp.TrySetResult();
        viewer.Disconnected += () => viewerDown.TrySetResult();
        viewer.VideoFrameReceived += f => gotFrame.TrySetResult(f);
        host.MessageReceived += m => gotMessage.TrySetResult(m);
        // Trickled candidates go through the "signalling server" like the hub relays them.
        host.IceCandidateGenerated += (c, mid, line) => viewer.AddIceCandidate(c, mid, line);

        await host.InitializeAsync();
        var answer = await viewer.AcceptOfferAsync(await host.CreateOfferAsync());
        host.AcceptAnswer(answer);
        await Task.WhenAll(hostUp.Task, viewerUp.Task).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(VideoCodec.H264, host.NegotiatedVideoCodec);
        Assert.Equal(VideoCodec.H264, viewer.NegotiatedVideoCodec);

        Assert.True(host.SendVideo(new EncodedFrame(new byte[] { 1, 2, 3 }, 77, 5, true, VideoCodec.H264)));
        Assert.True(viewer.SendMessage(new byte[] { 9, 8 }));
        var frame = await gotFrame.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Payload);
        Assert.Equal((77L, 5UL), (frame.Timestamp, frame.Sequence));
        Assert.Equal(new byte[] { 9, 8 }, await gotMessage.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        host.Dispose();
        await viewerDown.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(viewer.IsConnected);
    }

    [Fact]
    public async Task An_offer_without_a_decodable_codec_is_refused()
    {
        using var host = new WebRtcTransport(true, null);
        using var viewer = new WebRtcTransport(false, null);
        host.EnableVideoTrack(true, 30, new[] { VideoCodec.H265 });
        viewer.EnableVideoTrack(false, 60, new[] { VideoCodec.H264 });
        var offer = await host.CreateOfferAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.AcceptOfferAsync(offer));
    }
}
