using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElteVo;
using ElteVo.Models;
using ElteVo.Services.SignalRService;
using UserProfileData = ElteVo.Services.SignalRService.SignalRService.UserProfileData;

namespace ElteVo.UI.Controls
{
    [ArmDot.Client.HideStrings]
    [ArmDot.Client.ObfuscateControlFlow]
    public static partial class Avatars
    {
        // Coalescing window for batch profile lookups. Every uncached avatar that
        // enters a render pass within this window rides a single batch profile
        // round-trip instead of issuing its own lookup.
        private const int CoalesceWindowMs = 60;
        private static bool _coalesceScheduled;

        private const string EffectLayerTag = "pfp-effect-layer";

        /// <summary>
        /// Key packs the string hash into the high 32 bits and the length into the low 32, e.g.
        /// hash 0x12345678 with length 4000 gives 0x12345678_00000FA0. string.GetHashCode is
        /// randomized per process, so these keys only mean something inside the running process and
        /// must never be persisted.
        /// </summary>
        private static long PfpKey(string b64)
            => ((long)b64.GetHashCode() << 32) | (uint)b64.Length;

        /// <summary>
        /// User-gesture switch of identity (login -> logout -> log in as someone else):
        /// drop the peer-keyed cache and the in-flight markers so the incoming account
        /// is not judged against the previous session's stale peer entries. Decoded
        /// PFP bitmaps are content-addressed by base64 and stay valid across an
        /// account switch.
        /// </summary>
        public static void Reset()
        {
            _peerCache.Clear();
            _peerFetchInFlight.Clear();
            _warmInFlight.Clear();
        }

        // --- Batched profile lookups -----------------------------------
        // Every uncached peer avatar that enters a render pass within a short
        // window lands here; the whole set rides ONE batch round-trip instead
        // of one lookup per avatar. Waiters are resolved as soon as the batch
        // returns.
        private static Task<UserProfileData> ResolvePeerAsync(string id)
        {
            // Already cached locally, with cosmetics not due — answer immediately. A peer whose
            // cosmetics are due still rides the batch, which refreshes them; answering at once would
            // leave them due and SelectionFor would re-render its caller without end.
            if (SignalRService.Instance.TryGetCachedProfile(id, out UserProfileData local)
                && !ElteVo.Services.Cosmetics.CosmeticsManager.ShouldRefreshPeer(id, TimeSpan.FromHours(1)))
                return Task.FromResult(local);

            // RunContinuationsAsynchronously stops TrySetResult in the batch loop from running
            // every waiter's continuation inline on the batch thread, one after another.
            var tcs = new TaskCompletionSource<UserProfileData>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool schedule;
            lock (_coalesceLock)
            {
                if (!_coalesceWaiters.TryGetValue(id, out var list))
                    _coalesceWaiters[id] = list = new List<TaskCompletionSource<UserProfileData>>();
                list.Add(tcs);
                // Only the first caller in a window schedules the fetch. Everyone else just adds a
                // waiter to the dictionary that fetch will pick up.
                if (!_coalesceScheduled)
                {
                    _coalesceScheduled = true;
                    schedule = true;
                }
                else
                {
                    schedule = false;
                }
            }
            if (schedule)
            {
                _ = Task.Run(RunCoalescedFetchAsync);
            }
            return tcs.Task;
        }

