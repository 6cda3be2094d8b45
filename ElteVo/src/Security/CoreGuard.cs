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
        private const string PublicKeyXmlB64 = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPnpsYTlmNjkxWElUNzZ1TzM3MktKZWF6b3JCc1ZmaVpuL1hnUU9NcHREL3BaWFF5U3Nrdi9ZaVJwTUEyLzhnek15blJSTWlNZVVYU0tuelRpNEYxUEhtQ2NUZG5oRUtPNWVMRFZFTnFaYlExMFh1WDIvQWtYUDl1NTRIc04rd2VtdVFZQUdMaHB5TEg3Y1lXUTl6cE82WGpKM3lqNkxDRHZHcytlYm5ZWU93ZHU3cElGRjV5ZW91bk5lR2dTeE5vWkZvUDJMd1dPRHNONzdTSndsaHVzdlJNaDY3VmVkTFJxZ0FqTHBLOUtraXVJUFRNUzNVQ2hCT0pab3NwenJFbkJQU3hDb0V1TlRuK3RYWXF0aW11Sm5PT3AyZExUSm9ZZjROR0V0bkQyNWNMWEF0aFEyb1drQmNzS3JkRTlGU3Z1bk5ieFQ4clVRSVMrNVUrYzFrek9kdz09PC9Nb2R1bHVzPjxFeHBvbmVudD5BUUFCPC9FeHBvbmVudD48L1JTQUtleVZhbHVlPg==";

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
