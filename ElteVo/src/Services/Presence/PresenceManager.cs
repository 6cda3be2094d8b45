using System.IO;
using ArmDot.Client;
using ElteVo.Storage;

namespace ElteVo.Services.Presence;

/// <summary>
/// Process-wide manager for the user's visible presence status (Online / Away /
/// Do Not Disturb). Persists the choice locally in presence.txt
/// so the status survives application restarts.
/// </summary>
[HideStrings, ObfuscateControlFlow]
public static class PresenceManager
{
    public static UserStatus Current { get; private set; } = UserStatus.Online;

    /// <summary>Raised on the calling thread when the user changes status.</summary>
    public static event Action<UserStatus>? StatusChanged;

    private static string DiskPath => AppPaths.Combine("presence.txt");

    /// <summary>Loads the persisted status from disk; keeps the current value otherwise.</summary>
    public static void LoadFromDisk()
    {
        try
        {
            // A null read result is passed to TryParse as null, which fails, so the current value
            // is kept.
            var raw = SecureStore.ReadAllText(DiskPath)?.Trim();
            // Only 0 to 2 are accepted; any other or malformed content leaves Current unchanged.
            if (int.TryParse(raw, out var n) && n >= 0 && n <= 2)
                Current = (UserStatus)n;
        }
        catch { }
    }

    /// <summary>Persists the current status to disk.</summary>
    public static void SaveToDisk()
    {
        try
        {
            SecureStore.WriteAllText(DiskPath, ((int)Current).ToString());
        }
        catch { }
    }

    /// <summary>Resets to Online and deletes the persisted file (used on logout).</summary>
    public static void ResetAll()
    {
        Current = UserStatus.Online;
        try
        {
            if (File.Exists(DiskPath)) File.Delete(DiskPath);
        }
        catch { }
    }

    /// <summary>
    /// Updates the in-memory status, persists it, broadcasts <see cref="StatusChanged"/>,
    /// and forwards the value to the supplied async setter (typically
    /// <c>client.SetUserStatusAsync</c>) for sync to the server.
    /// </summary>
    public static void Set(UserStatus s, Func<int, Task<bool>>? serverSet = null)
    {
        // Setting the current status again does nothing: it is not saved, no event fires and the
        // server is not called.
        if (Current == s) return;
        Current = s;
        SaveToDisk();
        // Handler exceptions are swallowed so that one failing subscriber cannot stop the server
        // sync below.
        try { StatusChanged?.Invoke(s); } catch { }
        if (serverSet is not null)
        {
            // The task is discarded, so neither its result nor any asynchronous fault reaches the
            // caller; only exceptions thrown synchronously are caught here.
            try { _ = serverSet((int)s); } catch { }
        }
    }

    /// <summary>
    /// Pulls the latest status from the server via the supplied getter, applies it
    /// locally (persisting + raising <see cref="StatusChanged"/> if it differs from
    /// the current value) and returns control to the caller. Used at app start-up
    /// so a status the user set on another device shows up here too.
    /// </summary>
    public static async Task PullFromServerAsync(Func<Task<int>> serverGet)
    {
        try
        {
            // Any failure from the getter, including a network error, leaves the local status
            // untouched.
            var n = await serverGet();
            // Out-of-range server values are ignored in the same way LoadFromDisk ignores them.
            if (n < 0 || n > 2) return;
            var s = (UserStatus)n;
            if (s == Current) return;
            Current = s;
            SaveToDisk();
            try { StatusChanged?.Invoke(s); } catch { }
        }
        catch { }
    }

    public static bool IsDoNotDisturb => Current == UserStatus.DoNotDisturb;
}
