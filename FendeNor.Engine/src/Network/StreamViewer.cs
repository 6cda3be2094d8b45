using System.Buffers.Binary;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Encoding;

namespace FendeNor.Engine.Network;

/// <summary>
/// The viewer's network endpoint on one host link: receives video and host messages, and sends
/// voice, input, cursor colour, annotations, files and MIDI back over the message channel. The
/// direct UDP lane is not part of this build, so video always rides the WebRTC carrier.
/// </summary>
public sealed class StreamViewer : IDisposable
{
    private readonly object _gate = new();
    private byte _voiceSeq;
    private byte[]? _lastVoice;
    private int _nextTransferId;
    private bool _disposed;

    public StreamViewer(WebRtcTransport transport)
    {
        WebRtcTransport = transport ?? throw new ArgumentNullException(nameof(transport));
        transport.VideoFrameReceived += OnVideo;
        transport.MessageReceived += OnMessage;
    }

    public WebRtcTransport? WebRtcTransport { get; }

    /// <summary>Always false: no direct UDP lane in this build.</summary>
    public bool IsDirectUdpVideoActive => false;

    public double LastRttMs => WebRtcTransport?.LastRttMs ?? -1;

    /// <summary>Host-side stage times of the latest frames (ms), -1 until the host reports them.</summary>
    public int HostCaptureMs { get; private set; } = -1;
    public int HostEncodeMs { get; private set; } = -1;
    public int HostBufferMs { get; private set; } = -1;

    public long VideoBytesReceived => Interlocked.Read(ref _videoBytes);
    public long VideoFramesCompleted => Interlocked.Read(ref _videoFrames);
    /// <summary>Frames lost on the UDP lane; always 0 here (the TCP carrier does not lose frames).</summary>
    public long UdpVideoLostFrames => 0;
    public long VoiceFramesDropped => Interlocked.Read(ref _voiceDropped);
    private long _videoBytes, _videoFrames, _voiceDropped;

    /// <summary>Encoded video frames from the host (receive thread). The handler owns the frame.</summary>
    public event Action<EncodedFrame>? VideoFrameReceived;
    /// <summary>Which cursor colours are taken (bit per palette index).</summary>
    public event Action<ushort>? CursorColorRosterReceived;
    /// <summary>The colour the host gave this viewer.</summary>
    public event Action<byte>? CursorColorAssigned;
    /// <summary>Raised with the viewer's UDP hint for the host; never raised in this build (no UDP lane).</summary>
    public event Action<byte[]>? UdpHintReady;
    /// <summary>ACK of a file sent with <see cref="SendAudioFile"/>: transfer id, status, message.</summary>
    public event Action<int, FileTransferProtocol.AckStatus, string>? AudioFileAckReceived;
    /// <summary>Whether a DAW window is open on the host (false: show "the host's DAW is not open").</summary>
    public event Action<bool>? HostDawOpenChanged;
    /// <summary>The host took the mouse back: viewer input is paused for the hold ms, then the countdown ms.</summary>
    public event Action<int, int>? HostCooldownStarted;
    /// <summary>Voice from the host or another viewer: speaker id, Opus packet, frame ms, sequence.</summary>
    public event Action<string, byte[], int, byte>? VoiceReceived;
    /// <summary>Another viewer's annotation stroke, relayed by the host.</summary>
    public event Action<AnnotationProtocol.Stroke>? AnnotationStrokeReceived;
    /// <summary>Another viewer switched annotation mode (viewer id, on).</summary>
    public event Action<string, bool>? AnnotationModeReceived;
    /// <summary>A session quick-chat line from the host: sender name, text.</summary>
    public event Action<string, string>? ChatReceived;
    /// <summary>Other host messages (for the service layer).</summary>
    internal event Action<byte[]>? HostMessageReceived;

    /// <summary>The host's UDP rendezvous. Without a UDP lane the blob is only logged.</summary>
    public void InjectUdpRendezvous(byte[] rendezvous)
        => AppLogger.Trace($"[StreamViewer] UDP rendezvous ({rendezvous?.Length ?? 0} B) ignored: no direct UDP lane in this build.");

    /// <summary>Tells the host this viewer's name and whether it wants video.</summary>
    internal void SendHello(string username, bool cursorOnly)
    {
        var name = System.Text.Encoding.UTF8.GetBytes(username ?? "");
        var m = new byte[2 + name.Length];
        m[0] = StreamMessages.ViewerHello;
        m[1] = (byte)(cursorOnly ? 1 : 0);
        name.CopyTo(m, 2);
        Send(m);
    }

    public Task SendVoiceAsync(byte[] opus, int frameMs)
    {
        if (opus == null || opus.Length == 0) return Task.CompletedTask;
        byte[] msg;
        lock (_gate)
        {
            msg = StreamMessages.BuildVoice(opus, frameMs, _voiceSeq++, _lastVoice);
            _lastVoice = opus;
        }
        Send(msg);
        return Task.CompletedTask;
    }

    /// <summary>A captured voice frame was dropped before sending: skip its sequence number so the host conceals the gap.</summary>
    public void NoteVoiceFrameDropped()
    {
        lock (_gate)
        {
            _voiceSeq++;
            _lastVoice = null;
        }
        Interlocked.Increment(ref _voiceDropped);
    }

    public Task SendControllerLayoutAsync(string json, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Send(StreamMessages.Text(StreamMessages.ControllerLayout, json));
        return Task.CompletedTask;
    }

    public void SendCursorColor(byte colorIndex) => Send(new[] { StreamMessages.CursorColor, colorIndex });

