namespace FendeNor.Engine.Encoding;

/// <summary>One decoded BGRA frame ready to present.</summary>
public sealed class DecodedFrame : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Pixels { get; private set; }
    public long Timestamp { get; }

    public DecodedFrame(int width, int height, int stride, byte[] pixels, long timestamp)
    {
        Width = width;
        Height = height;
        Stride = stride;
        Pixels = pixels;
        Timestamp = timestamp;
    }

    public void Dispose() => Pixels = Array.Empty<byte>();
}
