using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading.Channels;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services.PluginBridge;

/// <summary>
/// The app's side of the link to the "ElteVo Bridge" VST running inside FL Studio. Each plug-in
/// instance connects to the local pipe <see cref="PipeName"/> and introduces itself; the app then
/// streams a session user's voice (and test notes) to the instance it is linked to, where it shows
/// up as an FL input bus.
///
/// Wire format, both directions: u8 type, u32 little-endian payload length, payload.
///   plug-in → app  1 Hello  utf8 "instanceId\ndisplayName"
///   app → plug-in  2 Audio  u32 sample rate, u16 channels, u32 samples per channel, float32 interleaved samples
///   app → plug-in  3 Midi   u8 status, u8 data1, u8 data2
///   app → plug-in  4 Layout utf8 JSON of the MIDI controller layout a user plays
/// </summary>
public sealed class PluginBridgeServer : IDisposable
{
    public const string PipeName = "ElteVoBridge";
    public const byte MsgHello = 1, MsgAudio = 2, MsgMidi = 3, MsgLayout = 4;
    private const int MaxHelloBytes = 4096;

    private static readonly Lazy<PluginBridgeServer> _instance = new(() =>
    {
        var s = new PluginBridgeServer(PipeName);
        s.Start();
        return s;
    });

    /// <summary>The app-wide bridge; it starts listening on first use.</summary>
    public static PluginBridgeServer Instance => _instance.Value;

    /// <summary>One connected plug-in instance.</summary>
    public sealed class BridgeInstance
    {
        internal BridgeInstance(string id, string name, NamedPipeServerStream pipe)
        {
            InstanceId = id;
            DisplayName = name;
            Pipe = pipe;
        }

        public string InstanceId { get; }
        public string DisplayName { get; }
        public DateTime ConnectedAtUtc { get; } = DateTime.UtcNow;
        internal NamedPipeServerStream Pipe { get; }
        // Writes are queued and drained by one task, so a stalled plug-in never blocks the voice threads;
        // when it falls behind, the oldest audio goes first.
        internal Channel<byte[]> Outbox { get; } = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    }

    private readonly string _pipeName;
    private readonly ConcurrentDictionary<string, BridgeInstance> _instances = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cts = new();
    private bool _started;

    internal PluginBridgeServer(string pipeName) => _pipeName = pipeName;

    public event EventHandler? InstancesChanged;

    public IReadOnlyCollection<BridgeInstance> BridgeInstances => _instances.Values.ToList();
    public bool IsAnyBridgeConnected => !_instances.IsEmpty;

    internal void Start()
    {
        if (_started) return;
        _started = true;
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                var connected = pipe;
                pipe = null;
                _ = Task.Run(() => ServeAsync(connected, ct));
            }
            catch (OperationCanceledException) { pipe?.Dispose(); return; }
            catch (Exception ex)
            {
                pipe?.Dispose();
                AppLogger.Warn("PluginBridge", "Listening for the plug-in failed: " + ex.Message);
                try { await Task.Delay(2000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        BridgeInstance? inst = null;
        try
        {
            var (type, payload) = await ReadMessageAsync(pipe, ct).ConfigureAwait(false);
            if (type != MsgHello) return;
            var parts = System.Text.Encoding.UTF8.GetString(payload).Split('\n', 2);
            var id = parts[0].Trim();
            if (id.Length == 0) return;
            var name = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1].Trim() : "ElteVo Bridge";
            inst = new BridgeInstance(id, name, pipe);
            if (_instances.TryRemove(id, out var stale)) try { stale.Pipe.Dispose(); } catch { }
            _instances[id] = inst;
            AppLogger.Info("PluginBridge", $"Plug-in connected: {name} ({id}).");
            RaiseChanged();

            var writer = DrainOutboxAsync(inst, ct);
            // The plug-in sends nothing after its hello; reading until it closes tells us when it goes.
            var buf = new byte[256];
            while (await pipe.ReadAsync(buf, ct).ConfigureAwait(false) > 0) { }
            inst.Outbox.Writer.TryComplete();
            await writer.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLogger.Trace("[PluginBridge] plug-in link ended: " + ex.Message);
        }
        finally
        {
            if (inst != null && _instances.TryGetValue(inst.InstanceId, out var cur) && ReferenceEquals(cur, inst))
            {
                _instances.TryRemove(inst.InstanceId, out _);
                AppLogger.Info("PluginBridge", $"Plug-in disconnected: {inst.DisplayName} ({inst.InstanceId}).");
                RaiseChanged();
            }
            try { pipe.Dispose(); } catch { }
        }
    }

    private static async Task DrainOutboxAsync(BridgeInstance inst, CancellationToken ct)
    {
        try
        {
            await foreach (var msg in inst.Outbox.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                await inst.Pipe.WriteAsync(msg, ct).ConfigureAwait(false);
        }
        catch (Exception) { try { inst.Pipe.Dispose(); } catch { } }
    }

    private static async Task<(byte Type, byte[] Payload)> ReadMessageAsync(Stream s, CancellationToken ct)
    {
        var head = new byte[5];
        await s.ReadExactlyAsync(head, ct).ConfigureAwait(false);
        int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(1));
        if (len < 0 || len > MaxHelloBytes) throw new InvalidDataException("Bridge message too large.");
        var payload = new byte[len];
        await s.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return (head[0], payload);
    }

    private static byte[] Frame(byte type, int payloadLength, out int offset)
    {
        var m = new byte[5 + payloadLength];
        m[0] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(1), (uint)payloadLength);
        offset = 5;
        return m;
    }

