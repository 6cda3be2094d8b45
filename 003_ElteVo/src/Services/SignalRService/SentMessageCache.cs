using System.Collections.Concurrent;

namespace ElteVo.Services.SignalRService;

/// <summary>
/// In-memory plaintext of chat messages by message id, for this sign-in. The sender cannot decrypt
/// its own ratchet envelopes, so this is the only source of its own messages' text; received
/// messages are cached too, because a ratchet message key works once. A message that can never be
/// decrypted is remembered with a marker, so it is not tried again.
/// </summary>
public static class SentMessageCache
{
    // Starts with a NUL, which no typed or decrypted chat text carries.
    private const string UndecryptableMarker = "\0e2e:undecryptable";

    private static readonly ConcurrentDictionary<string, string> _texts = new(StringComparer.Ordinal);

    public static void Remember(string messageId, string text)
    {
        if (string.IsNullOrEmpty(messageId) || text == null) return;
        _texts[messageId] = text;
    }

    /// <summary>Marks a message as permanently undecryptable, unless its plaintext is already known.</summary>
    public static void RememberUndecryptable(string messageId)
    {
        if (string.IsNullOrEmpty(messageId)) return;
        _texts.TryAdd(messageId, UndecryptableMarker);
    }

    /// <summary>The remembered text, the undecryptable marker, or null when the id is unknown.</summary>
    public static string? TryGet(string messageId)
    {
        if (string.IsNullOrEmpty(messageId)) return null;
        return _texts.TryGetValue(messageId, out var text) ? text : null;
    }

    public static bool IsUndecryptableMarker(string? text) => string.Equals(text, UndecryptableMarker, StringComparison.Ordinal);

    public static void Clear() => _texts.Clear();
}
