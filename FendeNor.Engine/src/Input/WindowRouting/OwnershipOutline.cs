namespace FendeNor.Engine.Input.WindowRouting;

/// <summary>
/// One viewer's owned DAW window, expressed as a rectangle on the shared
/// capture plane, for the viewer's "which DAW window is mine" outline and
/// label overlay. Display-only data: it is computed host-side and never used
/// to route input.
/// </summary>
public readonly struct OwnershipOutline
{
    /// <summary>Which DawWindow this rectangle is for.</summary>
    public string WindowId { get; init; }

    /// <summary>The owning viewer's id, for the overlay's snapshot messages only -
    /// never used to route input.</summary>
    public string ViewerId { get; init; }

    /// <summary>That viewer's display name, for the overlay's label.</summary>
    public string Username { get; init; }

    /// <summary>Native hWnd of the window, for diagnostics/logging only.</summary>
    public nint Hwnd { get; init; }

    /// <summary>The window rectangle in the capture plane's own pixel space
    /// (not normalized).</summary>
    public int Left   { get; init; }
    /// <summary>
    /// Top and Height share Left's pixel space, so Top + Height is the bottom edge in capture-plane
    /// pixels.
    /// </summary>
    public int Top    { get; init; }
    public int Width  { get; init; }
    public int Height { get; init; }

    /// <summary>The same rectangle as 0..1 fractions of the capture plane's
    /// size - what the viewer's overlay positions itself against.</summary>
    public float NormX { get; init; }
    /// <summary>
    /// Each Norm value is the pixel value divided by the capture plane's size on that axis, so on a
    /// 1920-wide plane Left 960 and Width 480 give NormX 0.5 and NormW 0.25.
    /// </summary>
    public float NormY { get; init; }
    public float NormW { get; init; }
    /// <summary>
    /// Windows partly off the captured area can have Norm values below 0 or above 1, and
    /// IntersectsCapture reads only these normalized fields, not the pixel ones.
    /// </summary>
    public float NormH { get; init; }

    /// <summary>Outline color, ARGB 0xAARRGGBB.</summary>
    public uint Argb { get; init; }

    /// <summary>Palette index used for <see cref="Argb"/>.</summary>
    public byte ColorIndex { get; init; }

    /// <summary>True if this window's rectangle intersects the capture
    /// plane at all - windows entirely off the captured area have nothing on
    /// screen to outline and should not be drawn.</summary>
    public bool IntersectsCapture =>
        NormX < 1f && NormY < 1f && NormX + NormW > 0f && NormY + NormH > 0f;
}
