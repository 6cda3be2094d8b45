using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ElteVo.Services.SignalRService;
using Xunit;

namespace ElteVo.Tests.Chat;

/// <summary>Two users, each with an identity and a key directory entry, saving under one root as on one machine.</summary>
public class RatchetSessionTests
{
    private readonly Dictionary<string, string> _directory = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _root = Path.Combine(TestEnv.DataHome, "ratchet-" + Guid.NewGuid().ToString("N"));

    private byte[] NewIdentity(string user)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        _directory[user] = Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo());
        return ecdh.ExportPkcs8PrivateKey();
    }

    private RatchetSessionStore Store(string user, byte[] identity) =>
        new(user, identity, _root,
            peer => Task.FromResult(_directory.TryGetValue(peer, out var k) ? k : null));

    private static async Task<string> Send(RatchetSessionStore from, string to, string text)
    {
        var body = await from.EncryptAsync(to, text);
        Assert.NotNull(body);
        Assert.StartsWith("{\"v\":2,\"dh\":", body);
        return body!;
    }

    private static async Task AssertReads(RatchetSessionStore store, string from, string body, string expected)
    {
        var (plain, permanent) = await store.DecryptDetailedAsync(from, body);
        Assert.False(permanent);
        Assert.Equal(expected, plain);
    }

    [Fact]
    public async Task First_messages_sent_by_both_sides_at_once_decrypt_and_the_chat_goes_on()
    {
        var alice = Store("Alice", NewIdentity("Alice"));
        var bob = Store("bob", NewIdentity("bob"));

        // Neither has received anything when both write.
        var a1 = await Send(alice, "bob", "hi bob");
        var b1 = await Send(bob, "Alice", "hi alice");
        await AssertReads(bob, "Alice", a1, "hi bob");
        await AssertReads(alice, "bob", b1, "hi alice");

        var b2 = await Send(bob, "alice", "how are you?");
        await AssertReads(alice, "BOB", b2, "how are you?");
        var a2 = await Send(alice, "bob", "fine");
        await AssertReads(bob, "alice", a2, "fine");
    }

    [Fact]
    public async Task Messages_delivered_out_of_order_decrypt()
    {
        var alice = Store("alice", NewIdentity("alice"));
        var bob = Store("bob", NewIdentity("bob"));
        await AssertReads(alice, "bob", await Send(bob, "alice", "hello"), "hello");

        var m1 = await Send(alice, "bob", "one");
        var m2 = await Send(alice, "bob", "two");
        var m3 = await Send(alice, "bob", "three");
        await AssertReads(bob, "alice", m3, "three");
        await AssertReads(bob, "alice", m1, "one");
        await AssertReads(bob, "alice", m2, "two");
    }

    [Fact]
    public async Task A_tampered_envelope_fails_permanently_and_leaves_the_session_intact()
    {
        var alice = Store("alice", NewIdentity("alice"));
        var bob = Store("bob", NewIdentity("bob"));
        var body = await Send(alice, "bob", "secret");

        var env = JsonNode.Parse(body)!;
        var ct = Convert.FromBase64String((string)env["ct"]!);
        ct[0] ^= 0x01;
        env["ct"] = Convert.ToBase64String(ct);
        Assert.Equal((null, true), await bob.DecryptDetailedAsync("alice", env.ToJsonString()));

        await AssertReads(bob, "alice", body, "secret");
        // A message key works once: the same envelope again can never decrypt.
        Assert.Equal((null, true), await bob.DecryptDetailedAsync("alice", body));
    }

    [Fact]
    public async Task Without_the_peer_identity_key_there_is_no_session_and_the_failure_is_transient()
    {
        var alice = Store("alice", NewIdentity("alice"));
        var bob = Store("bob", NewIdentity("bob"));
        var body = await Send(bob, "alice", "hi");
        _directory.Remove("bob");

        Assert.Null(await alice.EncryptAsync("bob", "hello"));
        Assert.Equal((null, false), await alice.DecryptDetailedAsync("bob", body));
    }

    [Fact]
    public async Task Sessions_survive_a_reload_from_disk_and_follow_a_new_peer_identity()
    {
        var aliceId = NewIdentity("alice");
        var bobId = NewIdentity("bob");
        var alice = Store("alice", aliceId);
        var bob = Store("bob", bobId);
        await AssertReads(bob, "alice", await Send(alice, "bob", "1"), "1");
        await AssertReads(alice, "bob", await Send(bob, "alice", "2"), "2");
        var inFlight = await Send(alice, "bob", "3");

        // Both apps restart.
        alice = Store("alice", aliceId);
        bob = Store("bob", bobId);
        await AssertReads(bob, "alice", inFlight, "3");
        await AssertReads(alice, "bob", await Send(bob, "alice", "4"), "4");
        await AssertReads(bob, "alice", await Send(alice, "bob", "5"), "5");

        // Bob reinstalls: new identity, no saved state. Alice's saved session no longer matches his
        // published key, so after her restart both start a new session and his first message reads.
        var bobNewId = NewIdentity("bob");
        bob = new RatchetSessionStore("bob", bobNewId, Path.Combine(_root, "reinstalled"),
            peer => Task.FromResult(_directory.TryGetValue(peer, out var k) ? k : null));
        alice = Store("alice", aliceId);
        await AssertReads(alice, "bob", await Send(bob, "alice", "new device"), "new device");
    }
}
