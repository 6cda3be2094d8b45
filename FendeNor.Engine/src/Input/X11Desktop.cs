using System.Runtime.InteropServices;
using FendeNor.Engine.Input.WindowRouting;
using FendeNor.Engine.Interop;

namespace FendeNor.Engine.Input;

/// <summary>
/// The X11 side of remote input on Linux: top-level window list, pointer/keyboard state and input
/// injection through the XTest extension (libXtst). One display connection, used from one thread.
/// </summary>
internal sealed class X11Desktop : IDisposable
{
    private const string X = "libX11.so.6";
    private const string Xtst = "libXtst.so.6";

    private IntPtr _display;
    private readonly ulong _root;

    private X11Desktop(IntPtr display)
    {
        _display = display;
        _root = XDefaultRootWindow(display);
    }

    /// <summary>Opens the display named by DISPLAY with XTest; null when there is none.</summary>
    public static X11Desktop? TryOpen(out string? error)
    {
        error = null;
        if (!OperatingSystem.IsLinux()) { error = "not an X11 system"; return null; }
        try
        {
            var d = XOpenDisplay(null);
            if (d == IntPtr.Zero) { error = "no X display"; return null; }
            if (!XTestQueryExtension(d, out _, out _, out _, out _))
            {
                XCloseDisplay(d);
                error = "the X server has no XTest extension";
                return null;
            }
            X11ErrorTrap.Register(d);
            return new X11Desktop(d);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>Visible top-level windows whose title contains <paramref name="titleContains"/>, bottom of the stack first.</summary>
    public List<DawWindow> ListWindows(string titleContains)
    {
        var list = new List<DawWindow>();
        if (XQueryTree(_display, _root, out _, out _, out var children, out var count) == 0) return list;
        try
        {
            for (int i = 0; i < count; i++)
            {
                ulong w = (ulong)Marshal.ReadInt64(children, i * 8);
                // Window managers reparent clients into frames; the title sits on the client.
                var (title, client) = FindTitle(w, 2);
                if (title == null || title.IndexOf(titleContains, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (XGetWindowAttributes(_display, w, out var attr) == 0 || attr.map_state != 2 /* IsViewable */) continue;
                XTranslateCoordinates(_display, w, _root, 0, 0, out int rx, out int ry, out _);
                list.Add(new DawWindow
                {
                    Id = "x11:" + client.ToString("x"),
                    Handle = (nint)client,
                    Title = title,
                    Kind = KindFromTitle(title),
                    Left = rx, Top = ry, Width = attr.width, Height = attr.height,
                });
            }
        }
        finally { XFree(children); }
        return list;
    }

    private (string? Title, ulong Window) FindTitle(ulong w, int depth)
    {
        if (XFetchName(_display, w, out var name) != 0 && name != IntPtr.Zero)
        {
            try { return (Marshal.PtrToStringUTF8(name), w); }
            finally { XFree(name); }
        }
        if (depth == 0 || XQueryTree(_display, w, out _, out _, out var kids, out var n) == 0) return (null, w);
        try
        {
            for (int i = 0; i < n; i++)
            {
                var r = FindTitle((ulong)Marshal.ReadInt64(kids, i * 8), depth - 1);
                if (r.Title != null) return r;
            }
        }
        finally { if (kids != IntPtr.Zero) XFree(kids); }
        return (null, w);
    }

    internal static DawWindowKind KindFromTitle(string title)
    {
        var t = title.ToLowerInvariant();
        if (t.Contains("piano roll")) return DawWindowKind.PianoRoll;
        if (t.Contains("playlist")) return DawWindowKind.Playlist;
        if (t.Contains("mixer")) return DawWindowKind.Mixer;
        if (t.Contains("channel rack")) return DawWindowKind.ChannelRack;
        if (t.Contains("browser")) return DawWindowKind.Browser;
        if (t.Contains(" - ") || t.Contains("plugin")) return DawWindowKind.Plugin;
        return DawWindowKind.Main;
    }

    /// <summary>Pointer position and button mask (Button1..5 = bits 8..12).</summary>
    public (int X, int Y, uint Mask) QueryPointer()
    {
        XQueryPointer(_display, _root, out _, out _, out int x, out int y, out _, out _, out uint mask);
        return (x, y, mask);
    }

    /// <summary>True when any key other than those in <paramref name="ignore"/> is down.</summary>
    public bool AnyKeyDown(ISet<byte> ignore)
    {
        var keys = new byte[32];
        XQueryKeymap(_display, keys);
        for (int i = 0; i < 256; i++)
            if ((keys[i >> 3] & (1 << (i & 7))) != 0 && !ignore.Contains((byte)i)) return true;
        return false;
    }

    public void MovePointer(int x, int y)
    {
        XTestFakeMotionEvent(_display, -1, x, y, 0);
        XFlush(_display);
    }

    /// <summary>X button: 1 left, 2 middle, 3 right, 4/5 wheel up/down.</summary>
    public void Button(uint button, bool down)
    {
        XTestFakeButtonEvent(_display, button, down, 0);
        XFlush(_display);
    }

    /// <summary>Presses/releases a key by X keysym; returns the keycode used (0 when the keysym has no key).</summary>
    public byte Key(ulong keysym, bool down)
    {
        byte code = XKeysymToKeycode(_display, keysym);
        if (code == 0) return 0;
        XTestFakeKeyEvent(_display, code, down, 0);
        XFlush(_display);
        return code;
    }

    public void KeyByCode(byte code, bool down)
    {
        XTestFakeKeyEvent(_display, code, down, 0);
        XFlush(_display);
    }

    public void Dispose()
    {
        if (_display != IntPtr.Zero)
        {
            X11ErrorTrap.Unregister(_display);
            XCloseDisplay(_display);
            _display = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        public int x, y, width, height, border_width, depth;
        public IntPtr visual;
        public ulong root;
        public int @class, bit_gravity, win_gravity, backing_store;
        public ulong backing_planes, backing_pixel;
        public int save_under;
        public ulong colormap;
        public int map_installed, map_state;
        public long all_event_masks, your_event_mask, do_not_propagate_mask;
        public int override_redirect;
        public IntPtr screen;
    }

    [DllImport(X)] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport(X)] private static extern int XCloseDisplay(IntPtr d);
    [DllImport(X)] private static extern ulong XDefaultRootWindow(IntPtr d);
    [DllImport(X)] private static extern int XQueryTree(IntPtr d, ulong w, out ulong root, out ulong parent, out IntPtr children, out int count);
    [DllImport(X)] private static extern int XFetchName(IntPtr d, ulong w, out IntPtr name);
    [DllImport(X)] private static extern int XFree(IntPtr data);
    [DllImport(X)] private static extern int XGetWindowAttributes(IntPtr d, ulong w, out XWindowAttributes attr);
    [DllImport(X)] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool XTranslateCoordinates(IntPtr d, ulong src, ulong dst, int x, int y, out int dx, out int dy, out ulong child);
    [DllImport(X)] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool XQueryPointer(IntPtr d, ulong w, out ulong root, out ulong child, out int rx, out int ry, out int wx, out int wy, out uint mask);
    [DllImport(X)] private static extern int XQueryKeymap(IntPtr d, byte[] keys);
    [DllImport(X)] private static extern byte XKeysymToKeycode(IntPtr d, ulong keysym);
    [DllImport(X)] private static extern int XFlush(IntPtr d);
    [DllImport(Xtst)] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool XTestQueryExtension(IntPtr d, out int ev, out int err, out int major, out int minor);
    [DllImport(Xtst)] private static extern int XTestFakeMotionEvent(IntPtr d, int screen, int x, int y, ulong delay);
    [DllImport(Xtst)] private static extern int XTestFakeButtonEvent(IntPtr d, uint button, [MarshalAs(UnmanagedType.Bool)] bool press, ulong delay);
    [DllImport(Xtst)] private static extern int XTestFakeKeyEvent(IntPtr d, uint keycode, [MarshalAs(UnmanagedType.Bool)] bool press, ulong delay);
}
