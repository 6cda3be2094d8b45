using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using FendeNor.Engine.Network;
using Xunit;

namespace ElteVo.Tests.Engine;

public class NetworkDiagnosticsTests
{
    /// <summary>Answers STUN binding requests with the sender's address (XOR-MAPPED-ADDRESS), like a public STUN server.</summary>
    private static async Task ServeStunAsync(UdpClient server, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var r = await server.ReceiveAsync(ct);
                var req = r.Buffer;
                var resp = new byte[32];
                BinaryPrimitives.WriteUInt16BigEndian(resp, 0x0101);
                BinaryPrimitives.WriteUInt16BigEndian(resp.AsSpan(2), 12);
                req.AsSpan(4, 16).CopyTo(resp.AsSpan(4)); // cookie + transaction id
                BinaryPrimitives.WriteUInt16BigEndian(resp.AsSpan(20), 0x0020);
                BinaryPrimitives.WriteUInt16BigEndian(resp.AsSpan(22), 8);
                resp[25] = 0x01;
                BinaryPrimitives.WriteUInt16BigEndian(resp.AsSpan(26), (ushort)(r.RemoteEndPoint.Port ^ 0x2112));
                var ip = r.RemoteEndPoint.Address.GetAddressBytes();
                for (int i = 0; i < 4; i++) resp[28 + i] = (byte)(ip[i] ^ req[4 + i]);
                await server.SendAsync(resp, r.RemoteEndPoint, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    [Fact]
    public async Task Stun_answer_gives_the_public_address_and_an_open_verdict()
    {
        using var stun = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var cts = new CancellationTokenSource();
        var serving = ServeStunAsync(stun, cts.Token);
        int port = ((IPEndPoint)stun.Client.LocalEndPoint!).Port;

        var ice = new List<WebRtcIceServerConfig>
        {
            new() { Urls = new() { $"stun:127.0.0.1:{port}" } },
            new() { Urls = new() { "turn:127.0.0.1:9?transport=tcp" } },
        };
        var report = await NetworkDiagnostics.RunAsync(ice, "localhost");
        cts.Cancel();
        await serving;

        Assert.True(report.DnsOk);
        Assert.False(report.UdpBlocked);
        Assert.Equal("127.0.0.1", report.PublicIp);
        Assert.Equal("open", report.NatType);
        Assert.Equal((1, 1), (report.StunServerCount, report.TurnServerCount));
        Assert.True(report.RelayUntested);
        Assert.StartsWith("Your network is ready", report.Verdict);
        Assert.Contains("[ OK ]  STUN:", report.ToText());
    }
}
