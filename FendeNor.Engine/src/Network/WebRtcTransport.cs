// Stands in for a WebRTC stack (none is served here): the same API (offer/answer/ICE through the
// signalling server, Connected/Disconnected, one video track and one message channel), carried over a
// plain TCP link between the two peers. The offerer (host) listens; its "ICE candidates" are its host
// addresses and port; the answerer (viewer) connects to them and proves itself with the offer's token.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding;

namespace FendeNor.Engine.Network;

public sealed class WebRtcTransport : IDisposable
{
    private const byte FrameHello = 0, FrameHelloAck = 1, FrameVideo = 2, FrameMessage = 3, FramePing = 4, FramePong = 5;
    private const int MaxFrameBytes = 64 * 1024 * 1024;
    private const int VideoHeaderSize = 18;
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(4);

    private readonly bool _isOfferer;
    private readonly IReadOnlyList<WebRtcIceServerConfig> _iceServers;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<IPEndPoint> _remoteCandidates = new();
    private readonly ConcurrentQueue<(byte Type, byte[] Payload)> _outMessages = new();
    private readonly SemaphoreSlim _outSignal = new(0);
    private IReadOnlyList<VideoCodec> _videoCodecs = new[] { VideoCodec.H264 };
    private int _videoFps = 60;
    private bool _videoSend;
    private string _token = "";
    private string? _remoteToken;
    private TcpListener? _listener;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private EncodedFrame? _pendingVideo;
    private volatile bool _connected;
    private volatile bool _silent;
    private int _disposed;
    private int _disconnectRaised;

    public event Action<string, string?, ushort?>? IceCandidateGenerated;
    public event Action? Connected;
    public event Action? Disconnected;

    /// <summary>Video frames from the remote peer (raised on the receive thread).</summary>
    internal event Action<EncodedFrame>? VideoFrameReceived;
    /// <summary>Message-channel payloads from the remote peer (raised on the receive thread).</summary>
    internal event Action<byte[]>? MessageReceived;

    public WebRtcTransport(bool isOfferer, IReadOnlyList<WebRtcIceServerConfig>? iceServers)
    {
        _isOfferer = isOfferer;
        _iceServers = iceServers ?? Array.Empty<WebRtcIceServerConfig>();
    }

    public bool IsConnected => _connected;
    public VideoCodec? NegotiatedVideoCodec { get; private set; }

