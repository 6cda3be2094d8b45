using System.Threading.Channels;

namespace FendeNor.Engine.Encoding;

/// <summary>Decoder of the raw-video fallback (<see cref="RawVideoFormat"/>): NV12 or BGRA frames to BGRA.</summary>
internal sealed class RawVideoDecoder : IVideoDecoder
{
    private const int OutputCapacity = 4;

    private readonly Channel<DecodedFrame> _out;
    private readonly object _gate = new();
    private bool _disposed;

    public RawVideoDecoder()
    {
        _out = Channel.CreateBounded<DecodedFrame>(
            new BoundedChannelOptions(OutputCapacity) { FullMode = BoundedChannelFullMode.DropOldest },
            dropped => dropped.Dispose());
    }

    public string BackendName => "Raw NV12 (software)";
    public bool IsAvailable => !_disposed;
    public string? LastError { get; private set; }
    public ChannelReader<DecodedFrame> DecodedFramesChannel => _out.Reader;

    /// <summary>Each raw frame carries its own size, so the hint is only kept for diagnostics.</summary>
    public int ExpectedWidth { get; private set; }
    public int ExpectedHeight { get; private set; }

    public void SetExpectedDimensions(int width, int height)
    {
        ExpectedWidth = width;
        ExpectedHeight = height;
    }

    public bool TryEnqueue(EncodedFrame frame)
    {
        if (frame == null) return false;
        try
        {
            if (_disposed) return false;
            if (!RawVideoFormat.TryDecode(frame.Payload, out var w, out var h, out var bgra))
            {
                LastError = $"Frame #{frame.Sequence} is not a raw video frame ({frame.Payload.Length} bytes); no {frame.Codec} decoder on this machine.";
                return false;
            }
            lock (_gate)
            {
                if (_disposed) return false;
                return _out.Writer.TryWrite(new DecodedFrame(w, h, w * 4, bgra, frame.Timestamp));
            }
        }
        finally
        {
            frame.Dispose();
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
