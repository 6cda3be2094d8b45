using System.Diagnostics;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Network;

namespace FendeNor.Engine.Services;

/// <summary>
/// Viewer side of a stream: owns the <see cref="StreamViewer"/> on the connected carrier and the
/// video decoder, and hands decoded BGRA frames to the window through <see cref="FrameDecoded"/>.
/// </summary>
public sealed class StreamViewerService : IDisposable
{
    private readonly WebRtcTransport _transport;
    private readonly CancellationTokenSource _cts = new();
    private IVideoDecoder? _decoder;
    private string _username = "";
    private bool _cursorOnly;
    private bool _connected;
    private bool _disposed;

    private StreamViewerService(WebRtcTransport transport)
    {
        _transport = transport;
        Viewer = new StreamViewer(transport);
        _transport.Disconnected += OnTransportDisconnected;
    }

    public static Task<StreamViewerService> CreateWebRtcAsync(WebRtcTransport transport, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new StreamViewerService(transport));
    }

    public StreamViewer Viewer { get; }

    public event Action<string>? StatusChanged;
    /// <summary>Decoded frames (decode thread). The handler owns the frame and must dispose it.</summary>
    public event Action<DecodedFrame>? FrameDecoded;
    /// <summary>The link to the host closed.</summary>
    public event Action? Disconnected;

    public long VideoBytesReceived => Viewer.VideoBytesReceived;
    /// <summary>Host audio bytes received; no host audio reaches viewers in this build, so it stays 0.</summary>
    public long AudioWireBytesReceived => 0;
    public string VideoDecoderBackend => _decoder?.BackendName ?? "";
    /// <summary>True while video arrives as uncompressed raw frames (the software fallback).</summary>
    public bool IsRawVideoFallbackActive => _decoder is RawVideoDecoder;
    /// <summary>Time the latest frame spent in the decoder, in ms (-1 before the first frame).</summary>
    public long LastDecodeMs { get; private set; } = -1;
    public long FramesDecoded => Interlocked.Read(ref _framesDecoded);
    private long _framesDecoded;

    public Task ConnectAsync(CancellationToken ct) => ConnectAsync(false, false, ct);

    /// <param name="udpOnly">Asks for the direct UDP lane; there is none in this build, so the carrier link is used.</param>
    /// <param name="cursorOnly">Voice/cursor link only: no video is decoded and the host sends none.</param>
    public async Task ConnectAsync(bool udpOnly, bool cursorOnly, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (udpOnly) AppLogger.Trace("[StreamViewerService] UDP-only requested; no UDP lane in this build, using the carrier link.");
        _cursorOnly = cursorOnly;

        var sw = Stopwatch.StartNew();
        while (!_transport.IsConnected)
        {
            if (sw.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException("The link to the host did not come up within 15 s.");
            await Task.Delay(100, ct).ConfigureAwait(false);
        }

        if (!cursorOnly)
        {
            var codec = _transport.NegotiatedVideoCodec ?? VideoCodec.H264;
            _decoder = VideoDecoderFactory.Create(0, 0, codec, EncoderPreference.Auto);
            if (!_decoder.IsAvailable) throw new InvalidOperationException($"No video decoder: {_decoder.LastError}");
            StreamDiagnostics.DecoderReason = $"{_decoder.BackendName} for {VideoCodecNames.Display(codec)}.";
            Viewer.VideoFrameReceived += OnVideoFrame;
            _ = Task.Run(() => DrainDecodedAsync(_decoder, _cts.Token));
        }

        _connected = true;
        Viewer.SendHello(_username, cursorOnly);
        StatusChanged?.Invoke(cursorOnly ? "Voice link connected." : "Connected - waiting for video...");
    }

    /// <summary>The name the host shows for this viewer (sent at once when connected, else at connect).</summary>
    public void SetViewerIdentity(string username)
    {
        _username = username ?? "";
        if (_connected) Viewer.SendHello(_username, _cursorOnly);
    }

    public void SetIntraRefreshPreference(bool enabled) => Viewer.SetIntraRefreshPreference(enabled);

    private void OnVideoFrame(EncodedFrame frame)
    {
        var decoder = _decoder;
        if (decoder == null) { frame.Dispose(); return; }
        var t0 = Stopwatch.GetTimestamp();
        if (decoder.TryEnqueue(frame))
            LastDecodeMs = (long)Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        else if (decoder.LastError != null)
            StreamDiagnostics.DecoderReason = decoder.LastError;
    }

    private async Task DrainDecodedAsync(IVideoDecoder decoder, CancellationToken ct)
    {
        bool first = true;
        try
        {
            var reader = decoder.DecodedFramesChannel;
            while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (reader.TryRead(out var frame))
                {
                    Interlocked.Increment(ref _framesDecoded);
                    if (first)
                    {
                        first = false;
                        StatusChanged?.Invoke($"Receiving video {frame.Width}x{frame.Height}.");
                    }
                    var handler = FrameDecoded;
                    if (handler == null) { frame.Dispose(); continue; }
                    try { handler(frame); }
                    catch (Exception ex) { AppLogger.Trace("[StreamViewerService] FrameDecoded handler threw: " + ex.Message); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void OnTransportDisconnected()
    {
        StatusChanged?.Invoke("Disconnected from host.");
        try { Disconnected?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _transport.Disconnected -= OnTransportDisconnected;
        Viewer.VideoFrameReceived -= OnVideoFrame;
        try { _cts.Cancel(); } catch { }
        Viewer.Dispose();
        try { _decoder?.Dispose(); } catch { }
    }
}