        private static async Task RunCoalescedFetchAsync()
        {
            await Task.Delay(CoalesceWindowMs).ConfigureAwait(false);

            Dictionary<string, List<TaskCompletionSource<UserProfileData>>> batch;
            lock (_coalesceLock)
            {
                // The waiter map is swapped and the flag cleared under the same lock, so a caller
                // arriving now opens a fresh window instead of joining a batch that has already
                // been taken.
                batch = _coalesceWaiters;
                _coalesceWaiters = new Dictionary<string, List<TaskCompletionSource<UserProfileData>>>(StringComparer.OrdinalIgnoreCase);
                _coalesceScheduled = false;
            }
            // Kept as a guard. The first scheduling caller always adds a waiter before the swap.
            if (batch.Count == 0) return;

            List<string> names = new(batch.Keys);
            Dictionary<string, UserProfileData> profiles = null;
            try
            {
                // A failed request leaves profiles null, and every waiter in the batch is then
                // resolved with null rather than faulted.
                profiles = await SignalRService.Instance
                    .GetUserProfilesBatchAsync(names, false)
                    .ConfigureAwait(false);
            }
            catch { }

            // Refresh cosmetics for the same peers in one batch
            // (at most once per hour per peer).
            try
            {
                string[] need = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Where(names, n =>
                        ElteVo.Services.Cosmetics.CosmeticsManager.ShouldRefreshPeer(n, TimeSpan.FromHours(1))));
                if (need.Length > 0)
                {
                    // Peers are marked as tried before the request, so a render pass starting
                    // during the round-trip does not ask for the same peers again.
                    ElteVo.Services.Cosmetics.CosmeticsManager.PreMarkPeersTried(need);
                    Dictionary<string, string> map = null;
                    try { map = await SignalRService.Instance.GetCosmeticsBatchAsync(need).ConfigureAwait(false); } catch { }
                    // Every requested peer is ingested, and those with no answer or a failed
                    // request get an empty string. That records the attempt and holds off the
                    // hourly refresh.
                    var ing = new Dictionary<string, string>(need.Length, StringComparer.OrdinalIgnoreCase);
                    foreach (string id in need)
                        ing[id] = map != null && map.TryGetValue(id, out string j) ? j : "";
                    ElteVo.Services.Cosmetics.CosmeticsManager.IngestBatch(ing);
                }
            }
            catch { }

            foreach (var (name, waiters) in batch)
            {
                UserProfileData prof = null;
                profiles?.TryGetValue(name, out prof);
                if (prof != null)
                {
                    ApplyProfileToPeerCache(name, prof);
                }
                // All waiters for a name get the same result, which is null when the server
                // returned nothing for it.
                foreach (var tcs in waiters) tcs.TrySetResult(prof);
            }
        }

        private static void ApplyProfileToPeerCache(string username, UserProfileData prof)
        {
            string color = HashColorHex(username);
            string userColor = prof.AvatarColor?.Trim();
            if (!string.IsNullOrEmpty(userColor))
            {
                // Color.Parse throws on an unparsable value, so only a color that parses replaces
                // the hash fallback.
                try { Color.Parse(userColor); color = userColor; } catch { /* keep the hash fallback */ }
            }
            string pfp = string.IsNullOrEmpty(prof.ProfilePic) ? null : prof.ProfilePic;
            _peerCache[username] = (color, pfp);
            if (pfp != null)
            {
                // The decode only warms the bitmap cache, and its result is discarded.
                try { DecodePfp(pfp); } catch { }
            }
        }

        /// <summary>Kick off a PFP bitmap decode for avatars that are likely to
        /// bind soon, so the pixels are already cached by the time an avatar is
        /// placed.</summary>
        public static void WarmPfps(IEnumerable<string> b64List)
        {
            if (b64List == null) return;
            List<string> work = null;
            foreach (var b64 in b64List)
            {
                if (string.IsNullOrEmpty(b64)) continue;
                long key = PfpKey(b64);
                // Pictures already decoded, or already queued by another warm call, are skipped.
                if (_bitmapCache.ContainsKey(key)) continue;
                // The in-flight marker is removed in the finally below, so a failed decode can be
                // queued again later.
                if (!_warmInFlight.TryAdd(key, 0)) continue;
                (work ??= new List<string>()).Add(b64);
            }
            if (work == null) return;
            var decodeWork = work;
            _ = Task.Run(() =>
            {
                foreach (var b64 in decodeWork)
                {
                    try { DecodePfp(b64); }
                    catch { }
                    finally { _warmInFlight.TryRemove(PfpKey(b64), out _); }
                }
            });
        }

        public static void WarmPfp(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return;
            WarmPfps(new[] { b64 });
        }

