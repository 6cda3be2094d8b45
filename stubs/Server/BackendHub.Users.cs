using System.Security.Cryptography;

namespace ElteVo.StandIn;

public sealed partial class BackendHub
{
    public static readonly TimeSpan OnlineListThrottle = TimeSpan.FromSeconds(20);
    public const int MaxPictureBytes = 10 * 1024 * 1024;
    public const int MaxCosmeticsChars = 4096;

    private FriendRequestDto RequestDto(FriendRequest r, string viewerId)
    {
        var f = _s.Users[r.FromId];
        var t = _s.Users[r.ToId];
        return new FriendRequestDto(r.Id, f.Id, f.Username, t.Id, t.Username, r.ToId == viewerId, r.CreatedAt,
            f.AvatarColor, f.ProfilePic, t.AvatarColor, t.ProfilePic);
    }

    public Task<UserDataDto?> GetUserData(string userId) => Run<UserDataDto?>(null, (me, _) =>
    {
        // Only the caller's own record carries friends and requests.
        var u = me;
        var friends = u.Friends.Select(id => _s.Users[id])
            .Select(f => new FriendDto(f.Id, f.Username, f.ProfilePic, f.AvatarColor, _s.IsOnline(f), f.LastActive, _s.VisibleSession(f), f.HasBetaBadge))
            .OrderBy(f => f.Username, StringComparer.OrdinalIgnoreCase).ToList();
        var reqs = _s.Requests.Values.Where(r => r.FromId == u.Id || r.ToId == u.Id).OrderBy(r => r.CreatedAt)
            .Select(r => RequestDto(r, u.Id)).ToList();
        return new UserDataDto(u.Id, u.Username, u.ProfilePic, friends, reqs, _s.VisibleSession(u), _s.IsOnline(u), u.IsAdmin,
            _s.IsPro(u) ? u.Tier : 0, u.ProExpiresAt, u.ProStartedAt, u.HasBetaBadge);
    });

    public Task<UserProfileDto?> GetUserProfile(string idOrUsername, bool forceRefresh) => Run<UserProfileDto?>(null, (_, _) =>
        _s.FindUser(idOrUsername) is { } u ? _s.Profile(u) : null);

    public Task<Dictionary<string, UserProfileDto>> GetUserProfilesBatch(string[] names, bool forceRefresh) =>
        Run(new Dictionary<string, UserProfileDto>(), (_, _) =>
        {
            var d = new Dictionary<string, UserProfileDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in (names ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Take(200))
                if (_s.FindUser(n) is { } u) d[n] = _s.Profile(u);
            return d;
        });

