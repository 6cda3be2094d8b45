/*
 * Encodes and decodes two fixed-layout binary packets for shared annotation. Stroke packets carry
 * up to 64 points, and mode packets set whether a viewer is annotating. Both packets start with a
 * type byte followed by an 8-byte ASCII viewer id, padded with zeros. The builders clamp or empty
 * bad input instead of throwing. The readers return false on short, out-of-range or non-finite
 * data, and all multi-byte fields are little-endian.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace FendeNor.Engine.Network;

public static class AnnotationProtocol
{
    internal const byte StrokePacket = 78;
    internal const byte ModePacket   = 79;

    internal const int ViewerIdBytes = 8;
    /// <summary>
    /// Header layout is the type byte, the viewer id at 1..8, the stroke id at 9..12, then tool,
    /// phase, color index and point count at 13..16. Points start at byte 17, 8 bytes each.
    /// </summary>
    internal const int StrokeHeaderSize = 17;
    internal const int ModePacketSize   = 10;
    internal const int MaxPointsPerPacket = 64;

    public enum Phase : byte { Begin = 0, Move = 1, End = 2 }
    /// <summary>Wire values 0..3: pen, laser trail, laser dot, eraser.</summary>
    public enum Tool  : byte { Pen = 0, LaserLine = 1, LaserDot = 2, Eraser = 3 }

    internal static byte[] BuildStrokePacket(
        string viewerId, uint strokeId, Tool tool, Phase phase, byte colorIndex,
        (float X, float Y)[] points, int offset, int count)
    {
        count = Math.Clamp(count, 0, MaxPointsPerPacket);
        // An invalid slice yields a header-only packet with count 0 instead of an exception; e.g.
        // offset 60 with count 10 on a 64-point array gives 0 points.
        if (points == null || offset < 0 || offset + count > points.Length) count = 0;

        // A full packet of 64 points is 17 + 64 * 8 = 529 bytes.
        var packet = new byte[StrokeHeaderSize + count * 8];
        packet[0] = StrokePacket;
        WriteViewerId(packet.AsSpan(1, ViewerIdBytes), viewerId);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(9, 4), strokeId);
        packet[13] = (byte)tool;
        packet[14] = (byte)phase;
        packet[15] = colorIndex;
        packet[16] = (byte)count;

        for (var i = 0; i < count; i++)
        {
            var at = StrokeHeaderSize + i * 8;
            BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(at, 4),     points[offset + i].X);
            BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(at + 4, 4), points[offset + i].Y);
        }

        return packet;
    }

    internal static byte[] BuildModePacket(string viewerId, bool annotating)
    {
        var packet = new byte[ModePacketSize];
        packet[0] = ModePacket;
        WriteViewerId(packet.AsSpan(1, ViewerIdBytes), viewerId);
        packet[9] = (byte)(annotating ? 1 : 0);
        return packet;
    }

    internal static bool TryReadStroke(byte[] buffer, int length, out Stroke stroke)
    {
        stroke = null;
        if (buffer == null || length < StrokeHeaderSize) return false;

        // The count byte can hold up to 255, so counts above what BuildStrokePacket writes are
        // rejected next.
        var count = buffer[16];
        if (count > MaxPointsPerPacket) return false;
        if (length < StrokeHeaderSize + count * 8) return false;

        var tool  = buffer[13];
        var phase = buffer[14];
        if (tool > (byte)Tool.Eraser || phase > (byte)Phase.End) return false;

        var points = new (float X, float Y)[count];
        for (var i = 0; i < count; i++)
        {
            var at = StrokeHeaderSize + i * 8;
            var x = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(at, 4));
            var y = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(at + 4, 4));
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) return false;
            // Finite coordinates are clamped into 0..1; e.g. 1.3 becomes 1 and -0.2 becomes 0.
            points[i] = (Math.Clamp(x, 0f, 1f), Math.Clamp(y, 0f, 1f));
        }

        stroke = new Stroke(
            ReadViewerId(buffer, 1),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(9, 4)),
            (Tool)tool, (Phase)phase, buffer[15], points);
        return true;
    }

    internal static bool TryReadMode(byte[] buffer, int length, out string viewerId, out bool annotating)
    {
        viewerId = string.Empty;
        annotating = false;
        if (buffer == null || length < ModePacketSize) return false;

        viewerId = ReadViewerId(buffer, 1);
        annotating = buffer[9] != 0;
        return true;
    }

    private static void WriteViewerId(Span<byte> dest, string viewerId)
    {
        // Clearing first zero-pads ids shorter than 8 characters, and ReadViewerId trims that
        // padding off again. Longer ids are cut to 8 characters, and non-ASCII characters become
        // '?'.
        dest.Clear();
        var id = viewerId ?? string.Empty;
        var n = Math.Min(id.Length, dest.Length);
        for (var i = 0; i < n; i++)
        {
            var c = id[i];
            dest[i] = c <= 127 ? (byte)c : (byte)'?';
        }
    }

    /// <summary>
    /// Only trailing zero bytes are trimmed, so a zero byte inside the id stays in the string.
    /// </summary>
    private static string ReadViewerId(byte[] buffer, int at)
        => System.Text.Encoding.ASCII.GetString(buffer, at, ViewerIdBytes).TrimEnd('\0');

    public sealed record Stroke(
        string ViewerId, uint StrokeId, Tool Tool, Phase Phase, byte ColorIndex, (float X, float Y)[] Points);
}
