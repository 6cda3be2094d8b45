namespace FendeNor.Engine.Encoding.ZeroCopy;

/// <summary>A decoded NV12 picture left on the GPU, handed over as a shared texture handle.</summary>
public readonly struct SharedGpuNv12Frame
{
    public IntPtr SharedHandle { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}
