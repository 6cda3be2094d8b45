using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ElteVo.UI.Services;

/// <summary>
/// Recolours a BGRA32 cursor pixel block with a cosmetic tint while keeping its original shading.
/// The hotspot and size are untouched.
/// </summary>
internal static class FlCursorTint
{
    /// <summary>
    /// Tints the cursor by replacing its hue/saturation with the colour's while keeping each
    /// pixel's brightness — the darks and lights of the original shading (and its alpha) are
    /// preserved. Because it's a pure colour conversion per pixel, the cursor keeps its exact
    /// shape, size and hotspot. Fully transparent pixels are left as they are.
    /// Returns null if the block is unusable.
    /// </summary>
    public static byte[]? Tint(byte[] bgra, int width, int height, Color color)
    {
        // Null input or a non-positive dimension gives null. The 64-bit product avoids int
        // overflow for large sizes.
        if (bgra is null || width <= 0 || height <= 0)
            return null;
        long byteCount = (long)width * height * 4L;
        // The buffer may be longer than needed. Only the first width*height*4 bytes are read and
        // copied.
        if (bgra.Length < byteCount)
            return null;

        byte[] output = new byte[byteCount];
        // The copy brings alpha and the fully transparent pixels into the output unchanged. Only
        // colour channels of visible pixels are rewritten below.
        System.Buffer.BlockCopy(bgra, 0, output, 0, (int)byteCount);

        for (long i = 0; i < byteCount; i += 4)
        {
            byte a = bgra[i + 3];
            if (a == 0)
                continue;
            // Luminance of the source pixel..
            int src = bgra[i + 2], srcG = bgra[i + 1], srcB = bgra[i];
            // The weights total 256, so >> 8 divides by 256. White (255,255,255) gives 65280 >> 8
            // = 255, and the result stays in 0..255.
            int luminance = (src * 77 + srcG * 150 + srcB * 29) >> 8;
            // ..scaled by the tint colour, so hue/saturation take on the colour's while the
            // original dark/light shading is kept.
            output[i + 2] = (byte)(color.R * luminance / 255);
            output[i + 1] = (byte)(color.G * luminance / 255);
            output[i] = (byte)(color.B * luminance / 255);
        }

        return output;
    }

    /// <summary>
    /// Wraps a BGRA32 pixel block as an Avalonia cursor bitmap at 96 DPI.
    /// </summary>
    public static Bitmap? ToBitmap(byte[] bgra, int width, int height)
    {
        if (bgra is null || width <= 0 || height <= 0)
            return null;
        // The same length and size rules as Tint apply here, so a Tint output is always accepted.
        if (bgra.Length < (long)width * height * 4L)
            return null;

        // The array is pinned so its address stays fixed while the bitmap reads from the pointer.
        GCHandle pinned = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            // The stride is width*4, meaning rows are tightly packed with no padding. The alpha is
            // declared unpremultiplied to match the straight-alpha values produced by Tint.
            return new Bitmap(
                PixelFormat.Bgra8888,
                AlphaFormat.Unpremul,
                pinned.AddrOfPinnedObject(),
                new PixelSize(width, height),
                new Vector(96, 96),
                width * 4);
        }
        catch
        {
            return null;
        }
        finally
        {
            // The bitmap copies the pixel data at construction, so releasing the handle here is safe.
            pinned.Free();
        }
    }
}
