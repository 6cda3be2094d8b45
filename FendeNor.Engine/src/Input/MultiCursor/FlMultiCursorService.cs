namespace FendeNor.Engine.Input.MultiCursor;

/// <summary>
/// Per-viewer cursors inside FL Studio. Needs FL Studio's Windows window hooks, so it is not active
/// on other systems; only the shape type is shared with the host overlay.
/// </summary>
public static class FlMultiCursorService
{
    /// <summary>True where the multi-cursor backend can run (Windows only).</summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>A cursor image: BGRA pixels with its hot spot.</summary>
    public sealed class CursorShape
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public int HotX { get; init; }
        public int HotY { get; init; }
        public byte[] Bgra { get; init; } = Array.Empty<byte>();
    }
}
