using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElteVo.Services.SignalRService;

/// <summary>
/// Turns a page of stored chat history (oldest first, as GetChatHistoryAsync returns it) into
/// display text. The newest messages are decrypted first and handed over in chunks, so the end of
/// the conversation shows before the older part is ready; each chunk is in chronological order.
/// Text comes from SentMessageCache when the id is known (own messages can't be decrypted by the
/// sender, and a message key works only once), else from ChatCrypto; the result is cached by id.
/// </summary>
public static class ChatHistoryDecryptor
{
    /// <summary>One history message and its display text.</summary>
    public sealed class Item
    {
        public ChatMessageData Msg { get; init; } = null!;
        public string Text { get; init; } = "";
    }

    /// <summary>Display text of a body that no cache or key could open.</summary>
    public const string Undecryptable = "🔒 Message could not be decrypted";

    public static async Task DecryptNewestFirstAsync(
        string peer,
        string me,
        IReadOnlyList<ChatMessageData> page,
        Func<IReadOnlyList<Item>, Task> onChunk,
        int chunkSize)
    {
        if (page == null || page.Count == 0) return;
        if (chunkSize <= 0) chunkSize = page.Count;

        // Chunk boundaries run from the end: the last chunkSize messages first, then the ones before.
        for (int end = page.Count; end > 0; end -= chunkSize)
        {
            int start = Math.Max(0, end - chunkSize);
            var chunk = new List<Item>(end - start);
            for (int i = start; i < end; i++)
            {
                var m = page[i];
                if (m == null) continue;
                bool mine = string.Equals(m.FromUsername, me, StringComparison.OrdinalIgnoreCase);
                chunk.Add(new Item { Msg = m, Text = await DecodeAsync(peer, mine, m).ConfigureAwait(false) });
            }
            if (chunk.Count > 0) await onChunk(chunk).ConfigureAwait(false);
        }
    }

    private static async Task<string> DecodeAsync(string peer, bool mine, ChatMessageData m)
    {
        string body = m.Body ?? "";
        // Invite, session-ended and GIF markers are sent in the clear.
        if (body.StartsWith("flinvite|", StringComparison.Ordinal)
            || body.StartsWith("flsessend|", StringComparison.Ordinal)
            || body.StartsWith("flgif|", StringComparison.Ordinal))
            return body;

        string? cached = string.IsNullOrEmpty(m.MessageId) ? null : SentMessageCache.TryGet(m.MessageId);
        if (SentMessageCache.IsUndecryptableMarker(cached)) return Undecryptable;
        if (cached != null) return cached;

        // Our own envelopes were sealed for the peer; without the cached plaintext they stay closed.
        if (mine && body.Length > 0 && body[0] == '{' && body.Contains("\"v\"")) return Undecryptable;

        string? text;
        bool permanent;
        try { (text, permanent) = await ChatCrypto.TryDecryptIncomingDetailed(peer, body).ConfigureAwait(false); }
        catch { text = null; permanent = false; }
        if (text != null)
        {
            if (!string.IsNullOrEmpty(m.MessageId)) SentMessageCache.Remember(m.MessageId, text);
            return text;
        }
        if (permanent && !string.IsNullOrEmpty(m.MessageId)) SentMessageCache.RememberUndecryptable(m.MessageId);
        return Undecryptable;
    }
}
