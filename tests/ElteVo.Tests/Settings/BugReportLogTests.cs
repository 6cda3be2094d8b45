using ElteVo.Services;
using ElteVo.UI.Diagnostics;
using FendeNor.Engine.Diagnostics;
using Xunit;

namespace ElteVo.Tests.Settings;

public class BugReportLogTests
{
    [Fact]
    public void Report_log_holds_the_ui_log_and_only_the_newest_part_of_the_engine_log()
    {
        var id = Guid.NewGuid().ToString("N");
        UiLog.Add("ui line " + id);
        // More engine log than a report carries: the oldest lines must be cut, the newest kept.
        AppLogger.Info("BugReportTest", "first " + id);
        var filler = new string('x', 200);
        for (int i = 0; i < BugReportService.MaxEngineLogChars / 200 + 50; i++)
            AppLogger.Info("BugReportTest", filler);
        AppLogger.Info("BugReportTest", "last " + id);

        var log = BugReportService.CollectLog();

        Assert.Contains("ui line " + id, log);
        Assert.Contains("last " + id, log);
        Assert.DoesNotContain("first " + id, log);
        var engine = log[(log.IndexOf("===== Engine log =====", StringComparison.Ordinal) + 22)..];
        Assert.InRange(engine.Length, 1, BugReportService.MaxEngineLogChars + Environment.NewLine.Length);
    }
}
