using System.Buffers.Binary;

namespace FendeNor.Engine.Encoding;

/// <summary>
/// Wire format of the raw-video fallback (no codec library on the machine): each encoded frame is one
/// uncompressed picture, either NV12 (4:2:0, 1.5 bytes a pixel, BT.601 limited range) or, with chroma
/// 4:4:4, plain BGRA. Layout: "RVF1", format byte (0 NV12, 1 BGRA), 3 zero bytes, int32 width, int32
/// height (little-endian), then the planes. Every frame stands alone, so every frame is a key frame.
/// </summary>
internal static class RawVideoFormat
{
    public const int HeaderSize = 16;
    public const byte FormatNv12 = 0;
    public const byte FormatBgra = 1;

    public static int PayloadSize(byte format, int width, int height)
        => HeaderSize + (format == FormatBgra
            ? width * height * 4
            : width * height + ((width + 1) / 2) * ((height + 1) / 2) * 2);

    public static byte[] Encode(CapturedFrame frame, bool bgra)
    {
        int w = frame.Width, h = frame.Height;
        byte format = bgra ? FormatBgra : FormatNv12;
        var payload = new byte[PayloadSize(format, w, h)];
        payload[0] = (byte)'R'; payload[1] = (byte)'V'; payload[2] = (byte)'F'; payload[3] = (byte)'1';
        payload[4] = format;
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(8, 4), w);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(12, 4), h);

        var src = frame.Data;
        if (bgra)
        {
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(src, y * frame.Stride, payload, HeaderSize + y * w * 4, w * 4);
            return payload;
        }

        int yPlane = HeaderSize;
        int uvPlane = HeaderSize + w * h;
        int cw = (w + 1) / 2, ch = (h + 1) / 2;
        for (int y = 0; y < h; y++)
        {
            int row = y * frame.Stride;
            int yRow = yPlane + y * w;
            for (int x = 0; x < w; x++)
            {
                int o = row + x * 4;
                int b = src[o], g = src[o + 1], r = src[o + 2];
                payload[yRow + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
            }
        }
        for (int cy = 0; cy < ch; cy++)
        {
            int y0 = cy * 2, y1 = Math.Min(y0 + 1, h - 1);
            for (int cx = 0; cx < cw; cx++)
            {
                int x0 = cx * 2, x1 = Math.Min(x0 + 1, w - 1);
                // 2x2 block average (edge pixels repeat on odd sizes).
                int r = 0, g = 0, b = 0;
                Accumulate(src, y0 * frame.Stride + x0 * 4, ref r, ref g, ref b);
                Accumulate(src, y0 * frame.Stride + x1 * 4, ref r, ref g, ref b);
                Accumulate(src, y1 * frame.Stride + x0 * 4, ref r, ref g, ref b);
                Accumulate(src, y1 * frame.Stride + x1 * 4, ref r, ref g, ref b);
                r = (r + 2) >> 2; g = (g + 2) >> 2; b = (b + 2) >> 2;
                int at = uvPlane + (cy * cw + cx) * 2;
                payload[at]     = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                payload[at + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        }
        return payload;
    }

    private static void Accumulate(byte[] src, int o, ref int r, ref int g, ref int b)
    {
        b += src[o]; g += src[o + 1]; r += src[o + 2];
    }

    /// <summary>Decodes a raw payload to tightly packed BGRA; false when it is not a whole raw frame.</summary>
    public static bool TryDecode(byte[] payload, out int width, out int height, out byte[] bgra)
    {
        width = height = 0;
        bgra = Array.Empty<byte>();
        if (payload == null || payload.Length < HeaderSize) return false;
        if (payload[0] != 'R' || payload[1] != 'V' || payload[2] != 'F' || payload[3] != '1') return false;
        byte format = payload[4];
        if (format > FormatBgra) return false;
        int w = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8, 4));
        int h = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(12, 4));
        if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
        if (payload.Length < PayloadSize(format, w, h)) return false;

        var dst = new byte[w * h * 4];
        if (format == FormatBgra)
        {
            Buffer.BlockCopy(payload, HeaderSize, dst, 0, dst.Length);
        }
        else
        {
            int uvPlane = HeaderSize + w * h;
            int cw = (w + 1) / 2;
            for (int y = 0; y < h; y++)
            {
                int yRow = HeaderSize + y * w;
                int uvRow = uvPlane + (y / 2) * cw * 2;
                int dRow = y * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int c = payload[yRow + x] - 16;
                    int at = uvRow + (x / 2) * 2;
                    int d = payload[at] - 128;
                    int e = payload[at + 1] - 128;
                    int o = dRow + x * 4;
                    dst[o]     = Clip((298 * c + 516 * d + 128) >> 8);
                    dst[o + 1] = Clip((298 * c - 100 * d - 208 * e + 128) >> 8);
                    dst[o + 2] = Clip((298 * c + 409 * e + 128) >> 8);
                    dst[o + 3] = 255;
                }
            }
        }
        width = w;
        height = h;
        bgra = dst;
        return true;
    }

    private static byte Clip(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}
