using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using ElteVo.Services.Voice;
using ElteVo.Tests.Projects;
using ElteVo.UI.Services;
using NAudio.Wave;
using Xunit;

namespace ElteVo.Tests.Voice;

public class MicStandInTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MicStandInTests).Assembly);

    /// <summary>Sets ELTEVO_MIC_WAV to a second of a 440 Hz tone.</summary>
    private static void UseToneAsMic()
    {
        var wav = Path.Combine(TestEnv.DataHome, "tone.wav");
        using (var w = new WaveFileWriter(wav, new WaveFormat(48000, 16, 1)))
            foreach (var sample in VoiceTests.Sine(440, 48000, 0)) w.WriteSample(sample);
        Environment.SetEnvironmentVariable("ELTEVO_MIC_WAV", wav);
    }

    /// <summary>
    /// A tone played as the microphone (ELTEVO_MIC_WAV) runs through the capture's frame path and
    /// VAD, so VoiceManager shows the local user speaking; mic off and deafen each stop it, undeafen brings it back.
    /// </summary>
    [Fact]
    public void A_tone_on_the_microphone_shows_the_local_user_speaking_until_mic_off_or_deafen_and_after_undeafen()
    {
        UseToneAsMic();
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

    /// <summary>
    /// Push-to-talk as the program hooks it: with it on, the mic's frames go out only while the saved
    /// binding is held down in one of the program's windows.
    /// </summary>
    [Fact]
    public async Task With_push_to_talk_on_the_mic_sends_only_while_the_saved_key_is_held()
    {
        UseToneAsMic();
        OverlaySettings.SetString("RadialMenuBinding", "key:115");   // F4
        var vm = VoiceManager.Instance;
        int levels = 0, frames = 0;
        Action<float> level = _ => Interlocked.Increment(ref levels);
        Action<float[]> frame = _ => Interlocked.Increment(ref frames);
        vm.Capture.LevelChanged += level;
        vm.Capture.FrameCaptured += frame;
        vm.SetPushToTalk(true);
        try
        {
            // The mic runs only inside the dispatch: its level events reach Dispatcher.UIThread through the meter of
            // every SettingsView built so far, and one that comes while a test's app is set up takes the dispatcher.
            Assert.True(await Session.Dispatch(async () =>
            {
                vm.SetMicEnabled(true);
                HostRadialMenuController.HookPushToTalk();
                var window = new Window();
                window.Show();
                await UiWait.Until(() => levels > 5, "the mic running");
                Assert.Equal(0, frames);
                window.KeyPress(Key.F4, RawInputModifiers.None, PhysicalKey.F4, null);
                await UiWait.Until(() => frames > 5, "frames while the key is held");
                window.KeyRelease(Key.F4, RawInputModifiers.None, PhysicalKey.F4, null);
                int sent = frames;
                await Task.Delay(300);
                Assert.InRange(frames, sent, sent + 1);
                window.Close();
                vm.SetMicEnabled(false);
                await UiWait.Until(() => !vm.Capture.IsRunning, "the mic stopped");
                return true;
            }, CancellationToken.None));
        }
        finally
        {
            vm.Capture.LevelChanged -= level;
            vm.Capture.FrameCaptured -= frame;
            vm.SetMicEnabled(false);
            vm.SetPushToTalk(false);
            OverlaySettings.SetString("RadialMenuBinding", "key:45");
            Environment.SetEnvironmentVariable("ELTEVO_MIC_WAV", null);
        }
    }
}
