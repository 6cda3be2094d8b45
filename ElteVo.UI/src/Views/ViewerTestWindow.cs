using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ElteVo.Storage;
using ElteVo.UI.Diagnostics;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Encoding.AmfDec;
using FendeNor.Engine.Encoding.NvDec;
using FendeNor.Engine.Encoding.ZeroCopy;
using FendeNor.Engine.Models;
using FendeNor.Engine.Services;

namespace ElteVo.UI.Views;

// Local capture → encode → decode loopback self-test. No network. The capture
// ring goes straight to the encoder's TryEnqueue, the encoder's output drains
// into the decoder, and the decoded frames are painted here — the same video
// path the host→client stream uses, just in one process with no receiver.
//
// GPU-direct present: when native present is enabled and the decoder can hand
// over a shared NV12 surface, that surface is presented through a native swap
// chain hosted in this window. When the native surface can't be brought up,
// the CPU path below (BGRA copy into a WriteableBitmap) is used.
internal sealed class ViewerTestWindow : Window
{
    private static ViewerTestWindow? _instance;

    private readonly TextBlock _status;
    private readonly Grid _stage;
    private readonly Image _image;
    private WriteableBitmap? _wb;

    private CancellationTokenSource? _cts;
    private ScreenCaptureService? _capture;
    private IVideoEncoder? _encoder;
    private IVideoDecoder? _decoder;
    private long _encFrames, _decFrames, _encBytes;

    // GPU-direct present state. _gpuActive is set once the swap chain is up;
    // while set, CPU-decoded frames are dropped. Touched from the decoder
    // thread (OnGpuFrame) and the UI thread (installer + watchdog).
    private NativeVideoPresenter? _np;
    private Action<SharedGpuNv12Frame>? _gpuHandler;
    private Func<(long Low, long High)>? _getLuid;
    private Action<bool>? _setPrefer;
    private bool _tearing;
    private long _gpuFramesPresented;      // successful shared-surface hand-offs
    private int  _gpuFailStreak;           // consecutive failures (UI-posted bail)
    private int  _npInstallPosted;         // CAS: one install post per session
    private volatile bool _gpuReverted;    // sticky: never re-arm mid-stream
    private volatile bool _gpuActive;      // swap chain up — CPU copy path idle
    private DispatcherTimer? _watchdog;

    // Newest-wins handoff from the decode thread to the UI thread, so 120fps
    // doesn't swamp the dispatcher; whatever we picked up while the UI was busy is
    // just dropped (the next render is the newest the moment it wakes).
    private DecodedFrame? _pending;
    private readonly object _pendingLock = new();
    private bool _presentQueued;

    public static void ShowOrFocus()
    {
        if (_instance == null)
        {
            _instance = new ViewerTestWindow();
            // Clearing the instance on close lets the next ShowOrFocus build a fresh window with a
            // new pipeline.
            _instance.Closed += (_, _) => _instance = null;
            _instance.Show();
        }
        else
        {
            if (_instance.WindowState == WindowState.Minimized)
                _instance.WindowState = WindowState.Normal;
            _instance.Activate();
        }
    }

    private ViewerTestWindow()
    {
        Title = "Viewer - Local Loopback Self-Test";
        Width = 900;
        Height = 560;
        Background = new SolidColorBrush(Color.FromRgb(16, 16, 16));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _status = new TextBlock
        {
            Text = "Starting local capture → encode → decode loopback…",
            Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 194)),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Padding = new Thickness(10, 8, 10, 8),
            Background = new SolidColorBrush(Color.FromRgb(22, 22, 22)),
            TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(_status, Dock.Top);

        _image = new Image { Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.HighQuality);

        // The stage holds the Image; on GPU install the Image is removed from
        // the visual tree and the native surface is what the user sees.
        _stage = new Grid();
        _stage.Children.Add(_image);

        var root = new DockPanel();
        root.Children.Add(_status);
        root.Children.Add(_stage);
        Content = root;

