using System.Collections.Concurrent;
using ElteVo.Services.Voice;
using FendeNor.Engine.Network;
using Xunit;

namespace ElteVo.Tests.Voice;

public class VoiceTests
{
    internal static float[] Sine(double hz, int samples, int offset, float amp = 0.3f)
    {
        var f = new float[samples];
        for (int i = 0; i < samples; i++) f[i] = amp * (float)Math.Sin(2 * Math.PI * hz * (offset + i) / 48000.0);
        return f;
    }

    [Fact]
    public void Opus_round_trip_keeps_the_pitch_of_a_tone()
    {
        var enc = new OpusVoiceEncoder();
        var dec = new OpusVoiceDecoder();
        var output = new List<float>();
        var buf = new float[2880];
        for (int frame = 0; frame < 25; frame++)
        {
            var packet = enc.EncodeAlloc(Sine(440, 960, frame * 960));
            Assert.NotEmpty(packet);
            int n = dec.Decode(packet, buf);
            Assert.Equal(960, n);
            output.AddRange(buf.Take(n));
        }
        // A frame of a size Opus cannot take gives no packet rather than garbage.
        Assert.Empty(enc.EncodeAlloc(new float[1000]));

        // Past the codec's start-up, the tone comes back at its pitch and about its level.
        var steady = output.Skip(4800).ToArray();
        int crossings = 0;
        for (int i = 1; i < steady.Length; i++) if (steady[i - 1] < 0 && steady[i] >= 0) crossings++;
        double hz = crossings / (steady.Length / 48000.0);
        Assert.InRange(hz, 430, 450);
        double rms = Math.Sqrt(steady.Average(s => s * s));
        Assert.InRange(rms, 0.15, 0.3);
    }

    /// <summary>
    /// The host's relay path to a viewer: voice frames for two speakers arrive over the link and go
    /// through VoiceManager's Opus decode; the one muted "for me" is not heard or shown speaking, and a
    /// speaker whose packets stop is shown silent.
    /// </summary>
    [Fact]
    public async Task A_user_muted_for_me_is_not_decoded_while_others_are()
    {
        using var link = await Loopback.ConnectAsync();
        var host = link.Host;
        using var viewer = new StreamViewer(link.ViewerLink);

        var vm = new VoiceManager { LocalUserId = "me" };
        vm.BindViewerTransport(viewer);
        var speaking = new ConcurrentQueue<(string, bool)>();
        var muteChanges = new ConcurrentQueue<string>();
        var aliceSpeaking = new TaskCompletionSource();
        vm.UserSpeakingChanged += (id, on) =>
        {
            speaking.Enqueue((id, on));
            if (id == "alice" && on) aliceSpeaking.TrySetResult();
        };
        vm.UserMuteChanged += muteChanges.Enqueue;

        vm.SetUserMutedLocally("bob", true);
        vm.SetUserMutedLocally("me", true);          // one's own voice cannot be muted for oneself
        vm.SetUserSessionMuted("alice", true);       // for everyone: host only, and this client is not hosting
        Assert.True(vm.IsUserMutedLocally("bob"));
        Assert.False(vm.IsUserMutedLocally("me"));
        Assert.False(vm.IsUserSessionMuted("alice"));
        Assert.Equal(new[] { "bob" }, muteChanges.ToArray());

        var enc = new OpusVoiceEncoder();
        for (byte seq = 0; seq < 10; seq++)
        {
            host.SendMessage(StreamMessages.BuildSpeakerVoice("bob", enc.EncodeAlloc(Sine(300, 960, seq * 960)), 20, seq));
            host.SendMessage(StreamMessages.BuildSpeakerVoice("alice", enc.EncodeAlloc(Sine(440, 960, seq * 960)), 20, seq));
        }
        await aliceSpeaking.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.DoesNotContain(speaking, e => e.Item1 == "bob");

        // Unmuted, bob is heard again.
        var bobSpeaking = new TaskCompletionSource();
        vm.UserSpeakingChanged += (id, on) => { if (id == "bob" && on) bobSpeaking.TrySetResult(); };
        vm.SetUserMutedLocally("bob", false);
        for (byte seq = 10; seq < 14; seq++)
            host.SendMessage(StreamMessages.BuildSpeakerVoice("bob", enc.EncodeAlloc(Sine(300, 960, seq * 960)), 20, seq));
        await bobSpeaking.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // A speaker who mutes, deafens or leaves just stops sending: shown silent again.
        var bobQuiet = new TaskCompletionSource();
        vm.UserSpeakingChanged += (id, on) => { if (id == "bob" && !on) bobQuiet.TrySetResult(); };
        await bobQuiet.Task.WaitAsync(TimeSpan.FromSeconds(5));
        vm.BindViewerTransport(null);
    }
}
