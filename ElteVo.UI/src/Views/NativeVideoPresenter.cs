using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace ElteVo.UI.Views;

/// <summary>
/// The hardware D3D11 presenter as a native child-window surface. Decoded NV12 frames are
/// handed over by shared handle and presented by NativePresenter.dll into a swapchain that
/// lives on a standalone child HWND.
///
/// Threading: all NP_* calls are serialized with _npLock. Bounds changes only record the new
/// size and set a flag, which is drained in Present before the next frame.
/// </summary>
[ArmDot.Client.HideStrings]
internal sealed class NativeVideoPresenter : NativeControlHost
{
    private const string Dll = "NativePresenter.dll";
    public const int RcOk = 0, RcFail = -1, RcBusy = -2, RcArg = -3, RcDeviceLost = -4;

    // NativePresenter.dll::NP_*
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr NP_Create(IntPtr hwnd, int width, int height,
        long adapterLuidLow, long adapterLuidHigh, int allowTearing);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int NP_PresentSharedNv12(IntPtr p, IntPtr sharedHandle, int width, int height);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int NP_Resize(IntPtr p, int width, int height);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void NP_Destroy(IntPtr p);

    // ---- child-window machinery (the presenter owns its HWND) ----
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX c);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string cls, string name, int style,
        int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DefWindowProc(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);

    private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000;
    private const int WM_NCHITTEST = 0x0084;
    /// <summary>
    /// Returned for WM_NCHITTEST so the child window ignores the hit test and mouse input goes to
    /// whatever lies beneath it.
    /// </summary>
    private static readonly IntPtr HTTRANSPARENT = new(-1); // clicks pass to overlay above
    private const string ClassName = "FlcAvNativePresenterHost";

    // Delegate is a field so the GC can't reclaim it while native code holds the pointer.
    private static readonly WndProcDelegate _wndProc = (h, m, w, l) =>
        m == WM_NCHITTEST ? HTTRANSPARENT : DefWindowProc(h, m, w, l);

    private delegate IntPtr WndProcDelegate(IntPtr h, int m, IntPtr w, IntPtr l);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize; public int style; public IntPtr lpfnWndProc;
        public int cbClsExtra; public int cbWndExtra; public IntPtr hInstance;
        public IntPtr hIcon; public IntPtr hCursor; public IntPtr hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
        public IntPtr hIconSm;
    }

    private static bool _classRegistered;
    private IntPtr _presenter;          // NativePresenter* — under _npLock
    private IntPtr _childHwnd;          // our child window — NativeControlHost owns parent-side lifetime
    private readonly object _npLock = new();
    private int _pxW = 1, _pxH = 1;     // last child surface size, pixels (for swapchain creation)
    private volatile bool _resizePending;

    public NativeVideoPresenter()
    {
        PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
            {
                // Exceptions are swallowed so a failed resize cannot break Avalonia's
                // property-change dispatch.
                try { ResizeToBounds(); } catch { }
            }
        };
    }

    /// <summary>True once a child HWND has been materialized (Avalonia created it).</summary>
    public bool IsChildReady { get { lock (_npLock) return _childHwnd != IntPtr.Zero; } }

    /// <summary>True once NP_Create succeeded (swapchain alive).</summary>
    public bool IsReady { get { lock (_npLock) return _presenter != IntPtr.Zero; } }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        if (!OperatingSystem.IsWindows()) return base.CreateNativeControlCore(parent);
        try
        {
            EnsureClass();
            var (w, h) = CurrentPixelSize();
            // The starting size is recorded so TryInitialize and later resizes begin from the
            // window's real pixel size.
            _pxW = w; _pxH = h;
            _childHwnd = CreateWindowEx(0, ClassName, "",
                WS_CHILD | WS_VISIBLE, 0, 0, _pxW, _pxH,
                parent.Handle, IntPtr.Zero, GetModuleHandle(null), IntPtr.Zero);
            if (_childHwnd != IntPtr.Zero)
                return new PlatformHandle(_childHwnd, "HWND");
        }
        catch { /* fall through to safe fallback */ }
        // Never crash the app on presenter-window failure: fall back to the host's default
        // handle; with _childHwnd==0 TryInitialize never creates a presenter.
        return base.CreateNativeControlCore(parent);
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        lock (_npLock)
        {
            // The presenter is freed under the lock before its window is destroyed, so a Present
            // running on another thread never touches a swapchain whose HWND is gone.
            if (_presenter != IntPtr.Zero) { try { NP_Destroy(_presenter); } catch { } _presenter = IntPtr.Zero; }
        }
        if (_childHwnd != IntPtr.Zero)
        {
            try { DestroyWindow(_childHwnd); } catch { }
            _childHwnd = IntPtr.Zero;
            base.DestroyNativeControlCore(control);
        }
        else base.DestroyNativeControlCore(control);
    }

    /// <summary>Initialize the native presenter on this control's HWND, on the requested adapter
    /// (the stream decoder's LUID). Safe to call more than once; no-op if already initialized
    /// or not yet materialized.</summary>
    public bool TryInitialize(long adapterLuidLow, long adapterLuidHigh, bool allowTearing)
    {
        lock (_npLock)
        {
            // Repeated calls return the existing presenter and ignore new adapter or tearing
            // arguments.
            if (_presenter != IntPtr.Zero) return true;
            // Before Avalonia creates the child window, or when creating it failed, there is no
            // HWND to attach a swapchain to.
            if (_childHwnd == IntPtr.Zero) return false;
            var (w, h) = CurrentPixelSize();
            _pxW = w; _pxH = h;
            try
            {
                _presenter = NP_Create(_childHwnd, _pxW, _pxH,
                                       adapterLuidLow, adapterLuidHigh,
                                       allowTearing ? 1 : 0);
            }
            catch { _presenter = IntPtr.Zero; }
            return _presenter != IntPtr.Zero;
        }
    }

    /// <summary>Present one decoded D3D11 NV12 frame (by shared handle). Serialized against resize.</summary>
    public int Present(IntPtr sharedNv12Handle, int frameW, int frameH)
    {
        // A null shared handle is rejected before the lock is taken, and the presenter is not
        // touched.
        if (sharedNv12Handle == IntPtr.Zero) return RcArg;
        lock (_npLock)
        {
            // Present can be called before TryInitialize succeeds or after the control is
            // destroyed; in both cases it returns RcFail without calling native code.
            if (_presenter == IntPtr.Zero) return RcFail;
            // Resize is applied here under the lock, never on the UI thread, so NP_Resize cannot
            // run while a frame is being presented; several bounds changes between frames turn
            // into one resize to the latest size.
            if (_resizePending)
            {
                _resizePending = false;
                // The size is copied into locals because the UI thread may overwrite _pxW and _pxH
                // without taking the lock.
                int w = _pxW, hh = _pxH;
                if (w > 0 && hh > 0) try { NP_Resize(_presenter, w, hh); } catch { }
            }
            try { return NP_PresentSharedNv12(_presenter, sharedNv12Handle, frameW, frameH); }
            catch { return RcFail; }
        }
    }

    // Runs on the UI thread when Bounds change.
    private void ResizeToBounds()
    {
        // Bounds changes are ignored off Windows because no child window or presenter exists
        // there.
        if (!OperatingSystem.IsWindows()) return;
        var (w, h) = CurrentPixelSize();
        _pxW = w; _pxH = h;
        // The flag is set after the size fields, so a Present that sees the flag reads the new
        // size.
        _resizePending = true; // drained in Present before the next frame
    }

    private (int, int) CurrentPixelSize()
    {
        var b = Bounds;
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        // Zero or negative layout sizes count as 1 DIP, and the result is kept at 1 pixel or more,
        // because a zero-sized swapchain cannot be made. At 150% scaling, a 1280.4 DIP width
        // becomes Round(1920.6) = 1921 pixels.
        int w = Math.Max(1, (int)Math.Round((b.Width > 0 ? b.Width : 1) * scale));
        int h = Math.Max(1, (int)Math.Round((b.Height > 0 ? b.Height : 1) * scale));
        return (w, h);
    }

    private static void EnsureClass()
    {
        // The class is registered once per process; the flag is static and shared by all
        // instances.
        if (_classRegistered) return;
        var cls = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            style = 0x0003, // CS_HREDRAW | CS_VREDRAW
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = GetModuleHandle(null),
            hbrBackground = IntPtr.Zero,
            lpszClassName = ClassName,
        };
        ushort atom = RegisterClassEx(ref cls);
        // Error 1410 from RegisterClassEx means the class already exists, so it counts as
        // registered; any other failure leaves the flag false and the next call tries again.
        if (atom != 0 || Marshal.GetLastWin32Error() == 1410) _classRegistered = true;
    }
}
