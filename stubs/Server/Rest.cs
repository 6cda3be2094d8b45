using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Features;

namespace ElteVo.StandIn;

public sealed class StoredFile
{
    public string FileId = "", Name = "";
    public byte[] Data = Array.Empty<byte>();
    public DateTime ModifiedUtc = DateTime.UtcNow;
}

public sealed class SharedFile
{
    public string ShareId = "", Token = "", FileName = "", OwnerId = "", SessionId = "";
    public byte[] Data = Array.Empty<byte>();
    public DateTime ExpiresUtc;
}

public sealed partial class Store
{
    public readonly Dictionary<string, Dictionary<string, StoredFile>> ChatFiles = new();  // owner id -> files
    public readonly Dictionary<string, SharedFile> Shares = new();
    public const long FreeQuota = 100L * 1024 * 1024, ProQuota = 10L * 1024 * 1024 * 1024;
    public const long ShareLimit = 300L * 1024 * 1024;
    public static readonly TimeSpan ShareTtl = TimeSpan.FromHours(24);
    public static readonly DateTime StartedUtc = DateTime.UtcNow;

    public static string AppVersion =>
        Environment.GetEnvironmentVariable("ELTEVO_LATEST_VERSION") is { Length: > 0 } v ? v : "1.0.0.0";
}

public static class RestRoutes
{
    private static readonly HashSet<string> ShareExt = new(StringComparer.OrdinalIgnoreCase)
        { ".flp", ".wav", ".mp3", ".ogg", ".flac", ".aiff", ".aif", ".zip" };

