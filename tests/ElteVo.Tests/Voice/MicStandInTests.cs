using System.Collections.Concurrent;
using ElteVo.Services.Voice;
using NAudio.Wave;
using Xunit;

namespace ElteVo.Tests.Voice;

public class MicStandInTests
{
    /// <summary>
    /// A tone played as the microphone (ELTEVO_MIC_WAV) runs through the capture's frame path and
    /// VAD, so VoiceManager shows the local user speaking; mic off and deafen each stop it, undeafen brings it back.
    /// </summary>
    [Fact]
    public void A_tone_on_the_microphone_shows_the_local_user_speaking_until_mic_off_or_deafen_and_after_undeafen()
    {
        var wav = Path.Combine(TestEnv.DataHome, "tone.wav");
        using (var w = new WaveFileWriter(wav, new WaveFormat(48000, 16, 1)))
            for (int i = 0; i < 48000; i++) w.WriteSample(0.3f * (float)Math.Sin(2 * Math.PI * 440 * i / 48000.0));
        Environment.SetEnvironmentVariable("ELTEVO_MIC_WAV", wav);
        var vm = new VoiceManager { LocalUserId = "me" };
        var events = new BlockingCollection<bool>();
        vm.UserSpeakingChanged += (id, on) => { if (id == "me") events.Add(on); };
        try
        {
            vm.SetMicEnabled(true);
            Assert.True(Next(events));
            vm.SetMicEnabled(false);
            Assert.False(Next(events));

            vm.SetMicEnabled(true);
            Assert.True(Next(events));
            vm.Deafened = true;
            Assert.False(Next(events));
            vm.Deafened = false;
            Assert.True(Next(events));
        }
        finally
        {
            vm.SetMicEnabled(false);
            vm.Deafened = false;
            Environment.SetEnvironmentVariable("ELTEVO_MIC_WAV", null);
        }

        static bool Next(BlockingCollection<bool> q) =>
            q.TryTake(out var on, TimeSpan.FromSeconds(5)) ? on : throw new TimeoutException("no speaking change");
    }
}
