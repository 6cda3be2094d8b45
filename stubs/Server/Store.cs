using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;

namespace ElteVo.StandIn;

public sealed class User
{
    public string Id = "";
    public string Username = "";
    public string Email = "";
    public string ProfilePic = "";
    public string AvatarColor = "#7289DA";
    public string Bio = "";
    public List<string> Badges = new();
    public int Tier;                       // 0 Free, 1 Pro
    public DateTime? ProStartedAt, ProExpiresAt;
    public bool HasBetaBadge, IsAdmin;
    public bool Listed = true;
    public int Status;                     // 0 online, 1 appear offline, 2 DND
    public string Country = "Other";
    public string? Cosmetics;
    public long Xp;
    public int Elo = 1000;
    public int RouletteWins, RoulettePlayed;
    public string? BanReason;
    public string? IdentityKey;
    public string[] GifFavorites = Array.Empty<string>();
    public DateTime LastActive = DateTime.UtcNow;
    public DateTime LastOnlineQuery = DateTime.MinValue;
    public HashSet<string> Friends = new();
    public string? SessionId;
    public string? Hwid;
}

public sealed class FriendRequest
{
    public string Id = "", FromId = "", ToId = "";
    public DateTime CreatedAt = DateTime.UtcNow;
}

public sealed class ChatMsg
{
    public string MessageId = "", FromUserId = "", FromUsername = "", ToUserId = "", ToUsername = "", Body = "";
    public long SentAtUnixMs;
    public long? DeliveredAtUnixMs;
    public List<string> Hearts = new();
}

/// <summary>Pushes collected under the lock and sent after it is released.</summary>
public sealed class Outbox
{
    private readonly Store _s;
    private readonly List<(List<string> Conns, string Method, object?[] Args)> _items = new();
    public Outbox(Store s) { _s = s; }

    /// <summary>Queues a push to every connection of the user (resolved now, under the lock).</summary>
    public void ToUser(string userId, string method, params object?[] args)
    {
        if (_s.UserConns.TryGetValue(userId, out var c) && c.Count > 0) _items.Add((c.ToList(), method, args));
    }

    public void ToUsers(IEnumerable<string> userIds, string method, params object?[] args)
    {
        foreach (var u in userIds.Distinct()) ToUser(u, method, args);
    }

    public void ToConns(IEnumerable<string> conns, string method, params object?[] args)
    {
        var l = conns.ToList();
        if (l.Count > 0) _items.Add((l, method, args));
    }

    public async Task SendAsync()
    {
        var hub = _s.Hub;
        if (hub == null) return;
        foreach (var (conns, method, args) in _items)
        {
            try { await hub.Clients.Clients(conns).SendCoreAsync(method, args); } catch { }
        }
        _items.Clear();
    }
}

