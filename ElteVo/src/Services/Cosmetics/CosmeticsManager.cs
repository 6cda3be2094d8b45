using System.Text.Json;
using ElteVo.Storage;

namespace ElteVo.Services.Cosmetics;

/// <summary>
/// Central store for cosmetics: the static catalog of frames, effects and name
/// colors, my own equipped selection (persisted to disk and synced with the
/// server), and a cache of peers' selections.
/// </summary>
[ArmDot.Client.ObfuscateControlFlow]
[ArmDot.Client.VirtualizeCode]
[ArmDot.Client.HideStrings]
public static class CosmeticsManager
{
    /// <summary>
    /// The static catalog of every cosmetic the client knows about.
    /// </summary>
    public static readonly List<CosmeticItem> Catalog = new()
    {
        // ---- pfp frames --------------------------------------------------
        new CosmeticItem { Id = "frame-yellow",   DisplayName = "Yellow",   Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#FFE765", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-amber",    DisplayName = "Amber",    Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#F59E0B", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-orange",            DisplayName = "Orange",           Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#FB923C", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-red",      DisplayName = "Crimson",  Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#EF4444", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-pink",     DisplayName = "Pink",     Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#EC4899", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-violet",   DisplayName = "Violet",   Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#A855F7", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-blue",     DisplayName = "Blue",     Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#3B82F6", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-cyan",     DisplayName = "Cyan",     Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#06B6D4", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-teal",     DisplayName = "Teal",     Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#14B8A6", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-green",    DisplayName = "Emerald",  Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#22C55E", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-lime",              DisplayName = "Lime",              Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#84CC16", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-white",   DisplayName = "Snow",   Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#FFFFFF", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-silver",     DisplayName = "Silver",     Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#C0C0C0", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-gold",     DisplayName = "Gold",     Kind = CosmeticKind.PfpFrame, Meta = { ["color"] = "#FFD700", ["thickness"] = "1.6" } },
        // Gradient frames
        new CosmeticItem { Id = "frame-rainbow",            DisplayName = "Rainbow",          Kind = CosmeticKind.PfpFrame, Meta = { ["gradient"] = "rainbow", ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-fire",               DisplayName = "Fire",             Kind = CosmeticKind.PfpFrame, Meta = { ["gradient"] = "fire",    ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-ocean",              DisplayName = "Ocean",            Kind = CosmeticKind.PfpFrame, Meta = { ["gradient"] = "ocean",   ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-sunset",             DisplayName = "Sunset",           Kind = CosmeticKind.PfpFrame, Meta = { ["gradient"] = "sunset",  ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-galaxy",             DisplayName = "Galaxy",           Kind = CosmeticKind.PfpFrame, Meta = { ["gradient"] = "galaxy",  ["thickness"] = "1.6" } },
        new CosmeticItem { Id = "frame-aurora",             DisplayName = "Aurora",           Kind = CosmeticKind.PfpFrame, Meta = { ["gradient"] = "aurora",  ["thickness"] = "1.6" } },

        // ---- pfp effects --------------------------------------------------
        new CosmeticItem { Id = "fx-pulse",   DisplayName = "Pulse",      Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "pulse" } },
        new CosmeticItem { Id = "fx-glow",    DisplayName = "Glow",       Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "glow" } },
        new CosmeticItem { Id = "fx-rotate",  DisplayName = "Rotating",   Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "rotate" } },
        new CosmeticItem { Id = "fx-shimmer", DisplayName = "Shimmer",    Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "shimmer" } },
        new CosmeticItem { Id = "fx-breathe", DisplayName = "Breathe",    Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "breathe" } },
        new CosmeticItem { Id = "fx-sparkle", DisplayName = "Sparkle",    Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "sparkle" } },
        new CosmeticItem { Id = "fx-prism",   DisplayName = "Prism",      Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "prism" } },
        new CosmeticItem { Id = "fx-electric",DisplayName = "Electric",   Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "electric" } },
        new CosmeticItem { Id = "fx-rgb-shimmer",DisplayName = "RGB Shimmer", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "rgbshimmer" } },
        new CosmeticItem { Id = "fx-holo",    DisplayName = "Holo",       Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "holo" } },
        new CosmeticItem { Id = "fx-graffiti",DisplayName = "Graffiti",      Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "graffiti" } },
        new CosmeticItem { Id = "fx-confetti",DisplayName = "Confetti",   Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "confetti" } },
        new CosmeticItem { Id = "fx-hearts",  DisplayName = "Hearts",     Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "hearts" } },
        new CosmeticItem { Id = "fx-bubbles", DisplayName = "Bubbles",    Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "bubbles" } },
        new CosmeticItem { Id = "fx-snow",    DisplayName = "Snowfall",   Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "snow" } },
        new CosmeticItem { Id = "fx-embers",  DisplayName = "Embers",     Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "embers" } },
        new CosmeticItem { Id = "fx-neon",    DisplayName = "Neon Ring",  Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "neon" } },
        new CosmeticItem { Id = "fx-orbit",   DisplayName = "Orbit",      Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "orbit" } },
        new CosmeticItem { Id = "fx-duck-pond", DisplayName = "Duck Pond", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "duckpond" } },
        new CosmeticItem { Id = "fx-raincloud", DisplayName = "Rain Cloud", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "raincloud" } },
        new CosmeticItem { Id = "fx-sleepy",    DisplayName = "Sleepy", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "zzz" } },
        new CosmeticItem { Id = "fx-halo",      DisplayName = "Halo", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "halo" } },
        new CosmeticItem { Id = "fx-ufo",       DisplayName = "UFO", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "ufo" } },
        new CosmeticItem { Id = "fx-googly",    DisplayName = "Googly Eyes", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "googly" } },
        new CosmeticItem { Id = "fx-cat-ears",  DisplayName = "Cat Ears", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "catears" } },
        new CosmeticItem { Id = "fx-angel",     DisplayName = "Angel", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "angel" } },
        new CosmeticItem { Id = "fx-dark-wings", DisplayName = "Fallen Angel", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "darkwings" } },
        new CosmeticItem { Id = "fx-roses",     DisplayName = "Dark Roses", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "roses" } },
        new CosmeticItem { Id = "fx-flame-ring",DisplayName = "Flame Ring", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "flamering" } },
        new CosmeticItem { Id = "fx-gold-ring", DisplayName = "Golden Waves", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "goldring" } },
        new CosmeticItem { Id = "fx-sweat",        DisplayName = "Sweat Drops", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "sweat" } },
        new CosmeticItem { Id = "fx-wind",        DisplayName = "Gust", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "wind" } },
        new CosmeticItem { Id = "fx-petals",        DisplayName = "Petals", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "petals" } },
        new CosmeticItem { Id = "fx-starry",        DisplayName = "Starry Night", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "starrynight" } },
        new CosmeticItem { Id = "fx-banana",        DisplayName = "Pixel Banana", Kind = CosmeticKind.PfpEffect, Meta = { ["type"] = "banana" } },

        // ---- name effects ------------------------------------------------
        new CosmeticItem { Id = "name-gold",    DisplayName = "Gold",       Kind = CosmeticKind.NameEffect, Meta = { ["color"] = "#FFD700" } },
        new CosmeticItem { Id = "name-silver",  DisplayName = "Silver",     Kind = CosmeticKind.NameEffect, Meta = { ["color"] = "#C0C0C0" } },
        new CosmeticItem { Id = "name-amethyst",DisplayName = "Amethyst",   Kind = CosmeticKind.NameEffect, Meta = { ["color"] = "#9966CC" } },
        new CosmeticItem { Id = "name-emerald", DisplayName = "Emerald",    Kind = CosmeticKind.NameEffect, Meta = { ["color"] = "#22C55E" } },
        new CosmeticItem { Id = "name-rose",    DisplayName = "Rose",       Kind = CosmeticKind.NameEffect, Meta = { ["color"] = "#F472B6" } },
        new CosmeticItem { Id = "name-rainbow", DisplayName = "Rainbow",    Kind = CosmeticKind.NameEffect, Meta = { ["gradient"] = "rainbow" } },
        new CosmeticItem { Id = "name-fire",    DisplayName = "Fire",       Kind = CosmeticKind.NameEffect, Meta = { ["gradient"] = "fire" } },
        new CosmeticItem { Id = "name-ocean",   DisplayName = "Ocean",      Kind = CosmeticKind.NameEffect, Meta = { ["gradient"] = "ocean" } },
        new CosmeticItem { Id = "name-sunset",  DisplayName = "Sunset",     Kind = CosmeticKind.NameEffect, Meta = { ["gradient"] = "sunset" } },
        new CosmeticItem { Id = "name-galaxy",  DisplayName = "Galaxy",     Kind = CosmeticKind.NameEffect, Meta = { ["gradient"] = "galaxy" } },
        new CosmeticItem { Id = "name-aurora",  DisplayName = "Aurora",     Kind = CosmeticKind.NameEffect, Meta = { ["gradient"] = "aurora" } },
    };

    /// <summary>Look up a single catalog item by id, or null if unknown.</summary>
    public static CosmeticItem? FindItem(string id)
    {
        // Null or empty ids return null without scanning the catalog.
        if (string.IsNullOrEmpty(id)) return null;
        // Ids match case-insensitively. With duplicate ids, the first catalog entry wins.
        return Catalog.Find(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Local on-disk copy of my own picks, used as the fallback when the
    /// server is unreachable.</summary>
    private static string DiskPath => AppPaths.Combine("cosmetics.json");

    /// <summary>My own published selection (read by the editor and pushed to server).</summary>
    public static CosmeticsSelection MySelection { get; set; } = new();

    /// <summary>
    /// Load this user's saved picks from disk (no-op if missing).
    /// </summary>
    public static void LoadFromDisk()
    {
        try
        {
            string txt = SecureStore.ReadAllText(DiskPath);
            // A missing or empty file is treated as no saved picks.
            if (string.IsNullOrEmpty(txt)) return;
            var obj = System.Text.Json.JsonSerializer.Deserialize<CosmeticsSelection>(txt);
            // A file that deserializes to null leaves the current selection in place instead of
            // clearing it.
            if (obj != null) MySelection = obj;
        }
        catch { /* corrupted file; start with defaults */ }
    }

    /// <summary>Save my picks to disk so I don't lose them across sessions/updates.
    /// Always written via SecureStore.</summary>
    public static void SaveToDisk()
    {
        try
        {
            // Failures are swallowed, so a failed write leaves the previous file, if any, on disk.
            SecureStore.WriteAllText(DiskPath,
                System.Text.Json.JsonSerializer.Serialize(MySelection));
        }
        catch { /* best-effort */ }
    }

    /// <summary>Pull my own cosmetics from the server. Used at login so I see myself
    /// with the picks I made last session.</summary>
    public static async Task PullMyFromServerAsync(Func<Task<string?>> serverGet)
    {
        try
        {
            var json = await serverGet().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(json))
            {
                var sel = System.Text.Json.JsonSerializer.Deserialize<CosmeticsSelection>(json);
                // A server copy replaces the local picks and is written to disk at once, so the
                // disk copy follows the last successful pull.
                if (sel != null) { MySelection = sel; SaveToDisk(); }
            }
        }
        catch { /* fall back to local disk copy */ }
    }

    /// <summary>Push my current selection to the server so other users see the
    /// same pfp/effect/name-color and the same picks after a relog.
    /// The caller provides the delegate that performs the upload.</summary>
    public static async Task PushMyToServerAsync(Func<string, Task<bool>> serverSet)
    {
        try
        {
            string json = System.Text.Json.JsonSerializer.Serialize(MySelection);
            // The upload's bool result is not checked. The disk copy is saved whether the upload
            // returned true, false or threw.
            await serverSet(json).ConfigureAwait(false);
            SaveToDisk();
        }
        catch { SaveToDisk(); /* offline mode: pick still kept locally */ }
    }

    // ---- peer cosmetics cache (for ghost-followers and chip tags) ----------
    // Keyed by username (case-insensitive). Each peer is fetched lazily and
    // re-fetched once its entry is invalidated or older than the TTL.

    private static readonly Dictionary<string, CosmeticsSelection> _peerCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _peerTried = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, System.Threading.Tasks.Task> _peerInFlight = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, DateTime> _peerCachedAt = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan PeerCacheTtl = TimeSpan.FromHours(1);
    private static readonly object _lock = new();

    /// <summary>Fired after a peer's cosmetics were fetched OR changed. Surfaces
    /// can subscribe to refresh chips and overlays using the new selection.</summary>
    public static event Action<string>? PeerCosmeticsUpdated;

    /// <summary>Get a peer's cached cosmetics, or null if we haven't loaded them yet.</summary>
    public static CosmeticsSelection? GetPeerCached(string? username)
    {
        if (string.IsNullOrEmpty(username)) return null;
        // Returns whatever is cached, however old. Freshness is checked only by PullPeerAsync and
        // ShouldRefreshPeer.
        lock (_lock) return _peerCache.TryGetValue(username, out var s) ? s : null;
    }

    /// <summary>
    /// Stores a selection without a timestamp or tried mark, so a later PullPeerAsync still fetches
    /// from the server.
    /// </summary>
    public static void PutPeerCached(string username, CosmeticsSelection sel)
    {
        if (string.IsNullOrEmpty(username) || sel == null) return;
        // Overwrites any existing entry for the peer and fires no PeerCosmeticsUpdated event.
        lock (_lock) _peerCache[username] = sel;
    }

    /// <summary>Fetch a peer's selection from the server and cache it.
    /// Caller supplies the fetch delegate. We coalesce to one in-flight fetch per
    /// peer. If the cache already holds a fresh selection for the peer, the
    /// function returns immediately.</summary>
    public static Task PullPeerAsync(string username, Func<string, Task<string?>> serverGetFor)
    {
        if (string.IsNullOrEmpty(username)) return Task.CompletedTask;
        lock (_lock)
        {
            // A hit needs both a cached selection and a timestamp younger than PeerCacheTtl (one
            // hour). An entry stored by PutPeerCached has no timestamp, and InvalidatePeer drops
            // it, so either case goes on to fetch.
            if (_peerCache.ContainsKey(username)
                && _peerCachedAt.TryGetValue(username, out var pcAt)
                && DateTime.UtcNow - pcAt < PeerCacheTtl) return Task.CompletedTask;
            // Already tried (HTTP fallback must not hammer the route for peers the WS batch didn't cover).
            if (_peerTried.Contains(username) && !_peerCache.ContainsKey(username)) return Task.CompletedTask;
            // Concurrent callers for the same peer all get the one running task, so a peer has at
            // most one request pending at a time.
            if (_peerInFlight.TryGetValue(username, out var inflight)) return inflight;
            // The delegate runs up to its first await while _lock is held. The nested lock calls
            // inside DoPullPeerAsync do not deadlock because C# lock re-enters on the same thread.
            var task = DoPullPeerAsync(username, serverGetFor);
            _peerInFlight[username] = task;
            return task;
        }
    }

    private static async Task DoPullPeerAsync(string username, Func<string, Task<string?>> serverGetFor)
    {
        // Set only after the selection is cached, so a failed parse or empty reply fires no event.
        bool gotSelection = false;
        try
        {
            var json = await serverGetFor(username).ConfigureAwait(false);
            lock (_lock)
            {
                // A peer is marked tried and timestamped as soon as the server answers, even when
                // the answer is empty. With no cache entry, PullPeerAsync then returns early until
                // InvalidatePeer clears the mark.
                _peerTried.Add(username);
                _peerCachedAt[username] = DateTime.UtcNow;
            }
            // An empty reply leaves any earlier cached selection untouched and fires no event.
            if (string.IsNullOrEmpty(json)) return;
            var sel = System.Text.Json.JsonSerializer.Deserialize<CosmeticsSelection>(json);
            if (sel != null)
            {
                PutPeerCached(username, sel);
                gotSelection = true;
            }
        }
        catch { /* leave un-cached; UI falls back to the yellow default */ }
        finally { lock (_lock) _peerInFlight.Remove(username); }

        // The event fires only after the finally block has removed the in-flight entry and the
        // lock is released. A handler that calls PullPeerAsync or GetPeerCached therefore sees the
        // finished state.
        if (gotSelection)
        {
            // A throwing subscriber is swallowed so it cannot fault the fetch task that other
            // callers are awaiting.
            try { PeerCosmeticsUpdated?.Invoke(username); } catch { }
        }
    }

    /// <summary>Mark peers as already handled so subsequent PullPeerAsync calls bail early.
    /// Called when the server batch endpoint has just answered for them.</summary>
    public static void PreMarkPeersTried(IEnumerable<string> usernames)
    {
        // A null sequence is ignored; null or empty names inside it are skipped.
        if (usernames == null) return;
        lock (_lock)
        {
            foreach (var u in usernames)
                if (!string.IsNullOrEmpty(u)) _peerTried.Add(u);
        }
    }

    /// <summary>Bulk-ingest a username-to-selection map pushed by the server.
    /// Lets the receiving client see every participant's equipped pfp / effect /
    /// name-color / animated avatar at once, rather than after a per-peer
    /// round trip.</summary>
    public static void IngestBatch(IDictionary<string, string> map)
    {
        // An empty or null map marks no peer as tried, so later per-peer pulls still go to the
        // server.
        if (map == null || map.Count == 0)
        {
            FendeNor.Engine.Diagnostics.AppLogger.Info("Cosmetics", "IngestBatch called with empty map - no peers received.");
            return;
        }

        int totalEntries = map.Count;
        int withData = 0;
        foreach (var v in map.Values)
            if (!string.IsNullOrEmpty(v)) withData++;
        FendeNor.Engine.Diagnostics.AppLogger.Info("Cosmetics",
            $"IngestBatch: received {totalEntries} entries from server, {withData} have JSON data.");

        // Track which peers we updated so we can fire PeerCosmeticsUpdated
        // once per peer after the whole batch is processed (not once per entry).
        var updatedPeers = new List<string>(map.Count);

        lock (_lock)
        {
            var now = DateTime.UtcNow;
            foreach (var kv in map)
            {
                string username = kv.Key;
                if (string.IsNullOrEmpty(username)) continue;
                // Every named peer in the batch is marked tried and timestamped, including those
                // with no JSON. Later per-peer HTTP pulls then skip them.
                _peerTried.Add(username); // server answered for them, don't rebatch
                _peerCachedAt[username] = now;
                string? json = kv.Value;
                // Bad JSON for one peer is caught per entry, so the rest of the batch still
                // applies.
                if (string.IsNullOrEmpty(json)) continue; // no data for this peer
                try
                {
                    var sel = System.Text.Json.JsonSerializer.Deserialize<CosmeticsSelection>(json);
                    if (sel != null)
                    {
                        // Treat an all-null selection as 'no data' rather than caching
                        // an empty entry.
                        bool hadBefore = _peerCache.ContainsKey(username);
                        // A selection whose four fields are all null counts as no data. It removes
                        // any earlier entry instead of caching an empty one.
                        bool hasAnyData = sel.PfpFrame != null
                                       || sel.PfpEffect != null
                                       || sel.AnimatedPfpUrl != null
                                       || sel.NameEffect != null;
                        if (hasAnyData)
                            _peerCache[username] = sel;
                        else
                            _peerCache.Remove(username);
                        // An event is queued when a selection appears, is replaced or disappears.
                        // A peer with no entry before and no data now queues nothing. A
                        // replacement queues an event even if the new selection equals the old.
                        if (hadBefore || hasAnyData)
                            updatedPeers.Add(username);
                    }
                }
                catch { /* malformed peer / parse error: skip silently */ }
            }
        }

        // Fire PeerCosmeticsUpdated for each peer whose cache changed (or whose
        // selection appeared / disappeared) during this batch application.
        // Subscribers re-read from the freshly-updated cache via GetPeerCached.
        FendeNor.Engine.Diagnostics.AppLogger.Info("Cosmetics",
            $"IngestBatch: {updatedPeers.Count} peers had cosmetics changes - firing PeerCosmeticsUpdated.");
        // Events fire after the lock is released, so handlers on other threads reading
        // GetPeerCached are not blocked, and each peer fires once per batch.
        foreach (var u in updatedPeers)
        {
            try { PeerCosmeticsUpdated?.Invoke(u); } catch { }
        }
    }

    /// <summary>Wipes every trace of cosmetics state: my selection, the peer
    /// caches and the on-disk copy.</summary>
    public static void ResetAll()
    {
        lock (_lock)
        {
            MySelection = new CosmeticsSelection();
            _peerCache.Clear();
            _peerTried.Clear();
            // Clearing the in-flight map does not stop running fetches. They still finish, and may
            // write their result into the freshly cleared cache.
            _peerInFlight.Clear();
            _peerCachedAt.Clear();
        }
        try
        {
            // The file is deleted directly rather than through SecureStore; only its existence at
            // DiskPath matters here.
            if (System.IO.File.Exists(DiskPath)) System.IO.File.Delete(DiskPath);
        }
        catch { /* best-effort */ }
    }

    /// <summary>Drop a peer's fetch markers so the next PullPeerAsync can hit
    /// the server again.</summary>
    public static void InvalidatePeer(string username)
    {
        if (string.IsNullOrEmpty(username)) return;
        lock (_lock)
        {
            // The cached selection itself stays, so GetPeerCached keeps returning it until a new
            // pull replaces it.
            _peerTried.Remove(username);
            _peerCachedAt.Remove(username);
        }
    }

    /// <summary>True when we haven't seen this peer's cosmetics within the given
    /// freshness window. Callers can use this to force a refresh
    /// when a cached entry is stale.</summary>
    public static bool ShouldRefreshPeer(string username, TimeSpan freshness)
    {
        if (string.IsNullOrEmpty(username)) return false;
        lock (_lock)
        {
            // A peer never timestamped always needs a refresh. With a zero freshness window, every
            // known peer does too.
            if (!_peerCachedAt.TryGetValue(username, out var at)) return true;
            // Example: cached 40 minutes ago with a freshness of 30 minutes gives true; with 1
            // hour it gives false.
            return (DateTime.UtcNow - at) >= freshness;
        }
    }
}
