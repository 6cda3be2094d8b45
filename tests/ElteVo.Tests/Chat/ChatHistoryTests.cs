using ElteVo.Services.SignalRService;
using Xunit;

namespace ElteVo.Tests.Chat;

/// <summary>
/// The chat job through the non-visual path ChatView uses: the program's SignalRService,
/// ChatCrypto and ChatHistoryDecryptor for Bob, Alice as a plain client (see ChatPair).
/// </summary>
[Collection("SignalRService.Instance")]
public class ChatHistoryTests
{
    [Fact]
    public async Task Friend_sends_encrypted_messages_and_history_reads_back_newest_chunk_first_with_own_text_from_the_sent_cache()
    {
        await using var pair = await ChatPair.StartAsync();
        var svc = SignalRService.Instance;
        string alice = pair.Alice, bob = pair.Bob;

        // Live: the first message reaches Bob and opens with his key (cached by id, as the view does).
        var one = await pair.AliceSends("one");
        var live = await ChatPair.Slot(pair.BobGot, one).Task.WaitAsync(TimeSpan.FromSeconds(10));
        var (plain, _) = await ChatCrypto.TryDecryptIncomingDetailed(alice, live.Body);
        Assert.Equal("one", plain);
        SentMessageCache.Remember(one, plain!);
        await pair.AliceSends("two");   // arrives, but is left for the history load

        // Bob replies the way SendCurrent does; the server echoes it back to him with his own id.
        var three = Guid.NewGuid().ToString("N");
        SentMessageCache.Remember(three, "three");
        Assert.True(await svc.SendChatMessageAsync(alice, await ChatCrypto.EncryptForUserAsync(alice, "three"), three));
        Assert.Equal(bob, (await ChatPair.Slot(pair.BobGot, three).Task.WaitAsync(TimeSpan.FromSeconds(10))).FromUsername);
        var (aliceReads, _) = await pair.AliceStore.DecryptDetailedAsync(bob, (await ChatPair.Slot(pair.AliceGot, three).Task.WaitAsync(TimeSpan.FromSeconds(10))).Body);
        Assert.Equal("three", aliceReads);

        // Alice answers on a new ratchet chain.
        await ChatPair.Slot(pair.BobGot, await pair.AliceSends("four")).Task.WaitAsync(TimeSpan.FromSeconds(10));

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

    [Fact]
    public async Task After_a_restart_history_reads_received_and_own_messages_from_the_saved_cache()
    {
        await using var pair = await ChatPair.StartAsync();
        string alice = pair.Alice, bob = pair.Bob;
        SentMessageCache.Load(bob);   // as CoreBootstrap does at sign-in
        await ChatPair.Slot(pair.BobGot, await pair.AliceSends("hi bob")).Task.WaitAsync(TimeSpan.FromSeconds(10));
        var mine = Guid.NewGuid().ToString("N");
        SentMessageCache.Remember(mine, "hi alice");
        Assert.True(await SignalRService.Instance.SendChatMessageAsync(alice, await ChatCrypto.EncryptForUserAsync(alice, "hi alice"), mine));

        async Task<List<string>> History()
        {
            var texts = new List<string>();
            await ChatHistoryDecryptor.DecryptNewestFirstAsync(alice, bob, (await SignalRService.Instance.GetChatHistoryAsync(alice, 100))!,
                items => { texts.AddRange(items.Select(i => i.Text)); return Task.CompletedTask; }, 100);
            return texts;
        }
        Assert.Equal(new[] { "hi bob", "hi alice" }, await History());

        // A restart: ratchet sessions and the cache are read again from disk; the key of "hi bob" is spent.
        RatchetSessionManager.ResetCache();
        SentMessageCache.Load(bob);
        Assert.Equal(new[] { "hi bob", "hi alice" }, await History());
        SentMessageCache.Clear();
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
