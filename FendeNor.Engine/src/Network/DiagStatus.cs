namespace FendeNor.Engine.Network;

/// <summary>Outcome of one connection-test check. Skipped prints as "[ -- ]" in the report.</summary>
public enum DiagStatus
{
    Ok = 0,
    Warn = 1,
    Fail = 2,
    Skipped = 3,
}
