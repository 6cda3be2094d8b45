using System.IO;
using ElteVo.Storage;

namespace ElteVo.Services.SignalRService;

/// <summary>
/// The v2 (Double Ratchet) sessions of the signed-in user, used by ChatCrypto. They are built from our
/// identity (ChatCrypto's key) and the peer's published identity key (looked up through ChatCrypto,
/// which keeps it for HasPeerIdentityKey), and saved per peer under AppPaths "e2e/ratchet".
/// See RatchetSessionStore for the roles and the envelope.
/// </summary>
public static class RatchetSessionManager
{
    private static readonly object _gate = new();
    private static RatchetSessionStore? _store;

    /// <summary>The v2 envelope of plaintext for the peer, or null when there is no session (the peer has no identity key).</summary>
    public static Task<string?> EncryptAsync(string peerUsername, string plaintext) =>
        Current() is { } store ? store.EncryptAsync(peerUsername, plaintext) : Task.FromResult<string?>(null);

    /// <summary>The plaintext of a v2 envelope; on failure, whether it is permanent.</summary>
    public static Task<(string? plaintext, bool permanent)> DecryptDetailedAsync(string peerUsername, string body) =>
        Current() is { } store
            ? store.DecryptDetailedAsync(peerUsername, body)
            : Task.FromResult<(string? plaintext, bool permanent)>((null, false));

    /// <summary>Drops every session held in memory and the signed-in user's store; the next call reads identity and user again.</summary>
    public static void ResetCache()
    {
        lock (_gate)
        {
            _store?.ResetCache();
            _store = null;
        }
    }

    public static void ResetSessionForPeer(string peerUsername) => Current()?.ResetSessionForPeer(peerUsername);

    private static RatchetSessionStore? Current()
    {
        var me = Program.SignalRService?.CurrentUsername;
        if (string.IsNullOrWhiteSpace(me)) return null;
        lock (_gate)
        {
            if (_store != null && string.Equals(_store.LocalUsername, me.Trim(), StringComparison.OrdinalIgnoreCase))
                return _store;
            var identity = ChatCrypto.GetLocalPrivateKeyPkcs8();
            if (identity == null) return null;
            _store = new RatchetSessionStore(me, identity, Path.Combine(AppPaths.Sub("e2e"), "ratchet"), ChatCrypto.GetPeerIdentityKeyB64Async);
            return _store;
        }
    }
}
