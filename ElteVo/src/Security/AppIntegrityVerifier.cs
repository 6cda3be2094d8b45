/*
 * Asks the configured server for the expected hash of this application and returns it in
 * lowercase, or null when no comparison should be made. FetchExpectedHashAsync builds the URL from
 * ServerUrl and PlatformQuery, parses the JSON reply into AppHashResponse, and checks the reported
 * version against SafeLocalVersion. Network errors, non-success status and malformed replies each
 * log a trace line and yield null.
 */
using System;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using FendeNor.Engine.Diagnostics;
using ElteVo.Utils;
using ArmDot.Client;

namespace ElteVo.Security
{
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public static class AppIntegrityVerifier
    {

        private static string ServerUrl => ElteVo.Services.ServerConfig.BaseUrl;

        
        public static string ExpectedHash { get; set; } = ""; 

        private static string PlatformQuery
        {
            // On macOS the request carries platform=mac; elsewhere the endpoint is called with no
            // query string.
            get { return System.OperatingSystem.IsMacOS() ? "?platform=mac" : ""; }
        }

        private class AppHashResponse
        {
            public bool Success { get; set; }
            public string? Hash { get; set; }
            public string? Version { get; set; }
            public DateTime? UploadedAt { get; set; }
            public bool IntegrityCheckEnabled { get; set; }
            public string? Message { get; set; }
        }

        public static async Task<string?> FetchExpectedHashAsync()
        {
            try
            {
                using var httpClient = new HttpClient();
                // A ten-second limit keeps an unreachable server from blocking the caller; a
                // timeout raises an exception that the catch below turns into null.
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                httpClient.DefaultRequestHeaders.Add("User-Agent", "ElteVo-Client/1.0");
                
                var response = await httpClient.GetAsync($"{ServerUrl}/api/app/hash{PlatformQuery}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var result = JsonSerializer.Deserialize<AppHashResponse>(json, options);
                    // A hash is used only when the server reports success, enables the check and
                    // supplies a non-empty hash; otherwise control falls through to the "no app
                    // hash" trace.
                    if (result?.Success == true && result.IntegrityCheckEnabled && !string.IsNullOrEmpty(result.Hash))
                    {
                        // When the server's hash belongs to a different version, the check is skipped.
                        string serverVersion = result.Version?.Trim() ?? "";
                        string localVersion = SafeLocalVersion();
                        // Versions are compared only when both are known, ignoring case: server
                        // "2.1.0" against local "2.0.9" returns null, while an empty value on
                        // either side lets the hash through.
                        if (!string.IsNullOrEmpty(serverVersion) && !string.IsNullOrEmpty(localVersion)
                            && !string.Equals(serverVersion, localVersion, StringComparison.OrdinalIgnoreCase))
                        {
                            AppLogger.Trace($"[APP INTEGRITY] Server hash is for version {serverVersion}, this client is {localVersion} — skipping integrity check (version skew, forced update enforces currency)");
                            return null;
                        }

                        string normalizedHash = result.Hash.ToLowerInvariant(); // Normalize to lowercase
                        // Math.Min keeps Substring in range when the hash is shorter than sixteen
                        // characters.
                        AppLogger.Trace($"[APP INTEGRITY] Server hash fetched: {normalizedHash.Substring(0, Math.Min(16, normalizedHash.Length))}... (version: {result.Version})");
                        return normalizedHash;
                    }
                }
                else
                {
                    AppLogger.Trace($"[APP INTEGRITY] Server returned {response.StatusCode}");
                    return null;
                }
                AppLogger.Trace("[APP INTEGRITY] No app hash available on server (skipping check)");
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[APP INTEGRITY] Error fetching hash from server: {ex.Message}");
            }
            return null;
        }

        private static string SafeLocalVersion()
        {
            // Any exception or null from UpdateManager becomes an empty string, which turns off
            // the version comparison instead of failing the fetch.
            try { return UpdateManager.GetCurrentVersion()?.Trim() ?? ""; } catch { return ""; }
        }
    }
}
