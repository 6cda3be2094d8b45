using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElteVo.Storage;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services.SignalRService;

/// <summary>
/// The Double Ratchet sessions of one local user with each peer (RatchetSessionManager holds the one
/// of the signed-in user).
///
/// A session is built from the two identity keys: DoubleRatchet.Initialize(ECDH(my identity, peer
/// identity), my identity, peer identity), which both sides compute alike. Roles: the user whose
/// lower-cased username sorts first (ordinal) is the initiator. Its first message starts the DH
/// ratchet from the peer's identity key. The responder's first messages go out on a chain both sides
/// derive from the initial root key (the initiator's receiving chain), under the responder's identity
/// key; so whichever side writes first, and even when both write before either has received, the
/// other side decrypts.
///
/// Each peer's state is saved after every step (SecureStore, one file per peer in a folder of the
/// local user under the given root) with the two identity keys it was built from; a saved session
/// whose keys no longer match (new identity on either side) is replaced by a new one.
/// </summary>
internal sealed class RatchetSessionStore
{
    private static readonly byte[] ResponderChainInfo = Encoding.UTF8.GetBytes("eltevo-dr-responder-ck-v1");

    private sealed class Entry
    {
        public DoubleRatchet Ratchet = null!;
        public string PeerKey = "";
    }

    private sealed class SavedSession
    {
        [JsonPropertyName("local")] public string Local { get; set; } = "";
        [JsonPropertyName("peer")] public string Peer { get; set; } = "";
        [JsonPropertyName("state")] public string State { get; set; } = "";
    }

    private readonly string _localUser;
    private readonly byte[] _identityPkcs8;
    private readonly string _localKey;
    private readonly string _folder;
    private readonly Func<string, Task<string?>> _peerIdentityKey;
    private readonly object _sync = new();
    private readonly Dictionary<string, Entry> _sessions = new(StringComparer.Ordinal);

    /// <param name="peerIdentityKey">Looks up a peer's published identity key (SPKI, base64); null when unknown.</param>
    public RatchetSessionStore(string localUsername, byte[] identityPkcs8, string root, Func<string, Task<string?>> peerIdentityKey)
    {
        _localUser = Normalize(localUsername);
        _identityPkcs8 = identityPkcs8;
        using (var id = ECDiffieHellman.Create())
        {
            id.ImportPkcs8PrivateKey(identityPkcs8, out _);
            _localKey = Convert.ToBase64String(id.ExportSubjectPublicKeyInfo());
        }
        _folder = Path.Combine(root, HashName(_localUser));
        _peerIdentityKey = peerIdentityKey;
    }

    public string LocalUsername => _localUser;

    /// <summary>The v2 envelope JSON, or null when no session can be had with the peer (no identity key).</summary>
    public async Task<string?> EncryptAsync(string peer, string plaintext)
    {
        var key = Normalize(peer);
        if (key.Length == 0) return null;
        var peerKey = await LookUpUnlessLoadedAsync(peer, key);
        lock (_sync)
        {
            var entry = GetOrLoad(key, peerKey);
            if (entry == null) return null;
            var envelope = entry.Ratchet.Encrypt(Encoding.UTF8.GetBytes(plaintext));
            Save(key, entry);
            return JsonSerializer.Serialize(envelope);
        }
    }

    /// <summary>
    /// The plaintext of a v2 envelope. On failure the flag says whether it is permanent (malformed,
    /// altered, or a message key already used) or transient (no session with the peer yet).
    /// </summary>
    public async Task<(string? plaintext, bool permanent)> DecryptDetailedAsync(string peer, string body)
    {
        DoubleRatchet.Envelope? envelope;
        try { envelope = JsonSerializer.Deserialize<DoubleRatchet.Envelope>(body); }
        catch (JsonException) { envelope = null; }
        if (envelope == null || envelope.V != 2 || string.IsNullOrEmpty(envelope.DhPub)
            || string.IsNullOrEmpty(envelope.Nonce) || string.IsNullOrEmpty(envelope.CtTag))
            return (null, true);

        var key = Normalize(peer);
        if (key.Length == 0) return (null, false);
        var peerKey = await LookUpUnlessLoadedAsync(peer, key);
        lock (_sync)
        {
            var entry = GetOrLoad(key, peerKey);
            if (entry == null) return (null, false);
            // TryDecrypt advances the chains before the tag is checked, so it runs on a copy; a
            // message that does not decrypt leaves the session as it was.
            var work = DoubleRatchet.Deserialize(entry.Ratchet.Serialize());
            var plain = work.TryDecrypt(envelope);
            if (plain == null) return (null, true);
            entry.Ratchet = work;
            Save(key, entry);
            return (Encoding.UTF8.GetString(plain), false);
        }
    }

