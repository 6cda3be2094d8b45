using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteVo.UI.Services;

/// <summary>
/// Client-wide chat mute set. Persisted in overlay settings, so the muted list
/// survives restarts. Matching is by username, case-insensitive.
/// </summary>
internal static class ChatMute
{
    private const string Key = "MutedConversations";
    private static readonly object _gate = new();
    private static HashSet<string>? _cache;

    private static HashSet<string> Load()
    {
        // Loaded once. Later changes to the stored setting are not reread.
        if (_cache != null) return _cache;
        // Stored as comma-separated names. Empty entries and spaces are dropped, so ",a, b,,"
        // loads as {a, b}.
        var csv = OverlaySettings.GetString(Key, "") ?? "";
        _cache = new HashSet<string>(
            csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        return _cache;
    }

    public static bool IsMuted(string? username)
    {
        if (string.IsNullOrEmpty(username)) return false;
        lock (_gate) return Load().Contains(username);
    }

    public static void SetMuted(string? username, bool muted)
    {
        if (string.IsNullOrEmpty(username)) return;
        lock (_gate)
        {
            var set = Load();
            // Saves only when the set actually changed. Sorting keeps the saved string stable.
            if (muted ? set.Add(username) : set.Remove(username))
                OverlaySettings.SetString(Key, string.Join(",", set.OrderBy(s => s)));
        }
    }

    /// <summary>Toggle and return the NEW state (true = muted).</summary>
    public static bool Toggle(string? username) { bool m = !IsMuted(username); SetMuted(username, m); return m; }
}
