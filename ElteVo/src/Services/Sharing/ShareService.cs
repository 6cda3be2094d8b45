/*
 * Uploads a local file to the share endpoint as multipart form data and downloads a shared file
 * back into a chosen folder. UploadAsync validates size, extension and the three identity values,
 * then streams the file through ProgressStreamContent so progress is reported as HttpClient pulls
 * bytes, and maps the JSON reply into a ShareDescriptor. DownloadAsync uses that descriptor's id,
 * token and file name to fetch the file and copies it to disk in 80 KB chunks, reporting a running
 * byte total. Both methods share the single HttpClient and base URL fixed at construction.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ArmDot.Client;

namespace ElteVo.Services.Sharing;

[VirtualizeCode, HideStrings, ObfuscateControlFlow]
public sealed class ShareService
{
    /// <summary>
    /// 300 * 1024 * 1024 = 314,572,800 bytes; the L suffix keeps the product a long, and
    /// UploadAsync rejects only files strictly larger.
    /// </summary>
    public const long FileSizeLimit = 300L * 1024 * 1024; // 300 MB

    /// <summary>
    /// The comparer ignores case, so "Mix.WAV" matches ".wav".
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".flp", ".wav", ".mp3", ".ogg", ".flac", ".aiff", ".aif", ".zip"
    };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ShareService(string baseUrl, HttpClient? http = null)
    {
        // Trailing slashes are trimmed so that appending "/api/share/..." never yields a double
        // slash.
        _baseUrl = baseUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(baseUrl));
        // The five-minute timeout applies only to a client created here; a supplied client keeps
        // its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    public bool IsAllowedExtension(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return false;
        // GetExtension returns only the last extension with its dot, so "song.flp.zip" gives
        // ".zip", and a name without one gives an empty string that is not in the set.
        var ext = Path.GetExtension(fileName);
        return AllowedExtensions.Contains(ext);
    }

    public async Task<ShareDescriptor> UploadAsync(string filePath, string ownerId, string sessionId,
                                                   string shareToken, IProgress<long>? progress = null,
                                                   CancellationToken ct = default)
    {
        // All checks run before the file is opened or any request is made; a missing file reports
        // FileNotFoundException even when the ids are also empty.
        if (!File.Exists(filePath)) throw new FileNotFoundException(filePath);
        var fi = new FileInfo(filePath);
        if (fi.Length > FileSizeLimit)
            throw new InvalidOperationException($"File exceeds {FileSizeLimit / (1024 * 1024)} MB limit.");
        if (!IsAllowedExtension(fi.Name))
            throw new InvalidOperationException($"Extension {fi.Extension} not allowed.");
        if (string.IsNullOrEmpty(ownerId)) throw new ArgumentNullException(nameof(ownerId));
        if (string.IsNullOrEmpty(sessionId)) throw new ArgumentNullException(nameof(sessionId));
        if (string.IsNullOrEmpty(shareToken)) throw new ArgumentNullException(nameof(shareToken));

        await using var fs = File.OpenRead(filePath);
        using var content   = new MultipartFormDataContent();
        // Progress values are cumulative bytes sent, not percentages.
        using var streamContent = new ProgressStreamContent(fs, 80 * 1024, progress);
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        content.Add(streamContent, "file", fi.Name);

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/share/upload") { Content = content };
        req.Headers.Add("X-Share-Owner",   ownerId);
        req.Headers.Add("X-Share-Session", sessionId);
        req.Headers.Add("X-Share-Token",   shareToken);

        // ResponseHeadersRead returns once headers arrive, and EnsureSuccessStatusCode throws on
        // any non-2xx status before the body is parsed.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // A JSON null body deserializes to null and is turned into an exception here.
        var dto = await resp.Content.ReadFromJsonAsync<UploadResponse>(cancellationToken: ct).ConfigureAwait(false)
                  ?? throw new InvalidOperationException("Empty share response.");
        return new ShareDescriptor(dto.ShareId, dto.Token, dto.FileName, dto.SizeBytes, dto.ExpiresUtc);
    }

    public async Task<string> DownloadAsync(ShareDescriptor share, string destinationFolder,
                                            IProgress<long>? progress = null, CancellationToken ct = default)
    {
        if (share is null) throw new ArgumentNullException(nameof(share));
        Directory.CreateDirectory(destinationFolder);
        var dst = Path.Combine(destinationFolder, share.FileName);
        // The resolved target must lie inside the destination folder; appending the separator
        // stops a folder named "Shares" from also matching "SharesOther", and a FileName such as
        // "..\x.flp" throws before any download starts.
        var root = Path.GetFullPath(destinationFolder);
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(dst).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"File name {share.FileName} is not valid.");

        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"{_baseUrl}/api/share/{share.ShareId}?token={Uri.EscapeDataString(share.Token)}");
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // File.Create truncates any existing file with the same name.
        await using var fs  = File.Create(dst);

        var buffer = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
            progress?.Report(total);
        }
        return dst;
    }

    private sealed class UploadResponse
    {
        [JsonPropertyName("shareId")]    public string ShareId { get; set; } = "";
        [JsonPropertyName("token")]      public string Token   { get; set; } = "";
        [JsonPropertyName("fileName")]   public string FileName { get; set; } = "";
        [JsonPropertyName("sizeBytes")]  public long SizeBytes { get; set; }
        [JsonPropertyName("expiresUtc")] public DateTime ExpiresUtc { get; set; }
        [JsonPropertyName("ttlSeconds")] public int TtlSeconds { get; set; }
    }

    /// <summary>Streams a file with progress reporting as bytes are consumed by HttpClient.</summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        private readonly Stream _stream;
        private readonly int _bufferSize;
        private readonly IProgress<long>? _progress;

        public ProgressStreamContent(Stream stream, int bufferSize, IProgress<long>? progress)
        {
            _stream = stream;
            _bufferSize = bufferSize;
            _progress = progress;
        }

        /// <summary>
        /// HttpClient calls this while sending; it reads from the stream's current position and
        /// reports the running total after each chunk is written.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream output, TransportContext? context)
        {
            var buffer = new byte[_bufferSize];
            long total = 0;
            int read;
            while ((read = await _stream.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                total += read;
                _progress?.Report(total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // A seekable file stream lets the request declare its length up front; otherwise the
            // length is left unknown for the transport to handle.
            if (_stream.CanSeek) { length = _stream.Length; return true; }
            length = -1;
            return false;
        }
    }
}
