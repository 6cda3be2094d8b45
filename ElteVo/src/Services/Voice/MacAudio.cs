using System.Runtime.InteropServices;
using System.Text;

namespace ElteVo.Services.Voice;

/// <summary>
/// Entry points of the native macOS helper library (CoreAudio / AVAudioEngine) for voice.
/// The library ships with the macOS build only; callers reach these on macOS only.
/// </summary>
internal static unsafe class MacAudioNative
{
    private const string Lib = "ElteVoMacNative";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MicFrameCallback(nint context, float* samples, int count);

    [DllImport(Lib)] public static extern int flc_audio_device_count(int input);
    [DllImport(Lib)] public static extern int flc_audio_device_info(int input, int index, byte* name, int nameCapacity, byte* uid, int uidCapacity);

    [DllImport(Lib)] public static extern nint flc_mic_start([MarshalAs(UnmanagedType.LPUTF8Str)] string? device, int sampleRate, int frameSamples, MicFrameCallback callback, nint context);
    [DllImport(Lib)] public static extern void flc_mic_set_frame(nint mic, int frameSamples);
    [DllImport(Lib)] public static extern void flc_mic_stop(nint mic);

    [DllImport(Lib)] public static extern nint flc_out_open([MarshalAs(UnmanagedType.LPUTF8Str)] string? device, int sampleRate, int channels);
    [DllImport(Lib)] public static extern int flc_out_push(nint output, float* samples, int count);
    [DllImport(Lib)] public static extern void flc_out_close(nint output);
}

/// <summary>CoreAudio device listing (macOS).</summary>
public static class MacAudioDevices
{
    public sealed record Device(string Name, string Uid);

    /// <summary>Input (<paramref name="input"/> true) or output devices; empty when the native library is missing.</summary>
    public static unsafe IReadOnlyList<Device> List(bool input)
    {
        var list = new List<Device>();
        try
        {
            int n = MacAudioNative.flc_audio_device_count(input ? 1 : 0);
            var name = new byte[256];
            var uid = new byte[256];
            for (int i = 0; i < n; i++)
            {
                fixed (byte* pn = name)
                fixed (byte* pu = uid)
                {
                    if (MacAudioNative.flc_audio_device_info(input ? 1 : 0, i, pn, name.Length, pu, uid.Length) != 0) continue;
                }
                var dn = Utf8Z(name);
                if (dn.Length > 0) list.Add(new Device(dn, Utf8Z(uid)));
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        return list;
    }

    private static string Utf8Z(byte[] b)
    {
        int len = Array.IndexOf(b, (byte)0);
        return Encoding.UTF8.GetString(b, 0, len < 0 ? b.Length : len);
    }
}

/// <summary>Microphone capture on macOS: 48 kHz mono float frames of the asked size, handed to <c>emit</c>.</summary>
public sealed unsafe class MacMicCapture : IDisposable
{
    private readonly Action<float[], int> _emit;
    private readonly MacAudioNative.MicFrameCallback _callback;   // kept alive while native code holds it
    private nint _handle;

    /// <param name="device">Device name or UID; null = system default input.</param>
    public MacMicCapture(string? device, int frameSamples, Action<float[], int> emit)
    {
        _emit = emit ?? throw new ArgumentNullException(nameof(emit));
        _callback = OnFrame;
        _handle = MacAudioNative.flc_mic_start(device, VoiceCaptureService.SampleRate, frameSamples, _callback, 0);
        if (_handle == 0) throw new InvalidOperationException("The macOS microphone could not be opened.");
    }

    public void SetFrameSize(int frameSamples)
    {
        if (_handle != 0 && frameSamples > 0) MacAudioNative.flc_mic_set_frame(_handle, frameSamples);
    }

    private void OnFrame(nint context, float* samples, int count)
    {
        if (count <= 0 || samples == null) return;
        var frame = new float[count];
        new ReadOnlySpan<float>(samples, count).CopyTo(frame);
        _emit(frame, count);
    }

    public void Dispose()
    {
        var h = _handle;
        _handle = 0;
        if (h != 0) MacAudioNative.flc_mic_stop(h);
    }
}

/// <summary>Playback on macOS of 48 kHz float frames.</summary>
public sealed unsafe class MacAudioOut : IDisposable
{
    private nint _handle;

    /// <param name="device">Device name or UID; null = system default output.</param>
    public MacAudioOut(string? device, int channels)
    {
        _handle = MacAudioNative.flc_out_open(device, VoiceOutputService.SourceSampleRate, channels);
        if (_handle == 0) throw new InvalidOperationException("The macOS audio output could not be opened.");
    }

    public void Push(float[] samples, int count)
    {
        var h = _handle;
        if (h == 0 || samples == null || count <= 0) return;
        count = Math.Min(count, samples.Length);
        fixed (float* p = samples) MacAudioNative.flc_out_push(h, p, count);
    }

    public void Dispose()
    {
        var h = _handle;
        _handle = 0;
        if (h != 0) MacAudioNative.flc_out_close(h);
    }
}
