using FendeNor.Engine.Network;
using Xunit;

namespace ElteVo.Tests.Engine;

public class AnnotationProtocolTests
{
    [Fact]
    public void Stroke_and_mode_packets_round_trip()
    {
        var points = new (float X, float Y)[] { (0.1f, 0.2f), (1.5f, -0.25f), (0.5f, 0.5f) };
        var packet = AnnotationProtocol.BuildStrokePacket("viewer-12345", 9u, AnnotationProtocol.Tool.LaserLine,
            AnnotationProtocol.Phase.Move, 3, points, 0, points.Length);

        Assert.True(AnnotationProtocol.TryReadStroke(packet, packet.Length, out var stroke));
        Assert.Equal("viewer-1", stroke.ViewerId); // cut to 8 ASCII bytes
        Assert.Equal((9u, AnnotationProtocol.Tool.LaserLine, AnnotationProtocol.Phase.Move, (byte)3),
            (stroke.StrokeId, stroke.Tool, stroke.Phase, stroke.ColorIndex));
        Assert.Equal(new (float, float)[] { (0.1f, 0.2f), (1f, 0f), (0.5f, 0.5f) }, stroke.Points);

        Assert.False(AnnotationProtocol.TryReadStroke(packet, packet.Length - 1, out _));
        packet[13] = 4; // tool past Eraser
        Assert.False(AnnotationProtocol.TryReadStroke(packet, packet.Length, out _));

        var mode = AnnotationProtocol.BuildModePacket("anna", true);
        Assert.True(AnnotationProtocol.TryReadMode(mode, mode.Length, out var who, out var on));
        Assert.Equal(("anna", true), (who, on));
    }

    [Fact]
    public void A_stroke_with_a_nan_point_is_rejected()
    {
        var packet = AnnotationProtocol.BuildStrokePacket("v", 1u, AnnotationProtocol.Tool.Pen,
            AnnotationProtocol.Phase.Begin, 0, new[] { (float.NaN, 0.5f) }, 0, 1);
        Assert.False(AnnotationProtocol.TryReadStroke(packet, packet.Length, out _));
    }
}
