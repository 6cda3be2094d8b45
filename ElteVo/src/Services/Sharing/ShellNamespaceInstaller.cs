using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ArmDot.Client;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services.Sharing;

/// <summary>
/// Registers / unregisters the ElteVo Shell Extension COM server
/// (ElteVoShellExt.dll) so the virtual "ElteVo" folder appears in
/// Explorer's sidebar and in folder-picker dialogs (Save As, Browse, …).
///
/// The DLL is loaded in-process via LoadLibrary + GetProcAddress of the
/// standard DllRegisterServer / DllUnregisterServer exports (exactly what
/// regsvr32 does), so no external process is spawned and no console flashes.
///
/// Resolution order for the DLL path:
///  1. &lt;folder of ElteVo.exe&gt;/ElteVoShellExt.dll
///  2. Build-output fallback: ..\..\..\..\ElteVoShellExt\x64\Release\ElteVoShellExt.dll
/// </summary>
[VirtualizeCode, HideStrings, ObfuscateControlFlow]
public static class ShellNamespaceInstaller
{
    private const string DllName = "ElteVoShellExt.dll";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryW")]
    private static extern nint LoadLibraryW(string lpFileName);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
    private static extern nint GetProcAddress(nint hModule, string lpProcName);

    /// <summary>
    /// The exports take no arguments and return an HRESULT, where negative values signal failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DllServerFn();

    /// <summary>
    /// The module is loaded once and cached for the process lifetime; it is never freed, and later
    /// calls reuse it even if given a different path.
    /// </summary>
    private static nint _module = nint.Zero;

    private static string LogPath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElteVo");
            return Path.Combine(dir, "shell-ext.log");
        }
    }

    /// <summary>Physical backing folder under the local application data folder.</summary>
    private static string BackingFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElteVo", "Projects");

    /// <summary>
    /// Each of the two sinks is wrapped separately so a failure in one still lets the other record
    /// the line.
    /// </summary>
    private static void Log(string line)
    {
        try
        {
            var dir = Path.GetDirectoryName(LogPath)!;
            Directory.CreateDirectory(dir);
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            File.AppendAllText(LogPath, $"[{stamp}] {line}{Environment.NewLine}");
        }
        catch { /* logging is best-effort — never break the app */ }
        // Mirror into the central app log so support can see registration issues.
        try { AppLogger.Trace("[ShellExt] " + line); } catch { }
    }

    /// <summary>Registers the COM server in-process. Returns true on success.</summary>
    public static bool TryRegister()
    {
        try
        {
            // A failure to create the backing folder is logged but does not stop registration.
            try { Directory.CreateDirectory(BackingFolder); }
            catch (Exception ex) { Log("backing folder create failed: " + ex.Message); }

            var dll = ResolveDllPath();
            if (dll is null)
            {
                Log($"DLL not found near {AppContext.BaseDirectory} (looked for {DllName})");
                return false;
            }
            Log($"using DLL: {dll}");
            var ok = Invoke(dll, "DllRegisterServer");
            Log(ok ? "DllRegisterServer succeeded" : "DllRegisterServer FAILED");
            return ok;
        }
        catch (Exception ex)
        {
            Log("register threw: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Unregisters the COM server in-process. Returns true on success.</summary>
    public static bool TryUnregister()
    {
        try
        {
            var dll = ResolveDllPath();
            // Unlike TryRegister, a missing DLL here returns false without logging.
            if (dll is null) return false;
            return Invoke(dll, "DllUnregisterServer");
        }
        catch (Exception ex)
        {
            Log("unregister threw: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Resolve the shell-extension DLL path; null if not found.</summary>
    private static string? ResolveDllPath()
    {
        // BaseDirectory is the folder holding the application assemblies, not the current working
        // directory.
        var appDir = AppContext.BaseDirectory;

        // 1) Same folder as the exe (distribution layout).
        var sameDir = Path.Combine(appDir, DllName);
        if (File.Exists(sameDir)) return sameDir;

        // 2) Build-output fallback for local development.
        var fallback = Path.Combine(appDir, "..", "..", "..", "..",
                                    "ElteVoShellExt", "x64", "Release", DllName);
        // GetFullPath collapses the ".." segments so the logged and loaded path is absolute.
        fallback = Path.GetFullPath(fallback);
        return File.Exists(fallback) ? fallback : null;
    }

    /// <summary>Loads the DLL and calls the named export (DllRegisterServer / DllUnregisterServer).</summary>
    private static bool Invoke(string dllPath, string export)
    {
        // If loading fails, _module stays zero, so the next call retries the load.
        if (_module == nint.Zero)
        {
            _module = LoadLibraryW(dllPath);
            if (_module == nint.Zero)
            {
                // This must be read straight after LoadLibraryW, because SetLastError only keeps
                // the value until the next call that resets it.
                var err = Marshal.GetLastWin32Error();
                Log($"LoadLibrary failed err=0x{err:X8} for {dllPath}");
                return false;
            }
        }

        var proc = GetProcAddress(_module, export);
        if (proc == nint.Zero)
        {
            Log("missing export " + export);
            return false;
        }

        var fn = Marshal.GetDelegateForFunctionPointer<DllServerFn>(proc);
        var hr = fn();
        // Only negative HRESULTs count as failure, so S_FALSE (1) and other success codes return
        // true.
        if (hr < 0)
        {
            Log($"{export} returned 0x{hr:X8}");
            return false;
        }
        return true;
    }
}
