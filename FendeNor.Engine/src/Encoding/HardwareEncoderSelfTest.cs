using System.Diagnostics;
using ArmDot.Client;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Models;

namespace FendeNor.Engine.Encoding;

/// <summary>Synthetic self-test harness that exercises a fresh <see cref="IVideoEncoder"/> end-to-end without a real client.</summary>
[HideStrings, ObfuscateControlFlow]
public static class HardwareEncoderSelfTest
{
    /// <summary>
    /// Outcome of one self-test run. Every failure path fills ErrorMessage, and Duration is always
    /// read from the same stopwatch.
    /// </summary>
    public sealed class Result
    {
        public bool Success { get; init; }
        public string Backend { get; init; } = "";
        public VideoCodec Codec { get; init; }
        public int FramesEncoded { get; init; }
        public string? ErrorMessage { get; init; }
        public TimeSpan Duration { get; init; }
    }

    // Runs a throw-away HW encoder against a pre-filled BGRA frame and reports whether any bitstream came out.
    public static async Task<Result> RunAsync(
        VideoCodec codec = VideoCodec.H265,
        int width = 1280,
        int height = 720,
        int fps = 60,
        int bitrate = 8_000_000,
        CancellationToken ct = default)
    {
        // Started before the encoder is created, so Duration also covers construction and the time
        // spent waiting for output.
        Stopwatch sw = Stopwatch.StartNew();
        AppLogger.Info("HwEncoderTest", $"=== HARDWARE ENCODER SELF-TEST START === codec={codec}, {width}x{height}@{fps}fps, bitrate={bitrate / 1e6:F1}Mbps");

        // Declared outside the try so that the catch block can report the backend and the finally
        // block can dispose the encoder.
        IVideoEncoder? encoder = null;
        int framesReceived = 0;

        try
        {
            AppLogger.Trace("[HwEncoderTest] Step 1/4: Creating encoder via VideoEncoderFactory(ForceHardware)...");
            // ForceHardware means a failure here reflects the hardware path rather than a silent
            // fall back to a software encoder.
            encoder = VideoEncoderFactory.Create(width, height, bitrate, fps, true, codec, EncoderPreference.ForceHardware, false);
            AppLogger.Info("HwEncoderTest", $"Encoder constructed: backend='{encoder.BackendName}', available={encoder.IsAvailable}, " +
                $"codec={encoder.Codec}, lastError='{encoder.LastError ?? "(none)"}'");

            // An encoder can be constructed but still be unusable. Stop here rather than submit a
            // frame to it.
            if (!encoder.IsAvailable)
            {
                string msg = "Encoder reports IsAvailable=false. LastError: " + (encoder.LastError ?? "(unspecified)");
                AppLogger.Warn("HwEncoderTest", msg);
                return new Result
                {
                    Success = false,
                    Backend = encoder.BackendName,
                    Codec = codec,
                    ErrorMessage = msg,
                    Duration = sw.Elapsed
                };
            }

            AppLogger.Trace("[HwEncoderTest] Step 2/4: Building synthetic BGRA test frame (grey gradient)...");
            // Four bytes per BGRA pixel with no row padding. At the default size of 1280x720 this
            // gives a stride of 5120 and a buffer of 3,686,400 bytes.
            int stride = width * 4;
            byte[] bgra = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int rowOffset = y * stride;
                for (int x = 0; x < width; x++)
                {
                    // Diagonal grey ramp whose value repeats every 512 steps of x+y. For example,
                    // x=1279 and y=719 gives 1998>>1 = 999, and 999 & 0xFF = 231.
                    byte v = (byte)(((x + y) >> 1) & 0xFF);
                    int o = rowOffset + x * 4;
                    bgra[o]     = v;
                    bgra[o + 1] = v;
                    bgra[o + 2] = v;
                    // Alpha is fully opaque, so only the grey level varies across the frame.
                    bgra[o + 3] = 255;
                }
            }

            using CapturedFrame frame = new CapturedFrame(width, height, stride, bgra, stride * height, Stopwatch.GetTimestamp());
            AppLogger.Trace($"[HwEncoderTest] Step 3/4: Submitting frame ({stride * height} bytes BGRA) to encoder...");

            // One frame is enough, because the test only checks that the encoder produces any
            // bitstream at all.
            bool accepted = encoder.TryEnqueueFrame(frame);
            AppLogger.Trace($"[HwEncoderTest] TryEnqueueFrame returned: {accepted}");
            if (!accepted)
            {
                string msg = "TryEnqueueFrame returned false. Encoder rejected the frame. LastError: " + (encoder.LastError ?? "(none)");
                AppLogger.Warn("HwEncoderTest", msg);
                return new Result
                {
                    Success = false,
                    Backend = encoder.BackendName,
                    Codec = codec,
                    ErrorMessage = msg,
                    Duration = sw.Elapsed
                };
            }

            AppLogger.Trace("[HwEncoderTest] Step 4/4: Waiting up to 5 s for encoded bitstream...");
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

            var reader = encoder.EncodedFramesChannel;
            try
            {
                // WaitToReadAsync returns false when the channel is completed. In that case the
                // loop ends with zero frames and the run is reported as a failure.
                while (await reader.WaitToReadAsync(timeoutCts.Token).ConfigureAwait(false))
                {
                    while (reader.TryRead(out EncodedFrame? ef))
                    {
                        framesReceived++;
                        AppLogger.Info("HwEncoderTest", $"Received encoded frame #{framesReceived}: {ef.Payload.Length} bytes, " +
                            $"ts={ef.Timestamp}, seq={ef.Sequence}");
                        // Each encoded frame is disposed as soon as it has been logged. A disposal
                        // fault must not turn a passing run into a failure.
                        try { ef.Dispose(); } catch { }
                        if (framesReceived >= 1)
                            break;
                    }
                    // The inner break only leaves the TryRead loop. This second check also stops
                    // the outer wait loop after the first frame.
                    if (framesReceived >= 1)
                        break;
                }
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                AppLogger.Warn("HwEncoderTest", "Timed out after 5 s waiting for encoded output. Encoder accepted the frame but produced no bitstream.");
            }

            // This is reached after a timeout, after the channel completes empty, or after a
            // normal exit with no frames.
            if (framesReceived == 0)
            {
                string msg = "Encoder accepted frame but produced no output within 5 s. LastError: " + (encoder.LastError ?? "(none)");
                AppLogger.Warn("HwEncoderTest", msg);
                return new Result
                {
                    Success = false,
                    Backend = encoder.BackendName,
                    Codec = codec,
                    FramesEncoded = 0,
                    ErrorMessage = msg,
                    Duration = sw.Elapsed
                };
            }

            AppLogger.Info("HwEncoderTest", $"=== HARDWARE ENCODER SELF-TEST PASSED === backend={encoder.BackendName}, " +
                $"frames={framesReceived}, elapsed={sw.Elapsed.TotalMilliseconds:F1}ms");

            return new Result
            {
                Success       = true,
                Backend       = encoder.BackendName,
                Codec         = codec,
                FramesEncoded = framesReceived,
                Duration      = sw.Elapsed
            };
        }
        catch (Exception ex)
        {
            AppLogger.Warn("HwEncoderTest", $"Self-test threw: {ex.GetType().Name}: {ex.Message}");
            AppLogger.Trace($"[HwEncoderTest] Stack: {ex}");
            return new Result
            {
                Success        = false,
                Backend        = encoder?.BackendName ?? "(none)",
                Codec          = codec,
                FramesEncoded  = framesReceived,
                ErrorMessage   = ex.GetType().Name + ": " + ex.Message,
                Duration       = sw.Elapsed
            };
        }
        finally
        {
            // Disposal always runs, even after an early return. Disposal errors are swallowed so
            // that the Result already built is still returned.
            try { encoder?.Dispose(); } catch { }
            AppLogger.Trace("[HwEncoderTest] Disposed test encoder.");
        }
    }
}
