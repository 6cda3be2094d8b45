using System.Text.Json;

namespace ElteVo.StandIn;

/// <summary>Game lobbies (Beat Roulette): list, join/spectate/rejoin, start, relayed round journal, results with progression.</summary>
public sealed partial class BackendHub
{
    public Task<List<GameLobbyStateDto>> SubscribeGameLobbies(string gameType) => Run(new List<GameLobbyStateDto>(), (me, _) =>
    {
        var key = gameType ?? "";
        if (!_s.LobbySubscribers.TryGetValue(key, out var set)) _s.LobbySubscribers[key] = set = new HashSet<string>();
        set.Add(Context.ConnectionId);
        return _s.LobbyList(key);
    });

    public Task UnsubscribeGameLobbies(string gameType) => Run((me, _) =>
    {
        if (_s.LobbySubscribers.TryGetValue(gameType ?? "", out var set)) set.Remove(Context.ConnectionId);
    });

    public Task<LobbyResultDto> CreateGameLobby(string gameType, string name, int maxPlayers, int roundMinutes, string soundsCsv,
        bool isPrivate, bool uploadTimer, bool anonVoting, bool allowSpectators) =>
        Run(new LobbyResultDto(false, "not_authenticated", null), (me, ob) =>
        {
            if (_s.LobbyOf(me.Id) is { } old) _s.LobbyLeaveLocked(me, old, ob);
            var l = new Lobby
            {
                Id = Store.NewId(8), GameType = string.IsNullOrWhiteSpace(gameType) ? "roulette" : gameType.Trim(),
                Name = string.IsNullOrWhiteSpace(name) ? $"{me.Username}'s game" : name.Trim()[..Math.Min(40, name.Trim().Length)],
                HostId = me.Id, MaxPlayers = Math.Clamp(maxPlayers, 2, 8), RoundMinutes = Math.Clamp(roundMinutes, 1, 60),
                Sounds = (soundsCsv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                IsPrivate = isPrivate, UploadTimer = uploadTimer, AnonVoting = anonVoting, AllowSpectators = allowSpectators,
            };
            l.Members.Add(me.Id);
            _s.Lobbies[l.Id] = l;
            _s.PushLobbyList(l.GameType, ob);
            return new LobbyResultDto(true, null, _s.LobbyState(l));
        });

    public Task<LobbyJoinResultDto> JoinGameLobby(string lobbyId) => Run(new LobbyJoinResultDto(false, "not_authenticated", null, null), (me, ob) =>
    {
        if (!_s.Lobbies.TryGetValue(lobbyId ?? "", out var l)) return new LobbyJoinResultDto(false, "no_lobby", null, null);
        if (l.Started)
        {
            if (!l.Players.Contains(me.Username)) return new LobbyJoinResultDto(false, "started", _s.LobbyState(l), null);
            return Resume(me, l, ob);
        }
        if (!l.Members.Contains(me.Id))
        {
            if (l.Members.Count >= l.MaxPlayers) return new LobbyJoinResultDto(false, "full", _s.LobbyState(l), null);
            if (_s.LobbyOf(me.Id) is { } old) _s.LobbyLeaveLocked(me, old, ob);
            l.Members.Add(me.Id);
        }
        ob.ToUsers(_s.LobbyAudience(l), "GameLobbyStateChanged", _s.LobbyState(l));
        _s.PushLobbyList(l.GameType, ob);
        return new LobbyJoinResultDto(true, null, _s.LobbyState(l), null);
    });

    /// <summary>A player of the running round comes back: seat restored, resume form with journal.</summary>
    private LobbyJoinResultDto Resume(User me, Lobby l, Outbox ob)
    {
        if (!l.Members.Contains(me.Id)) return new LobbyJoinResultDto(false, "not_rejoinable", null, null);
        if (l.Absent.Remove(me.Id)) _s.LobbyNotice(l, "memberjoined", me, ob);
        return new LobbyJoinResultDto(true, null, _s.LobbyState(l), _s.StartInfo(l, resume: true));
    }

    public Task<LobbyJoinResultDto> RejoinGameLobby(string lobbyId) => Run(new LobbyJoinResultDto(false, "not_authenticated", null, null), (me, ob) =>
    {
        if (!_s.Lobbies.TryGetValue(lobbyId ?? "", out var l)) return new LobbyJoinResultDto(false, "no_lobby", null, null);
        if (!l.Started) return new LobbyJoinResultDto(false, "not_running", _s.LobbyState(l), null);
        if (l.Absent.TryGetValue(me.Id, out var since) && DateTime.UtcNow - since >= Store.LobbyGrace)
        {
            _s.LobbyLeaveLocked(me, l, ob);
            return new LobbyJoinResultDto(false, "not_rejoinable", null, null);
        }
        return Resume(me, l, ob);
    });

    public Task<SpectateResultDto> SpectateGameLobby(string lobbyId) => Run(new SpectateResultDto(false, "not_authenticated", false, null, null), (me, ob) =>
    {
        if (!_s.Lobbies.TryGetValue(lobbyId ?? "", out var l)) return new SpectateResultDto(false, "no_lobby", false, null, null);
        if (l.Members.Contains(me.Id)) return new SpectateResultDto(false, "already_playing", l.Started, null, _s.LobbyState(l));
        if (!l.AllowSpectators) return new SpectateResultDto(false, "no_spectators", l.Started, null, _s.LobbyState(l));
        if (!l.Spectators.Contains(me.Id))
        {
            if (l.Spectators.Count >= l.MaxSpectators) return new SpectateResultDto(false, "spectators_full", l.Started, null, _s.LobbyState(l));
            if (_s.LobbyOf(me.Id) is { } old) _s.LobbyLeaveLocked(me, old, ob);
            l.Spectators.Add(me.Id);
            if (l.Started) _s.LobbyNotice(l, "spectatorjoined", me, ob);
            ob.ToUsers(_s.LobbyAudience(l), "GameLobbyStateChanged", _s.LobbyState(l));
        }
        return new SpectateResultDto(true, null, l.Started, l.Started ? _s.StartInfo(l, resume: true) : null, _s.LobbyState(l));
    });

    public Task<bool> StartGameLobby(string lobbyId) => Run(false, (me, ob) =>
    {
        if (!_s.Lobbies.TryGetValue(lobbyId ?? "", out var l) || l.HostId != me.Id || l.Started || l.Members.Count < 2) return false;
        l.Started = true;
        l.Players = l.Members.Select(m => _s.Users[m].Username).ToList();
        l.Journal.Clear();
        l.LastPhaseAt = DateTime.UtcNow;
        ob.ToUsers(_s.LobbyAudience(l), "GameLobbyStarted", _s.StartInfo(l, resume: false));
        _s.PushLobbyList(l.GameType, ob);
        return true;
    });

    public Task LeaveGameLobby(string lobbyId) => Run((me, ob) =>
    {
        if (_s.Lobbies.TryGetValue(lobbyId ?? "", out var l)) _s.LobbyLeaveLocked(me, l, ob);
    });

    /// <summary>Relayed to everyone in the lobby including the sender; kept in the round journal.</summary>
    public Task SendGameLobbyMessage(string lobbyId, string kind, string payloadJson) => Run((me, ob) =>
    {
        if (!_s.Lobbies.TryGetValue(lobbyId ?? "", out var l) || !_s.LobbyAudience(l).Contains(me.Id) || string.IsNullOrEmpty(kind)) return;
        if (payloadJson is { Length: > 256 * 1024 }) return;
        var payload = payloadJson ?? "{}";
        // Heartbeats (sync, syncto) stay out of the journal and every clock-setting message restarts
        // the age: a resuming client replays the journal and takes PhaseAgeMs off the last clock it set.
        if (l.Started && kind is not ("sync" or "syncto"))
        {
            l.Journal.Add(new GameLobbyRoundEventDto(kind, me.Username, payload));
            if (kind is "phase" or "grace" or "votebeat") l.LastPhaseAt = DateTime.UtcNow;
        }
        ob.ToUsers(_s.LobbyAudience(l), "GameLobbyMessage", new GameLobbyMessageDto(l.Id, kind, me.Username, payload));
    });

    private sealed record Standing(string Username, int Beats, int Rank);

    /// <summary>Host only, once per round id, at least two ranked players: updates xp / elo / wins and pushes RoundProgression.</summary>
    public Task SubmitRoundResult(string lobbyId, string roundId, string standingsJson) => Run((me, ob) =>
    {
        if (!_s.Lobbies.TryGetValue(lobbyId ?? "", out var l) || l.HostId != me.Id || !l.Started || string.IsNullOrEmpty(roundId)) return;
        List<Standing>? st;
        try { st = JsonSerializer.Deserialize<List<Standing>>(standingsJson ?? "", new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
        catch { return; }
        var ranked = (st ?? new()).Where(x => x.Rank > 0 && l.Players.Contains(x.Username, StringComparer.OrdinalIgnoreCase))
            .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .Select(x => (S: x, U: _s.FindUser(x.Username)!)).ToList();
        if (ranked.Count < 2 || !l.ResultRounds.Add(roundId)) return;

        int n = ranked.Count;
        var before = ranked.ToDictionary(r => r.U.Id, r => r.U.Elo);
        var results = new List<RoundProgressionEntryDto>();
        foreach (var (s, u) in ranked)
        {
            double sum = 0;
            foreach (var (s2, u2) in ranked)
            {
                if (u2.Id == u.Id) continue;
                double score = s.Rank < s2.Rank ? 1 : s.Rank == s2.Rank ? 0.5 : 0;
                double expected = 1 / (1 + Math.Pow(10, (before[u2.Id] - before[u.Id]) / 400.0));
                sum += score - expected;
            }
            int eloDelta = (int)Math.Round(32.0 / (n - 1) * sum);
            int xpGained = 50 + 25 * (n - s.Rank) + 10 * Math.Max(0, s.Beats);
            u.Elo = Math.Max(100, u.Elo + eloDelta);
            u.Xp += Math.Max(0, xpGained);
            u.RoulettePlayed++;
            if (s.Rank == 1) u.RouletteWins++;
            results.Add(new RoundProgressionEntryDto(u.Username, s.Rank, s.Beats, xpGained, eloDelta, u.Xp, Store.LevelOf(u.Xp), u.Elo));
        }
        ob.ToUsers(_s.LobbyAudience(l), "RoundProgression", new RoundProgressionDto(l.Id, roundId, results.OrderBy(r => r.Rank).ToList()));
    });
}
