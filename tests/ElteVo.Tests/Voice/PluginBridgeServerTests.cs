using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using ElteVo.Services.PluginBridge;
using Xunit;

namespace ElteVo.Tests.Voice;

public class PluginBridgeServerTests
{
    /// <summary>A stand-in plug-in instance connects, is listed, gets the audio routed to it, and is dropped when it closes.</summary>
    [Fact]
    public async Task A_connected_plugin_is_listed_gets_its_slot_audio_and_goes_away_on_close()
    {
        var name = "ElteVoBridgeTest-" + Guid.NewGuid().ToString("N")[..8];
        using var server = new PluginBridgeServer(name);
        var changed = new SemaphoreSlim(0);
        server.InstancesChanged += (_, _) => changed.Release();
        server.Start();

        var plugin = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await plugin.ConnectAsync(5000);
        var hello = Encoding.UTF8.GetBytes("inst-1\nDrums bus");
        var head = new byte[5];
        head[0] = PluginBridgeServer.MsgHello;
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(1), (uint)hello.Length);
        await plugin.WriteAsync(head.Concat(hello).ToArray());
        Assert.True(await changed.WaitAsync(5000));
        var inst = Assert.Single(server.BridgeInstances);
        Assert.Equal(("inst-1", "Drums bus"), (inst.InstanceId, inst.DisplayName));
        Assert.True(server.IsAnyBridgeConnected);

        server.SendAudio("other-instance", new float[] { 1f }, 48000, 1, 1);   // not linked: nothing sent
        server.SendAudio("inst-1", new[] { 0.25f, -0.5f, 0.75f }, 48000, 1, 3);
        var msg = new byte[5 + 10 + 12];
        await plugin.ReadExactlyAsync(msg).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(PluginBridgeServer.MsgAudio, msg[0]);
        Assert.Equal(22u, BinaryPrimitives.ReadUInt32LittleEndian(msg.AsSpan(1)));
        Assert.Equal(48000u, BinaryPrimitives.ReadUInt32LittleEndian(msg.AsSpan(5)));
        Assert.Equal(3u, BinaryPrimitives.ReadUInt32LittleEndian(msg.AsSpan(11)));
        Assert.Equal(-0.5f, BinaryPrimitives.ReadSingleLittleEndian(msg.AsSpan(19)));

        plugin.Dispose();
        Assert.True(await changed.WaitAsync(5000));
        Assert.Empty(server.BridgeInstances);
    }
}