        Opened += (_, _) => StartPipeline();
        Closed += (_, _) => StopPipeline();
    }

    // ── pipeline ───────────────────────────────────────────────────────────

    private void StartPipeline()
    {
        if (!OperatingSystem.IsWindows())
        {
            _status.Text = "Loopback test needs the Windows capture layer (D3D duplication) - not available on this OS yet.";
            return;
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // All engine work off the UI thread; UI updates go through Dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                _capture = new ScreenCaptureService(width: 1280, height: 720, fps: 60);
                _encoder = VideoEncoderFactory.Create(1280, 720, bitrate: 8_000_000, targetFps: 60, preferHardware: true, codec: VideoCodec.Hevc, preference: EncoderPreference.Auto);
                if (!_encoder.IsAvailable)
                {
                    SetStatus("Encoder unavailable (" + _encoder.BackendName + "): " + (_encoder.LastError ?? "no reason"));
                    return;
                }
                _decoder = VideoDecoderFactory.Create(1280, 720, VideoCodec.Hevc, EncoderPreference.Auto);
                if (!_decoder.IsAvailable)
                {
                    SetStatus("Decoder unavailable (" + _decoder.BackendName + "): " + (_decoder.LastError ?? "no reason"));
                    return;
                }
                // The viewer knows the stream's dimensions up front, so latch them.
                _decoder.SetExpectedDimensions(1280, 720);

                // Arm the decoder's shared output before any frame can decode.
                // When the arming can't complete the GPU frame handler never
                // runs and the CPU loop below carries on unchanged.
                TryArmGpuDirect();

                // The bridge is connected before the capture starts so no captured frame is
                // produced without an encoder to receive it.
                CaptureEncoderBridge.Connect(_capture, _encoder);   // ring → TryEnqueue
                _capture.Start(ct);

                _ = Task.Run(async () =>
                {
                    try
                    {
                        var reader = _encoder.EncodedFramesChannel;
                        // The outer wait blocks until data arrives; the inner TryRead loop drains
                        // everything already buffered before waiting again.
                        while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
                        {
                            while (reader.TryRead(out var ef))
                            {
                                Interlocked.Increment(ref _encFrames);
                                Interlocked.Add(ref _encBytes, ef.Payload.Length);
                                _decoder.TryEnqueue(ef);
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { SetStatus("Encode drain failed: " + ex.Message); }
                }, ct);

                _ = Task.Run(async () =>
                {
                    try
                    {
                        var reader = _decoder.DecodedFramesChannel;
                        while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
                        {
                            while (reader.TryRead(out var df))
                            {
                                Interlocked.Increment(ref _decFrames);
                                QueuePresent(df);
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { SetStatus("Decode drain failed: " + ex.Message); }
                }, ct);

                // Live status until cancelled.
                while (!ct.IsCancellationRequested)
                {
                    // The delay throws on cancellation, which the outer catch absorbs, so the loop
                    // ends without a final status write.
                    await Task.Delay(500, ct).ConfigureAwait(false);
                    var gpu = _gpuActive
                        ? $"GPU native present [{Interlocked.Read(ref _gpuFramesPresented)} frames]"
                        : "CPU present";
                    SetStatus(
                        $"LIVE loopback {1280}x{720}@{60} - capture → encode [{_encoder.BackendName}] → " +
                        $"decode [{_decoder.BackendName}] → {gpu} | " +
                        $"encoded {Interlocked.Read(ref _encFrames)} frames ({Interlocked.Read(ref _encBytes):N0} bytes), " +
                        $"decoded {Interlocked.Read(ref _decFrames)}. If you see your screen below, the whole video path works.");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                SetStatus("Loopback failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }, ct);
    }

    // ── GPU-direct present ─────────────────────────────────────────────────

    // Arm the decoder's shared output ahead of the first frame. Only the AMF
    // and NVENC-direct decoders implement it; anything else stays on the CPU
    // path.
    private void TryArmGpuDirect()
    {
        // Gated by native_present.json (enabled + tearing). When the flag is
        // off this whole arm is skipped and the loopback runs on the CPU copy path.
        if (!NativePresentEnabled()) return;
        _tearing = NativeTearing();

        // This runs after the factory returns and the availability check passes, so _decoder is
        // set here.
        var d = (IVideoDecoder)_decoder!;
        if (d is AmfDecoder amf)
        {
            _getLuid = () => amf.SharedAdapterLuid;
            _setPrefer = v => amf.PreferGpuDirectOutput = v;
            _gpuHandler = OnGpuFrame;
            amf.GpuNv12FrameDecoded += _gpuHandler;
        }
        else if (d is NvdecDirectDecoder nv)
        {
            _getLuid = () => nv.SharedAdapterLuid;
            _setPrefer = v => nv.PreferGpuDirectOutput = v;
            _gpuHandler = OnGpuFrame;
            nv.GpuNv12FrameDecoded += _gpuHandler;
        }
        else return;

        // Set only after the handler is attached, so the first shared-surface frame already has a
        // subscriber.
        _setPrefer(true);

        // UI thread: the watchdog is a DispatcherTimer (UI-thread only).
        Dispatcher.UIThread.Post(() =>
        {
            // If no swap chain is up 2.5 s after arming, for example because no frame ever reached
            // OnGpuFrame, the window reverts to CPU. The timer fires only once.
            _watchdog = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
            _watchdog.Tick += (_, _) =>
            {
                _watchdog.Stop();
                if (!_gpuActive) RevertToCpu("native present didn't come up");
            };
            _watchdog.Start();
        });
    }

    // Decode thread. Presents the shared NV12 surface through the native
    // presenter, installing it on the UI thread the first time.
    private void OnGpuFrame(SharedGpuNv12Frame frame)
    {
        if (_gpuReverted) return;
        var np = _np;
        if (np is null || !np.IsReady)
        {
            // No swap chain yet (or it didn't come up). Post the install off
            // this thread; the UI-thread touch belongs to the UI thread.
            if (Interlocked.Exchange(ref _npInstallPosted, 1) == 0)
            {
                // Without a LUID getter the install still runs, with (0, 0) passed to the
                // presenter.
                var luid = _getLuid?.Invoke() ?? (0L, 0L);
                // The tuple is split into locals so the posted lambda captures plain values read
                // on this thread.
                long lo = luid.Low, hi = luid.High;
                Dispatcher.UIThread.Post(() => InstallNativeHost(lo, hi));
            }
            return;
        }
        var r = np.Present(frame.SharedHandle, frame.Width, frame.Height);
        if (r == 0)
        {
            Interlocked.Increment(ref _gpuFramesPresented);
            Interlocked.Exchange(ref _gpuFailStreak, 0);
            return;
        }
        // Only -1 and -3 count toward the streak; any other non-zero result is ignored and leaves
        // the count where it was. A success resets it to zero, so the 31st consecutive failure
        // posts the revert to the UI thread, and every later failure posts it again until
        // RevertToCpu's sticky flag turns those posts into no-ops.
        if (r == -1 || r == -3)              // open/copy or Present failure
        {
            if (Interlocked.Increment(ref _gpuFailStreak) > 30)
                Dispatcher.UIThread.Post(() => RevertToCpu("native present kept failing"));
        }
    }

    private void InstallNativeHost(long luidLow, long luidHigh)
    {
        // Guards against a late install post arriving after a revert, or a second install of the
        // presenter.
        if (_gpuReverted || _np is not null) return;
        try
        {
            var np = new NativeVideoPresenter();
            // In the test window the Image goes away while the native
            // presenter is up.
            _stage.Children.Remove(_image);
            _stage.Children.Add(np);
            _np = np;
            _npInitTries = 0;
            TryNativeInit(luidLow, luidHigh);
        }
        catch (Exception ex)
        {
            RevertToCpu("native host error: " + ex.Message);
        }
    }

    private int _npInitTries;

    // Retried at Background priority until the surface can be initialized.
    private void TryNativeInit(long luidLow, long luidHigh)
    {
        if (_gpuReverted || _np is null) return;
        if (_np.TryInitialize(luidLow, luidHigh, _tearing))
        {
            _gpuActive = true;
            UiLog.Add("[loopback] swap chain up — GPU-direct present active");
            return;
        }
        // Up to 20 retries, each posted at Background priority so rendering and input run between
        // attempts; the 21st failure gives up and reverts.
        if (++_npInitTries > 20)
        {
            RevertToCpu("native swapchain init failed");
            return;
        }
        Dispatcher.UIThread.Post(() => TryNativeInit(luidLow, luidHigh), DispatcherPriority.Background);
    }

    // Sticky: once here, no further _gpuActive flip — CPU path is the path.
    private void RevertToCpu(string reason)
    {
        // Sticky: after the first revert, later watchdog ticks, fail streaks and init failures do
        // nothing, and OnGpuFrame returns early for good.
        if (_gpuReverted) return;
        _gpuReverted = true;
        _gpuActive = false;
        // Asking the decoder to stop using shared output returns it to its CPU frames, which
        // QueuePresent now paints because _gpuActive is false.
        try { _setPrefer?.Invoke(false); } catch { }
        if (_np is not null)
        {
            try { _stage.Children.Remove(_np); } catch { }
            _np = null;
        }
        // The Image is re-added only if missing, so a revert that happens before any install does
        // not add it twice.
        if (!_stage.Children.Contains(_image)) _stage.Children.Add(_image);
        UiLog.Add("[loopback] GPU-direct present off (" + reason + ") → CPU present");
    }

    private void StopPipeline()
    {
        // Cancelling stops the status loop and both drain tasks; the engine objects are disposed
        // after it.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        try { _watchdog?.Stop(); } catch { }
        _watchdog = null;
        // Back to the CPU pool before the decoder goes away.
        try { _setPrefer?.Invoke(false); } catch { }
        if (_gpuHandler is not null)
        {
            if (_decoder is AmfDecoder amf) amf.GpuNv12FrameDecoded -= _gpuHandler;
            else if (_decoder is NvdecDirectDecoder nv) nv.GpuNv12FrameDecoded -= _gpuHandler;
            _gpuHandler = null;
        }
        try { _capture?.Dispose(); } catch { }
        _capture = null;
        try { (_encoder as IDisposable)?.Dispose(); } catch { }
        _encoder = null;
        try { (_decoder as IDisposable)?.Dispose(); } catch { }
        _decoder = null;
        // Takes the lock so this release cannot race QueuePresent or PresentPending over the same
        // frame.
        lock (_pendingLock) { try { _pending?.Dispose(); } catch { } _pending = null; }
    }

    private void SetStatus(string text)
        => Dispatcher.UIThread.Post(() => _status.Text = text);

    // Queue the latest frame for the UI thread; keep memory bounded if the UI is behind.
    private void QueuePresent(DecodedFrame frame)
    {
        // While the swap chain is up the CPU-decoded frame is still produced but released here at
        // once, so the shared-surface path is the only thing painting.
        if (_gpuActive) { try { frame.Dispose(); } catch { } return; }
        bool post;
        lock (_pendingLock)
        {
            // The replaced frame was never shown; it is disposed under the lock so each
            // DecodedFrame is released exactly once, by whichever side removes it from _pending.
            try { _pending?.Dispose(); } catch { }
            _pending = frame;            // always replace → older un-rendered frame is
            // At most one PresentPending is queued at a time: a burst of frames between renders
            // costs one dispatcher post, and the render picks up whichever frame is newest when it
            // runs.
            post = !_presentQueued;      // never blit'd; show moves on immediately.
            _presentQueued = true;
        }
        if (post) Dispatcher.UIThread.Post(PresentPending, DispatcherPriority.Render);
    }

    // UI thread. (Re)allocate the WriteableBitmap only if dims changed, blit once.
    private void PresentPending()
    {
        DecodedFrame? f;
        // Clearing _presentQueued in the same lock that takes the frame means a frame arriving
        // right after this point posts a fresh render instead of being stranded.
        lock (_pendingLock) { f = _pending; _pending = null; _presentQueued = false; }
        if (f is null) return;
        try
        {
            // The bitmap is reused across frames and rebuilt only when the decoded size changes,
            // which also rebinds the Image to the new bitmap.
            if (_wb == null || _wb.PixelSize.Width != f.Width || _wb.PixelSize.Height != f.Height)
            {
                _wb = new WriteableBitmap(new PixelSize(f.Width, f.Height), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
                _image.Source = _wb;
            }
            using (var fb = _wb.Lock())
            {
                // Copying min(decoder stride, bitmap row bytes) per row keeps each copy inside
                // both buffers. For example, a 1280-wide BGRA bitmap has at least 5120 bytes per
                // row; a padded 5632-byte source stride still copies only 5120.
                int rowBytes = Math.Min(f.Stride, fb.RowBytes);
                for (int y = 0; y < f.Height; y++)
                    Marshal.Copy(f.Pixels, y * f.Stride, fb.Address + y * fb.RowBytes, rowBytes);
            }
            _image.InvalidateVisual();
        }
        catch { /* never crash the UI thread */ }
        finally { try { f.Dispose(); } catch { } }
    }

    // Native-present settings, read from native_present.json.
    private static string NativePresentPath
        => System.IO.Path.Combine(AppPaths.Root, "native_present.json");

    /// <summary>
    /// Defaults to true, so a missing file or missing key leaves GPU-direct present armed.
    /// </summary>
    private static bool NativePresentEnabled()
        => ReadNativeFlag("Enabled", true);

    /// <summary>
    /// A missing flag means vsync, because tearing is off by default.
    /// </summary>
    private static bool NativeTearing()
        => ReadNativeFlag("Tearing", false);    // vsync by default

    private static bool ReadNativeFlag(string name, bool fallback)
    {
        try
        {
            if (!System.IO.File.Exists(NativePresentPath)) return fallback;
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(NativePresentPath));
            // Only a JSON true or false is taken; a missing key, a string, a number or unreadable
            // JSON all give the fallback.
            return doc.RootElement.TryGetProperty(name, out var e)
                && e.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                ? e.GetBoolean() : fallback;
        }
        catch { return fallback; }
    }
}
