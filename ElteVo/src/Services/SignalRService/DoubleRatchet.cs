/*
 * Keeps one side of a Double Ratchet session: a root key, sending and receiving chain keys, the
 * current local and remote EC key pairs, message counters, and a store of message keys derived
 * ahead for out-of-order messages. A session starts from Initialize or Deserialize. Encrypt and
 * TryDecrypt both change the state, and Serialize returns all of it as JSON so it can be saved
 * afterwards. Encrypt creates a sending chain when none exists, steps it once per message and
 * seals with AES-GCM, binding the header in as associated data. TryDecrypt first looks up a stored
 * key; otherwise it ratchets on a new remote public key, skips forward and steps the receiving
 * chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ArmDot.Client;

namespace ElteVo.Services.SignalRService;

[ObfuscateControlFlow]
[HideStrings]
[VirtualizeCode]
public sealed class DoubleRatchet
{
    /// <summary>
    /// HKDF info label used by the initial root derivation and by every KdfRk call.
    /// </summary>
    private static readonly byte[] KDF_RK_INFO  = System.Text.Encoding.UTF8.GetBytes("eltevo-dr-rk-v1");
    /// <summary>
    /// Single-byte HMAC inputs for StepChain: 0x01 derives the next chain key and 0x02 the message
    /// key.
    /// </summary>
    private static readonly byte[] KDF_CK_BYTE  = [0x01];
    private static readonly byte[] KDF_MK_BYTE  = [0x02];
    /// <summary>
    /// MAX_SKIP caps how many keys one SkipReceivingKeys call may derive; MAX_SKIPPED_TOTAL caps
    /// the whole skipped-key store.
    /// </summary>
    const int MAX_SKIP = 1000;
    const int MAX_SKIPPED_TOTAL = 5000;

    /// <summary>
    /// Message keys derived ahead, keyed by the base64 remote public key, a '|' and the counter; an
    /// entry is removed when it is used.
    /// </summary>
    private readonly Dictionary<string,byte[]> _skipped = new(StringComparer.Ordinal);
    /// <summary>
    /// _cks and _ckr are null until a chain exists; _dhrPub is the remote ratchet key in SPKI form,
    /// and _dhsPriv/_dhsPub are the local pair in PKCS#8/SPKI form.
    /// </summary>
    private byte[] _rk, _cks, _ckr, _dhrPub, _dhsPriv, _dhsPub;
    /// <summary>
    /// _ns counts sends on the current sending chain, _nr counts receives on the current receiving
    /// chain, and _pn is the previous sending chain's length, which goes into headers.
    /// </summary>
    private int _ns, _nr, _pn;
    private DoubleRatchet() => _rk = Array.Empty<byte>();

    /// <summary>
    /// Builds a session with no chain keys. The root key is HKDF-SHA256 of the shared secret, the
    /// local identity pair serves as the first sending ratchet pair, and the peer identity key
    /// serves as the first remote ratchet key.
    /// </summary>
    public static DoubleRatchet Initialize(byte[] sharedSecret,
        byte[] myIdentityPrivPkcs8, byte[] peerIdentityPubSpki)
    {
        if (sharedSecret == null || sharedSecret.Length < 16)
            throw new ArgumentException("sharedSecret must be ≥16 bytes", nameof(sharedSecret));
        if (myIdentityPrivPkcs8 == null || myIdentityPrivPkcs8.Length == 0)
            throw new ArgumentException("identity priv required", nameof(myIdentityPrivPkcs8));
        if (peerIdentityPubSpki == null || peerIdentityPubSpki.Length == 0)
            throw new ArgumentException("peer identity pub required", nameof(peerIdentityPubSpki));

        // The public half is recomputed from the private key, so callers pass only the private
        // key.
        byte[] idPubSpki;
        using (ECDiffieHellman id = ECDiffieHellman.Create()) {
            id.ImportPkcs8PrivateKey(myIdentityPrivPkcs8, out _);
            idPubSpki = id.ExportSubjectPublicKeyInfo();
        }
        byte[] rk = HKDF.DeriveKey(HashAlgorithmName.SHA256,
                    sharedSecret, 32, salt: null, info: KDF_RK_INFO);
        var r = new DoubleRatchet {
            _rk = rk,
            _dhsPriv = (byte[])myIdentityPrivPkcs8.Clone(),
            _dhsPub  = idPubSpki,
            _dhrPub = (byte[])peerIdentityPubSpki.Clone()
        };

        return r;
    }
    /// <summary>
    /// Restores state written by Serialize; empty strings become null, so absent chains and keys
    /// stay absent.
    /// </summary>
    public static DoubleRatchet Deserialize(byte[] json)
    {
        // A JSON literal null deserializes to null and is rejected here.
        var snap = JsonSerializer.Deserialize<Snapshot>(json)
                   ?? throw new InvalidDataException("Empty ratchet snapshot");
        var r = new DoubleRatchet {
            _rk      = Convert.FromBase64String(snap.RK),
            _cks     = string.IsNullOrEmpty(snap.CKs) ? null : Convert.FromBase64String(snap.CKs),
            _ckr     = string.IsNullOrEmpty(snap.CKr) ? null : Convert.FromBase64String(snap.CKr),
            _dhrPub  = string.IsNullOrEmpty(snap.DHrPub)  ? null : Convert.FromBase64String(snap.DHrPub),
            _dhsPriv = string.IsNullOrEmpty(snap.DHsPriv) ? null : Convert.FromBase64String(snap.DHsPriv),
            _dhsPub  = string.IsNullOrEmpty(snap.DHsPub)  ? null : Convert.FromBase64String(snap.DHsPub),
            _ns = snap.Ns, _nr = snap.Nr, _pn = snap.PN,
        };
        if (snap.Skipped != null) {
            foreach (var kv in snap.Skipped)
                r._skipped[kv.Key] = Convert.FromBase64String(kv.Value);
        }

        return r;
    }

    /// <summary>
    /// The output holds private keys and chain keys in base64 and needs the same secrecy as the
    /// live session; null fields are written as empty strings.
    /// </summary>
    public byte[] Serialize()
    {
        var snap = new Snapshot {
            RK      = Convert.ToBase64String(_rk),
            CKs     = _cks  != null ? Convert.ToBase64String(_cks)  : "",
            CKr     = _ckr  != null ? Convert.ToBase64String(_ckr)  : "",
            DHrPub  = _dhrPub  != null ? Convert.ToBase64String(_dhrPub)  : "",
            DHsPriv = _dhsPriv != null ? Convert.ToBase64String(_dhsPriv) : "",
            DHsPub  = _dhsPub  != null ? Convert.ToBase64String(_dhsPub)  : "",
            Ns = _ns, Nr = _nr, PN = _pn,
            Skipped = _skipped.ToDictionary(kv => kv.Key, kv => Convert.ToBase64String(kv.Value)),
        };
        return JsonSerializer.SerializeToUtf8Bytes(snap);
    }

    public Envelope Encrypt(byte[] plaintext)
    {
        // Only when no sending chain exists, as right after Initialize, is a new local pair made
        // and a chain derived.
        if (_cks == null) EnsureSendingChain();
        // Each message takes one chain step, and the old chain key is replaced.
        var (messageKey, newCks) = StepChain(_cks);
        _cks = newCks;
        // Header fields are set before sealing because AssociatedData binds V, DhPub, PN and N
        // into the tag; changing any of them later makes decryption fail.
        var env = new Envelope {
            V      = 2,
            DhPub  = Convert.ToBase64String(_dhsPub),
            PN     = _pn, N = _ns,
            Nonce  = Convert.ToBase64String(GenerateNonce()),
            CtTag  = "", // Set after our encryption
        };
        byte[] nonce = Convert.FromBase64String(env.Nonce);
        byte[] aad   = AssociatedData(env);
        byte[] ct    = new byte[plaintext.Length];
        byte[] tag   = new byte[16];
        using (var aes = new AesGcm(messageKey, 16)) aes.Encrypt(nonce, plaintext, ct, tag, aad);
        Array.Clear(messageKey, 0, messageKey.Length);
        // The output is ciphertext followed by the 16-byte tag, so a 5-byte plaintext gives 21
        // bytes.
        byte[] ctTag = new byte[ct.Length + 16];
        Buffer.BlockCopy(ct, 0, ctTag, 0, ct.Length);
        Buffer.BlockCopy(tag, 0, ctTag, ct.Length, 16);
        env.CtTag = Convert.ToBase64String(ctTag);
        // _ns is incremented after use, so the first message on a chain carries N = 0.
        _ns++;
        return env;
    }

    /// <summary>
    /// Returns the plaintext, or null on any failure; the state may already have advanced when null
    /// comes back.
    /// </summary>
    public byte[] TryDecrypt(Envelope header)
    {
        int nrBefore = _nr;
        try
        {
            // Uses the header's DhPub string as sent, matching the base64 form that
            // SkipReceivingKeys stores.
            string skipKey = header.DhPub + "|" + header.N;
            if (_skipped.TryGetValue(skipKey, out byte[] stored))
            {
                _skipped.Remove(skipKey);
                byte[] pt = DecryptWithMessageKey(stored, header);
                Diag($"skipped-key path N={header.N} nr={nrBefore} → {(pt == null ? "NULL(auth-tag)" : "ok")}");
                return pt;
            }
            // A header key different from the stored remote key means the peer has ratcheted.
            bool newDh = _dhrPub == null || !ByteArrayEquals(Convert.FromBase64String(header.DhPub), _dhrPub);
            if (newDh)
            {
                // Keys still owed on the old receiving chain, up to the peer's previous chain
                // length PN, are stored before that chain is replaced.
                SkipReceivingKeys(header.PN);
                DHRatchetStep(header);
            }
            // With _nr = 3 and N = 6, keys 3, 4 and 5 are stored, _nr becomes 6, and the next step
            // yields key 6.
            SkipReceivingKeys(header.N);
            // The chain and _nr advance before decryption, so a failed tag still consumes this
            // key.
            var (messageKey, newCkr) = StepChain(_ckr);
            _ckr = newCkr; _nr++;
            byte[] plaintext = DecryptWithMessageKey(messageKey, header);
            // Logging only; the null result is returned either way.
            if (plaintext == null)
                Diag($"in-order path NULL(auth-tag) N={header.N} PN={header.PN} nrBefore={nrBefore} newDh={newDh}"
                     + (header.N < nrBefore
                        ? " — message counter is BEHIND our chain: this is a HISTORY RE-DECRYPT (key already consumed), not corruption."
                        : " — live auth-tag/AAD mismatch (wrong key: identity changed, or bootstrap seed differs from sender)."));
            return plaintext;
        }
        catch (CryptographicException ce)
        {
            // Also catches the too-large skip window thrown by SkipReceivingKeys.
            Diag($"CryptographicException N={header.N} PN={header.PN} nrBefore={nrBefore}: {ce.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Diag($"unexpected {ex.GetType().Name} N={header.N} nrBefore={nrBefore}: {ex.Message}");
            return null; // any parse/key error = auth tag failure — never reveal why
        }
    }

    /// <summary>
    /// Trace logging that swallows any logger exception, so logging cannot change the decryption
    /// result.
    /// </summary>
    private static void Diag(string msg)
    {
        try { FendeNor.Engine.Diagnostics.AppLogger.Trace("[E2E-DIAG][DR] " + msg); } catch { }
    }

    /// <summary>
    /// Generates a new P-256 pair and derives the sending chain from the root key plus DH against
    /// the remote key; with no remote key, a copy of the root key is the KDF input instead.
    /// </summary>
    private void EnsureSendingChain()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        _dhsPriv = ecdh.ExportPkcs8PrivateKey();
        _dhsPub  = ecdh.ExportSubjectPublicKeyInfo();
        byte[] t;
        if (_dhrPub != null) {
            using var r = ECDiffieHellman.Create();
            r.ImportSubjectPublicKeyInfo(_dhrPub, out _);
            t = ecdh.DeriveRawSecretAgreement(r.PublicKey);
        } else {
            t = (byte[])_rk.Clone();
        }
        var (newRk, newCks) = KdfRk(_rk, t);
        _rk = newRk; _cks = newCks;
        Array.Clear(t, 0, t.Length);
    }

    /// <summary>
    /// Performs two root-chain steps per new remote key. DH of the current local private key with
    /// the new remote key gives the receiving chain; then a fresh local pair and a second DH give
    /// the next sending chain. Counters reset so the new chains start at 0.
    /// </summary>
    private void DHRatchetStep(Envelope header)
    {
        _pn = _ns; _ns = 0; _nr = 0;
        _dhrPub = Convert.FromBase64String(header.DhPub);
        byte[] t1 = ComputeDh(_dhsPriv, _dhrPub);
        var (rk1, ckr) = KdfRk(_rk, t1);
        _rk = rk1;
        _ckr = ckr;
        Array.Clear(t1, 0, t1.Length);
        using var newEcdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        _dhsPriv = newEcdh.ExportPkcs8PrivateKey();
        _dhsPub  = newEcdh.ExportSubjectPublicKeyInfo();
        byte[] t2 = ComputeDh(_dhsPriv, _dhrPub);
        var (rk2, cks) = KdfRk(_rk, t2);
        _rk = rk2; _cks = cks;
        Array.Clear(t2, 0, t2.Length);
    }

    /// <summary>
    /// Returns at once when there is no receiving chain. A gap above MAX_SKIP throws: _nr = 0 with
    /// until = 1001 throws, while until = 1000 is allowed.
    /// </summary>
    private void SkipReceivingKeys(int until)
    {
        if (_ckr == null) return;
        if (until - _nr > MAX_SKIP)
            throw new CryptographicException("Skipped-key window too large; refusing to derive.");
        while (_nr < until)
        {
            var (mk, ck) = StepChain(_ckr);
            _ckr = ck;
            string k = (_dhrPub != null ? Convert.ToBase64String(_dhrPub) : "") + "|" + _nr;
            _skipped[k] = mk;
            _nr++;
            // Beyond MAX_SKIPPED_TOTAL, the first key the dictionary enumerates is dropped,
            // keeping the store bounded.
            if (_skipped.Count > MAX_SKIPPED_TOTAL)
            {
                string oldest = System.Linq.Enumerable.First(_skipped.Keys);
                _skipped.Remove(oldest);
            }
        }
    }

    /// <summary>
    /// Returns null for input shorter than a tag; a tag or AAD mismatch throws
    /// CryptographicException, which TryDecrypt turns into null. mk is cleared in finally in every
    /// case, so callers cannot reuse it.
    /// </summary>
    private byte[] DecryptWithMessageKey(byte[] mk, Envelope header)
    {
        try
        {
            byte[] nonce = Convert.FromBase64String(header.Nonce);
            byte[] ctAll = Convert.FromBase64String(header.CtTag);
            if (ctAll.Length < 16) return null;
            byte[] ct  = new byte[ctAll.Length - 16];
            byte[] tag = new byte[16];
            Buffer.BlockCopy(ctAll, 0,     ct,  0, ct.Length);
            Buffer.BlockCopy(ctAll, ct.Length, tag, 0, 16);
            byte[] aad = AssociatedData(header);
            byte[] pt  = new byte[ct.Length];
            using (var aes = new AesGcm(mk, 16)) aes.Decrypt(nonce, ct, tag, pt, aad);
            return pt;
        }
        finally { Array.Clear(mk, 0, mk.Length); }
    }

    /// <summary>
    /// HKDF-SHA256 takes the DH output as keying material and the root key as salt; its 64 bytes
    /// split into a new root key (first 32) and a chain key (last 32).
    /// </summary>
    private static (byte[] rk, byte[] ck) KdfRk(byte[] rk, byte[] dhOut)
    {
        byte[] ikm = dhOut;
        byte[] combined = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 64, rk, KDF_RK_INFO);
        var nrk = new byte[32]; var nck = new byte[32];
        Buffer.BlockCopy(combined, 0, nrk, 0, 32);
        Buffer.BlockCopy(combined, 32,nck, 0, 32);
        return (nrk, nck);
    }

    /// <summary>
    /// HMAC-SHA256 keyed by the chain key, giving a 32-byte message key and a 32-byte next chain
    /// key.
    /// </summary>
    private static (byte[] mk, byte[] nck) StepChain(byte[] ck)
    {
        using var hmac = new HMACSHA256(ck);
        byte[] mk  = hmac.ComputeHash(KDF_MK_BYTE);
        byte[] nck = hmac.ComputeHash(KDF_CK_BYTE);
        return (mk, nck);
    }

    /// <summary>
    /// Raw ECDH secret from a PKCS#8 private key and an SPKI public key; both must be on the same
    /// curve.
    /// </summary>
    private static byte[] ComputeDh(byte[] priv, byte[] peerPub)
    {
        using var sender = ECDiffieHellman.Create();
        sender.ImportPkcs8PrivateKey(priv, out _);
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(peerPub, out _);
        return sender.DeriveRawSecretAgreement(recipient.PublicKey);
    }

    /// <summary>
    /// 12 random bytes, drawn fresh for each message.
    /// </summary>
    private static byte[] GenerateNonce()
    {
        byte[] n = new byte[12];
        RandomNumberGenerator.Fill(n);
        return n;
    }

    /// <summary>
    /// The header text, for example "2|&lt;dh&gt;|0|5", is authenticated but not encrypted, so both
    /// sides must format it identically.
    /// </summary>
    private static byte[] AssociatedData(Envelope h) =>
        System.Text.Encoding.UTF8.GetBytes($"{h.V}|{h.DhPub}|{h.PN}|{h.N}");

    private static bool ByteArrayEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// JSON form written by Serialize: byte fields are base64 strings, and an empty string means
    /// absent.
    /// </summary>
    public sealed class Snapshot
    {
        [JsonPropertyName("rk")]      public string RK      { get; set; } = "";
        [JsonPropertyName("cks")]     public string CKs     { get; set; } = "";
        [JsonPropertyName("ckr")]     public string CKr     { get; set; } = "";
        [JsonPropertyName("dhrPub")]  public string DHrPub  { get; set; } = "";
        [JsonPropertyName("dhsPriv")] public string DHsPriv { get; set; } = "";
        [JsonPropertyName("dhsPub")]  public string DHsPub  { get; set; } = "";
        [JsonPropertyName("ns")]      public int Ns { get; set; }
        [JsonPropertyName("nr")]      public int Nr { get; set; }
        [JsonPropertyName("pn")]      public int PN { get; set; }
        [JsonPropertyName("skipped")] public Dictionary<string,string> Skipped { get; set; } = new();
    }

    /// <summary>
    /// Wire message: DhPub is the sender's current SPKI key in base64, N its index on that chain,
    /// PN the previous chain length, and ct the ciphertext with the tag appended.
    /// </summary>
    public sealed class Envelope
    {
        [JsonPropertyName("v")]    public int    V      { get; set; }
        [JsonPropertyName("dh")]   public string DhPub  { get; set; } = "";
        [JsonPropertyName("pn")]   public int    PN     { get; set; }
        [JsonPropertyName("n")]    public int    N      { get; set; }
        [JsonPropertyName("nonce")]public string Nonce  { get; set; } = "";
        [JsonPropertyName("ct")]   public string CtTag  { get; set; } = "";
    }
}
