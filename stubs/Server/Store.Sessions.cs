using System.Security.Cryptography;

namespace ElteVo.StandIn;

public sealed class Session
{
    public string Id = "";
    public string HostId = "";
    public List<string> Members = new();   // user ids, host first
    public bool Dormant = true;            // CreateRoom: nobody joined yet, nothing pushed
    public string? StreamerId;
}

public sealed class Invite
{
    public string Id = "", FromId = "", ToId = "", SessionId = "", Type = "Collaboration", Message = "";
    public int W, H;
    public DateTime CreatedAt = DateTime.UtcNow;
}

public sealed partial class Store
{
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, Invite> Invites = new();
    public readonly Dictionary<string, string> WatchLinks = new();                       // token -> host user id
    public readonly Dictionary<string, (TaskCompletionSource<string> Answer, string HostId)> WatchAnswers = new(); // viewerId -> pending answer

    // As long as the client shows an invite card as joinable (ChatView.InviteLiveWindow).
    public static readonly TimeSpan InviteTtl = TimeSpan.FromMinutes(20);
    public const int CapabilityTtlSeconds = 300;
    /// <summary>Capability tokens still issued before every request is refused: unlimited unless a test
    /// sets it, or a try sets ELTEVO_CAPABILITY_GRANTS (0 refuses going live, 1 the first refresh).</summary>
    public int CapabilityGrants = int.TryParse(Environment.GetEnvironmentVariable("ELTEVO_CAPABILITY_GRANTS"), out var n) ? n : int.MaxValue;

    public string NewRoomCode()
    {
        const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        while (true)
        {
            var code = new string(Enumerable.Range(0, 6).Select(_ => abc[RandomNumberGenerator.GetInt32(abc.Length)]).ToArray());
            if (!Sessions.ContainsKey(code)) return code;
        }
    }

    public Session CreateSessionLocked(User host, bool dormant)
    {
        var s = new Session { Id = NewRoomCode(), HostId = host.Id, Dormant = dormant };
        s.Members.Add(host.Id);
        Sessions[s.Id] = s;
        host.SessionId = s.Id;
        return s;
    }

    public CollaborationSessionDto Roster(Session s)
    {
        var host = Users[s.HostId];
        var streamer = s.StreamerId != null ? Users[s.StreamerId] : null;
        return new CollaborationSessionDto(s.Id, host.Id, host.Username,
            s.Members.Select(m => new SessionParticipantDto(m, Users[m].Username, m == s.HostId)).ToList(),
            streamer != null, streamer?.Id ?? "", streamer?.Username ?? "");
    }

    /// <summary>Adds a user to a session (leaving any other first) and pushes the full roster to every member.</summary>
    public void JoinSessionLocked(User u, Session s, Outbox ob)
    {
        if (u.SessionId != null && u.SessionId != s.Id) LeaveSessionLocked(u, ob, "removed_from_session");
        if (!s.Members.Contains(u.Id)) s.Members.Add(u.Id);
        u.SessionId = s.Id;
        bool wasDormant = s.Dormant;
        s.Dormant = false;
        ob.ToUsers(s.Members, "CollaborationSessionJoined", Roster(s));
        ob.ToUsers(s.Members.Where(m => m != u.Id), "UserJoinedSession", new SessionParticipantDto(u.Id, u.Username, u.Id == s.HostId));
        ob.ToUsers(s.Members.Where(m => m != u.Id), "StreamRosterChanged", s.Id);
        PushPresence(u, ob);
        if (wasDormant) PushPresence(Users[s.HostId], ob);
    }

    /// <summary>
    /// Removes a user from their session. A leaving host ends the session for everyone; a leaving
    /// guest updates the roster of the rest. <paramref name="reason"/> goes to the removed user's stream auth.
    /// </summary>
    public void LeaveSessionLocked(User u, Outbox ob, string reason, bool notifySelf = false)
    {
        if (u.SessionId == null || !Sessions.TryGetValue(u.SessionId, out var s)) { u.SessionId = null; return; }
        u.SessionId = null;
        s.Members.Remove(u.Id);
        foreach (var i in Invites.Values.Where(i => i.SessionId == s.Id && i.FromId == u.Id).ToList()) Invites.Remove(i.Id);
        if (notifySelf) ob.ToUser(u.Id, "StreamAuthRevoked", s.Id, reason);

        if (s.Dormant) { if (s.Members.Count == 0 || u.Id == s.HostId) EndSessionLocked(s, ob); return; }

        if (u.Id == s.HostId)
        {
            EndSessionLocked(s, ob);
        }
        else
        {
            if (s.StreamerId == u.Id)
            {
                s.StreamerId = null;
                ob.ToUsers(s.Members, "SessionStreamStateChanged", new SessionStreamStateDto(s.Id, false, "", ""));
            }
            ob.ToUsers(s.Members, "UserLeftSession", new UserLeftSessionDto(s.Id, u.Id, u.Username));
            ob.ToUsers(s.Members, "CollaborationSessionJoined", Roster(s));
            ob.ToUsers(s.Members, "StreamRosterChanged", s.Id);
        }
        PushPresence(u, ob);
    }

    private void EndSessionLocked(Session s, Outbox ob)
    {
        Sessions.Remove(s.Id);
        var rest = s.Members.ToList();
        s.Members.Clear();
        foreach (var m in rest) Users[m].SessionId = null;
        foreach (var t in Invites.Values.Where(i => i.SessionId == s.Id).ToList()) Invites.Remove(t.Id);
        if (s.Dormant) return;
        if (s.StreamerId != null) ob.ToUsers(rest, "SessionStreamStateChanged", new SessionStreamStateDto(s.Id, false, "", ""));
        ob.ToUsers(rest, "StreamAuthRevoked", s.Id, "session_ended");
        ob.ToUsers(rest, "SessionEnded", new SessionEndedDto(s.Id, DateTime.UtcNow));
        foreach (var m in rest) PushPresence(Users[m], ob);
    }

    // ───────────── stream capability tokens ─────────────

    /// <summary>Opaque signed token "sid.uid.q.fps.exp.sig" (base64url of the fields plus an HMAC).</summary>
    public string IssueCapability(string sessionId, string userId, int q, int fps, long exp)
    {
        var data = $"{sessionId}.{userId}.{q}.{fps}.{exp}";
        return Base64Url(System.Text.Encoding.UTF8.GetBytes(data)) + "." + Sign("cap:" + data);
    }

    /// <summary>True when the token is an unexpired capability issued to userId for sessionId.</summary>
    public bool CheckCapability(string token, string sessionId, string userId)
    {
        var dot = token.LastIndexOf('.');
        if (dot <= 0) return false;
        string data;
        try { data = System.Text.Encoding.UTF8.GetString(FromBase64Url(token[..dot])); } catch { return false; }
        if (!VerifySig("cap:" + data, token[(dot + 1)..])) return false;
        var p = data.Split('.');
        return p.Length == 5 && p[0] == sessionId && p[1] == userId && long.TryParse(p[4], out var exp)
               && exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>
    /// STUN entries handed out as configuration strings (ELTEVO_STUN_URLS, comma separated). The
    /// default names this machine, so the program's connection test never reaches outside it.
    /// </summary>
    public static List<IceServerDto> IceServers()
    {
        var env = Environment.GetEnvironmentVariable("ELTEVO_STUN_URLS");
        var urls = string.IsNullOrWhiteSpace(env)
            ? new List<string> { "stun:127.0.0.1:3478" }
            : env.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return new List<IceServerDto> { new(urls, "", "") };
    }
}
