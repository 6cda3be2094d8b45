using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ArmDot.Client;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ElteVo.Services.SignalRService
{
    /// <summary>
    /// End-to-end encryption for chat message bodies, built on
    /// System.Security.Cryptography.{ECDiffieHellman, HKDF, AesGcm}.
    ///
    /// Key model:
    ///   * A persistent ECDH P-256 identity keypair is generated on first use,
    ///     and the private half is stored DPAPI-protected on disk.
    ///   * A peer's public identity key is looked up on first use and cached
    ///     locally for the session.
    ///   * The legacy v1 shared secret is derived per-pair:
    ///         raw    = ECDH(my_priv, their_pub)
    ///         salt   = utf8("ElteVo-Chat-Salt-v1")
    ///         info   = utf8("eltevo-chat-v1|" + min(u1,u2) + "|" + max(u1,u2))
    ///         key    = HKDF_SHA256(raw, salt, info, 32)
    ///   * v1 envelopes are AES-256-GCM with a 16-byte tag.
    ///
    /// v1 wire format:
    ///   {"v":1,"n":"<base64 nonce>","c":"<base64 ct+tag>"}
    ///
    /// Outgoing bodies are encrypted by the ratchet session manager (v2); if no
    /// session is available, EncryptForUserAsync falls back to the plaintext body.
    /// The receive path detects the envelope's "v" field and decrypts; plaintext
    /// passes through unchanged.
    /// </summary>
    [VirtualizeCode(true), HideStrings, ObfuscateControlFlow]
    public static class ChatCrypto
    {
        [VirtualizeCode(true), HideStrings]
        private sealed class Envelope
        {
            [JsonPropertyName("v")] public int V { get; set; }
            [JsonPropertyName("n")] public string N { get; set; } = "";
            [JsonPropertyName("c")] public string C { get; set; } = "";
        }

        /// <summary>
        /// Both peers must use byte-identical salt, or their v1 keys diverge and every tag check
        /// fails.
        /// </summary>
        private static readonly byte[] AppSalt = Encoding.UTF8.GetBytes("ElteVo-Chat-Salt-v1");
        private static readonly object _identityLock = new();
        private static ECDiffieHellman? _identity;

        private static string IdentityFilePath => Path.Combine(ElteVo.Storage.AppPaths.Sub("e2e"), "identity.bin");

        /// <summary>
        /// Public half of our identity (SPKI), base64. Generates the identity if it doesn't exist yet.
        /// </summary>
        public static string GetLocalPublicKeyB64()
        {
            EnsureIdentity();
            lock (_identityLock)
            {
                // The lock is held while exporting because the instance can be disposed and
                // replaced concurrently by InstallRestoredIdentity.
                return Convert.ToBase64String(_identity!.ExportSubjectPublicKeyInfo());
            }
        }

        /// <summary>First 8 hex chars of SHA-256(own spki) — the local fingerprint other users verify.</summary>
        internal static string LocalIdentityFingerprint()
        {
            try
            {
                using var sha = SHA256.Create();
                // The first 4 hash bytes become 8 uppercase hex chars. Any failure yields "??"
                // instead of throwing into a log call.
                return Convert.ToHexString(sha.ComputeHash(Convert.FromBase64String(GetLocalPublicKeyB64())), 0, 4);
            }
            catch { return "??"; }
        }

        // Diagnostics: fingerprint of an arbitrary (possibly different) identity, so the two sides
        // of a failed Decrypt can be compared by log line alone ("O has U's key B" vs "U is using key A").
        private static string FingerprintOf(ECDiffieHellman? ecdh)
        {
            try
            {
                if (ecdh == null) return "??";
                using var sha = SHA256.Create();
                return Convert.ToHexString(sha.ComputeHash(ecdh.ExportSubjectPublicKeyInfo()), 0, 4);
            }
            catch { return "??"; }
        }

        // The PKCS#8 private key of OUR identity (for the cross-device AccountKey backup). Null on any failure.
        // SENSITIVE: this is the raw long-term secret — callers must encrypt it before it leaves the device.
        internal static byte[]? GetLocalPrivateKeyPkcs8()
        {
            EnsureIdentity();
            lock (_identityLock)
            {
                // Export failures become null, so callers must handle a missing key rather than an
                // exception.
                try { return _identity!.ExportPkcs8PrivateKey(); } catch { return null; }
            }
        }

        /// <summary>
        /// Restore path: install an identity keypair that was recovered out-of-band (the cross-device
        /// backup, protected by the account password) so this fresh install inherits the account's identity —
        /// otherwise its first EnsureIdentity() would mint a NEW keypair, peers' pinned keys would mismatch, and
        /// every conversation would hit the "opposite MAC key" hard-stop. Called BEFORE enrollment, whose
        /// PublishIdentityAsync then publishes the RECOVERED public key (it reads GetLocalPublicKeyB64()). Only
        /// same-user devices hold the wrapping key, so this is same-account, not interception; user "verify new
        /// key" remains the hardening on top.
        /// </summary>
        public static void InstallRestoredIdentity(byte[] pkcs8PrivateKey)
        {
            if (pkcs8PrivateKey == null || pkcs8PrivateKey.Length == 0)
                throw new ArgumentException("Empty private key", nameof(pkcs8PrivateKey));
            lock (_identityLock)
            {
                var ecdh = ECDiffieHellman.Create();
                // The import runs before the old identity is disposed, so a malformed key throws
                // here and leaves both the current identity and the file on disk untouched.
                ecdh.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
                _identity?.Dispose();
                _identity = ecdh;
                // The restored key is saved so the next launch loads it in EnsureIdentity instead
                // of generating a new one.
                var protectedBytes = ElteVo.Security.DataProtector.Protect(pkcs8PrivateKey);
                File.WriteAllBytes(IdentityFilePath, protectedBytes);
            }
            // Session keys derived from the replaced private key would no longer match peers, so
            // all of them are dropped.
            ResetSessionCache();   // never reuse a session derived from the discarded (freshly-minted) key
            FendeNor.Engine.Diagnostics.AppLogger.Info("ChatCrypto", "Installed identity from cross-device backup; session caches cleared.");
        }

        /// <summary>
        /// Enrollment: publishes our identity's public key (SPKI, base64) to the backend key directory,
        /// so peers can build sessions with us. Call after sign-in.
        /// </summary>
        public static async Task<bool> PublishIdentityAsync()
        {
            return await Program.SignalRService.PublishIdentityKeyAsync(GetLocalPublicKeyB64());
        }

        /// <summary>
        /// Encrypt a chat body for delivery to a specific peer via the Double
        /// Ratchet session manager (v2 envelope). If no session is available,
        /// returns the plaintext body unchanged and lets the receiver accept it
        /// as-is. v1 (shared-static-key) is decrypt-only — senders never emit it.
        /// </summary>
        public static async Task<string> EncryptForUserAsync(string peerUsername, string plaintext)
        {
            // Null or empty bodies are returned as-is without contacting the ratchet manager.
            if (string.IsNullOrEmpty(plaintext)) return plaintext;
            var v2 = await RatchetSessionManager.EncryptAsync(peerUsername, plaintext);
            if (v2 != null) return v2;
            FendeNor.Engine.Diagnostics.AppLogger.Trace($"[ChatCrypto] No DR session for {peerUsername} yet — sending plaintext.");
            return plaintext;
        }

        /// <summary>If body is a v1 or v2 envelope, decrypt and return the plaintext.
        /// Otherwise pass through unchanged (legacy plaintext sender). Returns null
        /// on decryption failure. Callers that need to distinguish transient from
        /// permanent failure use TryDecryptIncomingDetailed instead.</summary>
        public static async Task<string?> TryDecryptIncoming(string peerUsername, string body)
        {
            var (plaintext, _) = await TryDecryptIncomingDetailed(peerUsername, body);
            return plaintext;
        }

        /// <summary>
        /// Same as <see cref="TryDecryptIncoming"/>, but the second tuple element is true when the
        /// failure is permanent — meaning retrying won't help. Caller can mark the message as
        /// "rejected" instead of "queued forever".
        /// </summary>
        public static async Task<(string? plaintext, bool permanentFailure)> TryDecryptIncomingDetailed(string peerUsername, string body)
        {
            if (string.IsNullOrEmpty(body)) return (body, false);

            // Heuristic: looks like an envelope (v1 HKDF or v2 Double Ratchet).
            // Cheap string-prefix check avoids a JSON-parse for the common case
            // of a raw-text body.
            if (body.Length < 8 || body[0] != '{' || !body.Contains("\"v\""))
            {
                Console.WriteLine($"[ChatCrypto] Plaintext body (no envelope) from {peerUsername}, len={body.Length}");
                return (body, false);
            }

            // Reaching here means the body starts with '{', is at least 8 chars, and mentions "v".
            // Sniffing still returns 0 for invalid JSON or a non-numeric v.
            int v = SniffEnvelopeVersion(body);
            Console.WriteLine($"[ChatCrypto] Incoming envelope v={v} from {peerUsername} (bodyLen={body.Length})");
            if (v == 2)
            {
                var (pt, permanent) = await RatchetSessionManager.DecryptDetailedAsync(peerUsername, body);
                // Diagnostic: log a null result on a v2 envelope (metadata only, never content).
                if (pt == null)
                    FendeNor.Engine.Diagnostics.AppLogger.Trace($"[E2E-DIAG] v2 decrypt returned null for {peerUsername} (localId={LocalIdentityFingerprint()}, bodyLen={body.Length}, permanent={permanent}).");
                return (pt, permanent);
            }
            if (v == 1)
            {
                var pt = await DecryptLegacyV1(peerUsername, body);
                if (pt == null) Console.WriteLine($"[ChatCrypto] v1 (legacy) decrypt FAILED for {peerUsername} — auth-tag mismatch.");
                // Every null from the v1 path is reported as permanent, whether the cause was a
                // missing key or a bad tag.
                return (pt, pt == null);
            }
            Console.WriteLine($"[ChatCrypto] Unknown envelope version v={v} from {peerUsername}; passing through as plaintext.");
            // Version 0 and any version other than 1 or 2 are passed through unchanged and are not
            // counted as failures.
            return (body, false);
        }

        private static int SniffEnvelopeVersion(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                // A non-integer or out-of-range number makes GetInt32 throw, and that also ends as
                // 0.
                if (doc.RootElement.TryGetProperty("v", out var vEl) && vEl.ValueKind == JsonValueKind.Number)
                    return vEl.GetInt32();
            }
            catch { }
            return 0;
        }

        private static async Task<string?> DecryptLegacyV1(string peerUsername, string body)
        {
            Envelope? env;
            try
            {
                env = JsonSerializer.Deserialize<Envelope>(body);
            }
            catch { return body; }

            if (env == null || env.V != 1 || string.IsNullOrEmpty(env.N) || string.IsNullOrEmpty(env.C))
                return body;

            try
            {
                var key = await GetOrDeriveSessionKeyAsync(peerUsername);
                // A null key means no published peer key could be fetched or ECDH failed. Either
                // way no decryption is attempted.
                if (key == null) return null;

                var nonce = Convert.FromBase64String(env.N);
                var ctWithTag = Convert.FromBase64String(env.C);
                // The ciphertext and tag travel concatenated with the tag last. For example, 21
                // decoded bytes split into 5 bytes of ciphertext and a 16-byte tag. Anything
                // shorter than the tag alone cannot be an envelope.
                if (ctWithTag.Length < 16) return null;

                var ct = new byte[ctWithTag.Length - 16];
                var tag = new byte[16];
                Buffer.BlockCopy(ctWithTag, 0, ct, 0, ct.Length);
                Buffer.BlockCopy(ctWithTag, ct.Length, tag, 0, 16);

                var pt = new byte[ct.Length];
#pragma warning disable SYSLIB0053
                // The tag size must stay 16 to match the v1 format. A nonce of any length AesGcm
                // rejects throws here and is reported as a null result.
                using var aes = new AesGcm(key, 16);
                // A tag mismatch throws before the plaintext is returned, so callers never see
                // partially decrypted bytes.
                aes.Decrypt(nonce, ct, tag, pt);
#pragma warning restore SYSLIB0053
                return Encoding.UTF8.GetString(pt);
            }
            catch { return null; }
        }

        /// <summary>
        /// Full wipe — drops every cached peer identity + derived session key
        /// and resets the ratchet session manager's cache. Our own ECDH
        /// identity is kept.
        /// </summary>
        public static void ResetSessionCache()
        {
            _sessionKeys.Clear();
            _peerPubKeys.Clear();
            RatchetSessionManager.ResetCache();
        }

        /// <summary>
        /// SELECTIVE wipe — tear down the encryption session with ONE peer only,
        /// leaving every other conversation untouched. Drops that peer's cached
        /// identity key and derived session key and resets its ratchet session,
        /// so the next send/receive re-bootstraps.
        /// </summary>
        public static void ResetSessionForPeer(string peerUsername)
        {
            // Null, empty or whitespace names are ignored so no cache entry is touched.
            if (string.IsNullOrWhiteSpace(peerUsername)) return;
            _sessionKeys.TryRemove(peerUsername, out _);
            _peerPubKeys.TryRemove(peerUsername, out _);
            RatchetSessionManager.ResetSessionForPeer(peerUsername);
            Console.WriteLine($"[ChatCrypto] Ratchet wiped for peer {peerUsername}; next send/receive will re-bootstrap.");
        }

        public static bool HasPeerIdentityKey(string peerUsername)
        {
            if (string.IsNullOrWhiteSpace(peerUsername)) return false;
            // This only reflects keys fetched during this run. It does not query the key
            // directory.
            return _peerPubKeys.ContainsKey(peerUsername);
        }

        // --- helpers ---

        private static void EnsureIdentity()
        {
            // The unlocked check is a fast path only. The recheck under the lock keeps two first
            // callers from each generating and saving a different keypair.
            if (_identity != null) return;
            lock (_identityLock)
            {
                if (_identity != null) return;
                var path = IdentityFilePath;
                if (File.Exists(path))
                {
                    try
                    {
                        var protectedBytes = File.ReadAllBytes(path);
                        var pkcs8 = ElteVo.Security.DataProtector.Unprotect(protectedBytes);
                        var ecdh = ECDiffieHellman.Create();
                        ecdh.ImportPkcs8PrivateKey(pkcs8, out _);
                        _identity = ecdh;
                        // Diagnostics: log identity state (never key material), so it is visible
                        // whether the identity is stable across launches (Loaded) or regenerated (Generated).
                        FendeNor.Engine.Diagnostics.AppLogger.Trace($"[E2E-DIAG] Identity LOADED from disk (localId={FingerprintOf(_identity)}). Good — the key is stable across launches.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Fall through and regenerate; the old file is unreadable (DPAPI machine
                        // change, etc.).
                        FendeNor.Engine.Diagnostics.AppLogger.Trace($"[E2E-DIAG] Identity file EXISTS but DataProtector.Unprotect FAILED ({ex.GetType().Name}: {ex.Message}); deleting + regenerating. If this repeats every launch, DPAPI is broken on this build → that is why decryption fails everywhere.");
                        // A failed delete is ignored. The write below replaces the file anyway if
                        // protection succeeds.
                        try { File.Delete(path); } catch { }
                    }
                }
                else
                {
                    FendeNor.Engine.Diagnostics.AppLogger.Trace("[E2E-DIAG] No identity file on disk yet — first run for this user, or the file was wiped.");
                }
                // A newly generated identity makes every public key peers already hold for us
                // stale, so existing sessions stop matching.
                var fresh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                var priv = fresh.ExportPkcs8PrivateKey();
                bool persisted;
                try
                {
                    var protectedBytes = ElteVo.Security.DataProtector.Protect(priv);
                    File.WriteAllBytes(path, protectedBytes);
                    persisted = true;
                }
                catch (Exception ex)
                {
                    persisted = false;
                    FendeNor.Engine.Diagnostics.AppLogger.Trace($"[E2E-DIAG] Could NOT persist the new identity ({ex.GetType().Name}: {ex.Message}) — it will change again next launch. DataProtector.Protect is failing.");
                }
                // The identity is installed even when saving failed. It works for this run but is
                // replaced on the next launch.
                _identity = fresh;
                FendeNor.Engine.Diagnostics.AppLogger.Trace($"[E2E-DIAG] Identity GENERATED fresh (localId={FingerprintOf(_identity)}, persisted={persisted}). Seeing this on EVERY launch = the root cause of the decrypt failures.");
            }
        }

        // 32-byte derived key cached per peer username, HKDF'd with
        // pair-specific info so both directions land on the same value.
        private static readonly ConcurrentDictionary<string, byte[]> _sessionKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lookups ignore case, so "Alice" and "alice" share one cached key. This matches the
        /// lowercased names used in the HKDF info.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _peerPubKeys = new(StringComparer.OrdinalIgnoreCase);

        // Fetch peer's public key (cached for the session so we don't
        // hammer the registry on every send/receive). Shared by the v1 path and the ratchet sessions.
        internal static async Task<string?> GetPeerIdentityKeyB64Async(string peerUsername)
        {
            // Only successful lookups are cached, so a missing or empty key is fetched again on
            // the next call.
            if (_peerPubKeys.TryGetValue(peerUsername, out var cached)) return cached;
            var pubB64 = await Program.SignalRService.GetIdentityKeyAsync(peerUsername);
            if (string.IsNullOrEmpty(pubB64)) return null;
            _peerPubKeys[peerUsername] = pubB64;
            return pubB64;
        }

        private static async Task<byte[]?> GetOrDeriveSessionKeyAsync(string peerUsername)
        {
            EnsureIdentity();

            // A cached key is reused until ResetSessionCache or ResetSessionForPeer runs, even if
            // our identity has been replaced since it was derived.
            if (_sessionKeys.TryGetValue(peerUsername, out var cached)) return cached;

            var pubB64 = await GetPeerIdentityKeyB64Async(peerUsername);
            if (pubB64 == null) return null;

            byte[] raw;
            try
            {
                using var peer = ECDiffieHellman.Create();
                peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pubB64), out _);
                lock (_identityLock)
                {
                    // The lock is needed because InstallRestoredIdentity can dispose and swap
                    // _identity at any time.
                    raw = _identity!.DeriveRawSecretAgreement(peer.PublicKey);
                }
            }
            catch (Exception ex)
            {
                FendeNor.Engine.Diagnostics.AppLogger.Trace($"[ChatCrypto] ECDH derive failed for {peerUsername}: {ex.Message}");
                return null;
            }

            // HKDF: fixed app salt, info = "eltevo-chat-v1|" + sorted(myUser, peerUser).
            // Mixing in fixed app/context info prevents cross-protocol reuse.
            var me = Program.SignalRService?.CurrentUsername ?? "";
            // Both sides lowercase and order the two names the same way, so they build identical
            // info. For example, "Bob" talking to "alice" and "alice" talking to "Bob" both yield
            // "alice|bob".
            var pairKey = string.CompareOrdinal(me.ToLowerInvariant(), peerUsername.ToLowerInvariant()) < 0
                ? me.ToLowerInvariant() + "|" + peerUsername.ToLowerInvariant()
                : peerUsername.ToLowerInvariant() + "|" + me.ToLowerInvariant();
            var contextInfo = Encoding.UTF8.GetBytes("eltevo-chat-v1|" + pairKey);
            // The output is 32 bytes, which is the AES-256 key size used for v1 envelopes.
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, raw, 32, salt: AppSalt, info: contextInfo);
            // Only the raw ECDH secret is zeroed. The derived key stays cached until a reset.
            Array.Clear(raw, 0, raw.Length);
            _sessionKeys[peerUsername] = key;
            return key;
        }
    }
}
