using System.Runtime.InteropServices;

namespace FendeNor.Engine.Interop;

/// <summary>
/// P/Invoke declarations into the ElteVoMacNative dylib (shipped with the macOS app only; callers
/// guard with OperatingSystem.IsMacOS()).
/// </summary>
internal static class MacNative
{
    private const string Lib = "ElteVoMacNative";

    /// <summary>PID of the first running app whose bundle id starts with <paramref name="bundleIdPrefix"/>, else 0 or less.</summary>
    [DllImport(Lib)]
    public static extern int flc_window_find_pid([MarshalAs(UnmanagedType.LPUTF8Str)] string bundleIdPrefix);
}