    /// <summary>
    /// Queues <paramref name="samples"/> frames of audio for one plug-in instance. An unknown or
    /// empty instance id (a slot with no linked plug-in) sends nothing.
    /// </summary>
    public void SendAudio(string? instanceId, ReadOnlySpan<float> pcm, int sampleRate, int channels, int samples)
    {
        if (string.IsNullOrEmpty(instanceId) || !_instances.TryGetValue(instanceId, out var inst)) return;
        int count = Math.Min(pcm.Length, samples * Math.Max(channels, 1));
        if (count <= 0) return;
        var m = Frame(MsgAudio, 10 + count * 4, out int o);
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(o), (uint)sampleRate);
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(o + 4), (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(o + 6), (uint)(count / Math.Max(channels, 1)));
        System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcm[..count]).CopyTo(m.AsSpan(o + 10));
        inst.Outbox.Writer.TryWrite(m);
    }

    /// <summary>Plays a short C-major arpeggio on every connected instance, so the user can check the link.</summary>
    public async Task SendTestNotesAsync()
    {
        byte[] notes = { 60, 64, 67, 72 };
        foreach (var note in notes)
        {
            SendMidiToAll(0x90, note, 100);
            await Task.Delay(150).ConfigureAwait(false);
            SendMidiToAll(0x80, note, 0);
        }
    }

    private void SendMidiToAll(byte status, byte data1, byte data2)
    {
        foreach (var id in _instances.Keys) SendMidi(id, status, data1, data2);
    }

    /// <summary>Sends one MIDI message to one plug-in instance; an unknown or empty id sends nothing.</summary>
    public void SendMidi(string? instanceId, byte status, byte data1, byte data2)
    {
        if (string.IsNullOrEmpty(instanceId) || !_instances.TryGetValue(instanceId, out var inst)) return;
        var m = Frame(MsgMidi, 3, out int o);
        m[o] = status;
        m[o + 1] = data1;
        m[o + 2] = data2;
        inst.Outbox.Writer.TryWrite(m);
    }

    /// <summary>Tells every connected instance the controller layout (JSON) a user plays.</summary>
    public void SendControllerLayout(string json)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(json ?? "");
        foreach (var inst in _instances.Values)
        {
            var m = Frame(MsgLayout, body.Length, out int o);
            body.CopyTo(m, o);
            inst.Outbox.Writer.TryWrite(m);
        }
    }

    private void RaiseChanged()
    {
        try { InstancesChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { AppLogger.Trace("[PluginBridge] InstancesChanged handler threw: " + ex.Message); }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        foreach (var inst in _instances.Values) try { inst.Pipe.Dispose(); } catch { }
        _instances.Clear();
    }
}
