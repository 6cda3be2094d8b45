using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Services;

namespace FendeNor.Engine.Network;

/// <summary>Outcome of <see cref="PublicWatchServer.StartAsync"/>.</summary>
public sealed class PublicWatchStartResult
{
    public bool Ok { get; init; }
    public string? Link { get; init; }
    public string? LanLink { get; init; }
    public bool ExternallyReachable { get; init; }
    public int Port { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// Browser watch link of a host. A small HTTP server on this machine serves the watch page at
/// /watch/{token} and the host's screen as a PNG motion stream (multipart/x-mixed-replace, up to
/// 10 frames a second) at /watch/{token}/stream; each open stream is a watcher. The public link
/// points at the backend's /watch/{token} page (ELTEVO_SERVER_URL). There is no WebRTC stack in this
/// build: a browser offer relayed by the backend is answered with this server's stream address, which
/// the backend stand-in's page shows. No port is mapped on the router, so the link is reachable on the
/// local network only.
/// </summary>
public sealed class PublicWatchServer : IDisposable
{
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);

    private readonly ConcurrentDictionary<int, string> _watchers = new();
    private readonly object _frameGate = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private IReadOnlyList<WebRtcIceServerConfig> _iceServers = Array.Empty<WebRtcIceServerConfig>();
    private ScreenCaptureService? _source;
    private byte[]? _latestPng;
    private long _latestFrameNo;
    private long _lastCopyTicks;
    private int _nextWatcherId;
    private bool _disposed;

    public bool IsRunning { get; private set; }
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    public string? Link { get; private set; }
    public string? LanLink { get; private set; }
    public bool ExternallyReachable => false;
    public int Port { get; private set; }
    public string[] WatcherNames => _watchers.Values.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Raised with the watcher names whenever someone starts or stops watching.</summary>
    public event Action<string[]>? WatchersChanged;

    /// <summary>Kept for a browser WebRTC sender; the HTTP stream does not use them.</summary>
    public void SetIceServers(IReadOnlyList<WebRtcIceServerConfig> iceServers) => _iceServers = iceServers ?? Array.Empty<WebRtcIceServerConfig>();

    public Task<PublicWatchStartResult> StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsRunning)
            return Task.FromResult(new PublicWatchStartResult { Ok = true, Link = Link, LanLink = LanLink, Port = Port, Message = "Already running." });
        try
        {
            _listener = new TcpListener(IPAddress.Any, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }
        catch (Exception ex)
        {
            return Task.FromResult(new PublicWatchStartResult { Ok = false, Message = "Could not open the watch server: " + ex.Message });
        }
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        IsRunning = true;
        LanLink = $"http://{LanAddress()}:{Port}/watch/{Token}";
        var backend = (Environment.GetEnvironmentVariable("ELTEVO_SERVER_URL") ?? "https://api.service.example").TrimEnd('/');
        Link = $"{backend}/watch/{Token}";
        _ = Task.Run(() => AcceptLoopAsync(_listener, _cts.Token));
        AppLogger.Info("PublicWatch", $"Watch server on port {Port}; LAN link {LanLink}.");
        return Task.FromResult(new PublicWatchStartResult
        {
            Ok = true, Link = Link, LanLink = LanLink, ExternallyReachable = false, Port = Port,
            Message = "Watch link ready (reachable on your local network).",
        });
    }

    public Task StopAsync()
    {
        if (!IsRunning) return Task.CompletedTask;
        IsRunning = false;
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        AttachSource(null);
        if (!_watchers.IsEmpty)
        {
            _watchers.Clear();
            RaiseWatchers();
        }
        AppLogger.Info("PublicWatch", "Watch server stopped.");
        return Task.CompletedTask;
    }

    /// <summary>Browser WebRTC offer relayed by the backend: with no WebRTC stack here, the answer is
    /// this server's stream address for the viewer's name (the backend stand-in's page plays it).</summary>
    public Task<string> HandleOfferAsync(string viewerId, string viewerName, string sdpOffer) =>
        Task.FromResult($"{LanLink}/stream?name={Uri.EscapeDataString(viewerName)}");

    /// <summary>Feeds the server from a host's screen capture (null detaches).</summary>
    internal void AttachSource(ScreenCaptureService? capture)
    {
        lock (_frameGate)
        {
            if (_source != null) _source.FrameCaptured -= OnFrame;
            _source = capture;
            if (_source != null) _source.FrameCaptured += OnFrame;
        }
    }

