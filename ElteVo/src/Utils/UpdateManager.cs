using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ArmDot.Client;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Utils
{
    /// <summary>
    /// Complete ElteVo update system using CMD batch script for reliable updates.
    /// </summary>
    [HideStrings, ObfuscateNamespaces, ObfuscateControlFlow]
    public static partial class UpdateManager
    {
        // Server endpoint; ELTEVO_SERVER_URL points it at another backend.
        private static string UPDATE_SERVER_URL =>
            Environment.GetEnvironmentVariable("ELTEVO_SERVER_URL") is { Length: > 0 } ? ElteVo.Services.ServerConfig.BaseUrl : "https://api.updates.example";
        /// <summary>
        /// Assembly.Location is empty in single-file deployments, so both fallbacks can end in "".
        /// </summary>
        private static readonly string ApplicationPath = Environment.ProcessPath
            ?? System.Reflection.Assembly.GetEntryAssembly()?.Location
            ?? "";
        /// <summary>
        /// With an empty directory, version.txt and the install target resolve against the current
        /// working directory.
        /// </summary>
        private static readonly string ApplicationDirectory = Path.GetDirectoryName(ApplicationPath) ?? "";
        private static readonly string TempUpdatePath = Path.Combine(Path.GetTempPath(), "ElteVo-Update");
        /// <summary>
        /// One static client is shared so that pooled connections are reused. The 2-minute
        /// connection lifetime makes DNS changes take effect between checks.
        /// </summary>
        private static readonly HttpClient SharedClient = CreateResilientClient();

        /// <summary>
        /// Restart Manager pre-flight: enumerate which processes already hold any of the files the update is about to
        /// overwrite. Used to abort a web update before the flow runs or any file is touched when something that is
        /// neither an ElteVo process nor on the kill-list has the files open. This is the silent
        /// "File XX could not be modified" failure case (e.g. a console left over from an earlier run). Returns a
        /// distinct list of bare process names (no .exe); empty = clean (or unable to determine).
        /// </summary>
        private static System.Collections.Generic.List<string> FindForeignLockHolders(string sourceDir, string targetDir,
            System.Collections.Generic.List<string> killList)
        {
            var holders = new System.Collections.Generic.List<string>();
            // On other platforms the check is skipped, and the empty result lets the update
            // proceed.
            if (!OperatingSystem.IsWindows()) return holders;
            try
            {
                // Target-side paths of every file the update will write.
                var targets = new System.Collections.Generic.List<string>();
                foreach (var src in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
                {
                    string rel; try { rel = Path.GetRelativePath(sourceDir, src); } catch { continue; }
                    var tgt = Path.Combine(targetDir, rel);
                    // Only files that already exist in the target can be locked. Files the update
                    // adds are skipped, and if nothing would be overwritten, the check ends as
                    // clean.
                    if (File.Exists(tgt)) targets.Add(tgt);
                }
                if (targets.Count == 0) return holders;

                var found = GetRestartManagerHolders(targets);
                var self = Environment.ProcessId;
                foreach (var (pid, appName) in found)
                {
                    // Our own process is skipped because it holds files in the install directory,
                    // which is the same directory being checked.
                    if (pid == self) continue;                 // ignore our own process
                    string bare = appName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? appName[..^4] : appName;
                    // Both sides are compared without ".exe" and ignoring case, so a kill-list
                    // entry "ElteVo.UI.exe" matches a holder reported as "elteVo.ui". Holders on
                    // the kill-list are not reported, because the batch script taskkills them
                    // before copying.
                    bool confident = killList.Any(k =>
                        string.Equals(k.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? k[..^4] : k,
                            bare, StringComparison.OrdinalIgnoreCase));
                    if (!confident) holders.Add(bare);
                }
                if (holders.Count == 0)
                    AppLogger.Trace($"[UpdateManager] Lock pre-flight clear ({targets.Count} targets, {found.Count} holder process(es), all ours).");
            }
            catch (Exception ex)
            {
                // A failed check returns whatever was collected so far, often nothing, and the
                // update continues.
                AppLogger.Trace("[UpdateManager] Lock pre-flight could not complete (" + ex.Message + "); continuing.");
            }
            return holders;
        }

        // Restart Manager: which processes currently hold any of these files (open or loaded images). Returns
        // (pid, app name); empty on failure.
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);
        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);
        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            /// <summary>
            /// The inline sizes of 256 and 64 characters must match the native structure. Changing
            /// either one shifts every later field and garbles the results.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType; public uint AppStatus; public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }
        /// <summary>
        /// The start time is paired with the process id so that a reused pid is not mistaken for
        /// the same process.
        /// </summary>
        private struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

        private static List<(int Pid, string Name)> GetRestartManagerHolders(List<string> files)
        {
            var result = new List<(int, string)>();
            // The buffer receives the session key; a capacity of 64 leaves room for the key plus
            // its terminator.
            var key = new StringBuilder(Guid.NewGuid().ToString("N"), 64);
            if (RmStartSession(out var session, 0, key) != 0) return result;
            try
            {
                // The Restart Manager caps per-call resource count; register in chunks of 250.
                const int chunk = 250;
                for (int i = 0; i < files.Count; i += chunk)
                {
                    // Files are registered in slices, so 600 targets mean calls of 250, 250 and
                    // 100. If any slice is rejected, the whole check reports no holders rather
                    // than a partial list.
                    var part = files.Skip(i).Take(chunk).ToArray();
                    if (RmRegisterResources(session, (uint)part.Length, part, 0, null, 0, null) != 0) return result;
                }

                uint needed = 0, procInfo = 0, reasons = 0;
                // The first call passes no buffer, so Restart Manager answers 234 with the holder
                // count in needed. Any other code, including 0 for "nobody holds these files",
                // ends the check with an empty list, which callers read as clean.
                if (RmGetList(session, out needed, ref procInfo, null, ref reasons) != 234 || needed == 0) return result; // 234 = more data available

                var infos = new RM_PROCESS_INFO[needed];
                // procInfo must hold the array's capacity on input. On return it holds how many
                // entries were actually written, which is why the loop below uses procInfo rather
                // than needed. If more holders appear between the two calls, the second call fails
                // and the list stays empty.
                procInfo = needed;
                if (RmGetList(session, out needed, ref procInfo, infos, ref reasons) != 0) return result;

                for (int i = 0; i < procInfo; i++)
                {
                    int pid = infos[i].Process.dwProcessId;
                    string name = infos[i].strAppName ?? "";
                    // The live process name is preferred because the kill-list comparison works on
                    // image names, and strAppName can be a display name that would never match.
                    try { name = Process.GetProcessById(pid).ProcessName; } catch { /* already exited; fall back to Restart Manager's name */ }
                    if (!string.IsNullOrWhiteSpace(name)) result.Add((pid, name));
                }
            }
            catch { /* never let the pre-flight break the update */ }
            finally { try { RmEndSession(session); } catch { } }
            return result;
        }

        /// <summary>
        /// VersionInfo class - matches the structure returned by the server API.
        /// </summary>
        public class VersionInfo
        {
            [JsonPropertyName("version")]
            public string VersionString { get; set; } = "0.0.0.0";

            [JsonPropertyName("major")]
            public int Major { get; set; }

            [JsonPropertyName("minor")]
            public int Minor { get; set; }

            [JsonPropertyName("build")]
            public int Build { get; set; }

            [JsonPropertyName("revision")]
            public int Revision { get; set; }

            [JsonPropertyName("downloadUrl")]
            public string DownloadUrl { get; set; } = "";

            [JsonPropertyName("uploadDate")]
            public DateTime UploadDate { get; set; }

            [JsonPropertyName("fileSize")]
            public long FileSize { get; set; }

            [JsonPropertyName("fileSizeMB")]
            public double FileSizeMB { get; set; }

            [JsonPropertyName("originalFileName")]
            public string OriginalFileName { get; set; } = "";

            [JsonPropertyName("releaseNotes")]
            public string ReleaseNotes { get; set; } = "";
        }

        // macOS ships a .pkg (opened with Installer.app); Windows ships a .zip applied by the batch swap.
        private static bool IsMac => OperatingSystem.IsMacOS();

        // Platform query for the download endpoint; empty = Windows.
        private static string PlatformQuery => IsMac ? "?platform=mac" : "";

        /// <summary>
        /// HttpClient tuned for the update server's quirks:
        /// - ConnectTimeout + PooledConnectionLifetime: without these, a blackholed AAAA/IPv6 path can wedge the client for
        ///   the full OS TCP connect timeout (~5 min), which is what made update checks "hang forever".
        /// - Timeout.Infinite at the client level: no hard cap on the whole request/response, so large installer
        ///   downloads on slow links are not cut off.
        /// </summary>
        private static HttpClient CreateResilientClient()
        {
            var handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(10),
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                AutomaticDecompression = DecompressionMethods.All,
                ConnectCallback = HappyEyeballsConnectAsync,
            };
            var client = new HttpClient(handler);
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ElteVo-Updater/1.0");
            client.DefaultRequestHeaders.Accept.ParseAdd("*/*");
            return client;
        }

        /// <summary>
        /// Happy-Eyeballs-style connect: resolve all addresses, try IPv4 first and IPv6 as a fallback, with a
        /// 4-second per-attempt cap, so a blackholed IPv6 path cannot stall the connect. IPv4 wins on any stack the
        /// moment it answers; v6 is still the backup for genuinely v6-only networks.
        /// </summary>
        private static async ValueTask<Stream> HappyEyeballsConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
        {
            string host = context.DnsEndPoint.Host;
            int port = context.DnsEndPoint.Port;
            IPAddress[] addresses = IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);

            // v4 before v6
            Array.Sort(addresses, (a, b) => (a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .CompareTo(b.AddressFamily == AddressFamily.InterNetwork ? 0 : 1));

            Exception last = null;
            foreach (var address in addresses)
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // This 4-second cap applies to each address. The handler's 10-second
                    // ConnectTimeout also cancels cancellationToken, so at most two full attempts
                    // fit, plus part of a third.
                    attempt.CancelAfter(TimeSpan.FromSeconds(4));
                    await socket.ConnectAsync(new IPEndPoint(address, port), attempt.Token).ConfigureAwait(false);
                    // The stream owns the socket, so disposing it closes the connection. On a
                    // failed attempt the socket is disposed directly instead.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception ex)
                {
                    last = ex;
                    try { socket.Dispose(); } catch { }
                }
            }
            // last stays null only when resolution produced no addresses at all.
            throw last ?? new SocketException((int)SocketError.HostNotFound);
        }

        private static Task BackoffAsync(int attempt)
            => Task.Delay(TimeSpan.FromMilliseconds(500 * Math.Pow(2, Math.Max(0, attempt - 1))));

        public static string GetCurrentVersion()
        {
            try
            {
                // Check for version.txt file first
                var versionFilePath = Path.Combine(ApplicationDirectory, "version.txt");
                
                if (File.Exists(versionFilePath))
                {
                    // A non-empty version.txt takes precedence over the assembly version.
                    // Whitespace-only content falls through to the assembly version.
                    var versionFromFile = File.ReadAllText(versionFilePath).Trim();
                    if (!string.IsNullOrEmpty(versionFromFile))
                        return versionFromFile;
                }

                // Fallback to assembly version
                var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return assemblyVersion != null ? 
                    $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}.{assemblyVersion.Revision}" : 
                    "1.0.0.0";
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[UpdateManager] Error getting version: {ex.Message}");
                return "1.0.0.0";
            }
        }

        public static bool IsRunningAsAdmin()
        {
            try
            {
                var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads and installs update using CMD batch script.
        /// </summary>
        public static async Task<(bool success, string message)> DownloadAndInstallUpdateAsync(
            VersionInfo versionInfo,
            IProgress<(int progress, string status)>? progress = null)
        {
            if (IsMac)
                return await DownloadAndInstallMacPkgAsync(versionInfo, progress);
            // The batch swap below needs cmd, taskkill, xcopy and runas.
            if (!OperatingSystem.IsWindows())
                return (false, "Automatic update install is only available on Windows and macOS.");

            try
            {
                progress?.Report((0, "Preparing update..."));

                // Create temp directory
                progress?.Report((10, "Creating temporary folder..."));
                // Stale content is removed first, because ExtractToDirectory without an overwrite
                // flag throws when a file already exists. Clearing the folder also avoids mixing
                // in files from an earlier download.
                if (Directory.Exists(TempUpdatePath))
                    Directory.Delete(TempUpdatePath, true);
                Directory.CreateDirectory(TempUpdatePath);

                var zipPath = Path.Combine(TempUpdatePath, "update.zip");

                // Download the update zip
                progress?.Report((15, "Downloading update..."));

                var updateUrl = UPDATE_SERVER_URL + "/download";
                AppLogger.Trace($"[UpdateManager] Downloading from: {updateUrl}");

                var dl = await DownloadFileWithRetriesAsync(updateUrl, zipPath, progress);
                if (!dl.ok) return (false, dl.message);

                // Extract
                progress?.Report((70, "Extracting update..."));
                AppLogger.Trace("[UpdateManager] Extracting update...");
                var extractPath = Path.Combine(TempUpdatePath, "extracted");
                ZipFile.ExtractToDirectory(zipPath, extractPath);

                // Build the batch script
                progress?.Report((75, "Preparing installation..."));

                // Defaults
                var entryExe = CurrentExeName();
                var killProcesses = new System.Collections.Generic.List<string> {
                    "ElteVo", 
                    "ElteVo.UI", 
                    "Guard"
                };

                // Override from update.json in the extracted folder (if exists)
                try
                {
                    var updateJsonPath = Path.Combine(extractPath, "update.json");
                    if (File.Exists(updateJsonPath))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(updateJsonPath));

                        if (doc.RootElement.TryGetProperty("entryExe", out var eEntry)
                            && eEntry.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(eEntry.GetString()))
                        {
                            // The manifest value is taken as given here; quotes, line breaks and
                            // "%" are stripped and ".exe" is appended when the script is built.
                            entryExe = eEntry.GetString()!;
                        }

                        if (doc.RootElement.TryGetProperty("killProcesses", out var eKill)
                            && eKill.ValueKind == JsonValueKind.Array)
                        {
                            var list = eKill.EnumerateArray()
                                .Where(x => x.ValueKind == JsonValueKind.String)
                                .Select(x => x.GetString() ?? "")
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .Select(s => s)
                                .ToList();

                            // A manifest list replaces the defaults completely. A list that is
                            // empty or has no usable strings keeps the defaults.
                            if (list.Count > 0) killProcesses = list;
                        }
                    }
                }
                catch (Exception exJson)
                {
                    AppLogger.Trace($"[UpdateManager] Could not read update.json manifest ({exJson.Message}); using running exe '{entryExe}'.");
                    // Ignore manifest issues and use defaults
                }

                // Restart Manager pre-flight: something that isn't one of our own processes and isn't on the kill-list has install files
                // open (classically a console window left over from an earlier run) — the update can't place those files, so the old
                // batch reported "Update complete" while the user kept running the old build. Abort cleanly here instead, before anything
                // is stopped: "Never Fails" means never a silent failure and never a half-updated install.
                var lockedBy = FindForeignLockHolders(extractPath, ApplicationDirectory, killProcesses);
                // This check runs before the batch file is written and before any process is
                // stopped. Aborting here therefore leaves the installation untouched.
                if (lockedBy.Count > 0)
                {
                    var holders = string.Join(", ", lockedBy.Distinct());
                    AppLogger.Warn("UpdateManager", $"Update aborted before any change: install files held by {holders}.");
                    return (false,
                        $"Some files are in use by another program, so the update was not started and nothing was changed ({holders}). " +
                        $"Close it and try again.");
                }

                // Create batch file
                var batchPath = Path.Combine(TempUpdatePath, "update.bat");
                var batchContent = CreateBatchUpdateScript(
                    extractPath,
                    ApplicationDirectory,
                    versionInfo.VersionString,
                    entryExe,               // parametric
                    killProcesses           // parametric
                );

                File.WriteAllText(batchPath, batchContent);

                // Execute batch file
                progress?.Report((80, "Starting update process..."));

                AppLogger.Trace("[UpdateManager] Starting CMD update script with admin elevation...");

                var startInfo = new ProcessStartInfo
                {
                    FileName = batchPath,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Normal
                };

                // The "runas" verb needs shell execute. If the user declines the elevation prompt,
                // Process.Start throws, the catch below returns a failure, and the app keeps
                // running with nothing stopped or copied.
                Process.Start(startInfo);
                // Fire-and-forget: report completion and exit the current process

                progress?.Report((100, "Update complete! Restarting..."));
                // The app has to exit so its own files unlock. The script waits 3 seconds and then
                // taskkills the listed images, so this brief pause only lets the final progress
                // message show.
                await Task.Delay(1000);

                // Exit current instance
                Environment.Exit(0);

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[UpdateManager] Update failed: {ex.Message}");
                AppLogger.Trace($"[UpdateManager] Stack trace: {ex.StackTrace}");
                return (false, $"Update failed: {ex.Message}");
            }
        }

        // macOS: download the .pkg to a temp location, hand it to Installer.app via `open`, then exit so the
        // installer can replace the running bundle.
        private static async Task<(bool success, string message)> DownloadAndInstallMacPkgAsync(
            VersionInfo versionInfo,
            IProgress<(int progress, string status)>? progress)
        {
            try
            {
                progress?.Report((0, "Preparing update..."));

                if (Directory.Exists(TempUpdatePath))
                    Directory.Delete(TempUpdatePath, true);
                Directory.CreateDirectory(TempUpdatePath);

                var pkgPath = Path.Combine(TempUpdatePath, "ElteVo-Installer.pkg");

                progress?.Report((15, "Downloading update..."));
                var pkgUrl = UPDATE_SERVER_URL + "/download" + PlatformQuery;
                AppLogger.Trace($"[UpdateManager] Downloading mac pkg from: {pkgUrl}");

                var dl = await DownloadFileWithRetriesAsync(pkgUrl, pkgPath, progress);
                if (!dl.ok) return (false, dl.message);

                // Sanity check: a flat .pkg is a xar archive ("xar!"). Anything else is a corrupt/wrong download —
                // never hand that to Installer.app.
                if (!IsXarArchive(pkgPath))
                    return (false, "Downloaded update is not a valid .pkg (corrupt or wrong file).");

                progress?.Report((80, "Opening installer..."));
                AppLogger.Trace("[UpdateManager] Launching Installer.app for the mac pkg...");

                // Hand off to the installer without a shell: argv = ["open", pkgPath], so the .pkg path travels as a
                // single argument and is never re-split or re-expanded by a shell. Then exit so Installer.app can
                // replace the running bundle.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/open",
                    UseShellExecute = false,
                };
                // ArgumentList quotes each entry on its own, so spaces in the temp path stay
                // within one argument.
                startInfo.ArgumentList.Add(pkgPath);
                Process.Start(startInfo);

                progress?.Report((100, "Installer opened. ElteVo will close..."));
                await Task.Delay(1200);
                Environment.Exit(0);

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[UpdateManager] Mac update failed: {ex.Message}");
                return (false, $"Update failed: {ex.Message}");
            }
        }

        private static bool IsXarArchive(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                Span<byte> magic = stackalloc byte[4];
                // A file shorter than four bytes cannot be a flat package.
                if (fs.Read(magic) < 4) return false;
                return magic[0] == (byte)'x' && magic[1] == (byte)'a' && magic[2] == (byte)'r' && magic[3] == (byte)'!'; // "xar!"
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the main assembly/entry executable name that should be restarted.
        /// </summary>
        private static string CurrentExeName()
        {
            try
            {
                var exe = Path.GetFileName(ApplicationPath);
                if (!string.IsNullOrWhiteSpace(exe))
                    return exe;
            }
            catch { /* ignore */ }

            // This name is used only when the process path yields no file name.
            return "ElteVo.exe"; // fallback
        }

        /// <summary>
        /// Creates the batch update script. Pass in the entry EXE name and process-kill list.
        /// </summary>
        private static string CreateBatchUpdateScript(
            string sourcePath,
            string targetPath,
            string expectedVersion,
            string entryExe,                          // e.g. "ElteVo.exe"
            System.Collections.Generic.List<string> killProcesses)  // e.g. ["ElteVo","ElteVo.UI","Guard"]
        {
            // Escape paths for batch
            sourcePath = sourcePath.Replace("\"", "\"\"");
            targetPath = targetPath.Replace("\"", "\"\"");

            // Normalize defaults
            if (string.IsNullOrWhiteSpace(entryExe))
                entryExe = "ElteVo.exe";

            // Ensure .exe suffix is there for the start command
            if (!entryExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                entryExe += ".exe";

            // Sanitize: no quotes, line breaks or variable expansion may reach the script
            entryExe = entryExe.Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace("%", "");

            // Build taskkill lines from the list (deduplicate, force .exe suffix)
            string BuildTaskkillLines(System.Collections.Generic.IEnumerable<string> names)
            {
                var normalized = names
                    .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n : n + ".exe")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(img => $"taskkill /F /IM \"{img.Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace("%", "")}\" >> \"%LOG%\" 2>&1");

                return string.Join("\r\n", normalized);
            }

            // A missing or empty kill-list falls back to the three defaults.
            if (killProcesses == null || killProcesses.Count == 0)
                killProcesses = new System.Collections.Generic.List<string> { "ElteVo", "ElteVo.UI", "Guard" };

            // Guarantee Guard.exe is always stopped: a custom update.json kill-list replaces the defaults (which
            // always included Guard), and Guard would otherwise keep its own files locked.
            if (!killProcesses.Any(p => p.Equals("Guard", StringComparison.OrdinalIgnoreCase)
                                     || p.Equals("Guard.exe", StringComparison.OrdinalIgnoreCase)))
                killProcesses.Add("Guard");
            // The script treats a backup xcopy errorlevel above 1 as a warning and keeps going,
            // since 1 only means no files were found. Any nonzero errorlevel from the copy of new
            // files is fatal, restores the backup and exits with code 1. On success, ElteVo is
            // relaunched before the backup and temp folders are deleted.
            var taskkillLines = BuildTaskkillLines(killProcesses);

            // Build the batch script — log-first, fail-visible:
            //   * Every step writes to %TEMP%\ElteVo-Updater.log (timestamped, single source of truth).
            //   * Every step checks its errorlevel; a non-fatal failure (e.g. backup) is warned-and-continued,
            //     a fatal failure (e.g. copy-new-files) restores the backup and aborts the script with its name
            //     and errorlevel printed to the console and the log.
            //   * The relaunch happens on success BEFORE cleanup, so a slow delete of the temp folder can't
            //     delay the new app.
            //   * Cleanup tolerates failure (backup folder, temp dir) silently.
            //   * No "pause" on success → user returns to the app at once.
            return $@"@echo off
setlocal EnableDelayedExpansion
color 0F
title ElteVo Updater

set ""LOG=%TEMP%\ElteVo-Updater.log""
> ""%LOG%"" echo [%DATE% %TIME%] ElteVo updater starting (target {expectedVersion})

REM --- helper: echo and tee to log -------------------------------------
REM     usage: call :say  <message>
REM     usage: call :warn <step>  <errorlevel>     (non-fatal, continues)
REM     usage: call :fail <step>  <errorlevel>     (fatal, aborts)
goto :main

:say
echo %~1
>> ""%LOG%"" echo [%TIME%] %~1
exit /b 0

:warn
echo.
echo  [warn] step=%~1 errorlevel=%~2 (continuing)
>> ""%LOG%"" echo [%TIME%] WARN step=%~1 errorlevel=%~2
echo.
exit /b 0

:fail
echo.
echo ====================================================
echo  Update FAILED at step: %~1
echo  Errorlevel: %~2
echo ====================================================
echo  Log file: %LOG%
echo ====================================================
>> ""%LOG%"" echo [%TIME%] FAIL step=%~1 errorlevel=%~2
echo.
echo Attempting to restore backup...
if exist ""{targetPath}\backup"" (
    xcopy ""{targetPath}\backup\*"" ""{targetPath}\"" /E /I /Y /Q >> ""%LOG%"" 2>&1
    if errorlevel 1 (
        call :say ""Restore also failed (errorlevel !errorlevel!).""
    ) else (
        call :say ""Backup restored.""
    )
) else (
    call :say ""No backup folder to restore from.""
)
>> ""%LOG%"" echo [%TIME%] Update aborted.
REM Auto-close on fatal error (no pause); the log file has the details.
timeout /t 3 /nobreak >nul
exit 1

:main
call :say ""Waiting for ElteVo to close...""
timeout /t 3 /nobreak >nul

call :say ""Stopping ElteVo processes...""
{taskkillLines}
timeout /t 2 /nobreak >nul

REM --- sanity checks ---------------------------------------------------
if not exist ""{sourcePath}"" (
    call :fail ""verify-source-folder"" ""missing-source""
)
if not exist ""{targetPath}"" (
    call :fail ""verify-target-folder"" ""missing-target""
)

REM --- backup ----------------------------------------------------------
REM Backup is best-effort. If it can't be created (locked files, /EXCLUDE
REM quirks, AV, permissions), warn and continue: the new files will still
REM be copied on top, which is the actual update. Previous revision aborted
REM the whole update on a backup glitch even though the new copy would have
REM worked fine.
call :say ""Creating backup of current install...""
if exist ""{targetPath}\backup"" rmdir /s /q ""{targetPath}\backup"" >> ""%LOG%"" 2>&1
mkdir ""{targetPath}\backup"" >> ""%LOG%"" 2>&1

REM Build a temporary exclude-list file so xcopy /EXCLUDE skips the
REM backup folder itself (the parameter wants a *file* containing
REM patterns, not a path).
set ""EXCLUDE_FILE=%TEMP%\ElteVo-Updater.exclude.txt""
> ""%EXCLUDE_FILE%"" echo \backup\
>> ""%EXCLUDE_FILE%"" echo backup\
for %%I in (""%EXCLUDE_FILE%"") do set ""EXCLUDE_SHORT=%%~sI""

xcopy ""{targetPath}\*"" ""{targetPath}\backup\"" /E /I /Y /Q /EXCLUDE:%EXCLUDE_SHORT% >> ""%LOG%"" 2>&1
set BK_ERR=%errorlevel%
if !BK_ERR! gtr 1 (
    call :warn ""create-backup"" ""!BK_ERR!""
)

REM --- copy new files --------------------------------------------------
call :say ""Copying new version files...""
xcopy ""{sourcePath}\*"" ""{targetPath}\"" /E /I /Y /Q >> ""%LOG%"" 2>&1
set CP_ERR=%errorlevel%
if !CP_ERR! neq 0 (
    call :fail ""copy-new-files"" ""!CP_ERR!""
)

REM --- verify ----------------------------------------------------------
call :say ""Verifying installation...""
if not exist ""{targetPath}\{entryExe}"" (
    call :fail ""verify-exe-present"" ""missing-exe""
)

call :say ""Update complete. Launching ElteVo...""
timeout /t 1 /nobreak >nul
start """" ""{targetPath}\{entryExe}""

REM --- cleanup ---------------------------------------------------------
timeout /t 2 /nobreak >nul
rmdir /s /q ""{targetPath}\backup""  >> ""%LOG%"" 2>&1
rmdir /s /q ""{TempUpdatePath}""     >> ""%LOG%"" 2>&1
del /q ""%EXCLUDE_FILE%""            >> ""%LOG%"" 2>&1

>> ""%LOG%"" echo [%TIME%] Update succeeded.
exit 0
";

        }

        /// <summary>
        /// Robust version comparison.
        /// </summary>
        internal static int CompareVersions(string version1, string version2)
        {
            try
            {
                // int.Parse throws on any non-numeric part, such as "1.2.3-beta", and the catch
                // then reports the versions as equal.
                var parts1 = version1.Split('.').Select(int.Parse).ToArray();
                var parts2 = version2.Split('.').Select(int.Parse).ToArray();

                int maxLength = Math.Max(parts1.Length, parts2.Length);

                for (int i = 0; i < maxLength; i++)
                {
                    int part1 = i < parts1.Length ? parts1[i] : 0;
                    int part2 = i < parts2.Length ? parts2[i] : 0;

                    if (part1 > part2) return 1;   // current > latest
                    if (part1 < part2) return -1;  // current < latest
                }

                return 0; // equal
            }
            catch
            {
                return 0; // treat as equal if parsing fails
            }
        }

        private static string FormatBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int suffixIndex = 0;

            // Sizes are capped at GB, so 1,572,864 bytes shows "1.5 MB" and 5 TB shows "5120 GB".
            while (size >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                size /= 1024;
                suffixIndex++;
            }

            return $"{size:0.##} {suffixes[suffixIndex]}";
        }
    }
}