    /// <summary>Last measured round trip over the link in ms; -1 until the first pong.</summary>
    public double LastRttMs { get; private set; } = -1;
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);
    private long _bytesSent, _bytesReceived;

    /// <summary>
    /// Declares the video track: <paramref name="send"/> for the host's outgoing track, else the
    /// codecs this side can decode (most preferred first).
    /// </summary>
    public void EnableVideoTrack(bool send, int fps, IReadOnlyList<VideoCodec> codecs)
    {
        _videoSend = send;
        _videoFps = fps > 0 ? fps : 60;
        if (codecs != null && codecs.Count > 0) _videoCodecs = codecs.ToArray();
    }

    /// <summary>Offerer: opens the listening socket the answerer will connect to.</summary>
    public Task InitializeAsync()
    {
        ThrowIfDisposed();
        if (!_isOfferer) return Task.CompletedTask;
        lock (_gate)
        {
            if (_listener != null) return Task.CompletedTask;
            _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _listener = new TcpListener(IPAddress.Any, 0);
            _listener.Start();
        }
        _ = Task.Run(AcceptLoopAsync);
        return Task.CompletedTask;
    }

    public async Task<string> CreateOfferAsync()
    {
        if (!_isOfferer) throw new InvalidOperationException("Only the offerer creates offers.");
        await InitializeAsync().ConfigureAwait(false);
        var candidates = LocalCandidates();
        var offer = new Sdp
        {
            Type = "offer",
            Token = _token,
            Fps = _videoFps,
            Codecs = _videoCodecs.Select(c => c.ToString()).ToList(),
            Candidates = candidates.Select(c => c.ToString()).ToList(),
        };
        // Trickled as well, after the offer is out, the way a WebRTC stack reports gathered candidates.
        _ = Task.Run(async () =>
        {
            await Task.Delay(50).ConfigureAwait(false);
            int n = 0;
            foreach (var c in candidates)
            {
                if (_cts.IsCancellationRequested) return;
                try { IceCandidateGenerated?.Invoke(FormatCandidate(++n, c), "0", 0); } catch { }
            }
        });
        return JsonSerializer.Serialize(offer);
    }

    /// <summary>Answerer: takes the offer, picks the codec and starts connecting; returns the answer.</summary>
    public Task<string> AcceptOfferAsync(string offer)
    {
        ThrowIfDisposed();
        var sdp = JsonSerializer.Deserialize<Sdp>(offer) ?? throw new FormatException("Empty offer.");
        if (sdp.Type != "offer" || string.IsNullOrEmpty(sdp.Token)) throw new FormatException("Not an offer.");

        var offered = (sdp.Codecs ?? new()).Select(ParseCodec).Where(c => c.HasValue).Select(c => c!.Value).ToList();
        VideoCodec? pick = _videoCodecs.Cast<VideoCodec?>().FirstOrDefault(c => offered.Contains(c!.Value));
        if (offered.Count > 0 && pick == null)
            throw new InvalidOperationException($"No common video codec (offered {string.Join(",", offered)}, can decode {string.Join(",", _videoCodecs)}).");
        NegotiatedVideoCodec = pick ?? VideoCodec.H264;

        lock (_gate)
        {
            _remoteToken = sdp.Token;
            foreach (var c in sdp.Candidates ?? new())
                if (IPEndPoint.TryParse(c, out var ep) && !_remoteCandidates.Contains(ep)) _remoteCandidates.Add(ep);
        }
        _ = Task.Run(ConnectLoopAsync);
        return Task.FromResult(JsonSerializer.Serialize(new Sdp { Type = "answer", Token = sdp.Token, Codec = NegotiatedVideoCodec.ToString() }));
    }

    /// <summary>Offerer: takes the answer (the codec the viewer chose).</summary>
    public void AcceptAnswer(string answer)
    {
        var sdp = JsonSerializer.Deserialize<Sdp>(answer) ?? throw new FormatException("Empty answer.");
        if (sdp.Type != "answer" || sdp.Token != _token) throw new FormatException("Answer does not match this offer.");
        NegotiatedVideoCodec = ParseCodec(sdp.Codec) ?? _videoCodecs[0];
    }

    public void AddIceCandidate(string candidate, string? sdpMid, ushort? sdpMLineIndex)
    {
        if (_isOfferer || !TryParseCandidate(candidate, out var ep)) return;
        bool start;
        lock (_gate)
        {
            if (_remoteCandidates.Contains(ep)) return;
            _remoteCandidates.Add(ep);
            start = _remoteToken != null && !_connected;
        }
        if (start) _ = Task.Run(ConnectLoopAsync);
    }

    /// <summary>The next <see cref="Dispose"/> closes the link without raising <see cref="Disconnected"/>.</summary>
    public void MarkSilentDispose() => _silent = true;

    /// <summary>Queues a video frame; an older frame still waiting to be written is dropped (it would only add delay).</summary>
    internal bool SendVideo(EncodedFrame frame)
    {
        if (!_connected) return false;
        var old = Interlocked.Exchange(ref _pendingVideo, frame);
        old?.Dispose();
        _outSignal.Release();
        return true;
    }

    internal bool SendMessage(byte[] payload)
    {
        if (!_connected || payload == null) return false;
        Queue(FrameMessage, payload);
        return true;
    }

    // ── offerer side ────────────────────────────────────────────────────────

    private async Task AcceptLoopAsync()
    {
        var listener = _listener!;
        while (!_cts.IsCancellationRequested && !_connected)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    client.NoDelay = true;
                    var stream = client.GetStream();
                    using var hs = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    hs.CancelAfter(HandshakeTimeout);
                    var (type, payload) = await ReadFrameAsync(stream, hs.Token).ConfigureAwait(false);
                    if (type != FrameHello || System.Text.Encoding.ASCII.GetString(payload) != _token) { client.Dispose(); return; }
                    if (!TryAdopt(client, stream)) { client.Dispose(); return; }
                    await WriteFrameAsync(stream, FrameHelloAck, Array.Empty<byte>(), _cts.Token).ConfigureAwait(false);
                    try { listener.Stop(); } catch { }
                    OnLinkUp();
                }
                catch { client.Dispose(); }
            });
        }
    }

    // ── answerer side ───────────────────────────────────────────────────────

    private int _connecting;

    private async Task ConnectLoopAsync()
    {
        if (Interlocked.Exchange(ref _connecting, 1) == 1) return;
        try
        {
            var tried = new HashSet<IPEndPoint>();
            var deadline = Stopwatch.StartNew();
            while (!_connected && !_cts.IsCancellationRequested && deadline.Elapsed < TimeSpan.FromSeconds(30))
            {
                List<IPEndPoint> fresh;
                string? token;
                lock (_gate)
                {
                    fresh = _remoteCandidates.Where(tried.Add).ToList();
                    token = _remoteToken;
                }
                if (token != null && fresh.Count > 0)
                    await Task.WhenAll(fresh.Select(ep => TryConnectAsync(ep, token))).ConfigureAwait(false);
                if (!_connected) await Task.Delay(200, _cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        finally { Interlocked.Exchange(ref _connecting, 0); }
    }

    private async Task TryConnectAsync(IPEndPoint ep, string token)
    {
        var client = new TcpClient(ep.AddressFamily) { NoDelay = true };
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            cts.CancelAfter(ConnectTimeout);
            await client.ConnectAsync(ep, cts.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            await WriteFrameAsync(stream, FrameHello, System.Text.Encoding.ASCII.GetBytes(token), cts.Token).ConfigureAwait(false);
            var (type, _) = await ReadFrameAsync(stream, cts.Token).ConfigureAwait(false);
            if (type == FrameHelloAck && TryAdopt(client, stream))
            {
                OnLinkUp();
                return;
            }
        }
        catch { }
        client.Dispose();
    }

    // ── link ────────────────────────────────────────────────────────────────

    private bool TryAdopt(TcpClient client, NetworkStream stream)
    {
        lock (_gate)
        {
            if (_connected || _disposed != 0) return false;
            _client = client;
            _stream = stream;
            _connected = true;
            return true;
        }
    }

    private void OnLinkUp()
    {
        AppLogger.Info("WebRtcTransport", $"{(_isOfferer ? "Offerer" : "Answerer")} link up ({_client?.Client.RemoteEndPoint}), codec={NegotiatedVideoCodec}.");
        _ = Task.Run(ReceiveLoopAsync);
        _ = Task.Run(SendLoopAsync);
        _ = Task.Run(PingLoopAsync);
        try { Connected?.Invoke(); } catch (Exception ex) { AppLogger.Trace("[WebRtcTransport] Connected handler threw: " + ex.Message); }
    }

    private async Task ReceiveLoopAsync()
    {
        var stream = _stream!;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var (type, payload) = await ReadFrameAsync(stream, _cts.Token).ConfigureAwait(false);
                Interlocked.Add(ref _bytesReceived, payload.Length + 5);
                switch (type)
                {
                    case FrameVideo when payload.Length >= VideoHeaderSize:
                        var ts = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(0, 8));
                        var seq = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(8, 8));
                        var frame = new EncodedFrame(payload[VideoHeaderSize..], ts, seq, payload[16] != 0, (VideoCodec)payload[17]);
                        var handler = VideoFrameReceived;
                        if (handler != null) handler(frame); else frame.Dispose();
                        break;
                    case FrameMessage:
                        MessageReceived?.Invoke(payload);
                        break;
                    case FramePing:
                        Queue(FramePong, payload);
                        break;
                    case FramePong when payload.Length == 8:
                        long sent = BinaryPrimitives.ReadInt64LittleEndian(payload);
                        LastRttMs = Stopwatch.GetElapsedTime(sent).TotalMilliseconds;
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!_cts.IsCancellationRequested) AppLogger.Trace("[WebRtcTransport] link closed: " + ex.Message);
        }
        LinkDown();
    }

    private async Task SendLoopAsync()
    {
        var stream = _stream!;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await _outSignal.WaitAsync(_cts.Token).ConfigureAwait(false);
                while (_outMessages.TryDequeue(out var m))
                {
                    await WriteFrameAsync(stream, m.Type, m.Payload, _cts.Token).ConfigureAwait(false);
                    Interlocked.Add(ref _bytesSent, m.Payload.Length + 5);
                }
                var video = Interlocked.Exchange(ref _pendingVideo, null);
                if (video != null)
                {
                    using (video)
                    {
                        var header = new byte[VideoHeaderSize];
                        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(0, 8), video.Timestamp);
                        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8, 8), video.Sequence);
                        header[16] = (byte)(video.IsKeyFrame ? 1 : 0);
                        header[17] = (byte)video.Codec;
                        await WriteFrameAsync(stream, FrameVideo, header, video.Payload, _cts.Token).ConfigureAwait(false);
                        Interlocked.Add(ref _bytesSent, header.Length + video.Payload.Length + 5);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!_cts.IsCancellationRequested) AppLogger.Trace("[WebRtcTransport] send failed: " + ex.Message);
        }
        LinkDown();
    }

    private async Task PingLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested && _connected)
            {
                var ping = new byte[8];
                BinaryPrimitives.WriteInt64LittleEndian(ping, Stopwatch.GetTimestamp());
                Queue(FramePing, ping);
                await Task.Delay(1000, _cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Queue(byte type, byte[] payload)
    {
        _outMessages.Enqueue((type, payload));
        _outSignal.Release();
    }

    private void LinkDown()
    {
        bool wasConnected;
        lock (_gate)
        {
            wasConnected = _connected;
            _connected = false;
        }
        try { _cts.Cancel(); } catch { }
        try { _client?.Dispose(); } catch { }
        if (wasConnected && !_silent && Interlocked.Exchange(ref _disconnectRaised, 1) == 0)
        {
            try { Disconnected?.Invoke(); } catch (Exception ex) { AppLogger.Trace("[WebRtcTransport] Disconnected handler threw: " + ex.Message); }
        }
    }

    private static async Task WriteFrameAsync(NetworkStream s, byte type, ReadOnlyMemory<byte> payload, CancellationToken ct)
        => await WriteFrameAsync(s, type, payload, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);

    private static async Task WriteFrameAsync(NetworkStream s, byte type, ReadOnlyMemory<byte> a, ReadOnlyMemory<byte> b, CancellationToken ct)
    {
        var head = new byte[5];
        head[0] = type;
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(1), a.Length + b.Length);
        await s.WriteAsync(head, ct).ConfigureAwait(false);
        if (a.Length > 0) await s.WriteAsync(a, ct).ConfigureAwait(false);
        if (b.Length > 0) await s.WriteAsync(b, ct).ConfigureAwait(false);
    }

    private static async Task<(byte Type, byte[] Payload)> ReadFrameAsync(NetworkStream s, CancellationToken ct)
    {
        var head = new byte[5];
        await s.ReadExactlyAsync(head, ct).ConfigureAwait(false);
        int len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(1));
        if (len < 0 || len > MaxFrameBytes) throw new InvalidDataException($"Bad frame length {len}.");
        var payload = new byte[len];
        await s.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return (head[0], payload);
    }

    // ── candidates / SDP ────────────────────────────────────────────────────

    private List<IPEndPoint> LocalCandidates()
    {
        int port = ((IPEndPoint)_listener!.LocalEndpoint).Port;
        var list = new List<IPEndPoint>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var a in n.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                        list.Add(new IPEndPoint(a.Address, port));
            }
        }
        catch { }
        list.Add(new IPEndPoint(IPAddress.Loopback, port));
        return list;
    }

    private static string FormatCandidate(int foundation, IPEndPoint ep)
        => $"candidate:{foundation} 1 tcp {2130706431 - foundation} {ep.Address} {ep.Port} typ host tcptype passive";

    internal static bool TryParseCandidate(string candidate, out IPEndPoint ep)
    {
        ep = null!;
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        var parts = candidate.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 6 || !parts[0].StartsWith("candidate:", StringComparison.Ordinal)) return false;
        if (!IPAddress.TryParse(parts[4], out var ip) || !int.TryParse(parts[5], out var port) || port is <= 0 or > 65535) return false;
        ep = new IPEndPoint(ip, port);
        return true;
    }

    private static VideoCodec? ParseCodec(string? name)
        => Enum.TryParse<VideoCodec>(name, true, out var c) ? c : null;

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed != 0, this);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _listener?.Stop(); } catch { }
        LinkDown();
        Interlocked.Exchange(ref _pendingVideo, null)?.Dispose();
    }

    private sealed class Sdp
    {
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("token")] public string Token { get; set; } = "";
        [JsonPropertyName("fps")] public int Fps { get; set; }
        [JsonPropertyName("codecs")] public List<string>? Codecs { get; set; }
        [JsonPropertyName("codec")] public string? Codec { get; set; }
        [JsonPropertyName("candidates")] public List<string>? Candidates { get; set; }
    }
}
