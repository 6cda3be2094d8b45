using FendeNor.Engine.Diagnostics;

namespace ElteVo.Security
{
    /// <summary>
    /// Where integrity checks report a mismatch. The incident goes to the error log (which bug
    /// reports carry); nothing is unlocked or relaxed, and the caller decides how to go on.
    /// </summary>
    public static class TamperWatch
    {
        public static void RejectIntegrityMismatch(string checkId, string message)
        {
            try { AppLogger.Error("TamperWatch", $"[{ThreatLevel.High}] integrity check {checkId} rejected: {message}"); }
            catch { }
        }
    }
}