    private static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}";
    private static string Uid(ClaimsPrincipal p) => p.FindFirstValue(ClaimTypes.NameIdentifier)!;
    private static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

    public static void Map(WebApplication app, Store store)
    {
        // ───── app integrity / version / news ─────
        app.MapGet("/api/app/hash", () => Results.Json(new
        {
            success = true, hash = "", version = Store.AppVersion, uploadedAt = (DateTime?)null,
            integrityCheckEnabled = false, message = "",
        }));

        app.MapGet("/api/app/version", (HttpRequest r) =>
        {
            var v = Version.TryParse(Store.AppVersion, out var pv) ? pv : new Version(1, 0, 0, 0);
            var platform = r.Query["platform"].ToString();
            return Results.Json(new
            {
                version = Store.AppVersion, major = v.Major, minor = v.Minor, build = Math.Max(0, v.Build), revision = Math.Max(0, v.Revision),
                downloadUrl = Base(r) + "/download" + (platform.Length > 0 ? "?platform=" + Uri.EscapeDataString(platform) : ""),
                uploadDate = Store.StartedUtc, fileSize = 0L, fileSizeMB = 0.0, originalFileName = "", releaseNotes = "",
            });
        });

        app.MapGet("/download", () => Results.NotFound());

        app.MapGet("/api/news/latest", () =>
        {
            var n = store.News;
            return n is { } news ? Results.Json(new { title = news.Title, body = news.Body, imageUrl = news.ImageUrl }) : Results.NoContent();
        });

        // A 2x2 picture for news whose imageUrl is the backend-relative "/news/banner.png".
        app.MapGet("/news/banner.png", () => Results.Bytes(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAFklEQVR42mP4X6FhE3WHQWNLxbMTNgArjQZQxvsVSAAAAABJRU5ErkJggg=="), "image/png"));

        // ───── chat files ─────
        app.MapPost("/api/chatfiles", async (HttpRequest r, ClaimsPrincipal p) =>
        {
            if (!r.HasFormContentType) return Error(400, "multipart form expected");
            var form = await r.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return Error(400, "no file");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var uid = Uid(p);
            lock (store.Gate)
            {
                var u = store.Users[uid];
                var files = store.ChatFiles.TryGetValue(uid, out var f0) ? f0 : store.ChatFiles[uid] = new();
                long used = files.Values.Sum(x => (long)x.Data.Length);
                long limit = store.IsPro(u) ? Store.ProQuota : Store.FreeQuota;
                if (used + ms.Length > limit) return Error(413, "quota_exceeded");
                var id = Store.NewId(12);
                files[id] = new StoredFile { FileId = id, Name = Path.GetFileName(file.FileName ?? ""), Data = ms.ToArray() };
                return Results.Json(new { fileId = id, size = ms.Length });
            }
        }).RequireAuthorization();

        app.MapDelete("/api/chatfiles/{fileId}", (string fileId, ClaimsPrincipal p) =>
        {
            lock (store.Gate)
                return store.ChatFiles.TryGetValue(Uid(p), out var files) && files.Remove(fileId) ? Results.Ok() : Results.NotFound();
        }).RequireAuthorization();

        app.MapGet("/api/chatfiles/quota", (ClaimsPrincipal p) =>
        {
            lock (store.Gate)
            {
                var u = store.Users[Uid(p)];
                var files = store.ChatFiles.TryGetValue(u.Id, out var f) ? f.Values.ToList() : new List<StoredFile>();
                return Results.Json(new
                {
                    used = files.Sum(x => (long)x.Data.Length),
                    limit = store.IsPro(u) ? Store.ProQuota : Store.FreeQuota,
                    tier = store.IsPro(u) ? "Pro" : "Free",
                    files = files.OrderByDescending(x => x.ModifiedUtc).Select(x => new { fileId = x.FileId, size = (long)x.Data.Length, modifiedUtc = x.ModifiedUtc }),
                });
            }
        }).RequireAuthorization();

        // Any signed-in user may get a signed URL (lobby members share kit files without being friends).
        app.MapGet("/api/chatfiles/{owner}/{fileId}/url", (string owner, string fileId, HttpRequest r) =>
        {
            lock (store.Gate)
                if (!store.ChatFiles.TryGetValue(owner, out var files) || !files.ContainsKey(fileId)) return Results.NotFound();
            long exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            var sig = store.Sign($"file:{owner}/{fileId}/{exp}");
            return Results.Json(new { url = $"{Base(r)}/api/chatfiles/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(fileId)}?exp={exp}&sig={sig}" });
        }).RequireAuthorization();

        app.MapGet("/api/chatfiles/{owner}/{fileId}", (string owner, string fileId, long? exp, string? sig) =>
        {
            if (exp == null || sig == null || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                || !store.VerifySig($"file:{owner}/{fileId}/{exp}", sig)) return Results.StatusCode(403);
            StoredFile? f = null;
            lock (store.Gate)
                if (store.ChatFiles.TryGetValue(owner, out var files)) files.TryGetValue(fileId, out f);
            if (f == null) return Results.NotFound();
            var type = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider().TryGetContentType(f.Name, out var t) ? t : "application/octet-stream";
            return Results.File(f.Data, type, enableRangeProcessing: true);
        });

        // ───── project share (ShareService) ─────
        app.MapPost("/api/share/upload", async (HttpRequest r) =>
        {
            string owner = r.Headers["X-Share-Owner"].ToString(), session = r.Headers["X-Share-Session"].ToString(), token = r.Headers["X-Share-Token"].ToString();
            lock (store.Gate)
            {
                bool member = store.Users.TryGetValue(owner, out var u) && store.Sessions.TryGetValue(session, out var s) && s.Members.Contains(owner);
                bool tokenOk = member && (store.CheckCapability(token, session, owner)
                                          || (store.AccessTokens.TryGetValue(token, out var t) && t.UserId == owner && t.Expires > DateTime.UtcNow));
                if (!member || !tokenOk || u!.BanReason != null) return Error(403, "not_authorized");
            }
            if (!r.HasFormContentType) return Error(400, "multipart form expected");
            var form = await r.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null) return Error(400, "no file");
            var name = string.Concat(Path.GetFileName(file.FileName ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != '\\')).Trim();
            if (name.Length == 0 || name.StartsWith('.') || !ShareExt.Contains(Path.GetExtension(name))) return Error(400, "extension not allowed");
            if (file.Length > Store.ShareLimit) return Error(413, "too large");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var sh = new SharedFile
            {
                ShareId = Store.NewId(12), Token = Store.NewId(24), FileName = name, OwnerId = owner, SessionId = session,
                Data = ms.ToArray(), ExpiresUtc = DateTime.UtcNow.Add(Store.ShareTtl),
            };
            lock (store.Gate)
            {
                foreach (var old in store.Shares.Values.Where(x => x.ExpiresUtc < DateTime.UtcNow).ToList()) store.Shares.Remove(old.ShareId);
                store.Shares[sh.ShareId] = sh;
            }
            return Results.Json(new { shareId = sh.ShareId, token = sh.Token, fileName = sh.FileName, sizeBytes = (long)sh.Data.Length,
                expiresUtc = sh.ExpiresUtc, ttlSeconds = (int)Store.ShareTtl.TotalSeconds });
        });

        app.MapGet("/api/share/{shareId}", (string shareId, string? token) =>
        {
            SharedFile? sh;
            lock (store.Gate) store.Shares.TryGetValue(shareId, out sh);
            if (sh == null || sh.ExpiresUtc < DateTime.UtcNow) return Results.NotFound();
            if (token != sh.Token) return Results.StatusCode(403);
            return Results.File(sh.Data, "application/octet-stream", sh.FileName, enableRangeProcessing: true);
        });

        // ───── public (browser) watch link ─────
        app.MapGet("/api/watch/ice", () => Results.Json(Store.IceServers()));

        app.MapGet("/watch/{token}", (string token) =>
        {
            lock (store.Gate) if (!store.WatchLinks.ContainsKey(token)) return Results.NotFound();
            return Results.Content(WatchPage(token), "text/html; charset=utf-8");
        });

        app.MapPost("/api/watch/{token}/offer", async (string token, WatchOffer body) =>
        {
            var ob = new Outbox(store);
            var viewerId = Store.NewId(8);
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (store.Gate)
            {
                if (!store.WatchLinks.TryGetValue(token, out var hostId)) return Results.NotFound();
                if (string.IsNullOrWhiteSpace(body?.Sdp)) return Error(400, "sdp required");
                store.WatchAnswers[viewerId] = (tcs, hostId);
                var name = string.IsNullOrWhiteSpace(body.Name) ? "Viewer" : body.Name.Trim()[..Math.Min(32, body.Name.Trim().Length)];
                ob.ToUser(hostId, "WatchOfferReceived", viewerId, name, body.Sdp);
            }
            await ob.SendAsync();
            var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(15)));
            lock (store.Gate) store.WatchAnswers.Remove(viewerId);
            return done == tcs.Task ? Results.Json(new { answer = tcs.Task.Result }) : Error(504, "host did not answer");
        });
    }

    public sealed record WatchOffer(string? Name, string? Sdp);

    private static string WatchPage(string token) => $$"""
<!doctype html><html><head><meta charset="utf-8"><title>Watch</title>
<style>body{margin:0;background:#000;color:#ccc;font-family:sans-serif}video,img{width:100vw;height:100vh;object-fit:contain}#s{position:fixed;top:8px;left:8px}</style></head>
<body><div id="s">Connecting…</div><video id="v" autoplay playsinline controls muted></video>
<script>
(async () => {
  const s = document.getElementById('s'), v = document.getElementById('v');
  try {
    const ice = await (await fetch('/api/watch/ice')).json();
    const pc = new RTCPeerConnection({ iceServers: ice.map(x => ({ urls: x.urls })) });
    pc.addTransceiver('video', { direction: 'recvonly' });
    pc.addTransceiver('audio', { direction: 'recvonly' });
    pc.ontrack = e => { v.srcObject = e.streams[0] || new MediaStream([e.track]); s.textContent = ''; };
    await pc.setLocalDescription(await pc.createOffer());
    await new Promise(r => { if (pc.iceGatheringState === 'complete') r(); pc.onicegatheringstatechange = () => pc.iceGatheringState === 'complete' && r(); setTimeout(r, 3000); });
    const res = await fetch('/api/watch/{{WebUtility.UrlEncode(token)}}/offer', { method: 'POST', headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ name: 'Browser viewer', sdp: pc.localDescription.sdp }) });
    if (!res.ok) { s.textContent = 'The stream is not available.'; return; }
    const { answer } = await res.json();
    // The host has no WebRTC stack here: its answer is the address of its frame stream.
    if (/^https?:/.test(answer)) { const i = new Image(); i.src = answer; v.replaceWith(i); s.textContent = ''; pc.close(); return; }
    await pc.setRemoteDescription({ type: 'answer', sdp: answer });
  } catch (e) { s.textContent = 'Could not connect: ' + e; }
})();
</script></body></html>
""";
}
