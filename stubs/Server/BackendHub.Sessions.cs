namespace ElteVo.StandIn;

/// <summary>Rooms / collaboration sessions (session id == room code), stream authorisation and P2P signalling relays.</summary>
public sealed partial class BackendHub
{
    private Session? SessionOf(User u) => u.SessionId != null && _s.Sessions.TryGetValue(u.SessionId, out var s) ? s : null;

    private Session? MemberSession(User me, string? sessionId) =>
        sessionId != null && _s.Sessions.TryGetValue(sessionId, out var s) && s.Members.Contains(me.Id) ? s : null;

    /// <summary>At every login: the caller's current session, or a new dormant one (no push, so no capture starts).</summary>
    public Task<string?> CreateRoom() => Run<string?>(null, (me, _) => SessionOf(me)?.Id ?? _s.CreateSessionLocked(me, dormant: true).Id);

    public Task<bool> JoinRoom(string roomCode) => Run(false, (me, ob) =>
    {
        if (!_s.Sessions.TryGetValue((roomCode ?? "").Trim().ToUpperInvariant(), out var s)) return false;
        _s.JoinSessionLocked(me, s, ob);
        return true;
    });

    public Task LeaveRoom(string roomCode) => Run((me, ob) =>
    {
        if (me.SessionId != null && string.Equals(me.SessionId, roomCode, StringComparison.OrdinalIgnoreCase))
            _s.LeaveSessionLocked(me, ob, "removed_from_session");
    });

    public Task LeaveCollaborationSession() => Run((me, ob) => _s.LeaveSessionLocked(me, ob, "removed_from_session"));

    /// <summary>A live session with only the caller (reusing the caller's own room code when it hosts one alone).</summary>
    public Task<string?> CreateSoloSession() => Run<string?>(null, (me, ob) =>
    {
        var s = SessionOf(me);
        if (s == null || s.HostId != me.Id || s.Members.Count > 1)
        {
            if (s != null) _s.LeaveSessionLocked(me, ob, "removed_from_session");
            s = _s.CreateSessionLocked(me, dormant: true);
        }
        _s.JoinSessionLocked(me, s, ob);
        return s.Id;
    });

    public Task<bool> SendCollaborationInvite(string friendUsername, string inviteType, string message, int hostScreenW, int hostScreenH) =>
        Run(false, (me, ob) =>
        {
            var to = _s.FindUser(friendUsername);
            if (to == null || to.Id == me.Id || !_s.IsOnline(to)) return false;
            foreach (var old in _s.Invites.Values.Where(i => DateTime.UtcNow - i.CreatedAt > Store.InviteTtl).ToList()) _s.Invites.Remove(old.Id);
            if (_s.Invites.Values.Any(i => i.FromId == me.Id && i.ToId == to.Id)) return false;
            var s = SessionOf(me) ?? _s.CreateSessionLocked(me, dormant: true);
            var inv = new Invite
            {
                Id = Store.NewId(10), FromId = me.Id, ToId = to.Id, SessionId = s.Id, Type = string.IsNullOrEmpty(inviteType) ? "Collaboration" : inviteType,
                Message = message ?? "", W = hostScreenW, H = hostScreenH,
            };
            _s.Invites[inv.Id] = inv;
            ob.ToUser(to.Id, "CollaborationInviteReceived", new CollaborationInviteDto(inv.Id, me.Id, me.Username, to.Username, inv.Type,
                s.Id, inv.Message, inv.CreatedAt, inv.W, inv.H));
            return true;
        });

    private Invite? FindInvite(User me, string inviteId, string? sessionId) =>
        _s.Invites.TryGetValue(inviteId ?? "", out var i) && i.ToId == me.Id ? i
        : _s.Invites.Values.FirstOrDefault(x => x.ToId == me.Id && (x.SessionId == inviteId || x.SessionId == sessionId));

    public Task<bool> AcceptCollaborationInvite(string inviteId, string sessionId) => Run(false, (me, ob) =>
    {
        var inv = FindInvite(me, inviteId, sessionId);
        if (inv == null || DateTime.UtcNow - inv.CreatedAt > Store.InviteTtl) return false;
        _s.Invites.Remove(inv.Id);
        if (!_s.Sessions.TryGetValue(inv.SessionId, out var s)) return false;
        ob.ToUser(inv.FromId, "CollaborationInviteAccepted", new InviteAcceptedDto(inv.Id, me.Id, me.Username, s.Id));
        _s.JoinSessionLocked(me, s, ob);
        return true;
    });

    public Task<bool> DeclineCollaborationInvite(string inviteId) => Run(false, (me, ob) =>
    {
        var inv = FindInvite(me, inviteId, null);
        if (inv == null) return false;
        _s.Invites.Remove(inv.Id);
        ob.ToUser(inv.FromId, "CollaborationInviteDeclined", new InviteDeclinedDto(inv.Id, me.Id, me.Username));
        return true;
    });

    /// <summary>The caller's live session roster, or null when in none (a dormant room counts as none).</summary>
    public Task<CollaborationSessionDto?> RequestSessionRoster() => Run<CollaborationSessionDto?>(null, (me, _) =>
        SessionOf(me) is { Dormant: false } s ? _s.Roster(s) : null);

    public Task<QualityDto> RequestStreamQualityForTier(int qualityIndex, int fpsIndex) => Run(new QualityDto(-1, -1, false), (me, _) =>
    {
        if (SessionOf(me) is not { Dormant: false }) return new QualityDto(-1, -1, false);
        return _s.IsPro(me)
            ? new QualityDto(Math.Clamp(qualityIndex, 0, 2), Math.Clamp(fpsIndex, 0, 3), true)
            : new QualityDto(0, 0, false);
    });