/// <summary>All state of the stand-in backend, in memory, behind one lock.</summary>
public sealed partial class Store
{
    public readonly object Gate = new();
    public IHubContext<BackendHub>? Hub { get; internal set; }
    internal readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);

    public readonly Dictionary<string, User> Users = new();
    private readonly Dictionary<string, string> _byName = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> ConnUser = new();                 // bound connection -> user id
    public readonly Dictionary<string, HashSet<string>> UserConns = new();        // user id -> bound connections
    public readonly Dictionary<string, FriendRequest> Requests = new();
    public readonly Dictionary<string, List<ChatMsg>> Chats = new();
    public readonly List<(string UserId, string Text, string Log, DateTime At)> BugReports = new();

    /// <summary>News shown by GET /api/news/latest; null answers 204. ELTEVO_NEWS sets a title, with the
    /// stand-in's own /news/banner.png as its (backend-relative) picture.</summary>
    public (string Title, string Body, string? ImageUrl)? News { get; set; } =
        Environment.GetEnvironmentVariable("ELTEVO_NEWS") is { Length: > 0 } n ? (n, "", "/news/banner.png") : null;

    public static readonly TimeSpan SessionGrace = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan LobbyGrace = TimeSpan.FromSeconds(120);

    public static string NewId(int bytes = 12) =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public string Sign(string data) =>
        Convert.ToHexString(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(data))).ToLowerInvariant();

    public bool VerifySig(string data, string sig) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(data)), Encoding.ASCII.GetBytes(sig ?? ""));

    // ───────────── users ─────────────

    public User? FindUser(string? idOrName)
    {
        if (string.IsNullOrWhiteSpace(idOrName)) return null;
        if (Users.TryGetValue(idOrName, out var u)) return u;
        return _byName.TryGetValue(idOrName.Trim(), out var id) ? Users[id] : null;
    }

    public User GetOrCreateUser(string username)
    {
        var existing = FindUser(username);
        if (existing != null && existing.Username.Equals(username, StringComparison.OrdinalIgnoreCase)) return existing;
        var palette = new[] { "#7289DA", "#E67E22", "#1ABC9C", "#E91E63", "#9B59B6", "#F1C40F", "#2ECC71", "#3498DB" };
        var u = new User
        {
            Id = Guid.NewGuid().ToString("N"),
            Username = username,
            AvatarColor = palette[(int)((uint)StableHash(username.ToLowerInvariant()) % palette.Length)],
        };
        Users[u.Id] = u;
        _byName[username] = u.Id;
        return u;
    }

    private static int StableHash(string s) { unchecked { int h = 17; foreach (var c in s) h = h * 31 + c; return h; } }

    public bool IsConnected(string userId) => UserConns.TryGetValue(userId, out var c) && c.Count > 0;

    /// <summary>Online = at least one authenticated connection and not "appear offline".</summary>
    public bool IsOnline(User u) => IsConnected(u.Id) && u.Status != 1 && u.BanReason == null;

    public bool IsPro(User u) => u.Tier > 0 && (u.ProExpiresAt == null || u.ProExpiresAt > DateTime.UtcNow);

    /// <summary>Session id shown to others: only a live (non-dormant) session counts.</summary>
    public string? VisibleSession(User u) =>
        u.SessionId != null && Sessions.TryGetValue(u.SessionId, out var s) && !s.Dormant ? s.Id : null;

    public void PushPresence(User u, Outbox ob)
    {
        var data = new FriendStatusDto(u.Id, u.Username, IsOnline(u), u.LastActive, VisibleSession(u));
        foreach (var f in u.Friends)
            if (Users.TryGetValue(f, out var fu) && IsConnected(fu.Id)) ob.ToUser(f, "FriendStatusChanged", data);
    }

    // ───────────── test-only controls (in-process) ─────────────

    /// <summary>Makes a user Pro (or Free again). The only way to get Pro on this stand-in.</summary>
    public void SetPro(string username, bool pro)
    {
        lock (Gate)
        {
            var u = FindUser(username) ?? GetOrCreateUser(username);
            u.Tier = pro ? 1 : 0;
            u.ProStartedAt = pro ? DateTime.UtcNow : null;
            u.ProExpiresAt = pro ? DateTime.UtcNow.AddDays(30) : null;
        }
    }

    /// <summary>Bans a user: authentication is refused with the reason and connected clients get AccountBanned.</summary>
    public async Task Ban(string username, string reason)
    {
        var ob = new Outbox(this);
        lock (Gate)
        {
            var u = FindUser(username) ?? GetOrCreateUser(username);
            u.BanReason = string.IsNullOrWhiteSpace(reason) ? "Account banned." : reason;
            ob.ToUser(u.Id, "AccountBanned", u.BanReason);
            if (UserConns.TryGetValue(u.Id, out var conns))
                foreach (var c in conns.ToList()) UnbindLocked(c, ob);
        }
        await ob.SendAsync();
    }

    // ───────────── connections ─────────────

    public void Bind(string connId, User u, Outbox ob)
    {
        bool wasOnline = IsOnline(u);
        ConnUser[connId] = u.Id;
        if (!UserConns.TryGetValue(u.Id, out var set)) UserConns[u.Id] = set = new HashSet<string>();
        set.Add(connId);
        u.LastActive = DateTime.UtcNow;
        // Messages sent while the user was away count as delivered now.
        foreach (var list in Chats.Values)
            foreach (var m in list)
                if (m.ToUserId == u.Id && m.DeliveredAtUnixMs == null) m.DeliveredAtUnixMs = NowMs;
        if (!wasOnline && IsOnline(u)) PushPresence(u, ob);
        LobbyReconnectLocked(u, ob);
    }

    /// <summary>Removes a connection; when it was the user's last one the user goes offline.</summary>
    public void UnbindLocked(string connId, Outbox ob)
    {
        foreach (var set in LobbySubscribers.Values) set.Remove(connId);
        if (!ConnUser.Remove(connId, out var uid)) return;
        var u = Users[uid];
        bool wasOnline = u.Status != 1 && UserConns.TryGetValue(uid, out var s0) && s0.Count > 0;
        if (UserConns.TryGetValue(uid, out var set2)) set2.Remove(connId);
        if (IsConnected(uid)) return;

        u.LastActive = DateTime.UtcNow;
        if (wasOnline) PushPresence(u, ob);
        foreach (var t in WatchLinks.Where(kv => kv.Value == uid).Select(kv => kv.Key).ToList()) WatchLinks.Remove(t);
        LinkupRemoveLocked(uid, "partner_disconnected", ob);
        LobbyDisconnectLocked(u, ob);
        ScheduleSessionGrace(uid);
    }

    private void ScheduleSessionGrace(string uid)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(SessionGrace);
            var ob = new Outbox(this);
            lock (Gate)
            {
                if (IsConnected(uid) || !Users.TryGetValue(uid, out var u) || u.SessionId == null) return;
                LeaveSessionLocked(u, ob, "removed_from_session");
            }
            await ob.SendAsync();
        });
    }
}
