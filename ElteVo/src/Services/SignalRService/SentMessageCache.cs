using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using ElteVo.Storage;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services.SignalRService;

/// <summary>
/// Plaintext of chat messages by message id, for the signed-in user: loaded at sign-in from a file
/// under AppPaths "e2e" sealed by SecureStore, and saved there on every change. The sender cannot decrypt
/// its own ratchet envelopes, so this is the only source of its own messages' text; received
/// messages are cached too, because a ratchet message key works once. A message that can never be
/// decrypted is remembered with a marker, so it is not tried again.
/// </summary>
public static class SentMessageCache
{
    // Starts with a NUL, which no typed or decrypted chat text carries.
    private const string UndecryptableMarker = "\0e2e:undecryptable";

    private static readonly ConcurrentDictionary<string, string> _texts = new(StringComparer.Ordinal);
    private static readonly object _fileGate = new();
    private static string? _path;

    /// <summary>Replaces the cache with the user's saved one; from then on every change is saved.</summary>
    public static void Load(string username)
    {
        lock (_fileGate)
        {
            _texts.Clear();
            _path = Path.Combine(AppPaths.Sub("e2e"), "messages-" + RatchetSessionStore.HashName(username) + ".dat");
            if (SecureStore.ReadAllText(_path) is { } json)
                foreach (var (id, text) in JsonSerializer.Deserialize<Dictionary<string, string>>(json)!) _texts[id] = text;
        }
    }

    public static void Remember(string messageId, string text)
    {
        if (string.IsNullOrEmpty(messageId) || text == null) return;
        _texts[messageId] = text;
        Save();
    }

    /// <summary>Marks a message as permanently undecryptable, unless its plaintext is already known.</summary>
    public static void RememberUndecryptable(string messageId)
    {
        if (string.IsNullOrEmpty(messageId)) return;
        if (_texts.TryAdd(messageId, UndecryptableMarker)) Save();
    }

    /// <summary>The remembered text, the undecryptable marker, or null when the id is unknown.</summary>
    public static string? TryGet(string messageId)
    {
        if (string.IsNullOrEmpty(messageId)) return null;
        return _texts.TryGetValue(messageId, out var text) ? text : null;
    }

    public static bool IsUndecryptableMarker(string? text) => string.Equals(text, UndecryptableMarker, StringComparison.Ordinal);

    /// <summary>Empties the cache and deletes the signed-in user's file (log-out).</summary>
    public static void Clear()
    {
        lock (_fileGate)
        {
            _texts.Clear();
            if (_path != null) File.Delete(_path);
            _path = null;
        }
    }

    private static void Save()
    {
        lock (_fileGate)
        {
            if (_path == null) return;
            try { SecureStore.WriteAllText(_path, JsonSerializer.Serialize(_texts)); }
            catch (Exception ex) { AppLogger.Warn("E2E", $"Could not save the message cache: {ex.Message}"); }
        }
    }
}
