using System.Runtime.InteropServices;

namespace FendeNor.Engine.Interop;

/// <summary>
/// Process-wide Xlib error handler. Xlib's default handler ends the process on any protocol error
/// (for example a window that closed between two calls). Errors on the engine's own display
/// connections are recorded and ignored; errors on other connections (the UI toolkit's) go to the
/// handler that was installed before, when there was one.
/// </summary>
internal static unsafe class X11ErrorTrap
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

    [StructLayout(LayoutKind.Sequential)]
    private struct XErrorEvent
    {
        public int type;
        public IntPtr display;
        public nuint resourceid;
        public nuint serial;
        public byte error_code, request_code, minor_code;
    }

    private static readonly object Gate = new();
    private static readonly HashSet<IntPtr> Owned = new();
    private static XErrorHandler? _handler;      // kept alive: libX11 calls through it
    private static IntPtr _previous;            // may be another runtime's handler: called as a raw pointer
    private static volatile string _lastError = "";

    public static string LastError => _lastError;

    public static void Register(IntPtr display)
    {
        lock (Gate)
        {
            Owned.Add(display);
            if (_handler != null) return;
            _handler = OnError;
            _previous = XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(_handler));
        }
    }

    public static void Unregister(IntPtr display)
    {
        lock (Gate) Owned.Remove(display);
    }

    private static int OnError(IntPtr display, IntPtr ev)
    {
        bool mine;
        lock (Gate) mine = Owned.Contains(display);
        if (!mine && _previous != IntPtr.Zero) return ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int>)_previous)(display, ev);
        var e = Marshal.PtrToStructure<XErrorEvent>(ev);
        _lastError = $"X error {e.error_code} (request {e.request_code}.{e.minor_code})";
        return 0;
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XSetErrorHandler(IntPtr handler);
}
