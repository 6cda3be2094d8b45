using System.Diagnostics;
using System.Runtime.InteropServices;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Input;
using FendeNor.Engine.Input.WindowRouting;
using FendeNor.Engine.Interop;
using FendeNor.Engine.Models;

namespace FendeNor.Engine.Services;

/// <summary>Thrown when the screen cannot be captured on this machine (no display, no capture backend).</summary>
public sealed class ScreenCaptureUnavailableException : InvalidOperationException
{
    public ScreenCaptureUnavailableException(string message) : base(message) { }
}

/// <summary>
/// Captures the screen at a fixed rate and hands out BGRA frames of the requested output size
/// through <see cref="FrameCaptured"/> (which <c>CaptureEncoderBridge</c> feeds to the encoder).
/// Linux: grabs the X display (the DISPLAY variable) with XGetImage from libX11. Other systems
/// have no capture backend in this engine and the constructor throws
/// <see cref="ScreenCaptureUnavailableException"/>, as it does when no X display can be opened.
/// While <see cref="PrivacyGuard"/> is on, every window that is not the DAW's is covered in the frame.
/// </summary>
public sealed class ScreenCaptureService : IDisposable
{
    private static readonly object CoverArtGate = new();
    private static List<(byte[] Coverage, int Width, int Height)> _privacyCoverArt = new();

    private int _outWidth, _outHeight, _fps;
    private readonly object _gate = new();
    private IntPtr _display;
    private ulong _root;
    private X11Desktop? _desktop;
    private (int X, int Y, int W, int H) _region;
    private Thread? _thread;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    /// <summary>Raised on the capture thread for every frame; the frame is released after the handlers return.</summary>
    public event Action<CapturedFrame>? FrameCaptured;

    /// <summary>Stores the privacy cover-art bitmaps (coverage bytes, width, height) drawn over guarded windows.</summary>
    public static void SetPrivacyCoverArt(List<(byte[] Coverage, int Width, int Height)> art)
    {
        lock (CoverArtGate) _privacyCoverArt = art ?? new();
    }

    internal static IReadOnlyList<(byte[] Coverage, int Width, int Height)> PrivacyCoverArt
    {
        get { lock (CoverArtGate) return _privacyCoverArt; }
    }

    /// <param name="cursorMode">0 = no cursor. The X11 grab never contains the pointer, so other modes also give none.</param>
    /// <param name="monitorIndex">X screen number; out of range means the default screen.</param>
    public ScreenCaptureService(int captureWidth, int captureHeight, int fps, int cursorMode, int monitorIndex)
    {
        if (captureWidth <= 0 || captureHeight <= 0) throw new ArgumentOutOfRangeException(nameof(captureWidth));
        _outWidth = captureWidth;
        _outHeight = captureHeight;
        _fps = Math.Clamp(fps, 1, 240);

        if (!OperatingSystem.IsLinux())
            throw new ScreenCaptureUnavailableException("Screen capture has no backend for this OS in this engine.");

        try { _display = X11.XOpenDisplay(null); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new ScreenCaptureUnavailableException("libX11 is not installed: " + ex.Message);
        }
        if (_display == IntPtr.Zero)
            throw new ScreenCaptureUnavailableException(
                $"No X display to capture (DISPLAY='{Environment.GetEnvironmentVariable("DISPLAY") ?? ""}').");

        X11ErrorTrap.Register(_display);
        int screens = X11.XScreenCount(_display);
        int screen = monitorIndex >= 0 && monitorIndex < screens ? monitorIndex : X11.XDefaultScreen(_display);
        _root = X11.XRootWindow(_display, screen);
        _region = (0, 0, X11.XDisplayWidth(_display, screen), X11.XDisplayHeight(_display, screen));
        _desktop = X11Desktop.TryOpen(out _);
        AppLogger.Info("ScreenCapture",
            $"X11 capture: screen {screen} {_region.W}x{_region.H} → {_outWidth}x{_outHeight}@{_fps}fps.");
    }

    public ScreenCaptureService(int width, int height, int fps)
        : this(width, height, fps, cursorMode: 0, monitorIndex: 0) { }

    /// <summary>The captured screen area in screen pixels.</summary>
    public (int X, int Y, int W, int H) Region
    {
        get { lock (_gate) return _region; }
    }

