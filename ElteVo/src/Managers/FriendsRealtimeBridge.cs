using System;
using ElteVo.Services.SignalRService;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Managers;

/// <summary>
/// Subscribes to <see cref="Services.SignalRService.SignalRService"/> push events
/// for friend requests, friend presence, friend removal, collaboration invites
/// and collaboration session rosters, and feeds them into
/// <see cref="FriendsManager"/>'s per-event-args handlers.
/// </summary>
/// <remarks>
/// Lifecycle: construct once after both <see cref="FriendsManager"/> and
/// <c>Program.SignalRService</c> exist, then call <see cref="Wire"/> when
/// SignalR is connected. <see cref="Dispose"/> unsubscribes every delegate so
/// a recreated bridge doesn't double-fire.
/// </remarks>
public sealed class FriendsRealtimeBridge : IDisposable
{
    private readonly FriendsManager _friends;

    /// <summary>
    /// True only while the handlers are attached to the service read by Wire.
    /// </summary>
    private bool _wired;
    /// <summary>
    /// Raised when a friend accepts a collaboration invite sent by us. The
    /// argument is the accepting friend's username.
    /// </summary>
    public event Action<string>? InviteAccepted;

    /// <summary>Raised when someone sends us a collaboration invite.</summary>
    public event Action<ElteVo.Models.CollaborationInviteReceivedEventArgs>? InviteReceived;

    /// <summary>
    /// Throws immediately on a null manager.
    /// </summary>
    public FriendsRealtimeBridge(FriendsManager friends)
    {
        _friends = friends ?? throw new ArgumentNullException(nameof(friends));
    }

    /// <summary>
    /// Subscribe to SignalR events. Safe to call multiple times — guards on
    /// <c>_wired</c>. The underlying <c>SignalRService</c> object is read at
    /// call time from the static <c>Program.SignalRService</c> reference.
    /// </summary>
    public void Wire()
    {
        var svc = Program.SignalRService;
        // Returns without setting _wired while the service is null, so a later call made once
        // Program.SignalRService exists still subscribes. The flag is set before subscribing, so
        // every handler is attached exactly once per wiring.
        if (_wired || svc == null) return;

        _wired = true;
        svc.FriendRequestReceived += OnFriendRequestReceived;
        svc.FriendRequestAccepted += OnFriendRequestAccepted;
        svc.FriendRequestDeclined += OnFriendRequestDeclined;
        svc.FriendRequestCancelled += OnFriendRequestCancelled;
        svc.FriendStatusChanged += OnFriendStatusChanged;
        svc.FriendRemoved += OnFriendRemoved;
        svc.CollaborationInviteReceived += OnCollaborationInviteReceived;
        svc.CollaborationInviteAccepted += OnCollaborationInviteAccepted;
        svc.CollaborationSessionJoined += OnCollaborationSessionJoined;
        svc.ReauthenticatedAfterReconnect += OnReauthenticated;
        AppLogger.Trace("[FriendsRealtimeBridge] SignalR integration wired");
    }

    public void Dispose()
    {
        var svc = Program.SignalRService;
        // With no service reference there is nothing to detach from, so only the flag is cleared
        // and a later Wire subscribes again.
        if (!_wired || svc == null) { _wired = false; return; }

        _wired = false;
        svc.FriendRequestReceived -= OnFriendRequestReceived;
        svc.FriendRequestAccepted -= OnFriendRequestAccepted;
        svc.FriendRequestDeclined -= OnFriendRequestDeclined;
        svc.FriendRequestCancelled -= OnFriendRequestCancelled;
        svc.FriendStatusChanged -= OnFriendStatusChanged;
        svc.FriendRemoved -= OnFriendRemoved;
        svc.CollaborationInviteReceived -= OnCollaborationInviteReceived;
        svc.CollaborationInviteAccepted -= OnCollaborationInviteAccepted;
        svc.CollaborationSessionJoined -= OnCollaborationSessionJoined;
        svc.ReauthenticatedAfterReconnect -= OnReauthenticated;
    }

    // ==================================================================
    // Friend list
    // ==================================================================

    private void OnFriendRequestReceived(object? sender, FriendRequestReceivedEventArgs e)
    {
        // A null profile picture becomes "" so the manager never gets null there.
        _friends.OnFriendRequestReceived(new ElteVo.Models.FriendRequestReceivedEventArgs
        {
            RequestId          = e.RequestData.Id,
            FromUserId         = e.RequestData.FromUserId,
            FromUsername       = e.RequestData.FromUsername,
            FromDisplayName    = e.RequestData.FromUsername, // server doesn't send a separate display name on this push
            SentAt             = e.RequestData.CreatedAt,
            FromUserAvatarColor = e.RequestData.FromUserAvatarColor,
            FromUserProfilePic  = e.RequestData.FromUserProfilePic ?? ""
        });
    }

