namespace FendeNor.Engine.Encoding;

/// <summary>One captured BGRA frame (4 bytes a pixel, rows <see cref="Stride"/> bytes apart).</summary>
public sealed class CapturedFrame : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    /// <summary>BGRA pixels; valid bytes are the first <see cref="Length"/>.</summary>
    public byte[] Data { get; private set; }
    public int Length { get; }
    /// <summary>Capture time in <see cref="System.Diagnostics.Stopwatch"/> ticks.</summary>
    public long Timestamp { get; }

    public CapturedFrame(int width, int height, int stride, byte[] bgra, int length, long timestamp)
    {
        Width = width;
        Height = height;
        Stride = stride;
        Data = bgra;
        Length = length;
        Timestamp = timestamp;
    }

    public void Dispose() => Data = Array.Empty<byte>();
}
