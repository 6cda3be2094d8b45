using System;
using System.Security.Cryptography;
using System.Text;
using ArmDot.Client;

namespace ElteVo.Security
{
    /// <summary>
    /// Caller-authorization handshake: the caller signs a random challenge, and the signature
    /// is verified against the embedded public key before authorization is granted.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public static class CoreGuard
    {
        private const string PublicKeyXmlB64 = "";

        private static volatile bool _authorized;
        public static bool IsAuthorized => _authorized;

        /// <summary>Authorize by having the caller-supplied delegate sign a random challenge.
        /// The signature is verified with the embedded public key; only on success is
        /// the guard marked authorized.</summary>
        public static void Activate(Func<byte[], byte[]> signChallenge)
        {
            if (_authorized) return;
            if (signChallenge == null) throw new ArgumentNullException(nameof(signChallenge));
            byte[] challenge = RandomNumberGenerator.GetBytes(32);
            byte[] mac;
            try { mac = signChallenge(challenge); }
            catch (Exception ex) { throw new InvalidOperationException("Host authorization signer threw.", ex); }
            if (mac == null || mac.Length == 0) throw new InvalidOperationException("Host authorization produced no signature.");

            using var rsa = RSA.Create();
            rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(PublicKeyXmlB64)));
            if (!rsa.VerifyData(challenge, mac, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidOperationException("Host authorization failed: signature did not verify.");
            _authorized = true;
        }
        public static bool EnsureAuthorized() => _authorized;
    }
}
