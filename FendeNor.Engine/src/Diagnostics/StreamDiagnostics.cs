namespace FendeNor.Engine.Diagnostics;

/// <summary>
/// Process-wide "why" strings and audio state of the running stream, written by the engine and the
/// streaming service and read by the diagnostics panel and telemetry. Null means nothing to report.
/// </summary>
public static class StreamDiagnostics
{
    private static volatile string? _displayReason, _decoderReason, _transportReason, _encoderReason, _audioReason, _audioCodec;
    private static volatile bool _audioCapturing, _audioFramesFlowing;
    private static volatile int _audioErrorCode;

    /// <summary>Why the viewer presents the way it does (GPU/CPU path, presenter failures).</summary>
    public static string? DisplayReason { get => _displayReason; set => _displayReason = value; }
    /// <summary>Which decoder runs and why.</summary>
    public static string? DecoderReason { get => _decoderReason; set => _decoderReason = value; }
    /// <summary>Which transport carries the stream and why.</summary>
    public static string? TransportReason { get => _transportReason; set => _transportReason = value; }
    /// <summary>Which encoder runs and why.</summary>
    public static string? EncoderReason { get => _encoderReason; set => _encoderReason = value; }
    /// <summary>Last audio capture/playback problem.</summary>
    public static string? AudioReason { get => _audioReason; set => _audioReason = value; }
    /// <summary>Audio codec on the wire (e.g. "Opus 128 kbps", "PCM").</summary>
    public static string? AudioCodec { get => _audioCodec; set => _audioCodec = value; }

    public static bool AudioCapturing { get => _audioCapturing; set => _audioCapturing = value; }
    public static bool AudioFramesFlowing { get => _audioFramesFlowing; set => _audioFramesFlowing = value; }
    /// <summary>0 = no audio error.</summary>
    public static int AudioErrorCode { get => _audioErrorCode; set => _audioErrorCode = value; }
}
