using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services.SignalRService;

/// <summary>
/// Cloud storage of chat and roulette files over the backend's REST routes ({base}/api/chatfiles),
/// authorised with the signed-in user's Bearer token. Downloads go through signed, expiring URLs
/// that need no token, so lobby members who are not friends can fetch shared files.
/// </summary>
public sealed class ChatFileService
{
    public sealed class UploadResult
    {
        public string FileId { get; set; } = "";
        public long Size { get; set; }
        /// <summary>Null on success.</summary>
        public string? Error { get; set; }
    }

    public sealed class QuotaFile
    {
        public string FileId { get; set; } = "";
        public long Size { get; set; }
        public DateTime ModifiedUtc { get; set; }
    }

    public sealed class QuotaResult
    {
        /// <summary>Bytes in use.</summary>
        public long Used { get; set; }
        /// <summary>Bytes allowed for the user's tier.</summary>
        public long Limit { get; set; }
        /// <summary>"Pro" or "Free".</summary>
        public string Tier { get; set; } = "";
        public List<QuotaFile> Files { get; set; } = new();
    }

    private sealed class ErrorBody { public string? Error { get; set; } }
    private sealed class UrlBody { public string? Url { get; set; } }

    private const int BufferSize = 81920;
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Why the last GetQuotaAsync returned null.</summary>
    public string? LastQuotaError { get; private set; }

    private static string Api => ServerConfig.BaseUrl + "/api/chatfiles";

    private static HttpRequestMessage Authorized(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        var token = ElteVo.Program.CurrentUser?.Token;
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    private static async Task<string> ErrorTextAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var err = JsonSerializer.Deserialize<ErrorBody>(body, Json)?.Error;
            if (!string.IsNullOrWhiteSpace(err)) return err;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        return $"Server answered {(int)resp.StatusCode} ({resp.ReasonPhrase}).";
    }

