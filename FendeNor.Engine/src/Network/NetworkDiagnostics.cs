/*
 * Collects the results of a network connection check as ordered status rows plus summary fields,
 * and renders them as a plain-text report. Each row becomes one tagged line, followed by the
 * verdict.
 */
using System.Collections.Generic;
using System.Text;

namespace FendeNor.Engine.Network;

public sealed class DiagLine
{
    public string Check { get; set; } = "";
    public DiagStatus Status { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class NetworkDiagnosticReport
{
    /// <summary>
    /// Rows print in list order; the property has no setter, so callers add to this list rather
    /// than replacing it.
    /// </summary>
    public List<DiagLine> Lines { get; } = new();

    public string? PublicIp { get; set; }
    public bool DnsOk { get; set; }
    public bool UdpBlocked { get; set; }
    public bool TurnConfigured { get; set; }
    public bool VpnDetected { get; set; }
    public string? VpnName { get; set; }
    public int StunServerCount { get; set; }
    public int TurnServerCount { get; set; }
    public bool RelayWorks { get; set; }
    public bool RelayUntested { get; set; }
    public string NatType { get; set; } = "unknown";

    public string Verdict { get; set; } = "";

    /// <summary>
    /// Only Lines and Verdict are printed; the other summary properties do not appear in the text.
    /// </summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("ElteVo connection test");
        sb.AppendLine("==========================");
        foreach (var l in Lines)
        {
            // Every tag is six characters wide, so the text after it lines up; any status other
            // than the three named ones prints as "[ -- ]".
            var tag = l.Status switch
            {
                DiagStatus.Ok => "[ OK ]",
                DiagStatus.Warn => "[WARN]",
                DiagStatus.Fail => "[FAIL]",
                _ => "[ -- ]"
            };
            // For example, an Ok row with Check "DNS" and Detail "resolved" prints as "[ OK ]
            // DNS: resolved".
            sb.AppendLine($"{tag}  {l.Check}: {l.Detail}");
        }
        sb.AppendLine();
        sb.AppendLine("VERDICT:");
        sb.AppendLine(Verdict);
        return sb.ToString();
    }
}
