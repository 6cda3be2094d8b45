using ElteVo.Storage;

namespace ElteVo.Security;

/// <summary>
/// Protects secrets at rest for the current user (the E2E identity key): DPAPI on Windows, elsewhere
/// SecureStore's AES-GCM with the per-user key.
/// </summary>
public static class DataProtector
{
    public static byte[] Protect(byte[] data) => SecureStore.Protect(data);

    /// <summary>Throws when the bytes were not protected by this user on this machine, or were altered.</summary>
    public static byte[] Unprotect(byte[] data) => SecureStore.Unprotect(data);
}