    private void OnFrame(CapturedFrame frame)
    {
        // Encoded only while someone watches, and at most every 100 ms.
        if (_watchers.IsEmpty) return;
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastCopyTicks) < FrameInterval.TotalMilliseconds) return;
        Interlocked.Exchange(ref _lastCopyTicks, now);
        if (Interlocked.Exchange(ref _encoding, 1) == 1) return;
        // Each capture allocates its own pixel array, so it stays valid after the frame is released;
        // the PNG is made off the capture thread.
        var (data, w, h, stride) = (frame.Data, frame.Width, frame.Height, frame.Stride);
        _ = Task.Run(() =>
        {
            try
            {
                var png = PngWriter.EncodeBgra(data, w, h, stride);
                lock (_frameGate)
                {
                    _latestPng = png;
                    _latestFrameNo++;
                    Monitor.PulseAll(_frameGate);
                }
            }
            catch (Exception ex) { AppLogger.Trace("[PublicWatch] frame encode failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref _encoding, 0); }
        });
    }

    private int _encoding;

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client, ct));
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var (path, query) = await ReadRequestAsync(stream, ct).ConfigureAwait(false);
                string page = $"/watch/{Token}";
                if (path == page || path == page + "/")
                    await WriteAsync(stream, "200 OK", "text/html; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(WatchPage()), ct).ConfigureAwait(false);
                else if (path == page + "/stream")
                    await StreamAsync(stream, WatcherName(query), ct).ConfigureAwait(false);
                else
                    await WriteAsync(stream, "404 Not Found", "text/plain", "Not found"u8.ToArray(), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException or InvalidDataException) { }
        }
    }

    private async Task StreamAsync(NetworkStream stream, string name, CancellationToken ct)
    {
        int id = Interlocked.Increment(ref _nextWatcherId);
        _watchers[id] = name;
        RaiseWatchers();
        AppLogger.Info("PublicWatch", $"{name} started watching.");
        try
        {
            var head = "HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=frame\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);
            long sent = 0;
            while (!ct.IsCancellationRequested)
            {
                byte[]? png;
                lock (_frameGate)
                {
                    if (_latestFrameNo == sent) Monitor.Wait(_frameGate, 1000);
                    png = _latestFrameNo != sent ? _latestPng : null;
                    sent = _latestFrameNo;
                }
                if (png == null) continue;
                var part = System.Text.Encoding.ASCII.GetBytes($"--frame\r\nContent-Type: image/png\r\nContent-Length: {png.Length}\r\n\r\n");
                await stream.WriteAsync(part, ct).ConfigureAwait(false);
                await stream.WriteAsync(png, ct).ConfigureAwait(false);
                await stream.WriteAsync("\r\n"u8.ToArray(), ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _watchers.TryRemove(id, out _);
            RaiseWatchers();
            AppLogger.Info("PublicWatch", $"{name} stopped watching.");
        }
    }

    private string WatcherName(Dictionary<string, string> query)
    {
        var n = query.TryGetValue("name", out var v) ? v.Trim() : "";
        if (n.Length > 32) n = n[..32];
        return n.Length > 0 ? n : $"Guest {_nextWatcherId + 1}";
    }

    private void RaiseWatchers()
    {
        try { WatchersChanged?.Invoke(WatcherNames); } catch { }
    }

    private string WatchPage() => $$"""
        <!doctype html><html><head><meta charset="utf-8"><title>ElteVo live</title>
        <style>body{margin:0;background:#0d0d0d;color:#e4e4de;font-family:sans-serif;display:flex;flex-direction:column;align-items:center}
        img{max-width:100vw;max-height:92vh;margin-top:8px}</style></head>
        <body><div>ElteVo live stream</div><img id="v" alt="stream">
        <script>var n=prompt("Your name (shown to the host)","")||"";
        document.getElementById("v").src="/watch/{{Token}}/stream?name="+encodeURIComponent(n);</script></body></html>
        """;

    private static async Task<(string Path, Dictionary<string, string> Query)> ReadRequestAsync(NetworkStream s, CancellationToken ct)
    {
        var buf = new byte[8192];
        int len = 0;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        while (true)
        {
            int n = await s.ReadAsync(buf.AsMemory(len), timeout.Token).ConfigureAwait(false);
            if (n == 0) throw new IOException("closed");
            len += n;
            var text = System.Text.Encoding.ASCII.GetString(buf, 0, len);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                var first = text[..text.IndexOf("\r\n", StringComparison.Ordinal)].Split(' ');
                if (first.Length < 2 || first[0] != "GET") throw new InvalidDataException("not a GET");
                var target = first[1];
                int q = target.IndexOf('?');
                var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (q >= 0)
                {
                    foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = pair.IndexOf('=');
                        if (eq > 0) query[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                    }
                    target = target[..q];
                }
                return (target, query);
            }
            if (len == buf.Length) throw new InvalidDataException("request too large");
        }
    }

    private static async Task WriteAsync(NetworkStream s, string status, string type, byte[] body, CancellationToken ct)
    {
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(System.Text.Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);
        await s.WriteAsync(body, ct).ConfigureAwait(false);
    }

    private static string LanAddress()
    {
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var a = n.GetIPProperties().UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                if (a != null) return a.Address.ToString();
            }
        }
        catch { }
        return "127.0.0.1";
    }

    public void Dispose()
    {
        if (_disposed) return;
        StopAsync().GetAwaiter().GetResult();
        _disposed = true;
    }
}
