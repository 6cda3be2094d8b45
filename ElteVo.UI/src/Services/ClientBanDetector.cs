using System;
using ElteVo.Security;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Services;

/// <summary>
/// Turns a ban announced by the server mid-session into the local ban marker and a call to
/// <see cref="BanUiHandler"/>, which the shell sets to show "Account suspended" and go back to
/// sign-in. The hub subscription is in ClientBanDetector.SignalR.cs.
/// </summary>
internal static partial class ClientBanDetector
{
    /// <summary>Receives the server's reason (may be null or blank); null while no shell listens.</summary>
    public static Action<string?>? BanUiHandler { get; set; }

    internal static void OnBanned(string? reason)
    {
        AppLogger.Warn("Security", "Account banned by the server: " + (string.IsNullOrWhiteSpace(reason) ? "(no reason)" : reason));
        try { SecurityManager.MarkLocalBan(reason); } catch (Exception ex) { AppLogger.Trace("[ClientBanDetector] marker write failed: " + ex.Message); }
        try { BanUiHandler?.Invoke(reason); } catch (Exception ex) { AppLogger.Trace("[ClientBanDetector] handler failed: " + ex.Message); }
    }
}
