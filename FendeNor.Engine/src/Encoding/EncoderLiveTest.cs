using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding.ZeroCopy;
using FendeNor.Engine.Models;
using FendeNor.Engine.Services;
using System.Diagnostics;

namespace FendeNor.Engine.Encoding;

/// <summary>
/// End-to-end hardware encoder test: real ScreenCaptureService (wgc/ddgi) →
/// CaptureEncoderBridge → chosen IVideoEncoder (NVENC / AMF / QSV / CPU
/// fallback via VideoEncoderFactory) → EncodedFrame.Payload validated.
/// Runs for a fixed duration without networking — purely a pipeline check.
/// </summary>
public static class EncoderLiveTest
{
    /// <summary>
    /// Run the test for <paramref name="durationSeconds"/> seconds. Captures
    /// the screen, feeds every captured frame into the encoder, and writes
    /// progress and summary stats to AppLogger under the "HwEncoderTest" scope.
    /// </summary>
    public static async Task<LiveResult> RunAsync(
        int durationSeconds = 10,
        VideoCodec codec = VideoCodec.H264,
        int width = 1280,
        int height = 720,
        int fps = 60,
        int bitrate = 8_000_000,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        AppLogger.Info("HwEncoderTest",
            $"=== CAPTURE+ENCODE TEST START === codec={codec}, {width}x{height}@{fps}fps, " +
            $"bitrate={bitrate / 1e6:F1}Mbps, duration={durationSeconds}s");

        ScreenCaptureService? capture = null;
        IVideoEncoder? encoder = null;
        int framesEncoded = 0;
        long totalBytes = 0;
        using var captureCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            // 1) Capture.
            AppLogger.Trace("[HwEncoderTest] Step 1/5: Creating ScreenCaptureService...");
            capture = new ScreenCaptureService(
                captureWidth: width,
                captureHeight: height,
                fps: fps,
                cursorMode: 0,
                monitorIndex: 0);

            // 2) Encoder.
            AppLogger.Trace("[HwEncoderTest] Step 2/5: Creating hardware-preferred encoder via VideoEncoderFactory...");
            encoder = VideoEncoderFactory.Create(
                width: width,
                height: height,
                bitrate: bitrate,
                fps: fps,
                preferHardware: true,
                preferredCodec: codec,
                preference: EncoderPreference.ForceHardware);

            AppLogger.Info("HwEncoderTest",
                $"Encoder constructed: backend='{encoder.BackendName}', " +
                $"available={encoder.IsAvailable}, codec={encoder.Codec}, " +
                $"lastError='{encoder.LastError ?? "(none)"}'");

            // An encoder that reports itself unavailable ends the run before the bridge or capture
            // start; the finally block still disposes both objects.
            if (!encoder.IsAvailable)
            {
                var err = "Encoder reports IsAvailable=false. LastError: " + (encoder.LastError ?? "(unspecified)");
                AppLogger.Warn("HwEncoderTest", err);
                return new LiveResult
                {
                    Success = false,
                    Backend = encoder.BackendName,
                    Codec = codec,
                    ErrorMessage = err,
                    Duration = sw.Elapsed,
                };
            }

            // 3) Bridge.
            AppLogger.Trace("[HwEncoderTest] Step 3/5: Wiring capture → encoder via CaptureEncoderBridge...");
            CaptureEncoderBridge.Connect(capture, encoder);

            // 4) Start capture and drain.
            AppLogger.Trace("[HwEncoderTest] Step 4/5: Starting capture + draining encoded output...");
            capture.Start(captureCts.Token);

            // Only this task mutates framesEncoded and totalBytes; the caller reads them after
            // awaiting drainTask, so the await is what orders those reads after the last
            // increment.
            var drainTask = Task.Run(async () =>
            {
                var reader = encoder.EncodedFramesChannel;
                try
                {
                    while (await reader.WaitToReadAsync(captureCts.Token).ConfigureAwait(false))
                    {
                        while (reader.TryRead(out var encoded))
                        {
                            framesEncoded++;
                            totalBytes += encoded.Payload.Length;
                            // Logs the first frame and then every 30th, so a 60 fps run writes
                            // about two lines per second.
                            if (framesEncoded == 1 || framesEncoded % 30 == 0)
                            {
                                AppLogger.Info("HwEncoderTest",
                                    $"Encoded frame #{framesEncoded}: {encoded.Payload.Length} bytes, " +
                                    $"ts={encoded.Timestamp}, seq={encoded.Sequence}");
                            }
                            // Each frame is disposed as soon as it is counted, and a failure there
                            // is ignored so one bad frame cannot stop the drain.
                            try { encoded.Dispose(); } catch { }
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    AppLogger.Warn("HwEncoderTest", "Drain loop threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }, captureCts.Token);

            // 5) Run for the requested duration.
            try { await Task.Delay(TimeSpan.FromSeconds(durationSeconds), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }

            AppLogger.Trace("[HwEncoderTest] Step 5/5: Stopping capture + draining channel...");
            // Cancelling the linked source stops both capture and the drain wait; frames still
            // queued in the channel when this fires are not counted.
            captureCts.Cancel();
            // Any drain failure was already logged inside the task, so the await only serves to
            // wait for it to finish before the totals are read.
            try { await drainTask.ConfigureAwait(false); } catch { }

            // The floor keeps the rates finite if the elapsed time reads as zero; elapsed includes
            // encoder setup, so both rates come out slightly below the pure streaming figures.
            double elapsedSec = Math.Max(0.001, sw.Elapsed.TotalSeconds);
            double effFps = framesEncoded / elapsedSec;
            // Bytes to megabits per second: 10,000,000 bytes over 10 s gives 80,000,000 bits / 10
            // / 1e6 = 8.0 Mbps.
            double bitrateMbps = (totalBytes * 8.0) / elapsedSec / 1e6;
            AppLogger.Info("HwEncoderTest",
                $"=== CAPTURE+ENCODE TEST DONE === backend={encoder.BackendName}, " +
                $"frames={framesEncoded}, bytes={totalBytes}, " +
                $"effectiveFps={effFps:F1}, effectiveBitrate={bitrateMbps:F2}Mbps, " +
                $"elapsed={sw.Elapsed.TotalSeconds:F1}s");

            return new LiveResult
            {
                Success = framesEncoded > 0,
                Backend = encoder.BackendName,
                Codec = codec,
                FramesEncoded = framesEncoded,
                TotalBytes = totalBytes,
                Duration = sw.Elapsed,
                ErrorMessage = framesEncoded > 0 ? null :
                    $"No encoded frames produced in {durationSeconds}s. LastError: {encoder.LastError ?? "(none)"}",
            };
        }
        catch (Exception ex)
        {
            var err = ex.GetType().Name + ": " + ex.Message;
            AppLogger.Warn("HwEncoderTest", "Capture+encode test threw: " + err);
            AppLogger.Trace($"[HwEncoderTest] Stack: {ex}");
            return new LiveResult
            {
                Success = false,
                Backend = encoder?.BackendName ?? "(none)",
                Codec = codec,
                FramesEncoded = framesEncoded,
                TotalBytes = totalBytes,
                ErrorMessage = err,
                Duration = sw.Elapsed,
            };
        }
        finally
        {
            // Cancel runs again here because the early return and exception paths never reach the
            // cancel above, and capture must stop before it is disposed.
            try { captureCts.Cancel(); }     catch { }
            // Capture is disposed before the encoder so nothing is fed into an encoder that is
            // already torn down; each step is guarded so one failure does not skip the rest.
            try { capture?.Dispose(); }      catch { }
            try { encoder?.Dispose(); }      catch { }
            AppLogger.Trace("[HwEncoderTest] Disposed test capture + encoder.");
        }
    }

    /// <summary>Outcome of <see cref="RunAsync"/>.</summary>
    public sealed class LiveResult
    {
        public bool Success { get; init; }
        public string Backend { get; init; } = "";
        public VideoCodec Codec { get; init; }
        public int FramesEncoded { get; init; }
        public long TotalBytes { get; init; }
        public string? ErrorMessage { get; init; }
        public TimeSpan Duration { get; init; }
    }
}
