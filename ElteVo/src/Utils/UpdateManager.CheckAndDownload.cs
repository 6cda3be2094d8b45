using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Utils
{
    public static partial class UpdateManager
    {
        private const int DownloadAttempts = 3;
        private static readonly TimeSpan VersionCheckTimeout = TimeSpan.FromSeconds(15);
        private static readonly JsonSerializerOptions VersionJson = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The newest published version from GET {server}/api/app/version (with ?platform=mac on
        /// macOS); null when the server cannot be reached or answers with an error.
        /// </summary>
        public static async Task<VersionInfo?> GetLatestVersionAsync()
        {
            var url = UPDATE_SERVER_URL + "/api/app/version" + PlatformQuery;
            try
            {
                using var cts = new CancellationTokenSource(VersionCheckTimeout);
                using var response = await SharedClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    AppLogger.Trace($"[UpdateManager] Version check: {url} answered {(int)response.StatusCode}.");
                    return null;
                }
                var json = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                return JsonSerializer.Deserialize<VersionInfo>(json, VersionJson);
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[UpdateManager] Version check failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The version to install when the server has a newer one than this build; null when this
        /// build is current or the check failed.
        /// </summary>
        public static async Task<VersionInfo?> CheckForUpdatesAsync()
        {
            var latest = await GetLatestVersionAsync().ConfigureAwait(false);
            var current = GetCurrentVersion();
            if (!IsUpdateAvailable(current, latest))
            {
                AppLogger.Trace($"[UpdateManager] No update (current {current}, server {latest?.VersionString ?? "unknown"}).");
                return null;
            }
            AppLogger.Info("UpdateManager", $"Update available: {current} -> {latest!.VersionString}.");
            return latest;
        }

        /// <summary>True when the server names a version above the current one.</summary>
        internal static bool IsUpdateAvailable(string current, VersionInfo? latest) =>
            latest != null
            && !string.IsNullOrWhiteSpace(latest.VersionString)
            && CompareVersions(current, latest.VersionString) < 0;

        /// <summary>
        /// Downloads url to destPath through a .part file, reporting 15→70 % with the byte count.
        /// Tries up to three times with a growing pause between tries.
        /// </summary>
        private static async Task<(bool ok, string message)> DownloadFileWithRetriesAsync(
            string url, string destPath, IProgress<(int progress, string status)>? progress)
        {
            var lastError = "";
            var part = destPath + ".part";
            for (int attempt = 1; attempt <= DownloadAttempts; attempt++)
            {
                if (attempt > 1)
                {
                    progress?.Report((15, $"Retrying download ({attempt}/{DownloadAttempts})..."));
                    await BackoffAsync(attempt - 1).ConfigureAwait(false);
                }

                try
                {
                    using var response = await SharedClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        lastError = $"the update server answered {(int)response.StatusCode} {response.ReasonPhrase}";
                        AppLogger.Trace($"[UpdateManager] Download attempt {attempt}: {lastError}.");
                        continue;
                    }

                    var total = response.Content.Headers.ContentLength;
                    long received = 0;
                    var sinceReport = Stopwatch.StartNew();
                    await using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    await using (var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                            received += read;
                            if (sinceReport.ElapsedMilliseconds < 150) continue;
                            sinceReport.Restart();
                            var percent = total > 0 ? 15 + (int)(55 * Math.Min(1.0, received / (double)total.Value)) : 15;
                            var amount = total > 0 ? $"{FormatBytes(received)} / {FormatBytes(total.Value)}" : FormatBytes(received);
                            progress?.Report((percent, $"Downloading update... {amount}"));
                        }
                    }

                    if (total.HasValue && received != total.Value)
                    {
                        lastError = $"the download stopped at {FormatBytes(received)} of {FormatBytes(total.Value)}";
                        AppLogger.Trace($"[UpdateManager] Download attempt {attempt}: {lastError}.");
                        continue;
                    }

                    File.Move(part, destPath, overwrite: true);
                    progress?.Report((70, $"Downloaded {FormatBytes(received)}."));
                    AppLogger.Trace($"[UpdateManager] Downloaded {received} bytes from {url}.");
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    AppLogger.Trace($"[UpdateManager] Download attempt {attempt} failed: {ex.Message}");
                }
                finally
                {
                    try { if (File.Exists(part)) File.Delete(part); } catch { }
                }
            }
            return (false, $"Download failed after {DownloadAttempts} attempts: {lastError}.");
        }
    }
}