    public int OutputWidth { get { lock (_gate) return _outWidth; } }
    public int OutputHeight { get { lock (_gate) return _outHeight; } }
    public int Fps { get { lock (_gate) return _fps; } }

    /// <summary>The privacy guard: covers the windows that are not the DAW's (title without the DAW profile's) with the cover art.</summary>
    public bool PrivacyGuard { get; set; }

    /// <summary>Time the latest grab took, in ms (-1 before the first frame).</summary>
    public int LastGrabMs { get; private set; } = -1;

    /// <summary>Changes the size of the frames handed out, from the next frame on.</summary>
    public void SetOutputSize(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        lock (_gate) { _outWidth = width; _outHeight = height; }
    }

    /// <summary>Changes the capture rate, from the next tick on.</summary>
    public void SetFps(int fps)
    {
        lock (_gate) _fps = Math.Clamp(fps, 1, 240);
    }

    public long FramesCaptured => Interlocked.Read(ref _framesCaptured);
    private long _framesCaptured;

    public void Start(CancellationToken ct)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_thread != null) return;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = _cts.Token;
            _thread = new Thread(() => CaptureLoop(token)) { IsBackground = true, Name = "ScreenCapture" };
            _thread.Start();
        }
    }

    private void CaptureLoop(CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        var next = TimeSpan.Zero;
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                long t0 = Stopwatch.GetTimestamp();
                var frame = Grab();
                LastGrabMs = (int)Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                if (frame != null)
                {
                    failures = 0;
                    Interlocked.Increment(ref _framesCaptured);
                    try { FrameCaptured?.Invoke(frame); }
                    catch (Exception ex) { AppLogger.Trace("[ScreenCapture] frame handler threw: " + ex.Message); }
                    finally { frame.Dispose(); }
                }
                else if (++failures % 60 == 1)
                {
                    AppLogger.Warn("ScreenCapture", $"XGetImage failed ({failures} in a row): {X11ErrorTrap.LastError}");
                }
            }
            catch (Exception ex)
            {
                if (++failures % 60 == 1) AppLogger.Warn("ScreenCapture", $"Capture failed ({failures} in a row): {ex.Message}");
            }

            var interval = TimeSpan.FromSeconds(1.0 / Fps);
            next += interval;
            var wait = next - clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                if (ct.WaitHandle.WaitOne(wait)) break;
            }
            else if (wait < -interval * 4)
            {
                // Far behind (slow grab): skip the missed ticks instead of bursting.
                next = clock.Elapsed;
            }
        }
    }

    private CapturedFrame? Grab()
    {
        var (rx, ry, rw, rh) = Region;
        int outW, outH;
        lock (_gate) { outW = _outWidth; outH = _outHeight; }
        IntPtr img = X11.XGetImage(_display, _root, rx, ry, (uint)rw, (uint)rh, X11.AllPlanes, X11.ZPixmap);
        if (img == IntPtr.Zero) return null;
        try
        {
            var xi = Marshal.PtrToStructure<X11.XImage>(img);
            if (xi.bits_per_pixel != 32 || xi.byte_order != 0)
                throw new ScreenCaptureUnavailableException(
                    $"Unsupported X visual: {xi.bits_per_pixel} bits a pixel, byte order {xi.byte_order}.");

            int stride = outW * 4;
            var bgra = new byte[stride * outH];
            var row = new byte[xi.bytes_per_line];
            var xMap = new int[outW];
            for (int x = 0; x < outW; x++) xMap[x] = (int)((long)x * xi.width / outW) * 4;
            int lastSrcY = -1;
            for (int y = 0; y < outH; y++)
            {
                int sy = (int)((long)y * xi.height / outH);
                if (sy != lastSrcY)
                {
                    Marshal.Copy(xi.data + sy * xi.bytes_per_line, row, 0, xi.bytes_per_line);
                    lastSrcY = sy;
                }
                int o = y * stride;
                for (int x = 0; x < outW; x++, o += 4)
                {
                    int s = xMap[x];
                    bgra[o] = row[s];
                    bgra[o + 1] = row[s + 1];
                    bgra[o + 2] = row[s + 2];
                    bgra[o + 3] = 255;
                }
            }
            if (PrivacyGuard && _desktop != null)
                DrawPrivacyCover(bgra, outW, outH, (rx, ry, rw, rh), _desktop.ListWindows(""),
                    (DawTargetSettings.ActiveProfile ?? DawProfiles.FlStudio).TitleContains);
            return new CapturedFrame(outW, outH, stride, bgra, bgra.Length, Stopwatch.GetTimestamp());
        }
        finally
        {
            X11.XDestroyImage(img);
        }
    }

    /// <summary>
    /// Paints the windows (bottom of the stack first) in the frame: a window whose title lacks
    /// <paramref name="dawTitle"/> gets the cover background with the largest cover art that fits centred
    /// on it (plain grey without art); a DAW window gets its captured pixels back, so only what is on top shows.
    /// </summary>
    internal static void DrawPrivacyCover(byte[] bgra, int outW, int outH, (int X, int Y, int W, int H) region,
        IReadOnlyList<DawWindow> windows, string dawTitle)
    {
        var clean = (byte[])bgra.Clone();
        var art = PrivacyCoverArt;
        byte bg = art.Count > 0 ? art[0].Coverage[0] : (byte)0x80;
        // First frame pixel whose sample (as Grab takes it) lies at or after screen offset v.
        static int At(long v, int from, int to) => (int)Math.Clamp((v * to + from - 1) / from, 0, to);
        foreach (var w in windows)
        {
            int x0 = At(w.Left - region.X, region.W, outW), x1 = At(w.Left + w.Width - region.X, region.W, outW);
            int y0 = At(w.Top - region.Y, region.H, outH), y1 = At(w.Top + w.Height - region.Y, region.H, outH);
            bool guarded = w.Title.IndexOf(dawTitle, StringComparison.OrdinalIgnoreCase) < 0;
            var (cover, cw, ch) = art.FirstOrDefault(a => a.Width <= x1 - x0 && a.Height <= y1 - y0);
            int cx = (x0 + x1 - cw) / 2, cy = (y0 + y1 - ch) / 2;
            for (int y = y0; y < y1; y++)
            {
                int o = (y * outW + x0) * 4;
                if (!guarded) { Array.Copy(clean, o, bgra, o, (x1 - x0) * 4); continue; }
                for (int x = x0; x < x1; x++, o += 4)
                {
                    bool onArt = cover != null && x >= cx && x < cx + cw && y >= cy && y < cy + ch;
                    bgra[o] = bgra[o + 1] = bgra[o + 2] = onArt ? cover![(y - cy) * cw + x - cx] : bg;
                }
            }
        }
    }

    public void Dispose()
    {
        Thread? t;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            t = _thread;
            try { _cts?.Cancel(); } catch { }
        }
        if (t != null && t != Thread.CurrentThread) t.Join(2000);
        _cts?.Dispose();
        if (_display != IntPtr.Zero)
        {
            X11ErrorTrap.Unregister(_display);
            try { X11.XCloseDisplay(_display); } catch { }
            _display = IntPtr.Zero;
        }
        _desktop?.Dispose();
        FrameCaptured = null;
    }

    /// <summary>The few libX11 calls the grab needs.</summary>
    private static class X11
    {
        private const string Lib = "libX11.so.6";
        public const int ZPixmap = 2;
        public const ulong AllPlanes = ~0UL;

        [StructLayout(LayoutKind.Sequential)]
        public struct XImage
        {
            public int width, height, xoffset, format;
            public IntPtr data;
            public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
            public nuint red_mask, green_mask, blue_mask;
        }

        [DllImport(Lib)] public static extern IntPtr XOpenDisplay(string? name);
        [DllImport(Lib)] public static extern int XCloseDisplay(IntPtr display);
        [DllImport(Lib)] public static extern int XScreenCount(IntPtr display);
        [DllImport(Lib)] public static extern int XDefaultScreen(IntPtr display);
        [DllImport(Lib)] public static extern ulong XRootWindow(IntPtr display, int screen);
        [DllImport(Lib)] public static extern int XDisplayWidth(IntPtr display, int screen);
        [DllImport(Lib)] public static extern int XDisplayHeight(IntPtr display, int screen);
        [DllImport(Lib)] public static extern IntPtr XGetImage(IntPtr display, ulong drawable, int x, int y,
            uint width, uint height, ulong planeMask, int format);
        [DllImport(Lib)] public static extern int XDestroyImage(IntPtr image);
    }
}
