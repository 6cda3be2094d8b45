using ElteVo.UI.Diagnostics;
using FendeNor.Engine.Diagnostics;
using Xunit;

namespace ElteVo.Tests.Settings;

public class DevConsoleTests
{
    private static int Count(string marker) =>
        UiLog.Snapshot().Split('\n').Count(l => l.Contains(marker, StringComparison.Ordinal));

    [Fact]
    public void Developer_mode_mirrors_engine_log_lines_into_the_ui_log_once_until_switched_off()
    {
        var on = "dev-on " + Guid.NewGuid().ToString("N");
        var off = "dev-off " + Guid.NewGuid().ToString("N");
        try
        {
            DevConsole.SetEnabled(true);
            DevConsole.SetEnabled(true);
            AppLogger.Warn("DevConsoleTest", on);
            Assert.Equal(1, Count(on));
        }
        finally
        {
            DevConsole.SetEnabled(false);
        }
        AppLogger.Warn("DevConsoleTest", off);
        Assert.Equal(0, Count(off));
    }
}
