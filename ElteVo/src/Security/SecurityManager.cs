using System;
using System.IO;
using ElteVo.Storage;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Security
{
    /// <summary>
    /// The local ban marker: a ban pushed by the server is written to disk (encrypted) with its
    /// reason. The server stays the authority, so once it accepts a sign-in again the marker is stale
    /// and is removed (self-heal); the marker never locks anyone out by itself.
    /// </summary>
    public static class SecurityManager
    {
        private static string MarkerPath => AppPaths.Combine("ban.marker");

        /// <summary>Records a ban the server announced, with its reason ("" when it gave none).</summary>
        public static void MarkLocalBan(string? reason)
        {
            SecureStore.WriteAllText(MarkerPath, reason ?? "");
            AppLogger.Warn("Security", "Local ban marker set: " + (string.IsNullOrWhiteSpace(reason) ? "(no reason)" : reason));
        }

        /// <summary>The recorded ban reason, or null when no marker is present.</summary>
        internal static string? LocalBanReason => File.Exists(MarkerPath) ? SecureStore.ReadAllText(MarkerPath) ?? "" : null;

        /// <summary>
        /// Called right after the server accepted the sign-in: the server found no ban, so a marker
        /// left from an earlier ban is cleared.
        /// </summary>
        public static void CheckLocalBanAfterLogin()
        {
            var reason = LocalBanReason;
            if (reason == null) return;
            File.Delete(MarkerPath);
            AppLogger.Info("Security", "Server accepted the sign-in; stale local ban marker cleared (was: " +
                                       (reason.Length == 0 ? "no reason" : reason) + ").");
        }
    }
}
