using System.Threading.Channels;

namespace FendeNor.Engine.Encoding;

/// <summary>
/// Software fallback encoder: sends each frame uncompressed in the <see cref="RawVideoFormat"/> layout
/// (NV12, or BGRA when chroma 4:4:4 is asked for). Encoding runs on the caller's thread; the output
/// channel keeps the newest few frames and drops the oldest when the reader falls behind.
/// </summary>
internal sealed class RawVideoEncoder : IVideoEncoder
{
    private const int OutputCapacity = 4;

    private readonly Channel<EncodedFrame> _out;
    private readonly bool _bgra;
    private readonly object _gate = new();
    private ulong _sequence;
    private bool _disposed;

    public RawVideoEncoder(VideoCodec codec, bool chroma444)
    {
        Codec = codec;
        _bgra = chroma444;
        BackendName = chroma444 ? "Raw BGRA (software)" : "Raw NV12 (software)";
        _out = Channel.CreateBounded<EncodedFrame>(
            new BoundedChannelOptions(OutputCapacity) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = false },
            dropped => dropped.Dispose());
    }

    public string BackendName { get; }
    public bool IsAvailable => !_disposed;
    public VideoCodec Codec { get; }
    public string? LastError { get; private set; }
    public ChannelReader<EncodedFrame> EncodedFramesChannel => _out.Reader;

    public bool TryEnqueueFrame(CapturedFrame frame)
    {
        if (_disposed || frame == null) return false;
        if (frame.Width <= 0 || frame.Height <= 0 || frame.Stride < frame.Width * 4
            || frame.Data.Length < (frame.Height - 1) * frame.Stride + frame.Width * 4)
        {
            LastError = $"Frame rejected: {frame.Width}x{frame.Height} stride {frame.Stride}, {frame.Data.Length} bytes.";
            return false;
        }

        byte[] payload;
        try { payload = RawVideoFormat.Encode(frame, _bgra); }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }

        lock (_gate)
        {
            if (_disposed) return false;
            var encoded = new EncodedFrame(payload, frame.Timestamp, ++_sequence, isKeyFrame: true, Codec);
            return _out.Writer.TryWrite(encoded);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _out.Writer.TryComplete();
        }
        while (_out.Reader.TryRead(out var left)) left.Dispose();
    }
}
