namespace ElteVo.StandIn;

/// <summary>Chat relay: bodies are opaque (E2E ciphertext or markers) and never parsed.</summary>
public sealed partial class BackendHub
{
    public const int ChatHistoryKeep = 500;
    public const int MaxChatBody = 64 * 1024;

    private static string PairKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

    private List<ChatMsg> Thread(User a, User b) =>
        _s.Chats.TryGetValue(PairKey(a.Id, b.Id), out var l) ? l : _s.Chats[PairKey(a.Id, b.Id)] = new List<ChatMsg>();

    private static ChatMessageDto Dto(ChatMsg m) =>
        new(m.MessageId, m.FromUserId, m.FromUsername, m.ToUsername, m.Body, m.SentAtUnixMs, m.DeliveredAtUnixMs, m.Hearts.ToArray());

    /// <summary>Friend of the caller by name, or null.</summary>
    private User? Friend(User me, string? name) => _s.FindUser(name) is { } u && me.Friends.Contains(u.Id) ? u : null;

    public Task<bool> SendChatMessage(string toUsername, string body, string messageId) => Run(false, (me, ob) =>
    {
        var to = Friend(me, toUsername);
        if (to == null || string.IsNullOrEmpty(body) || body.Length > MaxChatBody || string.IsNullOrWhiteSpace(messageId)) return false;
        var thread = Thread(me, to);
        if (thread.Any(m => m.MessageId == messageId)) return true;   // duplicate send: already stored and pushed
        var msg = new ChatMsg
        {
            MessageId = messageId, FromUserId = me.Id, FromUsername = me.Username, ToUserId = to.Id, ToUsername = to.Username,
            Body = body, SentAtUnixMs = Store.NowMs, DeliveredAtUnixMs = _s.IsConnected(to.Id) ? Store.NowMs : null,
        };
        thread.Add(msg);
        if (thread.Count > ChatHistoryKeep) thread.RemoveRange(0, thread.Count - ChatHistoryKeep);
        var dto = Dto(msg);
        ob.ToUser(to.Id, "ChatMessageReceived", dto);
        ob.ToUser(me.Id, "ChatMessageReceived", dto);   // echo to all of the sender's connections
        return true;
    });

    public Task SendChatTyping(string toUsername, bool isTyping) => Run((me, ob) =>
    {
        if (Friend(me, toUsername) is { } to)
            ob.ToUser(to.Id, "ChatTypingChanged", new ChatTypingDto(me.Id, me.Username, to.Username, isTyping, Store.NowMs));
    });

    public Task SetChatReaction(string peerUsername, string messageId, string reaction, bool isAdd) => Run((me, ob) =>
    {
        var peer = Friend(me, peerUsername);
        var msg = peer == null ? null : Thread(me, peer).FirstOrDefault(m => m.MessageId == messageId);
        if (msg == null || reaction != "heart") return;
        if (isAdd) { if (!msg.Hearts.Contains(me.Username)) msg.Hearts.Add(me.Username); }
        else msg.Hearts.Remove(me.Username);
        var dto = new ChatReactionDto(msg.MessageId, me.Id, me.Username, peer!.Username, reaction, isAdd, Store.NowMs);
        ob.ToUsers(new[] { peer.Id, me.Id }, "ChatReactionChanged", dto);
    });

    public Task DeleteChatMessage(string peerUsername, string messageId) => Run((me, ob) =>
    {
        var peer = _s.FindUser(peerUsername);
        if (peer == null || !_s.Chats.TryGetValue(PairKey(me.Id, peer.Id), out var thread)) return;
        if (thread.RemoveAll(m => m.MessageId == messageId) == 0) return;
        ob.ToUsers(new[] { peer.Id, me.Id }, "ChatMessageDeleted", new ChatMessageDeletedDto(messageId, me.Id, me.Username, peer.Username, Store.NowMs));
    });

    public Task ResetChatSession(string peerUsername) => Run((me, ob) =>
    {
        if (Friend(me, peerUsername) is { } peer)
            ob.ToUsers(new[] { peer.Id, me.Id }, "ChatSessionReset", new ChatSessionResetDto(me.Id, me.Username, peer.Username, Store.NowMs));
    });

    public Task<ChatHistoryDto> GetChatHistory(string peerUsername, int limit) => Run(new ChatHistoryDto(new()), (me, _) =>
    {
        var peer = _s.FindUser(peerUsername);
        if (peer == null || !_s.Chats.TryGetValue(PairKey(me.Id, peer.Id), out var thread)) return new ChatHistoryDto(new());
        foreach (var m in thread) if (m.ToUserId == me.Id && m.DeliveredAtUnixMs == null) m.DeliveredAtUnixMs = Store.NowMs;
        int n = Math.Clamp(limit <= 0 ? 100 : limit, 1, ChatHistoryKeep);
        return new ChatHistoryDto(thread.Skip(Math.Max(0, thread.Count - n)).Select(Dto).ToList());
    });
}
