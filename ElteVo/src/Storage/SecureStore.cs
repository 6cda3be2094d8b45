using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElteVo.Storage;

/// <summary>
/// Text files encrypted at rest: DPAPI (current user) on Windows, elsewhere AES-GCM with a random
/// key kept in the app data folder, readable only by the user.
/// </summary>
public static class SecureStore
{
    private static readonly byte[] Magic = "EVS1"u8.ToArray();

    public static void WriteAllText(string path, string text)
    {
        var sealedBytes = Protect(Encoding.UTF8.GetBytes(text));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, sealedBytes);
    }

    /// <summary>The decrypted text, or null when the file is missing or cannot be decrypted.</summary>
    public static string? ReadAllText(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path)));
        }
        catch { return null; }
    }

    /// <summary>Bytes sealed for the current user, in the same format as the files.</summary>
    public static byte[] Protect(byte[] plain)
    {
        byte[] sealedBytes;
        if (OperatingSystem.IsWindows())
        {
            sealedBytes = ProtectedData.Protect(plain, Magic, DataProtectionScope.CurrentUser);
        }
        else
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(Key(), 16)) aes.Encrypt(nonce, plain, cipher, tag);
            sealedBytes = [.. nonce, .. tag, .. cipher];
        }
        return [.. Magic, .. sealedBytes];
    }

    /// <summary>The plain bytes of <see cref="Protect"/>'s output; throws CryptographicException when they cannot be opened.</summary>
    public static byte[] Unprotect(byte[] data)
    {
        if (data.Length < Magic.Length || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("Not a sealed SecureStore blob.");
        var body = data.AsSpan(Magic.Length);
        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(body.ToArray(), Magic, DataProtectionScope.CurrentUser);
        if (body.Length < 28) throw new CryptographicException("Sealed blob too short.");
        var plain = new byte[body.Length - 28];
        using (var aes = new AesGcm(Key(), 16)) aes.Decrypt(body[..12], body[28..], body[12..28], plain);
        return plain;
    }

    private static byte[] Key()
    {
        var keyPath = AppPaths.Combine("securestore.key");
        if (File.Exists(keyPath))
        {
            var existing = File.ReadAllBytes(keyPath);
            if (existing.Length == 32) return existing;
        }
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(keyPath, key);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
