using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Services;

/// <summary>
/// The signed-in user's favourite GIF URLs, newest first, kept on the backend (Get/SetGifFavorites
/// through SignalRService) and mirrored here for the picker and the chat hearts.
/// </summary>
public static class GifFavorites
{
    private static readonly object _gate = new();
    private static readonly List<string> _urls = new();
    private static Task? _loading;

    /// <summary>Raised after the list changed (a toggle, or a load that brought other URLs); may fire off the UI thread.</summary>
    public static event Action? Changed;

    /// <summary>True once a load from the server has succeeded.</summary>
    public static bool LoadedOnce { get; private set; }

    public static int Count
    {
        get { lock (_gate) return _urls.Count; }
    }

    public static bool IsFavorite(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        lock (_gate) return _urls.Contains(url, StringComparer.Ordinal);
    }

    public static string[] Snapshot()
    {
        lock (_gate) return _urls.ToArray();
    }

    /// <summary>Loads the list from the server once, or again when <paramref name="force"/> is set.</summary>
    public static Task EnsureLoadedAsync(bool force)
    {
        lock (_gate)
        {
            if (LoadedOnce && !force) return Task.CompletedTask;
            if (_loading == null || _loading.IsCompleted) _loading = LoadAsync();
            return _loading;
        }
    }

    /// <summary>Forgets the list on log-out, so the next account loads its own.</summary>
    public static void Clear()
    {
        lock (_gate)
        {
            _urls.Clear();
            LoadedOnce = false;
        }
        Changed?.Invoke();
    }

    /// <summary>Adds or removes the URL and saves the list; returns true when it is now a favourite.</summary>
    public static async Task<bool> ToggleAsync(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        // The server keeps the whole list, so it is read before the first change; saving a list
        // that was never loaded would drop the favourites saved earlier.
        await EnsureLoadedAsync(false);
        bool nowFavorite;
        string[] toSave;
        lock (_gate)
        {
            nowFavorite = _urls.RemoveAll(u => string.Equals(u, url, StringComparison.Ordinal)) == 0;
            if (nowFavorite) _urls.Insert(0, url);
            toSave = _urls.ToArray();
        }
        Changed?.Invoke();
        try
        {
            if (!await Program.SignalRService.SetGifFavoritesAsync(toSave))
                UiLog.Add("GIF favourites: the server did not save the list.");
        }
        catch (Exception ex)
        {
            UiLog.Add("GIF favourites save failed: " + ex.Message);
        }
        return nowFavorite;
    }

    private static async Task LoadAsync()
    {
        try
        {
            var urls = await Program.SignalRService.GetGifFavoritesAsync();
            if (urls == null) return;
            bool changed;
            lock (_gate)
            {
                var fresh = urls.Where(u => !string.IsNullOrEmpty(u)).Distinct(StringComparer.Ordinal).ToList();
                changed = !fresh.SequenceEqual(_urls, StringComparer.Ordinal);
                _urls.Clear();
                _urls.AddRange(fresh);
                LoadedOnce = true;
            }
            if (changed) Changed?.Invoke();
        }
        catch (Exception ex)
        {
            UiLog.Add("GIF favourites load failed: " + ex.Message);
        }
    }
}