        /// <summary>
        /// Start coalesced profile lookups for usernames not yet cached. Peers
        /// whose lookup yields nothing are released so a later call can retry.
        /// </summary>
        public static void PrefetchProfiles(IEnumerable<string> usernames)
        {
            if (usernames == null) return;
            List<string> work = null;
            foreach (var u in usernames)
            {
                if (string.IsNullOrWhiteSpace(u)) continue;
                // Peers already cached or already being fetched are skipped. A successful fetch
                // leaves its marker in place until Reset.
                if (_peerCache.ContainsKey(u)) continue;
                if (!_peerFetchInFlight.TryAdd(u, 0)) continue;
                (work ??= new List<string>()).Add(u);
            }
            if (work == null) return;
            var targets = work;
            _ = Task.Run(async () =>
            {
                // Dedup + coalesce with every other avatar that enters a render
                // pass in the same 60 ms window (one batch round-trip total).
                var tasks = new List<Task<UserProfileData>>(targets.Count);
                foreach (var u in targets)
                    tasks.Add(ResolvePeerAsync(u));
                UserProfileData[] results;
                try { results = await Task.WhenAll(tasks).ConfigureAwait(false); }
                catch { results = new UserProfileData[targets.Count]; }

                for (int i = 0; i < targets.Count; i++)
                {
                    // Only peers that came back empty are released. Resolved peers keep their
                    // marker so they are not fetched again; one answered from the service cache,
                    // which no batch put in the peer cache, is put there here.
                    if (i >= results.Length || results[i] == null)
                        _peerFetchInFlight.TryRemove(targets[i], out _);
                    else if (!_peerCache.ContainsKey(targets[i]))
                        ApplyProfileToPeerCache(targets[i], results[i]);
                }
            });
        }

        /// <summary>Raised after the local user's own cosmetic
        /// state changes, so every avatar repaints.</summary>
        public static event Action LocalCosmeticsChanged;

        public static void RaiseLocalCosmeticsChanged()
        {
            try { LocalCosmeticsChanged?.Invoke(); } catch { }
        }

        public static string HashColorHex(string username)
        {
            // An empty name gets the same neutral grey used for blank names in Resolve and for bad
            // colors in BuildCircle.
            if (string.IsNullOrEmpty(username)) return "#55555A";
            unchecked
            {
                // This is a polynomial hash in unchecked arithmetic, so overflow wraps instead of
                // throwing. The same username always gives the same color within and across runs.
                int hash = 17;
                foreach (char c in username) hash = hash * 31 + c;
                // A hash color is only used as the FALLBACK for an avatar with no
                // profile color of its own. Channels are kept in 60..187 so letters
                // stay readable on the flat fill.
                const int min = 60, range = 128;   // 60..187
                // range - 1 = 127 masks 7 bits per channel. For example, low bits of 5 give r =
                // 65, written "41". Each channel lies in 60..187.
                int r = min + (hash & (range - 1)); hash >>= 7;
                int g = min + (hash & (range - 1)); hash >>= 7;
                int b = min + (hash & (range - 1));
                return $"#{r:X2}{g:X2}{b:X2}";
            }
        }

        /// <summary>
        /// Resolve what an avatar should SHOW for a username: the friend's
        /// DisplayName (falling back to the raw username) and colors/pfp from
        /// friends or the peer cache, fetched once on demand. Single source of
        /// truth for every avatar surface (sidebar, requests, mentions).
        /// </summary>
        public static (string DisplayName, string Color, string Pfp) Resolve(string username, Action onResolved = null)
        {
            if (string.IsNullOrWhiteSpace(username)) return ("?", "#55555A", null);

            var me = Program.CurrentUser;
            if (me != null && string.Equals(me.Username, username, StringComparison.OrdinalIgnoreCase))
            {
                // The local user's own picture wins over the cached one. The cache only supplies
                // the color.
                string pfp = string.IsNullOrEmpty(me.ProfilePic) ? null : me.ProfilePic;
                if (_peerCache.TryGetValue(username, out var mc))
                    return (me.Username, mc.color, pfp ?? mc.pfpBase64);
                FetchProfileOnce(username, onResolved);
                return (me.Username, HashColorHex(username), pfp);
            }

            var friend = Program.FriendsManager?.Friends?
                .FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
            if (friend != null)
            {
                string name = string.IsNullOrWhiteSpace(friend.DisplayName) ? friend.Username : friend.DisplayName;
                // A friend's color always comes from the friends list, never from the peer cache.
                string color = $"#{friend.AvatarColor.R:X2}{friend.AvatarColor.G:X2}{friend.AvatarColor.B:X2}";
                string pfp = string.IsNullOrEmpty(friend.ProfilePicBase64) ? null : friend.ProfilePicBase64;
                if (pfp == null)
                {
                    if (_peerCache.TryGetValue(username, out var pc)) pfp = pc.pfpBase64;
                    else FetchProfileOnce(username, onResolved);
                }
                return (name, color, pfp);
            }

            if (_peerCache.TryGetValue(username, out var pr))
                return (username, pr.color, pr.pfpBase64);
            FetchProfileOnce(username, onResolved);
            return (username, HashColorHex(username), null);
        }