    private void OnFriendRequestAccepted(object? sender, FriendRequestAcceptedEventArgs e)
    {
        // This push carries no request id, so RequestId is empty. AcceptedAt is the local time of
        // receipt, not a server timestamp. A null picture or colour becomes "".
        _friends.OnFriendRequestAccepted(new ElteVo.Models.FriendRequestAcceptedEventArgs
        {
            RequestId    = "",
            UserId       = e.AcceptedData.FriendId,
            Username     = e.AcceptedData.FriendUsername,
            DisplayName  = e.AcceptedData.FriendUsername,
            AcceptedAt   = DateTime.Now,
            ProfilePic   = e.AcceptedData.ProfilePic ?? "",
            AvatarColor  = e.AcceptedData.AvatarColor ?? ""
        });
    }

    /// <summary>
    /// A declined request is identified by the recipient's username, while a cancelled one is
    /// identified by request id.
    /// </summary>
    private void OnFriendRequestDeclined(object? sender, FriendRequestDeclinedEventArgs e)
        => _friends.OnFriendRequestDeclined(e.DeclinedData.ToUsername);

    private void OnFriendRequestCancelled(object? sender, FriendRequestCancelledEventArgs e)
        => _friends.OnFriendRequestCancelled(e.CancelledData.RequestId);

    private void OnFriendStatusChanged(object? sender, FriendStatusChangedEventArgs e)
    {
        // Status is derived only from IsOnline: true gives "Online" and false gives "Offline".
        // ChangedAt is the local receipt time.
        _friends.OnFriendStatusChanged(new ElteVo.Models.FriendStatusChangedEventArgs
        {
            UserId         = e.StatusData.FriendId,
            Username       = e.StatusData.FriendUsername,
            DisplayName    = e.StatusData.FriendUsername, // not provided separately by the server
            IsOnline       = e.StatusData.IsOnline,
            Status         = e.StatusData.IsOnline ? "Online" : "Offline",
            ChangedAt      = DateTime.Now,
            CurrentSession = e.StatusData.CurrentSession
        });
    }

    private void OnFriendRemoved(object? sender, FriendRemovedEventArgs e)
        => _friends.OnFriendRemoved(e.RemovedData.RemovedFriendUsername);

    // ==================================================================
    // Collaboration invites
    // ==================================================================

    private void OnCollaborationInviteReceived(object? sender, CollaborationInviteReceivedEventArgs e)
    {
        var args = new ElteVo.Models.CollaborationInviteReceivedEventArgs
        {
            InviteId        = e.InviteData.Id,
            FromUserId      = e.InviteData.FromUserId,
            FromUsername    = e.InviteData.FromUsername,
            FromDisplayName = e.InviteData.FromUsername,
            RoomCode        = e.InviteData.SessionId,   // SessionId is used as the room code
            Message         = e.InviteData.Message ?? "",
            SentAt          = e.InviteData.CreatedAt
        };
        // The manager handler runs before the UI event. An exception thrown here propagates and
        // InviteReceived is not raised. Both receive the same args instance.
        _friends.OnCollaborationInviteReceived(args);

        // Forward to the UI layer so it can pop the accept/decline card.
        try { InviteReceived?.Invoke(args); } catch { /* never let a UI handler crash the bridge */ }
    }

    private void OnCollaborationInviteAccepted(object? sender, CollaborationInviteAcceptedEventArgs e)
    {
        // Only the UI is told. FriendsManager gets nothing for an accepted invite. Handler
        // exceptions are swallowed so SignalR dispatch continues.
        try { InviteAccepted?.Invoke(e.AcceptedData.AcceptedByUsername); }
        catch { /* never let a UI handler crash the bridge */ }
    }

    // ==================================================================
    // Collaboration roster (multi-client live host/participant list)
    // ==================================================================

    /// <summary>
    /// Hands the full roster of a joined collaboration session to
    /// <see cref="FriendsManager"/> so the UI can render the host and
    /// participant set without a separate request.
    /// </summary>
    private void OnCollaborationSessionJoined(object? sender, CollaborationSessionJoinedEventArgs e)
    {
        // A null event args or null SessionData is ignored. Participants must be non-null, or the
        // list construction below throws.
        var data = e?.SessionData;
        if (data == null) return;

        // The push DTOs are copied into plain tuples, with capacity preset to the participant
        // count. The host also arrives separately as HostUserId/HostUsername.
        var roster = new System.Collections.Generic.List<(string UserId, string Username, bool IsHost)>(data.Participants.Count);
        foreach (var p in data.Participants)
            roster.Add((p.UserId, p.Username, p.IsHost));

        _friends.ApplyCollaborationRoster(data.SessionId, data.HostUserId, data.HostUsername, roster);
    }

    // ==================================================================
    // Reconnect re-pull
    // ==================================================================

    /// <summary>
    /// Fired after a successful re-auth following a reconnect. Re-pulls the
    /// friend list immediately so a status change/friend-request that landed
    /// during the disconnect window isn't missed.
    /// </summary>
    private void OnReauthenticated(object? sender, EventArgs e)
    {
        // Both re-pulls start without being awaited, so they run concurrently. Their results and
        // exceptions stay with the discarded tasks.
        _ = _friends.LoadFriendsDataAsync();
        // Also re-pull the collab roster so the host/participant list stays accurate.
        _ = _friends.ResyncSessionRosterAsync();
    }
}
