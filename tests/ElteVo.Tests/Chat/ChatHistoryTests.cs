using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElteVo.Services.SignalRService;
using ElteVo.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElteVo.Tests.Chat;

/// <summary>
/// The chat job through the path ChatView uses (ChatView itself waits for other areas): the
/// program's SignalRService and ChatCrypto for one user, a plain hub client with its own ratchet
/// store for the friend, against the in-process stand-in server.
/// </summary>
[Collection("SignalRService.Instance")]
public class ChatHistoryTests
{
    private const string Redirect = "http://127.0.0.1:1/callback";

    private static async Task<(string Token, string UserId)> TokenAsync(string baseUrl, string username)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var verifier = "v-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var auth = await http.PostAsync(baseUrl + "/oauth/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "eltevo-desktop", ["response_type"] = "code", ["redirect_uri"] = Redirect, ["state"] = "s",
            ["code_challenge"] = challenge, ["code_challenge_method"] = "S256", ["username"] = username,
        }));
        Assert.Equal(HttpStatusCode.Redirect, auth.StatusCode);
        var code = auth.Headers.Location!.ToString().Split("code=")[1].Split('&')[0];
        var tok = await http.PostAsync(baseUrl + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = Redirect,
            ["code_verifier"] = verifier, ["client_id"] = "eltevo-desktop",
        }));
        var body = JsonDocument.Parse(await tok.Content.ReadAsStringAsync()).RootElement;
        return (body.GetProperty("access_token").GetString()!, body.GetProperty("user").GetProperty("id").GetString()!);
    }

    private static async Task<T> Within<T>(Task<T> t)
    {
        Assert.Same(t, await Task.WhenAny(t, Task.Delay(TimeSpan.FromSeconds(10))));
        return await t;
    }

    [Fact]
    public async Task Friend_sends_encrypted_messages_and_history_reads_back_newest_chunk_first_with_own_text_from_the_sent_cache()
    {
        await using var srv = await StandInServer.StartAsync();
        var oldUrl = Environment.GetEnvironmentVariable("ELTEVO_SERVER_URL");
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", srv.Url);
        string tag = Guid.NewGuid().ToString("N")[..8];
        string alice = "alice" + tag, bob = "bob" + tag;
        var svc = SignalRService.Instance;
        var received = new ConcurrentDictionary<string, TaskCompletionSource<ChatMessageData>>();
        TaskCompletionSource<ChatMessageData> Arrival(string id) => received.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
        EventHandler<ChatMessageReceivedEventArgs> onMessage = (_, e) => Arrival(e.Message.MessageId).TrySetResult(e.Message);
        svc.ChatMessageReceived += onMessage;
        try
        {
            // Bob: the program's own sign-in path and key publication.
            var (bobToken, bobId) = await TokenAsync(srv.Url, bob);
            ElteVo.Program.CurrentUser = new CurrentUserData { Id = bobId, Username = bob, Token = bobToken };
            Assert.True(await svc.ConnectAsync());
            Assert.True(await svc.AuthenticateUserSecureAsync(bobId, bob, ""));
            Assert.True(await ChatCrypto.PublishIdentityAsync());

            // Alice: a plain hub client with her own identity and ratchet store.
            var (aliceToken, aliceId) = await TokenAsync(srv.Url, alice);
            await using var hub = new HubConnectionBuilder()
                .WithUrl(srv.Url + "/hub", o => o.AccessTokenProvider = () => Task.FromResult<string?>(aliceToken)).Build();
            var aliceGot = new ConcurrentDictionary<string, TaskCompletionSource<ChatMessageData>>();
            hub.On<ChatMessageData>("ChatMessageReceived", m =>
                aliceGot.GetOrAdd(m.MessageId, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(m));
            await hub.StartAsync();
            Assert.True((await hub.InvokeAsync<JsonElement>("AuthenticateUserSecure", aliceId, alice, "")).GetProperty("success").GetBoolean());
            using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            Assert.True(await hub.InvokeAsync<bool>("PublishIdentityKey", Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo())));
            var aliceStore = new RatchetSessionStore(alice, ecdh.ExportPkcs8PrivateKey(),
                Path.Combine(TestEnv.DataHome, "chat-" + tag), peer => hub.InvokeAsync<string?>("GetIdentityKey", peer));

            // Friends by mutual request.
            await hub.InvokeAsync<JsonElement>("SendFriendRequest", bob);
            Assert.True((await svc.SendFriendRequestAsync(alice)).success);

            async Task<string> AliceSends(string text)
            {
                var id = Guid.NewGuid().ToString("N");
                var body = await aliceStore.EncryptAsync(bob, text);
                Assert.StartsWith("{\"v\":2", body);
                Assert.True(await hub.InvokeAsync<bool>("SendChatMessage", bob, body, id));
                return id;
            }

            // Live: the first message reaches Bob and opens with his key (cached by id, as the view does).
            var one = await AliceSends("one");
            var live = await Within(Arrival(one).Task);
            var (plain, _) = await ChatCrypto.TryDecryptIncomingDetailed(alice, live.Body);
            Assert.Equal("one", plain);
            SentMessageCache.Remember(one, plain!);
            await AliceSends("two");   // arrives, but is left for the history load

            // Bob replies the way SendCurrent does; the server echoes it back to him with his own id.
            var three = Guid.NewGuid().ToString("N");
            SentMessageCache.Remember(three, "three");
            Assert.True(await svc.SendChatMessageAsync(alice, await ChatCrypto.EncryptForUserAsync(alice, "three"), three));
            Assert.Equal(bob, (await Within(Arrival(three).Task)).FromUsername);
            var (aliceReads, _) = await aliceStore.DecryptDetailedAsync(bob, (await Within(aliceGot.GetOrAdd(three, _ => new()).Task)).Body);
            Assert.Equal("three", aliceReads);

            // Alice answers on a new ratchet chain.
            await Within(Arrival(await AliceSends("four")).Task);

            var page = await svc.GetChatHistoryAsync(alice, 100);
            Assert.Equal(4, page!.Count);
            var chunks = new List<string[]>();
            await ChatHistoryDecryptor.DecryptNewestFirstAsync(alice, bob, page, items =>
            {
                chunks.Add(items.Select(i => i.Text).ToArray());
                return Task.CompletedTask;
            }, 2);

            // The newest pair first ("four" steps the ratchet and keeps the key of "two"), each
            // chunk in order; Bob's own envelope comes from the sent cache, not his ratchet.
            Assert.Equal(new[] { new[] { "three", "four" }, new[] { "one", "two" } }, chunks);
        }
        finally
        {
            svc.ChatMessageReceived -= onMessage;
            await svc.DisconnectAsync();
            ElteVo.Program.CurrentUser = null;
            RatchetSessionManager.ResetCache();
            Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", oldUrl);
        }
    }

    [Fact]
    public async Task History_hands_the_newest_chunk_first_each_in_chronological_order_and_markers_pass_in_the_clear()
    {
        var page = new[] { "a", "b", "flgif|https://x/y.gif", "d", "e" }
            .Select((body, i) => new ChatMessageData { MessageId = Guid.NewGuid().ToString("N"), FromUsername = "peer", ToUsername = "me", Body = body, SentAtUnixMs = i })
            .ToList();
        var chunks = new List<string[]>();
        await ChatHistoryDecryptor.DecryptNewestFirstAsync("peer", "me", page, items =>
        {
            chunks.Add(items.Select(i => i.Text).ToArray());
            return Task.CompletedTask;
        }, 2);

        Assert.Equal(new[] { new[] { "d", "e" }, new[] { "b", "flgif|https://x/y.gif" }, new[] { "a" } }, chunks);
    }
}
