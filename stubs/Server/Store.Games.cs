namespace ElteVo.StandIn;

public sealed class Lobby
{
    public string Id = "", GameType = "roulette", Name = "", HostId = "";
    public List<string> Members = new(), Spectators = new();     // user ids
    public int MaxPlayers = 8, MaxSpectators = 10, RoundMinutes = 5;
    public bool AllowSpectators, IsPrivate, UploadTimer, AnonVoting, Started;
    public List<string> Sounds = new();
    public List<string> Players = new();                          // usernames, stable order from the start
    public List<GameLobbyRoundEventDto> Journal = new();
    public DateTime LastPhaseAt = DateTime.UtcNow;
    public Dictionary<string, DateTime> Absent = new();           // disconnected players -> since
    public HashSet<string> ResultRounds = new();
}

public sealed class LinkupEntry
{
    public string UserId = "", Genre = "", Intent = "", Country = "", Role = "any";
    public DateTime Since = DateTime.UtcNow;
}

public sealed class LinkupMatch
{
    public string Id = "", A = "", B = "", RoleA = "any", RoleB = "any";
    public bool AcceptA, AcceptB;
}

public sealed partial class Store
{
    public readonly Dictionary<string, Lobby> Lobbies = new();
    public readonly Dictionary<string, HashSet<string>> LobbySubscribers = new(StringComparer.OrdinalIgnoreCase); // gameType -> conns
    public readonly Dictionary<string, LinkupEntry> LinkupQueue = new();
    public readonly Dictionary<string, LinkupMatch> LinkupMatches = new();
    private readonly Dictionary<string, DateTime> _linkupDeclined = new();   // "a|b" -> no rematch until

    public const int CountdownSeconds = 5;

    // ───────────── lobbies ─────────────

    public GameLobbyStateDto LobbyState(Lobby l) => new(l.Id, l.GameType, l.Name, Users[l.HostId].Username,
        l.Members.Select(m => new GameLobbyMemberDto(Users[m].Username, m == l.HostId)).ToList(),
        l.Spectators.Select(m => new GameLobbyMemberDto(Users[m].Username, false)).ToList(),
        l.MaxPlayers, l.MaxSpectators, l.AllowSpectators, l.Sounds.ToList(), l.IsPrivate, l.Started, l.RoundMinutes,
        l.UploadTimer, l.AnonVoting);

    public GameLobbyStartedDto StartInfo(Lobby l, bool resume) => new(l.Id, l.Name, Users[l.HostId].Username,
        l.Players.ToList(), l.Spectators.Select(s => Users[s].Username).ToList(), l.RoundMinutes, l.Sounds.ToList(),
        l.UploadTimer, l.AnonVoting, CountdownSeconds, resume, resume ? l.Journal.ToList() : new(),
        (int)Math.Min(int.MaxValue, (DateTime.UtcNow - l.LastPhaseAt).TotalMilliseconds),
        l.Absent.Keys.Select(a => Users[a].Username).ToList());

    public List<GameLobbyStateDto> LobbyList(string gameType) => Lobbies.Values
        .Where(l => !l.IsPrivate && l.GameType.Equals(gameType, StringComparison.OrdinalIgnoreCase))
        .Select(LobbyState).ToList();

    public IEnumerable<string> LobbyAudience(Lobby l) => l.Members.Concat(l.Spectators);

    public Lobby? LobbyOf(string userId) => Lobbies.Values.FirstOrDefault(l => l.Members.Contains(userId) || l.Spectators.Contains(userId));

    public void PushLobbyList(string gameType, Outbox ob)
    {
        if (LobbySubscribers.TryGetValue(gameType, out var conns)) ob.ToConns(conns, "GameLobbyListChanged", LobbyList(gameType));
    }

    public void LobbyNotice(Lobby l, string kind, User who, Outbox ob) =>
        ob.ToUsers(LobbyAudience(l), "GameLobbyMessage", new GameLobbyMessageDto(l.Id, kind, who.Username, "{}"));

    public void CloseLobbyLocked(Lobby l, Outbox ob)
    {
        ob.ToUsers(LobbyAudience(l), "GameLobbyClosed", l.Id);
        Lobbies.Remove(l.Id);
        PushLobbyList(l.GameType, ob);
    }

    public void LobbyLeaveLocked(User u, Lobby l, Outbox ob)
    {
        if (l.Spectators.Remove(u.Id))
        {
            if (l.Started) LobbyNotice(l, "spectatorleft", u, ob);
        }
        else if (l.Members.Remove(u.Id))
        {
            l.Absent.Remove(u.Id);
            if (!l.Started && u.Id == l.HostId)
            {
                ob.ToUser(u.Id, "GameLobbyClosed", l.Id);
                CloseLobbyLocked(l, ob);
                return;
            }
            if (l.Members.Count == 0) { CloseLobbyLocked(l, ob); return; }
            if (u.Id == l.HostId) l.HostId = l.Members[0];
            if (l.Started) LobbyNotice(l, "memberleft", u, ob);
        }
        else return;
        ob.ToUsers(LobbyAudience(l), "GameLobbyStateChanged", LobbyState(l));
        PushLobbyList(l.GameType, ob);
    }