    /// <summary>Drops the sessions held in memory; saved ones are read again on next use.</summary>
    public void ResetCache()
    {
        lock (_sync) _sessions.Clear();
    }

    /// <summary>Ends the session with one peer, saved state included; the next message starts a new one.</summary>
    public void ResetSessionForPeer(string peer)
    {
        var key = Normalize(peer);
        if (key.Length == 0) return;
        lock (_sync)
        {
            _sessions.Remove(key);
            try { File.Delete(PathFor(key)); }
            catch (Exception ex) { AppLogger.Warn("E2E", $"Could not delete the ratchet state for {key}: {ex.Message}"); }
        }
    }

    private static string Normalize(string? username) => (username ?? "").Trim().ToLowerInvariant();

    private async Task<string?> LookUpUnlessLoadedAsync(string peer, string key)
    {
        lock (_sync)
        {
            if (_sessions.ContainsKey(key)) return null;
        }
        try
        {
            var peerKey = await _peerIdentityKey(peer);
            return string.IsNullOrWhiteSpace(peerKey) ? null : peerKey.Trim();
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[E2E] Identity key lookup for {peer} failed: {ex.Message}");
            return null;
        }
    }

    // Caller holds _sync. peerKey is the freshly looked-up key, or null when none was looked up or found.
    private Entry? GetOrLoad(string key, string? peerKey)
    {
        if (_sessions.TryGetValue(key, out var entry)) return entry;

        var saved = Load(key);
        if (saved != null && saved.Local == _localKey && (peerKey == null || saved.Peer == peerKey))
        {
            try { entry = new Entry { Ratchet = DoubleRatchet.Deserialize(Convert.FromBase64String(saved.State)), PeerKey = saved.Peer }; }
            catch (Exception ex) { AppLogger.Warn("E2E", $"Saved ratchet state for {key} is unreadable ({ex.GetType().Name}); starting a new session."); }
        }
        else if (saved != null && peerKey != null)
        {
            AppLogger.Info("E2E", $"Identity key changed since the ratchet with {key} was built; starting a new session.");
        }

        if (entry == null)
        {
            if (peerKey == null) return null;
            entry = Create(key, peerKey);
            if (entry == null) return null;
            Save(key, entry);
        }
        _sessions[key] = entry;
        return entry;
    }

    private Entry? Create(string key, string peerKey)
    {
        try
        {
            var peerSpki = Convert.FromBase64String(peerKey);
            byte[] shared;
            using (var me = ECDiffieHellman.Create())
            using (var them = ECDiffieHellman.Create())
            {
                me.ImportPkcs8PrivateKey(_identityPkcs8, out _);
                them.ImportSubjectPublicKeyInfo(peerSpki, out _);
                shared = me.DeriveRawSecretAgreement(them.PublicKey);
            }
            var initial = DoubleRatchet.Initialize(shared, _identityPkcs8, peerSpki);
            CryptographicOperations.ZeroMemory(shared);

            var snap = JsonSerializer.Deserialize<DoubleRatchet.Snapshot>(initial.Serialize())!;
            var responderChain = Convert.ToBase64String(HKDF.DeriveKey(HashAlgorithmName.SHA256,
                Convert.FromBase64String(snap.RK), 32, salt: null, info: ResponderChainInfo));
            if (string.CompareOrdinal(_localUser, key) < 0) snap.CKr = responderChain;
            else snap.CKs = responderChain;
            return new Entry { Ratchet = DoubleRatchet.Deserialize(JsonSerializer.SerializeToUtf8Bytes(snap)), PeerKey = peerKey };
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            AppLogger.Warn("E2E", $"Could not start a ratchet session with {key}: {ex.Message}");
            return null;
        }
    }

    private string PathFor(string key) => Path.Combine(_folder, HashName(key) + ".bin");

    // File-system-safe stand-in for a (normalized) username.
    internal static string HashName(string name) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)), 0, 16).ToLowerInvariant();

    private SavedSession? Load(string key)
    {
        var text = SecureStore.ReadAllText(PathFor(key));
        if (text == null) return null;
        try { return JsonSerializer.Deserialize<SavedSession>(text); }
        catch (JsonException) { return null; }
    }

    private void Save(string key, Entry entry)
    {
        try
        {
            var saved = new SavedSession { Local = _localKey, Peer = entry.PeerKey, State = Convert.ToBase64String(entry.Ratchet.Serialize()) };
            SecureStore.WriteAllText(PathFor(key), JsonSerializer.Serialize(saved));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("E2E", $"Could not save the ratchet state for {key}: {ex.Message}");
        }
    }
}
