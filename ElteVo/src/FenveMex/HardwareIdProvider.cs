using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace FenveMex
{
    /// <summary>
    /// The device identity sent with sign-in: the composite fingerprint of <see cref="Utilities.HWID"/>
    /// (same algorithm, so existing server bindings stay valid) and per-component tokens that let the
    /// server match a device whose hardware changed in part.
    /// </summary>
    public static class HardwareIdProvider
    {
        /// <summary>Most stable first, the order the fingerprint weights them in.</summary>
        private static readonly string[] ComponentOrder = { "CPU", "MB", "BIOS", "GUID", "UUID", "HDD", "WID", "MAC" };

        public static string GetHardwareId() => Utilities.HWID();

        /// <summary>
        /// "KEY:token" pairs joined by ';', e.g. "CPU:1f0c…;MB:9a3e…". Each token is the first 16 hex
        /// digits of SHA-256 over "KEY|value", so raw serials never leave the machine. Empty
        /// components are left out; "" when none could be read.
        /// </summary>
        public static string GetComponentTokens()
        {
            Utilities.HWID();
            var components = Utilities.Components;
            if (components == null) return "";

            var tokens = new List<string>();
            foreach (var key in ComponentOrder)
            {
                if (!components.TryGetValue(key, out var value) || string.IsNullOrEmpty(value)) continue;
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key + "|" + value));
                tokens.Add(key + ":" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant());
            }
            return string.Join(";", tokens);
        }
    }
}