    /// <summary>Last connection gone: a spectator leaves; a player keeps the seat for the grace period ("memberleft" only when it runs out).</summary>
    public void LobbyDisconnectLocked(User u, Outbox ob)
    {
        var l = LobbyOf(u.Id);
        if (l == null) return;
        if (l.Spectators.Contains(u.Id)) { LobbyLeaveLocked(u, l, ob); return; }
        l.Absent[u.Id] = DateTime.UtcNow;
        var lobbyId = l.Id;
        _ = Task.Run(async () =>
        {
            await Task.Delay(LobbyGrace);
            var ob2 = new Outbox(this);
            lock (Gate)
            {
                if (Lobbies.TryGetValue(lobbyId, out var l2) && l2.Absent.TryGetValue(u.Id, out var since)
                    && DateTime.UtcNow - since >= LobbyGrace)
                    LobbyLeaveLocked(u, l2, ob2);
            }
            await ob2.SendAsync();
        });
    }

    /// <summary>Back within the grace period: the seat is taken again.</summary>
    public void LobbyReconnectLocked(User u, Outbox ob)
    {
        foreach (var l in Lobbies.Values.Where(l => l.Absent.ContainsKey(u.Id)).ToList())
        {
            l.Absent.Remove(u.Id);
            if (l.Started) LobbyNotice(l, "memberjoined", u, ob);
        }
    }

    // ───────────── progression ─────────────

    public static int LevelOf(long xp) { int l = 1; while (LevelFloor(l + 1) <= xp) l++; return l; }
    public static long LevelFloor(int level) => 50L * level * (level - 1);

    public static (string Rank, string Tier, int Division) RankOf(int elo)
    {
        string[] tiers = { "Bronze", "Silver", "Gold", "Platinum", "Diamond" };
        int idx = Math.Clamp((elo - 850) / 150, 0, tiers.Length - 1);
        int within = elo - (850 + idx * 150);
        int div = idx == tiers.Length - 1 ? 1 : 3 - Math.Clamp(within / 50, 0, 2);
        return (tiers[idx], tiers[idx], div);   // the client appends the division
    }

    public UserProfileDto Profile(User u)
    {
        var (rank, tier, div) = RankOf(u.Elo);
        int level = LevelOf(u.Xp);
        var badges = u.Badges.ToList();
        if (u.HasBetaBadge && !badges.Contains("beta")) badges.Add("beta");
        return new UserProfileDto(u.Id, u.Username, u.ProfilePic, u.AvatarColor, u.Bio, badges, rank, tier, div, u.Elo,
            level, u.Xp, LevelFloor(level), LevelFloor(level + 1), IsPro(u) ? "pro" : "", u.RouletteWins, u.RoulettePlayed);
    }

    // ───────────── linkups ─────────────

    private static bool RolesFit(string a, string b) => a == "any" || b == "any" || (a == "host" && b == "viewer") || (a == "viewer" && b == "host");

    private static string PairKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

    /// <summary>Pairs the entry with a waiting one: same genre, compatible roles, same country first, then longest waiting.</summary>
    public void LinkupTryMatchLocked(LinkupEntry e, Outbox ob)
    {
        var other = LinkupQueue.Values
            .Where(o => o.UserId != e.UserId && o.Genre.Equals(e.Genre, StringComparison.OrdinalIgnoreCase) && RolesFit(e.Role, o.Role)
                        && !(_linkupDeclined.TryGetValue(PairKey(e.UserId, o.UserId), out var until) && until > DateTime.UtcNow))
            .OrderBy(o => o.Country.Equals(e.Country, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(o => o.Since)
            .FirstOrDefault();
        if (other == null) return;
        LinkupQueue.Remove(e.UserId);
        LinkupQueue.Remove(other.UserId);
        var m = new LinkupMatch { Id = NewId(8), A = other.UserId, B = e.UserId, RoleA = other.Role, RoleB = e.Role };
        LinkupMatches[m.Id] = m;
        ob.ToUser(m.A, "LinkupMatched", new LinkupMatchDto(m.Id, m.B, Users[m.B].Username));
        ob.ToUser(m.B, "LinkupMatched", new LinkupMatchDto(m.Id, m.A, Users[m.A].Username));
    }

    /// <summary>Drops the user's queue entry and any open match, telling the partner.</summary>
    public void LinkupRemoveLocked(string uid, string reason, Outbox ob)
    {
        LinkupQueue.Remove(uid);
        foreach (var m in LinkupMatches.Values.Where(m => m.A == uid || m.B == uid).ToList())
        {
            LinkupMatches.Remove(m.Id);
            var partner = m.A == uid ? m.B : m.A;
            _linkupDeclined[PairKey(m.A, m.B)] = DateTime.UtcNow.AddMinutes(2);
            ob.ToUser(partner, "LinkupCancelled", reason);
        }
    }

    /// <summary>
    /// Both accepted: the side that chose "host" (or whose partner chose "viewer"; when neither chose, the first to accept)
    /// hosts, and the other joins its session as an accepted invite does, which pushes the roster to both.
    /// </summary>
    public void LinkupStartSessionLocked(LinkupMatch m, string firstAccepter, Outbox ob)
    {
        LinkupMatches.Remove(m.Id);
        var hostId = m.RoleA == "host" || m.RoleB == "viewer" ? m.A : m.RoleB == "host" || m.RoleA == "viewer" ? m.B : firstAccepter;
        var host = Users[hostId];
        if (host.SessionId == null || !Sessions.TryGetValue(host.SessionId, out var s) || s.HostId != host.Id)
        {
            LeaveSessionLocked(host, ob, "removed_from_session");
            s = CreateSessionLocked(host, dormant: true);
        }
        JoinSessionLocked(Users[hostId == m.A ? m.B : m.A], s, ob);
    }
}
