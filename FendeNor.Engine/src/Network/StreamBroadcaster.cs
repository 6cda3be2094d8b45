using System.Collections.Concurrent;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding;

namespace FendeNor.Engine.Network;

/// <summary>
/// Host side fan-out: one offering <see cref="WebRtcTransport"/> per viewer, the encoded video sent
/// to every linked viewer that wants it, and viewer messages handed up with the viewer's id. No
/// direct UDP lane in this build, so no UDP rendezvous is ever produced.
/// </summary>
public sealed class StreamBroadcaster : IDisposable
{
    private readonly ConcurrentDictionary<string, WebRtcTransport> _transports = new();
    private readonly ConcurrentDictionary<string, bool> _linked = new();      // viewer → wants video
    private VideoCodec _codec = VideoCodec.H264;
    private int _fps = 60;
    private bool _disposed;

    /// <summary>Host UDP rendezvous for a viewer; never raised in this build (no UDP lane).</summary>
    public event Action<string, byte[]>? UdpRendezvousReadyForViewer;

    internal event Action<string>? ViewerLinked;
    internal event Action<string>? ViewerUnlinked;
    internal event Action<string, byte[]>? ViewerMessageReceived;

    public VideoCodec VideoCodec => _codec;
    public int ViewerCount => _linked.Count;
    public IReadOnlyCollection<string> LinkedViewers => _linked.Keys.ToArray();

    /// <summary>Average round trip over the linked viewers, -1 when none is known.</summary>
    public double AverageRttMs
    {
        get
        {
            var rtts = _linked.Keys.Select(v => _transports.TryGetValue(v, out var t) ? t.LastRttMs : -1).Where(r => r >= 0).ToList();
            return rtts.Count > 0 ? rtts.Average() : -1;
        }
    }

    public long BytesSent => _transports.Values.Sum(t => t.BytesSent);

    /// <summary>Sets the video track (rate and codec) offered to viewers from now on.</summary>
    public void EnableRtpVideoTrack(int fps, VideoCodec codec)
    {
        _fps = fps > 0 ? fps : 60;
        _codec = codec;
    }

    /// <summary>A viewer's UDP punch hint; without a UDP lane it is only logged.</summary>
    public void InjectViewerHint(string viewerId, byte[] hint)
        => AppLogger.Trace($"[StreamBroadcaster] UDP hint from {viewerId} ({hint?.Length ?? 0} B) ignored: no direct UDP lane in this build.");

    public WebRtcTransport CreateWebRtcViewerTransport(string viewerId, IReadOnlyList<WebRtcIceServerConfig> iceServers)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var t = new WebRtcTransport(true, iceServers);
        t.EnableVideoTrack(true, _fps, new[] { _codec });
        t.Connected += () =>
        {
            if (!_transports.TryGetValue(viewerId, out var cur) || !ReferenceEquals(cur, t)) return;
            _linked[viewerId] = true;
            AppLogger.Info("StreamBroadcaster", $"Viewer {viewerId} linked ({_linked.Count} watching).");
            try { ViewerLinked?.Invoke(viewerId); } catch (Exception ex) { AppLogger.Trace("[StreamBroadcaster] ViewerLinked handler threw: " + ex.Message); }
        };
        t.Disconnected += () =>
        {
            if (_transports.TryGetValue(viewerId, out var cur) && ReferenceEquals(cur, t)) Unlink(viewerId);
        };
        t.MessageReceived += m =>
        {
            try { ViewerMessageReceived?.Invoke(viewerId, m); }
            catch (Exception ex) { AppLogger.Trace($"[StreamBroadcaster] message from {viewerId} threw: {ex.Message}"); }
        };
        if (_transports.TryGetValue(viewerId, out var old) && !ReferenceEquals(old, t)) Unlink(viewerId);
        _transports[viewerId] = t;
        return t;
    }

    private void Unlink(string viewerId)
    {
        if (!_linked.TryRemove(viewerId, out _)) return;
        AppLogger.Info("StreamBroadcaster", $"Viewer {viewerId} left ({_linked.Count} watching).");
        try { ViewerUnlinked?.Invoke(viewerId); } catch { }
    }

    /// <summary>Whether a viewer gets video (voice/cursor links do not).</summary>
    internal void SetWantsVideo(string viewerId, bool wantsVideo)
    {
        if (_linked.ContainsKey(viewerId)) _linked[viewerId] = wantsVideo;
    }

    /// <summary>Sends one encoded frame to every linked viewer that wants video; returns how many got it.</summary>
    internal int SendVideo(EncodedFrame frame)
    {
        int n = 0;
        foreach (var (viewerId, wants) in _linked)
        {
            if (!wants || !_transports.TryGetValue(viewerId, out var t)) continue;
            // Each link owns its copy of the frame object; the payload bytes are shared, read-only.
            if (t.SendVideo(new EncodedFrame(frame.Payload, frame.Timestamp, frame.Sequence, frame.IsKeyFrame, frame.Codec))) n++;
        }
        return n;
    }

    internal bool SendTo(string viewerId, byte[] message)
        => _linked.ContainsKey(viewerId) && _transports.TryGetValue(viewerId, out var t) && t.SendMessage(message);

    internal void Broadcast(byte[] message, string? exceptViewerId = null)
    {
        foreach (var viewerId in _linked.Keys)
            if (viewerId != exceptViewerId) SendTo(viewerId, message);
    }

    /// <summary>Sends one session quick-chat line to every linked viewer.</summary>
    public void BroadcastChat(string from, string text) => Broadcast(StreamMessages.BuildChat(from, text));

    /// <summary>Closes one viewer's link (kick / left the session).</summary>
    internal void DropViewer(string viewerId)
    {
        if (_transports.TryRemove(viewerId, out var t))
        {
            Unlink(viewerId);
            try { t.Dispose(); } catch { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var id in _transports.Keys.ToList()) DropViewer(id);
    }
}
