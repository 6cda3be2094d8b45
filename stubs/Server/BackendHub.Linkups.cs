namespace ElteVo.StandIn;

/// <summary>Linkup matchmaking: same genre, compatible roles, same country preferred.</summary>
public sealed partial class BackendHub
{
    public Task JoinLinkupQueue(string genre, string intent, string country, string role) => Run((me, ob) =>
    {
        if (string.IsNullOrWhiteSpace(genre)) return;
        _s.LinkupRemoveLocked(me.Id, "partner_left", ob);
        var r = (role ?? "").ToLowerInvariant();
        var e = new LinkupEntry
        {
            UserId = me.Id, Genre = genre.Trim(), Intent = intent == "song" ? "song" : "beat", Country = (country ?? "").Trim(),
            Role = r is "host" or "viewer" ? r : "any",
        };
        _s.LinkupQueue[me.Id] = e;
        _s.LinkupTryMatchLocked(e, ob);
    });

    public Task LeaveLinkupQueue() => Run((me, ob) => _s.LinkupRemoveLocked(me.Id, "partner_left", ob));

    public Task RespondLinkup(string matchId, bool accept) => Run((me, ob) =>
    {
        if (!_s.LinkupMatches.TryGetValue(matchId ?? "", out var m) || (m.A != me.Id && m.B != me.Id)) return;
        var partner = m.A == me.Id ? m.B : m.A;
        if (!accept) { _s.LinkupRemoveLocked(me.Id, "declined", ob); return; }
        if (m.A == me.Id) m.AcceptA = true; else m.AcceptB = true;
        ob.ToUser(partner, "LinkupPartnerAccepted", m.Id);
        // Both in: the second one is told too (its client then shows "Both in, connecting…"), and the pair meets in one session.
        if (m.AcceptA && m.AcceptB) { ob.ToUser(me.Id, "LinkupPartnerAccepted", m.Id); _s.LinkupStartSessionLocked(m, partner, ob); }
    });
}
