using System;
using System.Drawing;

namespace ElteVo.Models
{
    /// <summary>One friend as the friends list shows it.</summary>
    public class FriendItem
    {
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool IsOnline { get; set; }
        public string Status { get; set; } = "Offline";
        public DateTime LastSeen { get; set; }
        public Color AvatarColor { get; set; }
        public string ProfilePicBase64 { get; set; } = "";
        public string? CurrentSession { get; set; }
        public bool HasBetaBadge { get; set; }
    }

    /// <summary>A friend request, incoming or outgoing.</summary>
    public class FriendRequest
    {
        public string Id { get; set; } = "";
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool IsIncoming { get; set; }
        public DateTime RequestTime { get; set; }
        public Color AvatarColor { get; set; }
        public string ProfilePicBase64 { get; set; } = "";
    }

    /// <summary>A member of the collab session the user is in.</summary>
    public class SessionParticipant
    {
        public string UserId { get; set; } = "";
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool IsCurrentUser { get; set; }
        public bool IsHost { get; set; }
        public bool IsOnline { get; set; } = true;
        public DateTime JoinedAt { get; set; }
        public Color AvatarColor { get; set; }

        /// <summary>A participant is shown only when it has an id and a name.</summary>
        public bool HasValidData() => !string.IsNullOrWhiteSpace(UserId) && !string.IsNullOrWhiteSpace(Username);

        public string GetDisplayName() => string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName;
    }

    public class FriendRequestReceivedEventArgs : EventArgs
    {
        public string RequestId { get; set; } = "";
        public string FromUserId { get; set; } = "";
        public string FromUsername { get; set; } = "";
        public string FromDisplayName { get; set; } = "";
        public DateTime SentAt { get; set; }
        public string? FromUserAvatarColor { get; set; }
        public string FromUserProfilePic { get; set; } = "";
    }

    public class FriendRequestAcceptedEventArgs : EventArgs
    {
        public string RequestId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public DateTime AcceptedAt { get; set; }
        public string ProfilePic { get; set; } = "";
        public string AvatarColor { get; set; } = "";
    }

    public class FriendStatusChangedEventArgs : EventArgs
    {
        public string UserId { get; set; } = "";
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool IsOnline { get; set; }
        public string Status { get; set; } = "";
        public DateTime ChangedAt { get; set; }
        public string? CurrentSession { get; set; }
    }

    public class CollaborationInviteReceivedEventArgs : EventArgs
    {
        public string InviteId { get; set; } = "";
        public string FromUserId { get; set; } = "";
        public string FromUsername { get; set; } = "";
        public string FromDisplayName { get; set; } = "";
        public string RoomCode { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime SentAt { get; set; }
    }
}
