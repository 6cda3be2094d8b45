namespace ElteVo.StandIn;

public sealed partial class BackendHub
{
    private void MakeFriends(User a, User b, Outbox ob)
    {
        a.Friends.Add(b.Id);
        b.Friends.Add(a.Id);
        foreach (var r in _s.Requests.Values.Where(r => (r.FromId == a.Id && r.ToId == b.Id) || (r.FromId == b.Id && r.ToId == a.Id)).ToList())
            _s.Requests.Remove(r.Id);
        ob.ToUser(a.Id, "FriendRequestAccepted", new FriendAcceptedDto(b.Id, b.Username, b.ProfilePic, b.AvatarColor));
        ob.ToUser(b.Id, "FriendRequestAccepted", new FriendAcceptedDto(a.Id, a.Username, a.ProfilePic, a.AvatarColor));
    }

    public Task<SendFriendRequestDto> SendFriendRequest(string username) =>
        Run(new SendFriendRequestDto(false, false, false, null, "Not signed in.", null, null), (me, ob) =>
        {
            var t = _s.FindUser(username);
            if (t == null || t.BanReason != null) return new SendFriendRequestDto(false, false, false, null, "User not found.", null, null);
            if (t.Id == me.Id) return new SendFriendRequestDto(false, false, false, null, "You cannot add yourself.", null, null);
            if (me.Friends.Contains(t.Id)) return new SendFriendRequestDto(false, false, false, null, "Already friends.", t.ProfilePic, t.AvatarColor);

            var mine = _s.Requests.Values.FirstOrDefault(r => r.FromId == me.Id && r.ToId == t.Id);
            if (mine != null)
                return new SendFriendRequestDto(true, false, true, mine.Id, "already_pending", t.ProfilePic, t.AvatarColor);

            var theirs = _s.Requests.Values.FirstOrDefault(r => r.FromId == t.Id && r.ToId == me.Id);
            if (theirs != null)
            {
                MakeFriends(me, t, ob);
                return new SendFriendRequestDto(true, true, false, theirs.Id, "mutual_accept", t.ProfilePic, t.AvatarColor);
            }

            var req = new FriendRequest { Id = Store.NewId(10), FromId = me.Id, ToId = t.Id };
            _s.Requests[req.Id] = req;
            ob.ToUser(t.Id, "FriendRequestReceived", RequestDto(req, t.Id));
            return new SendFriendRequestDto(true, false, false, req.Id, "sent", t.ProfilePic, t.AvatarColor);
        });

    public Task<bool> AcceptFriendRequest(string requestId) => Run(false, (me, ob) =>
    {
        if (!_s.Requests.TryGetValue(requestId ?? "", out var r) || r.ToId != me.Id) return false;
        var from = _s.Users[r.FromId];
        MakeFriendsOneSided(me, from, ob);
        return true;
    });

    /// <summary>Accept: both become friends; the requester is told who accepted.</summary>
    private void MakeFriendsOneSided(User accepter, User requester, Outbox ob)
    {
        accepter.Friends.Add(requester.Id);
        requester.Friends.Add(accepter.Id);
        foreach (var r in _s.Requests.Values.Where(r => (r.FromId == requester.Id && r.ToId == accepter.Id) || (r.FromId == accepter.Id && r.ToId == requester.Id)).ToList())
            _s.Requests.Remove(r.Id);
        ob.ToUser(requester.Id, "FriendRequestAccepted", new FriendAcceptedDto(accepter.Id, accepter.Username, accepter.ProfilePic, accepter.AvatarColor));
        if (_s.IsOnline(accepter)) ob.ToUser(requester.Id, "FriendStatusChanged",
            new FriendStatusDto(accepter.Id, accepter.Username, true, accepter.LastActive, _s.VisibleSession(accepter)));
        if (_s.IsOnline(requester)) ob.ToUser(accepter.Id, "FriendStatusChanged",
            new FriendStatusDto(requester.Id, requester.Username, true, requester.LastActive, _s.VisibleSession(requester)));
    }

    public Task<bool> DeclineFriendRequest(string requestId) => Run(false, (me, ob) =>
    {
        if (!_s.Requests.TryGetValue(requestId ?? "", out var r) || r.ToId != me.Id) return false;
        _s.Requests.Remove(r.Id);
        ob.ToUser(r.FromId, "FriendRequestDeclined", new FriendDeclinedDto(me.Id, me.Username));
        return true;
    });

    public Task<bool> CancelFriendRequest(string username) => Run(false, (me, ob) =>
    {
        var t = _s.FindUser(username);
        var r = t == null ? null : _s.Requests.Values.FirstOrDefault(x => x.FromId == me.Id && x.ToId == t.Id);
        if (r == null) return false;
        _s.Requests.Remove(r.Id);
        ob.ToUser(t!.Id, "FriendRequestCancelled", new FriendCancelledDto(me.Id, me.Username, r.Id));
        return true;
    });

    public Task<bool> RemoveFriend(string username) => Run(false, (me, ob) =>
    {
        var t = _s.FindUser(username);
        if (t == null || !me.Friends.Remove(t.Id)) return false;
        t.Friends.Remove(me.Id);
        ob.ToUser(t.Id, "FriendRemoved", new FriendRemovedDto(me.Id, me.Username));
        return true;
    });
}