    /// <summary>Uploads a local file; <paramref name="progress"/> gets 0..1 as bytes are sent.</summary>
    public async Task<UploadResult> UploadAsync(string path, Action<double>? progress = null, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return new UploadResult { Error = "File not found." };
        try
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
            var part = new ProgressStreamContent(file, progress);
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var form = new MultipartFormDataContent { { part, "file", Path.GetFileName(path) } };
            using var req = Authorized(HttpMethod.Post, Api);
            req.Content = form;
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new UploadResult { Error = await ErrorTextAsync(resp, ct).ConfigureAwait(false) };
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<UploadResult>(body, Json);
            if (result == null || string.IsNullOrEmpty(result.FileId))
                return new UploadResult { Error = "The server sent no file id." };
            result.Error = null;
            progress?.Invoke(1);
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            AppLogger.Warn("ChatFiles", "Upload failed: " + ex.Message);
            return new UploadResult { Error = ex.Message };
        }
    }

    /// <summary>Deletes one of the own files.</summary>
    public async Task<bool> DeleteAsync(string fileId)
    {
        try
        {
            using var req = Authorized(HttpMethod.Delete, Api + "/" + Uri.EscapeDataString(fileId));
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("ChatFiles", "Delete failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Used and allowed bytes plus the own files; null on failure (see LastQuotaError).</summary>
    public async Task<QuotaResult?> GetQuotaAsync()
    {
        try
        {
            using var req = Authorized(HttpMethod.Get, Api + "/quota");
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                LastQuotaError = await ErrorTextAsync(resp, default).ConfigureAwait(false);
                return null;
            }
            var q = JsonSerializer.Deserialize<QuotaResult>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
            if (q == null)
            {
                LastQuotaError = "The server sent no quota.";
                return null;
            }
            q.Files ??= new List<QuotaFile>();
            q.Tier ??= "";
            LastQuotaError = null;
            return q;
        }
        catch (Exception ex)
        {
            LastQuotaError = ex.Message;
            return null;
        }
    }

    /// <summary>A signed, expiring URL of a stored file; null when the server refuses.</summary>
    public async Task<string?> GetSignedStreamUrlAsync(string ownerId, string fileId)
    {
        try
        {
            using var req = Authorized(HttpMethod.Get, $"{Api}/{Uri.EscapeDataString(ownerId)}/{Uri.EscapeDataString(fileId)}/url");
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var url = JsonSerializer.Deserialize<UrlBody>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), Json)?.Url;
            return string.IsNullOrWhiteSpace(url) ? null : url;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("ChatFiles", "Signed URL failed: " + ex.Message);
            return null;
        }
    }

    // Downloads running, by full destination path.
    private readonly Dictionary<string, Task<bool>> _downloads = new(StringComparer.Ordinal);

    /// <summary>
    /// Downloads a stored file to <paramref name="destPath"/>. The bytes land in a ".part" file
    /// first, so <paramref name="destPath"/> only ever holds a complete file. A second call for a
    /// destination already downloading waits for that download (two would collide on the ".part"
    /// file); the first caller's progress and cancellation apply.
    /// </summary>
    public Task<bool> DownloadAsync(string ownerId, string fileId, string destPath, Action<double>? progress = null, CancellationToken ct = default)
    {
        var key = Path.GetFullPath(destPath);
        lock (_downloads)
        {
            if (_downloads.TryGetValue(key, out var running)) return running;
            var task = DownloadOnceAsync(ownerId, fileId, destPath, progress, ct);
            _downloads[key] = task;
            task.ContinueWith(_ => { lock (_downloads) _downloads.Remove(key); }, TaskScheduler.Default);
            return task;
        }
    }

    private async Task<bool> DownloadOnceAsync(string ownerId, string fileId, string destPath, Action<double>? progress, CancellationToken ct)
    {
        var part = destPath + ".part";
        try
        {
            var url = await GetSignedStreamUrlAsync(ownerId, fileId).ConfigureAwait(false);
            if (url == null) return false;
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            var dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                await CopyAsync(resp, file, 0, resp.Content.Headers.ContentLength ?? -1, flushEach: false, progress, ct).ConfigureAwait(false);
            }
            File.Move(part, destPath, overwrite: true);
            progress?.Invoke(1);
            return true;
        }
        catch (Exception ex)
        {
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            AppLogger.Warn("ChatFiles", "Download failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Downloads progressively into <paramref name="path"/>, flushing every block so a player can
    /// read the file while it grows. Bytes already in the file (an earlier interrupted stream) are
    /// kept and only the rest is asked for with a Range request.
    /// </summary>
    public async Task<bool> StreamToFileAsync(string ownerId, string fileId, string path, Action<double>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var url = await GetSignedStreamUrlAsync(ownerId, fileId).ConfigureAwait(false);
            if (url == null) return false;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            await using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, BufferSize, useAsync: true);
            long have = file.Length;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
            {
                // Asked past the end: the file is already complete when its size matches.
                var total = resp.Content.Headers.ContentRange?.Length;
                if (total == null || total == have)
                {
                    progress?.Invoke(1);
                    return true;
                }
                // A different file was left at this path: start over.
                file.SetLength(0);
                return await RestartAsync().ConfigureAwait(false);
            }
            if (!resp.IsSuccessStatusCode) return false;

            if (resp.StatusCode == HttpStatusCode.PartialContent)
            {
                file.Seek(have, SeekOrigin.Begin);
                long total = resp.Content.Headers.ContentRange?.Length
                             ?? (resp.Content.Headers.ContentLength is long rest ? have + rest : -1);
                await CopyAsync(resp, file, have, total, flushEach: true, progress, ct).ConfigureAwait(false);
            }
            else
            {
                // The whole file came back (no range support): rewrite from the start.
                file.SetLength(0);
                await CopyAsync(resp, file, 0, resp.Content.Headers.ContentLength ?? -1, flushEach: true, progress, ct).ConfigureAwait(false);
            }
            progress?.Invoke(1);
            return true;

            async Task<bool> RestartAsync()
            {
                using var again = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!again.IsSuccessStatusCode) return false;
                await CopyAsync(again, file, 0, again.Content.Headers.ContentLength ?? -1, flushEach: true, progress, ct).ConfigureAwait(false);
                progress?.Invoke(1);
                return true;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (Exception ex)
        {
            AppLogger.Warn("ChatFiles", "Stream failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Copies the response body; progress is (start + copied) / total when total is known.</summary>
    private static async Task CopyAsync(HttpResponseMessage resp, FileStream file, long start, long total, bool flushEach, Action<double>? progress, CancellationToken ct)
    {
        await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[BufferSize];
        long done = start;
        int n;
        while ((n = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            if (flushEach) await file.FlushAsync(ct).ConfigureAwait(false);
            done += n;
            if (total > 0) progress?.Invoke(Math.Min(1.0, (double)done / total));
        }
        await file.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>A file body that reports the share of bytes written to the request.</summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        private readonly Stream _source;
        private readonly Action<double>? _progress;

        public ProgressStreamContent(Stream source, Action<double>? progress)
        {
            _source = source;
            _progress = progress;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            var buffer = new byte[BufferSize];
            long total = _source.Length, sent = 0;
            _source.Position = 0;
            int n;
            while ((n = await _source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                sent += n;
                if (total > 0) _progress?.Invoke((double)sent / total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _source.Length;
            return true;
        }
    }
}
