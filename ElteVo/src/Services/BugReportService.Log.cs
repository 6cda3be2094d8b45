using System.Text;
using ElteVo.UI.Diagnostics;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services;

public static partial class BugReportService
{
    /// <summary>How much of today's engine log goes with a report: its most recent part.</summary>
    internal const int MaxEngineLogChars = 512 * 1024;

    /// <summary>
    /// The logs attached to a report: the UI log (the Logs tab's lines, at most its last 2000) and
    /// the tail of today's engine log file.
    /// </summary>
    internal static string CollectLog()
    {
        var sb = new StringBuilder();
        sb.AppendLine("===== UI log =====");
        sb.AppendLine(UiLog.Snapshot());
        sb.AppendLine("===== Engine log =====");
        sb.Append(AppLogger.ReadRecent(MaxEngineLogChars));
        return sb.ToString();
    }
}
