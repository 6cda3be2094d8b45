using System;
using System.Threading.Tasks;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services;

/// <summary>
/// Sends a bug report: the user's text plus the session logs (<see cref="CollectLog"/>) go to the
/// backend through the hub method SubmitBugReport(text, log), which answers whether it was stored.
/// </summary>
public static partial class BugReportService
{
    public static async Task<bool> SubmitAsync(string text)
    {
        var log = CollectLog();
        AppLogger.Info("BugReport", $"Sending report ({text.Length} chars, {log.Length} chars of logs)");
        return await SignalRService.SignalRService.Instance.SubmitBugReportAsync(text, log).ConfigureAwait(false);
    }
}