    public Task<UploadResultDto> UploadProfilePicture(string base64) => Run(new UploadResultDto(false, "not_authenticated"), (me, _) =>
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(base64 ?? ""); } catch { return new UploadResultDto(false, "The picture data is not valid."); }
        if (raw.Length == 0) return new UploadResultDto(false, "The picture is empty.");
        if (raw.Length > MaxPictureBytes) return new UploadResultDto(false, "The picture is larger than 10 MB.");
        if (!LooksLikeImage(raw)) return new UploadResultDto(false, "Only PNG, JPEG, GIF, WebP or BMP images are accepted.");
        me.ProfilePic = base64!;
        return new UploadResultDto(true, null);
    });

    private static bool LooksLikeImage(byte[] b) =>
        (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)        // PNG
        || (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)                     // JPEG
        || (b.Length > 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8')         // GIF
        || (b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P')
        || (b.Length > 2 && b[0] == 'B' && b[1] == 'M');

    public Task<bool> SetUserStatus(int status) => Run(false, (me, ob) =>
    {
        if (status < 0 || status > 2) return false;
        bool wasOnline = _s.IsOnline(me);
        me.Status = status;
        if (wasOnline != _s.IsOnline(me)) _s.PushPresence(me, ob);
        ob.ToUser(me.Id, "UserStatusChanged", me.Id, me.Username, status);
        // Friends get Online and Do not disturb too; "appear offline" stays private (they see it as offline).
        if (status != 1) ob.ToUsers(me.Friends, "UserStatusChanged", me.Id, me.Username, status);
        return true;
    });

    public Task<int> GetUserStatus() => Run(0, (me, _) => me.Status);

    public Task<bool> SetOnlineListVisibility(bool listed) => Run(false, (me, _) => { me.Listed = listed; return true; });

    private static int Proximity(User me, User other) =>
        !me.Country.Equals("Other", StringComparison.OrdinalIgnoreCase) && me.Country.Equals(other.Country, StringComparison.OrdinalIgnoreCase) ? 0 : 3;

    private bool Pending(User a, User b) =>
        _s.Requests.Values.Any(r => (r.FromId == a.Id && r.ToId == b.Id) || (r.FromId == b.Id && r.ToId == a.Id));

    public Task<OnlineUsersResultDto> GetOnlineUsers(int limit) =>
        Run(new OnlineUsersResultDto(false, false, 0, new()), (me, _) =>
        {
            int onlineNow = _s.Users.Values.Count(_s.IsOnline);
            if (DateTime.UtcNow - me.LastOnlineQuery < OnlineListThrottle)
                return new OnlineUsersResultDto(true, me.Listed, onlineNow, new());
            me.LastOnlineQuery = DateTime.UtcNow;
            var entries = _s.Users.Values
                .Where(u => u.Id != me.Id && u.Listed && _s.IsOnline(u))
                .Select(u => new OnlineUserEntryDto(u.Username, u.AvatarColor, u.ProfilePic, u.Country, u.Country, Proximity(me, u),
                    _s.VisibleSession(u) != null, me.Friends.Contains(u.Id), Pending(me, u)))
                .OrderBy(e => e.Proximity).ThenBy(e => e.Username, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Clamp(limit, 1, 200)).ToList();
            return new OnlineUsersResultDto(false, me.Listed, onlineNow, entries);
        });

    public Task<DiscoveryStatsDto?> GetDiscoveryStats() => Run<DiscoveryStatsDto?>(null, (me, _) =>
    {
        var online = _s.Users.Values.Where(u => u.Id != me.Id && _s.IsOnline(u)).ToList();
        var faces = online.Where(u => u.Listed).Take(8).Select(u => new FaceDto(u.Username, u.AvatarColor, u.ProfilePic)).ToList();
        return new DiscoveryStatsDto(online.Count, online.Count(u => Proximity(me, u) == 0),
            online.Count(u => me.Friends.Contains(u.Id)), me.Listed, faces);
    });

    // ───── cosmetics (opaque JSON per user) ─────

    public Task<string?> GetCosmetics() => Run<string?>(null, (me, _) => me.Cosmetics);

    public Task<string?> GetCosmeticsFor(string username) => Run<string?>(null, (_, _) => _s.FindUser(username)?.Cosmetics);

    public Task<Dictionary<string, string>> GetCosmeticsBatch(string[] usernames) => Run(new Dictionary<string, string>(), (_, _) =>
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in (usernames ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Take(200))
            if (_s.FindUser(n)?.Cosmetics is { } c) d[n] = c;
        return d;
    });

    public Task<bool> SetCosmetics(string json) => Run(false, (me, _) =>
    {
        if (json == null || json.Length > MaxCosmeticsChars) return false;
        try { using var doc = System.Text.Json.JsonDocument.Parse(json); } catch { return false; }
        me.Cosmetics = json;
        return true;
    });

    // ───── GIF favourites ─────

    public Task<GifFavoritesDto> GetGifFavorites() => Run(new GifFavoritesDto(Array.Empty<string>()), (me, _) => new GifFavoritesDto(me.GifFavorites));

    public Task<bool> SetGifFavorites(string[] urls) => Run(false, (me, _) =>
    {
        if (urls == null || urls.Length > 500 || urls.Any(u => u == null || u.Length > 2048)) return false;
        me.GifFavorites = urls.Distinct().ToArray();
        return true;
    });

    // ───── identity key directory (E2E chat) ─────

    public Task<bool> PublishIdentityKey(string spkiB64) => Run(false, (me, _) =>
    {
        try
        {
            using var ec = ECDiffieHellman.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiB64 ?? ""), out int read);
            if (ec.KeySize != 256) return false;
        }
        catch { return false; }
        me.IdentityKey = spkiB64;
        return true;
    });

    public Task<string> GetIdentityKey(string username) => Run("", (_, _) => _s.FindUser(username)?.IdentityKey ?? "");
}
