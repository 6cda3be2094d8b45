using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace FendeNor.Engine.Network;

/// <summary>
/// Minimal STUN/TURN client over UDP (RFC 5389 binding, RFC 5766 allocate with long-term
/// credentials) for the connection test.
/// </summary>
internal static class StunClient
{
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001, BindingSuccess = 0x0101;
    private const ushort AllocateRequest = 0x0003, AllocateSuccess = 0x0103, AllocateError = 0x0113;
    private const ushort RefreshRequest = 0x0004;
    private const ushort AttrMappedAddress = 0x0001, AttrUsername = 0x0006, AttrMessageIntegrity = 0x0008,
        AttrErrorCode = 0x0009, AttrLifetime = 0x000D, AttrRealm = 0x0014, AttrNonce = 0x0015,
        AttrXorRelayedAddress = 0x0016, AttrRequestedTransport = 0x0019, AttrXorMappedAddress = 0x0020;

    internal sealed record IceUrl(string Scheme, string Host, int Port, string Transport);

    /// <summary>Parses "stun:h:p", "turn:h:p?transport=tcp", "turns:[v6]:p"; null when malformed.</summary>
    internal static IceUrl? ParseUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        int colon = url.IndexOf(':');
        if (colon <= 0) return null;
        var scheme = url[..colon].ToLowerInvariant();
        if (scheme is not ("stun" or "stuns" or "turn" or "turns")) return null;
        var rest = url[(colon + 1)..].TrimStart('/');
        string transport = scheme is "turns" or "stuns" ? "tcp" : "udp";
        int q = rest.IndexOf('?');
        if (q >= 0)
        {
            foreach (var part in rest[(q + 1)..].Split('&'))
                if (part.StartsWith("transport=", StringComparison.OrdinalIgnoreCase))
                    transport = part["transport=".Length..].ToLowerInvariant();
            rest = rest[..q];
        }
        int port = scheme is "turns" or "stuns" ? 5349 : 3478;
        string host;
        if (rest.StartsWith('['))
        {
            int end = rest.IndexOf(']');
            if (end < 0) return null;
            host = rest[1..end];
            if (end + 1 < rest.Length && rest[end + 1] == ':' && !int.TryParse(rest[(end + 2)..], out port)) return null;
        }
        else
        {
            int pc = rest.LastIndexOf(':');
            host = pc >= 0 ? rest[..pc] : rest;
            if (pc >= 0 && !int.TryParse(rest[(pc + 1)..], out port)) return null;
        }
        return host.Length == 0 || port is <= 0 or > 65535 ? null : new IceUrl(scheme, host, port, transport);
    }

    /// <summary>Sends a binding request from <paramref name="socket"/>; the server-reflexive address, or null on timeout.</summary>
    internal static async Task<IPEndPoint?> BindAsync(UdpClient socket, IPEndPoint server, TimeSpan timeout, CancellationToken ct)
    {
        var tx = RandomNumberGenerator.GetBytes(12);
        var request = Build(BindingRequest, tx, Array.Empty<(ushort, byte[])>(), null);
        var reply = await ExchangeAsync(socket, server, request, tx, timeout, ct).ConfigureAwait(false);
        if (reply == null || ReadType(reply) != BindingSuccess) return null;
        return ReadAddress(reply, tx, AttrXorMappedAddress) ?? ReadAddress(reply, tx, AttrMappedAddress);
    }

    /// <summary>
    /// Tries a TURN allocation with the long-term credential; true when the server hands out a relay
    /// address (which is then released again).
    /// </summary>
    internal static async Task<(bool Ok, string Detail)> TryAllocateAsync(IPEndPoint server, string username, string password, TimeSpan timeout, CancellationToken ct)
    {
        using var socket = new UdpClient(server.AddressFamily);
        var transport = new byte[] { 17, 0, 0, 0 }; // UDP
        var tx = RandomNumberGenerator.GetBytes(12);
        var first = await ExchangeAsync(socket, server,
            Build(AllocateRequest, tx, new[] { (AttrRequestedTransport, transport) }, null), tx, timeout, ct).ConfigureAwait(false);
        if (first == null) return (false, "no answer");
        if (ReadType(first) == AllocateSuccess) return (true, "allocated without credentials");
        if (ReadType(first) != AllocateError) return (false, "unexpected reply");
        var realm = ReadAttr(first, AttrRealm);
        var nonce = ReadAttr(first, AttrNonce);
        if (realm == null || nonce == null) return (false, $"error {ReadErrorCode(first)}");

        var key = MD5.HashData(System.Text.Encoding.UTF8.GetBytes($"{username}:{System.Text.Encoding.UTF8.GetString(realm)}:{password}"));
        var user = System.Text.Encoding.UTF8.GetBytes(username);
        tx = RandomNumberGenerator.GetBytes(12);
        var second = await ExchangeAsync(socket, server,
            Build(AllocateRequest, tx, new[] { (AttrRequestedTransport, transport), (AttrUsername, user), (AttrRealm, realm), (AttrNonce, nonce) }, key),
            tx, timeout, ct).ConfigureAwait(false);
        if (second == null) return (false, "no answer to the authenticated request");
        if (ReadType(second) != AllocateSuccess) return (false, $"refused (error {ReadErrorCode(second)})");

        var relayed = ReadAddress(second, tx, AttrXorRelayedAddress);
        // Release the allocation at once (lifetime 0); the answer does not matter.
        try
        {
            var rtx = RandomNumberGenerator.GetBytes(12);
            var refresh = Build(RefreshRequest, rtx, new[] { (AttrLifetime, new byte[4]), (AttrUsername, user), (AttrRealm, realm), (AttrNonce, nonce) }, key);
            await socket.SendAsync(refresh, server, ct).ConfigureAwait(false);
        }
        catch { }
        return (true, relayed != null ? $"relay address {relayed}" : "allocated");
    }

    private static async Task<byte[]?> ExchangeAsync(UdpClient socket, IPEndPoint server, byte[] request, byte[] tx, TimeSpan timeout, CancellationToken ct)
    {
        // Two sends (one retransmit) within the timeout.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            await socket.SendAsync(request, server, ct).ConfigureAwait(false);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout / 2);
            try
            {
                while (true)
                {
                    var r = await socket.ReceiveAsync(cts.Token).ConfigureAwait(false);
                    var b = r.Buffer;
                    if (b.Length >= 20 && BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(4)) == MagicCookie && b.AsSpan(8, 12).SequenceEqual(tx))
                        return b;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
        return null;
    }

    private static byte[] Build(ushort type, byte[] tx, IEnumerable<(ushort Type, byte[] Value)> attrs, byte[]? integrityKey)
    {
        var body = new List<byte>();
        foreach (var (t, v) in attrs) AppendAttr(body, t, v);
        int lengthWithMi = body.Count + (integrityKey != null ? 24 : 0);
        var msg = new byte[20 + body.Count];
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(0), type);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), (ushort)lengthWithMi);
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4), MagicCookie);
        tx.CopyTo(msg, 8);
        body.CopyTo(msg, 20);
        if (integrityKey == null) return msg;

        var mac = HMACSHA1.HashData(integrityKey, msg);
        var full = new List<byte>(msg);
        AppendAttr(full, AttrMessageIntegrity, mac);
        return full.ToArray();
    }

    private static void AppendAttr(List<byte> into, ushort type, byte[] value)
    {
        into.Add((byte)(type >> 8)); into.Add((byte)type);
        into.Add((byte)(value.Length >> 8)); into.Add((byte)value.Length);
        into.AddRange(value);
        while (into.Count % 4 != 0) into.Add(0);
    }

    private static ushort ReadType(byte[] msg) => BinaryPrimitives.ReadUInt16BigEndian(msg);

    private static byte[]? ReadAttr(byte[] msg, ushort wanted)
    {
        int end = Math.Min(msg.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(2)));
        int at = 20;
        while (at + 4 <= end)
        {
            ushort t = BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(at));
            int len = BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(at + 2));
            if (at + 4 + len > end) return null;
            if (t == wanted) return msg.AsSpan(at + 4, len).ToArray();
            at += 4 + ((len + 3) & ~3);
        }
        return null;
    }

    private static int ReadErrorCode(byte[] msg)
    {
        var v = ReadAttr(msg, AttrErrorCode);
        return v == null || v.Length < 4 ? 0 : (v[2] & 0x7) * 100 + v[3];
    }

    private static IPEndPoint? ReadAddress(byte[] msg, byte[] tx, ushort attr)
    {
        var v = ReadAttr(msg, attr);
        if (v == null || v.Length < 8) return null;
        bool xor = attr != AttrMappedAddress;
        int port = BinaryPrimitives.ReadUInt16BigEndian(v.AsSpan(2));
        if (xor) port ^= (int)(MagicCookie >> 16);
        byte[] addr;
        if (v[1] == 0x01) addr = v.AsSpan(4, 4).ToArray();
        else if (v[1] == 0x02 && v.Length >= 20) addr = v.AsSpan(4, 16).ToArray();
        else return null;
        if (xor)
        {
            var mask = new byte[16];
            BinaryPrimitives.WriteUInt32BigEndian(mask, MagicCookie);
            tx.CopyTo(mask, 4);
            for (int i = 0; i < addr.Length; i++) addr[i] ^= mask[i];
        }
        return new IPEndPoint(new IPAddress(addr), port);
    }
}
