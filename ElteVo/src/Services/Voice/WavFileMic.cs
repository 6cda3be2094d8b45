// Stands in for a microphone device on Linux, where NAudio has no capture path: plays the WAV file named by
// ELTEVO_MIC_WAV (looped) as 48 kHz mono 16-bit input, at real-time pace, in 20 ms buffers.
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ElteVo.Services.Voice;

internal sealed class WavFileMic(string path) : IWaveIn
{
    private volatile bool _running;
    private Thread? _thread;

    public WaveFormat WaveFormat { get; set; } = new(VoiceCaptureService.SampleRate, 16, VoiceCaptureService.Channels);
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        var reader = new WaveFileReader(path);   // a missing or unreadable file fails the start like a missing device
        ISampleProvider sp = reader.ToSampleProvider();
        if (sp.WaveFormat.Channels == 2) sp = sp.ToMono();
        if (sp.WaveFormat.SampleRate != WaveFormat.SampleRate) sp = new WdlResamplingSampleProvider(sp, WaveFormat.SampleRate);
        var pcm = sp.ToWaveProvider16();
        _running = true;
        _thread = new Thread(() =>
        {
            var buf = new byte[WaveFormat.AverageBytesPerSecond / 50];
            var clock = Stopwatch.StartNew();
            for (long sentMs = 0; _running; sentMs += 20)
            {
                int n = pcm.Read(buf, 0, buf.Length);
                if (n < buf.Length) { Array.Clear(buf, n, buf.Length - n); reader.Position = 0; }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buf, buf.Length));
                var wait = sentMs + 20 - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
            reader.Dispose();
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }) { IsBackground = true, Name = "ElteVo.WavFileMic" };
        _thread.Start();
    }

    public void StopRecording()
    {
        _running = false;
        if (_thread != Thread.CurrentThread) _thread?.Join();
    }

    public void Dispose() => StopRecording();
}
