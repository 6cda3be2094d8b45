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
