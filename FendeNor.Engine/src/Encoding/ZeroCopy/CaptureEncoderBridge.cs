using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Services;

namespace FendeNor.Engine.Encoding.ZeroCopy;

/// <summary>
/// Wires a capture service to an encoder: every captured frame goes straight into
/// <see cref="IVideoEncoder.TryEnqueueFrame"/> on the capture thread and is released afterwards.
/// </summary>
public static class CaptureEncoderBridge
{
    public static void Connect(ScreenCaptureService capture, IVideoEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(encoder);
        long rejected = 0;
        capture.FrameCaptured += frame =>
        {
            try
            {
                // A rejected frame is only counted; the next capture tick brings a fresh one.
                if (!encoder.TryEnqueueFrame(frame) && ++rejected % 120 == 1)
                    AppLogger.Trace($"[CaptureEncoderBridge] Encoder {encoder.BackendName} rejected frame ({rejected} so far): {encoder.LastError}");
            }
            catch (ObjectDisposedException) { }
        };
    }
}