    /// <summary>Pointer position as 0..1 of the video.</summary>
    public void SendPointerMove(float nx, float ny) => Send(StreamMessages.BuildPointer(StreamMessages.PointerMove, nx, ny));

    /// <summary>Button 0 left, 1 right, 2 middle.</summary>
    public void SendPointerButton(byte button, bool down, float nx, float ny)
        => Send(StreamMessages.BuildPointer(StreamMessages.PointerButton, nx, ny, button, (byte)(down ? 1 : 0)));

    public void SendPointerWheel(short delta, float nx, float ny)
        => Send(StreamMessages.BuildPointer(StreamMessages.PointerWheel, nx, ny, delta: delta));

    public void SendKey(ushort keyCode, bool down)
    {
        var m = new byte[4];
        m[0] = StreamMessages.Key;
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(1), keyCode);
        m[3] = (byte)(down ? 1 : 0);
        Send(m);
    }

    public void SendMidi(byte status, byte data1, byte data2) => Send(new[] { StreamMessages.Midi, status, data1, data2 });

    public void SendAnnotationStroke(string viewerId, uint strokeId, AnnotationProtocol.Tool tool, AnnotationProtocol.Phase phase,
        byte colorIndex, (float X, float Y)[] points)
    {
        // Long runs go out in packets of at most 64 points, each carrying the stroke phase.
        int offset = 0;
        do
        {
            int count = Math.Min(AnnotationProtocol.MaxPointsPerPacket, (points?.Length ?? 0) - offset);
            Send(AnnotationProtocol.BuildStrokePacket(viewerId, strokeId, tool, phase, colorIndex, points!, offset, count));
            offset += count;
        } while (points != null && offset < points.Length);
    }

    public void SendAnnotationMode(string viewerId, bool annotating) => Send(AnnotationProtocol.BuildModePacket(viewerId, annotating));

    /// <summary>Sends a dropped audio/MIDI file to the host; the answer arrives through <see cref="AudioFileAckReceived"/>.</summary>
    public int SendAudioFile(string filename, byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0 || bytes.Length > FileTransferProtocol.MaxFileBytes)
            throw new ArgumentException($"File must be 1 byte to {FileTransferProtocol.MaxFileBytes / (1024 * 1024)} MB.", nameof(bytes));
        int id = Interlocked.Increment(ref _nextTransferId);
        Send(FileTransferProtocol.BuildOfferPacket(id, filename, bytes.Length));
        foreach (var chunk in FileTransferProtocol.BuildChunkPackets(id, bytes)) Send(chunk);
        return id;
    }

    public void SetIntraRefreshPreference(bool enabled) => Send(new[] { StreamMessages.IntraRefresh, (byte)(enabled ? 1 : 0) });

    private void Send(byte[] message)
    {
        if (_disposed) return;
        WebRtcTransport?.SendMessage(message);
    }

    private void OnVideo(EncodedFrame frame)
    {
        Interlocked.Add(ref _videoBytes, frame.Payload.Length);
        Interlocked.Increment(ref _videoFrames);
        var handler = VideoFrameReceived;
        if (handler != null) handler(frame); else frame.Dispose();
    }

    private void OnMessage(byte[] m)
    {
        if (m.Length == 0) return;
        try
        {
            switch (m[0])
            {
                case StreamMessages.HostStats when m.Length >= 7:
                    HostCaptureMs = BinaryPrimitives.ReadInt16LittleEndian(m.AsSpan(1));
                    HostEncodeMs = BinaryPrimitives.ReadInt16LittleEndian(m.AsSpan(3));
                    HostBufferMs = BinaryPrimitives.ReadInt16LittleEndian(m.AsSpan(5));
                    break;
                case StreamMessages.CursorColorRoster when m.Length >= 3:
                    CursorColorRosterReceived?.Invoke(BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(1)));
                    break;
                case StreamMessages.SpeakerVoice:
                    if (StreamMessages.TryReadSpeakerVoice(m, out var speaker, out var packet, out var ms, out var vseq))
                        VoiceReceived?.Invoke(speaker, packet, ms, vseq);
                    break;
                case StreamMessages.DawState when m.Length >= 2:
                    HostDawOpenChanged?.Invoke(m[1] != 0);
                    break;
                case StreamMessages.HostCooldown when m.Length >= 5:
                    HostCooldownStarted?.Invoke(BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(1)), BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(3)));
                    break;
                case StreamMessages.CursorColorAssigned when m.Length >= 2:
                    CursorColorAssigned?.Invoke(m[1]);
                    break;
                case StreamMessages.Chat:
                    if (StreamMessages.TryReadChat(m, out var from, out var chat)) ChatReceived?.Invoke(from, chat);
                    break;
                case AnnotationProtocol.StrokePacket:
                    if (AnnotationProtocol.TryReadStroke(m, m.Length, out var stroke)) AnnotationStrokeReceived?.Invoke(stroke);
                    break;
                case AnnotationProtocol.ModePacket:
                    if (AnnotationProtocol.TryReadMode(m, m.Length, out var who, out var on)) AnnotationModeReceived?.Invoke(who, on);
                    break;
                case FileTransferProtocol.AckPacket:
                    if (FileTransferProtocol.TryReadAck(m, m.Length, out var id, out var status, out var text))
                        AudioFileAckReceived?.Invoke(id, status, text);
                    break;
                default:
                    HostMessageReceived?.Invoke(m);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamViewer] host message {m[0]} handler threw: {ex.Message}");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (WebRtcTransport != null)
        {
            WebRtcTransport.VideoFrameReceived -= OnVideo;
            WebRtcTransport.MessageReceived -= OnMessage;
        }
    }
}