    /// <summary>Members only, while grants last; Free is clamped to quality 0 / fps 0. An empty token means refused.</summary>
    public Task<CapabilityDto> IssueStreamCapability(string sessionId, int qualityIndex, int fpsIndex) =>
        Run(new CapabilityDto("", 0, 0, 0, false), (me, _) =>
        {
            if (MemberSession(me, sessionId) == null || _s.CapabilityGrants-- <= 0) return new CapabilityDto("", 0, 0, 0, false);
            bool pro = _s.IsPro(me);
            int q = pro ? Math.Clamp(qualityIndex, 0, 2) : 0, fps = pro ? Math.Clamp(fpsIndex, 0, 3) : 0;
            long exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Store.CapabilityTtlSeconds;
            return new CapabilityDto(_s.IssueCapability(sessionId, me.Id, q, fps, exp), q, fps, exp, pro);
        });

    public Task<StartStreamDto> StartSessionStream(string sessionId) => Run(new StartStreamDto(false, "not_authenticated"), (me, ob) =>
    {
        var s = MemberSession(me, sessionId);
        if (s == null) return new StartStreamDto(false, "not_in_session");
        if (s.StreamerId != null && s.StreamerId != me.Id) return new StartStreamDto(false, "already_streaming");
        s.StreamerId = me.Id;
        s.Dormant = false;
        ob.ToUsers(s.Members, "SessionStreamStateChanged", new SessionStreamStateDto(s.Id, true, me.Id, me.Username));
        return new StartStreamDto(true, "");
    });

    public Task<bool> StartP2PStreamAuth(string sessionId, int mode) => Run(false, (me, _) => MemberSession(me, sessionId) != null);

    public Task NotifyHostStreamReady(string sessionId) => Run((me, ob) =>
    {
        if (MemberSession(me, sessionId) is { } s) ob.ToUsers(s.Members.Where(m => m != me.Id), "HostStreamReady", me.Id);
    });

    /// <summary>User ids authorised to watch the session (its members).</summary>
    public Task<string[]> GetStreamRoster(string sessionId) => Run(Array.Empty<string>(), (me, _) =>
        MemberSession(me, sessionId)?.Members.ToArray() ?? Array.Empty<string>());

    public Task<bool> KickFromSession(string sessionId, string userId) => Run(false, (me, ob) =>
    {
        var s = MemberSession(me, sessionId);
        if (s == null || s.HostId != me.Id || userId == me.Id || !s.Members.Contains(userId)) return false;
        _s.LeaveSessionLocked(_s.Users[userId], ob, "kicked_by_host", notifySelf: true);
        return true;
    });

    // ───── P2P / WebRTC signalling: caller id first, target must share the session ─────

    private void Relay(User me, string sessionId, string targetUserId, string method, string payload, Outbox ob)
    {
        var s = MemberSession(me, sessionId) ?? SessionOf(me);
        if (s == null || s.Dormant || targetUserId == null || !s.Members.Contains(targetUserId)) return;
        ob.ToUser(targetUserId, method, me.Id, payload);
    }

    public Task RequestWebRtcOffer(string sessionId) => Run((me, ob) =>
    {
        if (MemberSession(me, sessionId) is { } s && s.HostId != me.Id)
            ob.ToUser(s.HostId, "WebRtcOfferRequested", me.Id, me.Username, s.Id);
    });

    public Task RelayWebRtcOffer(string sessionId, string targetUserId, string sdpOffer) =>
        Run((me, ob) => Relay(me, sessionId, targetUserId, "WebRtcOffer", sdpOffer, ob));

    public Task RelayWebRtcAnswer(string sessionId, string targetUserId, string sdpAnswer) =>
        Run((me, ob) => Relay(me, sessionId, targetUserId, "WebRtcAnswer", sdpAnswer, ob));

    public Task RelayWebRtcIceCandidate(string sessionId, string targetUserId, string candidateJson) =>
        Run((me, ob) => Relay(me, sessionId, targetUserId, "WebRtcIceCandidate", candidateJson, ob));

    public Task RelayUdpRendezvous(string sessionId, string viewerUserId, string base64) =>
        Run((me, ob) => Relay(me, sessionId, viewerUserId, "UdpRendezvous", base64, ob));

    public Task RelayUdpHint(string sessionId, string hostUserId, string base64) =>
        Run((me, ob) => Relay(me, sessionId, hostUserId, "UdpHint", base64, ob));

    public Task<List<IceServerDto>> GetWebRtcIceServers(string? targetUserId) => Run(new List<IceServerDto>(), (_, _) => Store.IceServers());

    // ───── public (browser) watch link ─────

    public Task<bool> RegisterWatchLink(string token) => Run(false, (me, _) =>
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > 128) return false;
        if (_s.WatchLinks.TryGetValue(token, out var owner) && owner != me.Id) return false;
        _s.WatchLinks[token] = me.Id;
        return true;
    });

    public Task UnregisterWatchLink() => Run((me, _) =>
    {
        foreach (var t in _s.WatchLinks.Where(kv => kv.Value == me.Id).Select(kv => kv.Key).ToList()) _s.WatchLinks.Remove(t);
    });

    public Task SubmitWatchAnswer(string viewerId, string answerSdp) => Run((me, _) =>
    {
        if (_s.WatchAnswers.TryGetValue(viewerId ?? "", out var w) && w.HostId == me.Id) w.Answer.TrySetResult(answerSdp ?? "");
    });
}
