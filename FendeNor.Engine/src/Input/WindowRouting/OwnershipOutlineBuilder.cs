namespace FendeNor.Engine.Input.WindowRouting;

/// <summary>Colours of viewer cursors and of the window-ownership outlines drawn in them.</summary>
public static class OwnershipOutlineBuilder
{
    /// <summary>The viewer cursor palette (indices 0..8), 0xAARRGGBB, same order as the viewer's swatches.</summary>
    private static readonly uint[] Palette =
    {
        0xFFFFFFFF, 0xFFFF5252, 0xFF69F0AE, 0xFF52C4FF, 0xFFFFEA52,
        0xFFEA80FC, 0xFF52FFD0, 0xFFFFAB52, 0xFFBB86FC,
    };

    public static int PaletteSize => Palette.Length;

    /// <summary>Colour for a palette index; an index past the palette takes the last entry.</summary>
    public static uint ArgbForColorIndex(byte colorIndex) => Palette[Math.Min(colorIndex, Palette.Length - 1)];
}