        private static void FetchProfileOnce(string username, Action onResolved)
        {
            // This is at most one fetch per username while the marker is held. The marker is kept
            // on success and removed only on an exception or by Reset.
            if (!_peerFetchInFlight.TryAdd(username, 0)) return;
            _ = Task.Run(async () =>
            {
                // The gate bounds how many single-profile fetches run at once.
                await _profileFetchGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Checked again after waiting on the gate, because a batch or an earlier fetch
                    // may have filled the cache in the meantime.
                    if (_peerCache.ContainsKey(username))
                    {
                        if (onResolved != null) Dispatcher.UIThread.Post(onResolved);
                        return;
                    }
                    var profile = await SignalRService.Instance.GetUserProfileAsync(username, false);
                    string color = HashColorHex(username);
                    string userColor = profile?.AvatarColor?.Trim();
                    if (!string.IsNullOrEmpty(userColor))
                    {
                        try { Color.Parse(userColor); color = userColor; } catch { /* keep the hash fallback */ }
                    }
                    string pfp = string.IsNullOrEmpty(profile?.ProfilePic) ? null : profile.ProfilePic;
                    _peerCache[username] = (color, pfp);
                    if (pfp != null)
                    {
                        try { DecodePfp(pfp); } catch { }
                    }
                    if (onResolved != null) Dispatcher.UIThread.Post(onResolved);
                }
                catch { _peerFetchInFlight.TryRemove(username, out _); }
                finally { _profileFetchGate.Release(); }
            });
        }

        private static Bitmap TryGetCachedPfp(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return null;
            return _bitmapCache.TryGetValue(PfpKey(b64), out var bmp) ? bmp : null;
        }

        public static Bitmap DecodePfp(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return null;
            long key = PfpKey(b64);
            // GetOrAdd may run the factory more than once under contention. A null result is
            // cached too, so an undecodable string stays null for its key.
            return _bitmapCache.GetOrAdd(key, _ =>
            {
                try
                {
                    string clean = b64;
                    // A data URL prefix such as "data:image/png;base64," is cut at the first comma
                    // before base64 decoding.
                    if (clean.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    {
                        int comma = clean.IndexOf(',');
                        if (comma > 0) clean = clean.Substring(comma + 1);
                    }
                    byte[] bytes = Convert.FromBase64String(clean);
                    using var ms = new MemoryStream(bytes);
                    // Avatars render small; a 160px-wide decode is ample and keeps
                    // the decoded bitmap far smaller than a full-resolution one.
                    return Bitmap.DecodeToWidth(ms, 160,
                        Avalonia.Media.Imaging.BitmapInterpolationMode.MediumQuality);
                }
                catch { return null; }
            });
        }

        /// <summary>
        /// Paint the username initial on a colored circle. Returns the Grid
        /// host; when a profile pic is given but not yet decoded, it is decoded
        /// off-thread and swapped in for the initial.
        /// </summary>
        public static Control BuildCircle(string displayName, string colorHex, string pfpB64, double size)
        {
            var wrap = new Grid { Width = size, Height = size };

            Color baseColor;
            try { baseColor = Color.Parse(colorHex); }
            catch { baseColor = Color.Parse("#55555A"); }

            var circle = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(baseColor, 1.0),
                Stroke = new SolidColorBrush(Color.Parse("#2A2A2A"), 1.0),
                StrokeThickness = 1
            };
            wrap.Children.Add(circle);

            // On a cache hit the picture is used at once and no initial is shown, so there is no
            // flash of the letter.
            var cached = TryGetCachedPfp(pfpB64);        // process-wide decoded-bitmap cache
            if (cached != null)
            {
                circle.Fill = new ImageBrush(cached) { Stretch = Avalonia.Media.Stretch.UniformToFill };
            }
            else
            {
                // Initial fallback letter on colored circle
                var initial = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(displayName) ? "?" : displayName.Trim().Substring(0, 1).ToUpperInvariant(),
                    Foreground = Avalonia.Media.Brushes.White,
                    FontSize = size * 0.45,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                wrap.Children.Add(initial);

                // Decode off-thread, then swap the image in on the UI thread.
                if (!string.IsNullOrEmpty(pfpB64))
                    _ = Task.Run(() => DecodePfp(pfpB64))
                        .ContinueWith(static (Task<Bitmap> t, object state) =>
                        {
                            // The static lambda receives its controls through the state tuple
                            // instead of capturing them.
                            var pair = ((Avalonia.Controls.Shapes.Ellipse circle, Grid wrap, TextBlock initial))state;
                            // A faulted decode or a null bitmap leaves the initial in place.
                            if (t.Status != TaskStatus.RanToCompletion || t.Result is not Bitmap bmp)
                                return;
                            Dispatcher.UIThread.Post(() =>
                            {
                                pair.circle.Fill = new ImageBrush(bmp) { Stretch = Avalonia.Media.Stretch.UniformToFill };
                                pair.wrap.Children.Remove(pair.initial);
                            });
                        }, (circle, wrap, initial));
            }
            return wrap;
        }

        /// <summary>
        /// Resolve the cosmetics selection for a peer: the local user's own
        /// selection from the manager, otherwise the peer entry already held
        /// by the shared batch model. Missing peers are fetched lazily and
        /// OnResolved fires when the data lands.
        /// </summary>
        private static ElteVo.Services.Cosmetics.CosmeticsSelection SelectionFor(string peerUsername, Action onResolved = null)
        {
            try
            {
                string me = Program.CurrentUser?.Username;
                if (string.IsNullOrEmpty(peerUsername) || string.Equals(peerUsername, me, StringComparison.OrdinalIgnoreCase))
                    return ElteVo.Services.Cosmetics.CosmeticsManager.MySelection;

                var cached = ElteVo.Services.Cosmetics.CosmeticsManager.GetPeerCached(peerUsername);
                // An uncached peer due for refresh goes through the shared batch, which also
                // refreshes cosmetics, and the caller is told once it lands.
                if (cached == null && ElteVo.Services.Cosmetics.CosmeticsManager.ShouldRefreshPeer(peerUsername, TimeSpan.FromHours(1)))
                {
                    // Routes through the shared coalescing layer.
                    _ = ResolvePeerAsync(peerUsername).ContinueWith(_ =>
                    {
                        if (onResolved != null) Dispatcher.UIThread.Post(onResolved);
                    });
                    // Null means no cosmetics layer for now, and the caller rebuilds when
                    // onResolved fires.
                    return null; // show plain avatar now; effects appear once data lands
                }

                // Still uncached but not due for refresh: a direct pull is started, and the caller
                // is only notified if it has not already finished.
                if (cached == null)
                {
                    var pull = ElteVo.Services.Cosmetics.CosmeticsManager.PullPeerAsync(
                        peerUsername, u => SignalRService.Instance.GetCosmeticsForAsync(u));
                    if (!pull.IsCompleted)
                        _ = pull.ContinueWith(_ =>
                        {
                            if (onResolved != null) Dispatcher.UIThread.Post(onResolved);
                        });
                }
                return cached;
            }
            catch { return null; }
        }

        /// <summary>
        /// Circle avatar with the peer's cosmetics layered on top (animated
        /// pfp, frame ring, pfp effect). <paramref name="onResolved"/> fires
        /// when a missing peer's cosmetics land, so the caller rebuilds that row.
        /// </summary>
        public static Control BuildWithCosmetics(string displayName, string colorHex, string pfpB64, string peerUsername, double size, bool animatedEffects = true, Action onResolved = null)
        {
            // ClipToBounds = false so a cosmetic effect may draw past the
            // avatar's circle bounds.
            var wrap = new Grid { Width = size, Height = size, ClipToBounds = false };
            // Children stack in insertion order: circle, then animated picture, then ring, then
            // effect.
            wrap.Children.Add(BuildCircle(displayName, colorHex, pfpB64, size));

            var sel = SelectionFor(peerUsername, onResolved);
            if (sel != null)
            {
                // Animated PFP overlay above the still circle.
                if (!string.IsNullOrEmpty(sel.AnimatedPfpUrl))
                {
                    try { wrap.Children.Add(GifPlayer.BuildCircular(sel.AnimatedPfpUrl, size)); } catch { }
                }

                // Ring cosmetic
                if (!string.IsNullOrEmpty(sel.PfpFrame))
                {
                    var frame = ElteVo.Services.Cosmetics.CosmeticsManager.FindItem(sel.PfpFrame);
                    if (frame != null)
                    {
                        double thickness = 3;
                        // InvariantCulture makes "3.5" parse the same on every locale. An
                        // unparsable value keeps 3.
                        if (frame.Meta.TryGetValue("thickness", out string th) && double.TryParse(th, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
                            thickness = parsed;

                        // If "color" is present it is used even when it fails to parse. "gradient"
                        // is only consulted when there is no "color".
                        IBrush ring = MetaBrush(frame);

                        if (ring != null)
                        {
                            var ringShape = new Avalonia.Controls.Shapes.Ellipse
                            {
                                Width = size - thickness,
                                Height = size - thickness,
                                Stroke = ring,
                                StrokeThickness = thickness,
                                IsHitTestVisible = false,
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                            };
                            wrap.Children.Add(ringShape);
                        }
                    }
                }

                // PFP effect overlay around the avatar.
                if (animatedEffects && !string.IsNullOrEmpty(sel.PfpEffect))
                {
                    var item = ElteVo.Services.Cosmetics.CosmeticsManager.FindItem(sel.PfpEffect);
                    if (item != null && item.Meta.TryGetValue("type", out string effectType))
                        AddPfpEffect(wrap, effectType, size);
                }
            }

            return wrap;
        }

        /// <summary>
        /// Fill <paramref name="host"/> with a peer's badges: immediately from the
        /// cached profile when there is one, then reconciled off-thread from a
        /// fresh profile, in place and only while the host is still bound to
        /// the same peer.
        /// </summary>
        public static void LoadBadgesInto(Panel host, string identifier, double size = 14)
        {
            if (host == null || string.IsNullOrWhiteSpace(identifier)) return;
            // The tag is set before any async work, so a reply started for an earlier binding
            // fails the identity check below.
            host.Children.Clear();
            string id = identifier.Trim();
            // Recycled-row guard: dispatches are identity-checked against the
            // row's current token so an old peer's answer never lands once the
            // host has been rebound to another peer.
            host.Tag = id;
            var svc = SignalRService.Instance;
            bool haveAny = false;
            if (svc.TryGetCachedProfileStale(id, out var cached, out var stale))
            {
                haveAny = true;
                RenderBadgesInto(host, cached?.DisplayBadges, size);
                // A fresh cached profile is final, and no server round-trip is made.
                if (!stale) return;
            }
            _ = Task.Run(async () =>
            {
                UserProfileData data = null;
                try { data = await ResolvePeerAsync(id).ConfigureAwait(false); }
                catch { }
                if (data == null) return;
                var badges = data.DisplayBadges;
                if (haveAny)
                {
                    // With badges already shown, only a changed list triggers a repaint.
                    if (BadgeListsEqual(badges, cached?.DisplayBadges)) return;
                }
                else
                {
                    // With nothing shown yet, an empty answer needs no repaint.
                    if (badges == null || badges.Count == 0) return;
                }
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (host.Tag as string != id) return; // row recycled; stale answer
                    RenderBadgesInto(host, badges, size);
                });
            });
        }

        private static void RenderBadgesInto(Panel host, List<string> badges, double size)
        {
            host.Children.Clear();
            if (badges == null || badges.Count == 0) return;
            var strip = ProfileBadges.TryBuildMany(badges, size, 4, 3);
            if (strip != null)
                host.Children.Add(strip);
        }

        private static bool BadgeListsEqual(List<string> a, List<string> b)
        {
            if (ReferenceEquals(a, b)) return true;
            // Null and empty count as equal, so a null list never causes a repaint over an empty
            // one.
            if (a == null || b == null)
                return (a?.Count ?? 0) == (b?.Count ?? 0);
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                // Badge ids compare case-insensitively and in order, so a reordered list counts as
                // a change.
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Brush for a peer's name: the name-effect color or gradient when the
        /// peer has one, otherwise the fallback.
        /// </summary>
        public static Avalonia.Media.IBrush ResolveNameBrush(string peerUsername, IBrush fallback, Action onResolved = null)
        {
            try
            {
                var sel = SelectionFor(peerUsername, onResolved);
                if (sel == null || string.IsNullOrEmpty(sel.NameEffect)) return fallback;
                var item = ElteVo.Services.Cosmetics.CosmeticsManager.FindItem(sel.NameEffect);
                if (item == null) return fallback;
                // "color" takes precedence over "gradient". A bad color falls back rather than
                // trying the gradient.
                return MetaBrush(item) ?? fallback;
            }
            catch { return fallback; }
        }
    }
}
