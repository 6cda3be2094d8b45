// The app-wide SignalRService, Program.CurrentUser and ELTEVO_SERVER_URL are process state: test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElteVo.Tests;

/// <summary>Points the per-user app data folder at a fresh temporary folder for the whole test run.</summary>
internal static class TestEnv
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "elteovo-tests-" + Environment.ProcessId);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }
}
