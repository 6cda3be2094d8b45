/*
 * Defines the payload and event-argument types for a real-time social client: user profiles,
 * friends and friend requests, collaboration invites and sessions, peer-to-peer connection setup,
 * session streaming, and direct chat. Payload classes are mutable property bags with public
 * setters and parameterless constructors, so a JSON deserializer can fill them. Each EventArgs
 * class takes one payload, or a few scalars, in its constructor and exposes it read-only,
 * sometimes adding getters that forward to payload fields. UserData and the chat payloads fix
 * camelCase wire names with System.Text.Json attributes, while the other payloads rely on their
 * property names as written. No type here holds shared state or needs calls in any particular
 * order.
 */
using ArmDot.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElteVo.Services.SignalRService
{
    /// <summary>
    /// Profile snapshot of one user. Every property carries an explicit JSON name, so under
    /// System.Text.Json renaming a C# property leaves the wire format unchanged, while
    /// Newtonsoft.Json ignores these attributes. Strings and lists start empty rather than null, so
    /// a payload that omits a field still yields usable values, though an explicit JSON null would
    /// replace the default.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class UserData
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("username")]
        public string Username { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("profilePic")]
        public string ProfilePic { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("friends")]
        public List<FriendData> Friends { get; set; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("friendRequests")]
        public List<FriendRequestData> FriendRequests { get; set; } = new();

        /// <summary>
        /// Has no initializer, so it stays null when the payload omits it or sends null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("currentSession")]
        public string? CurrentSession { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("isOnline")]
        public bool IsOnline { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("isAdmin")]
        public bool IsAdmin { get; set; }

        /// <summary>
        /// A plain int with no range check, and 0 when the field is absent.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("subscriptionTier")]
        public int SubscriptionTier { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays null instead of becoming DateTime.MinValue as a plain
        /// DateTime would.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("subscriptionExpiresAt")]
        public DateTime? SubscriptionExpiresAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("subscriptionStartedAt")]
        public DateTime? SubscriptionStartedAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("hasBetaBadge")]
        public bool HasBetaBadge { get; set; }
    }

    /// <summary>
    /// One entry of UserData.Friends. It has no JSON name attributes, so whether it matches
    /// camelCase keys depends on the serializer's naming options.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendData
    {
        public string Id { get; set; } = "";
        public string Username { get; set; } = "";
        public string ProfilePic { get; set; } = "";
        public string AvatarColor { get; set; } = "";
        public bool IsOnline { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value deserializes to default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        public DateTime LastActive { get; set; }
        /// <summary>
        /// Null when the payload omits it, like UserData.CurrentSession.
        /// </summary>
        public string? CurrentSession { get; set; }
        public bool HasBetaBadge { get; set; }
    }

    /// <summary>
    /// Reply to a friend request send. Its string properties have no initializers, so any field the
    /// reply omits is null rather than empty, and readers should check before use.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class SendFriendRequestResponse
    {
        public bool Success { get; set; }
        public bool MutualAccept { get; set; }
        /// <summary>
        /// True when an outgoing request to that user already existed; nothing new was created.
        /// </summary>
        public bool AlreadyPending { get; set; }
        public string RequestId { get; set; }
        public string Message { get; set; }
        public string ToUserProfilePic { get; set; }
        public string ToUserAvatarColor { get; set; }
    }

    /// <summary>
    /// Presence update for one friend. FriendStatusChangedEventArgs reads every field of it through
    /// forwarding getters.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendStatusData
    {
        public string FriendId { get; set; } = "";
        public string FriendUsername { get; set; } = "";
        public bool IsOnline { get; set; }
        /// <summary>
        /// Surfaced as FriendStatusChangedEventArgs.ChangedAt. If absent it is DateTime.MinValue.
        /// </summary>
        public DateTime LastActive { get; set; }
        public string? CurrentSession { get; set; }
    }

    /// <summary>
    /// Read through FriendRequestAcceptedEventArgs, whose getters expose each of these four fields
    /// directly.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendAcceptedData
    {
        public string FriendId { get; set; } = "";
        public string FriendUsername { get; set; } = "";
        public string ProfilePic { get; set; } = "";
        public string AvatarColor { get; set; } = "";
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendDeclinedData
    {
        public string ToUserId { get; set; } = "";
        public string ToUsername { get; set; } = "";
    }

    /// <summary>
    /// Carries RequestId together with who cancelled, so a receiver can match the cancellation to a
    /// stored request rather than only to a user.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendRequestCancelledData
    {
        public string CancelledByUserId { get; set; } = "";
        public string CancelledByUsername { get; set; } = "";
        public string RequestId { get; set; } = "";
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendRemovedData
    {
        public string RemovedFriendId { get; set; } = "";
        public string RemovedFriendUsername { get; set; } = "";
    }

    /// <summary>
    /// Shares the InviteId field with CollaborationInviteDeclinedData, so both kinds of reply can
    /// be matched to an invite by the same key.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class CollaborationInviteAcceptedData
    {
        public string InviteId { get; set; } = "";
        public string AcceptedByUserId { get; set; } = "";
        public string AcceptedByUsername { get; set; } = "";
        public string SessionId { get; set; } = "";
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class CollaborationInviteDeclinedData
    {
        public string InviteId { get; set; } = "";
        public string DeclinedByUserId { get; set; } = "";
        public string DeclinedByUsername { get; set; } = "";
    }

    /// <summary>
    /// IsHost defaults to false when absent. TargetConnectionId is kept separate from TargetUserId,
    /// so a user id and a connection id are distinct values here.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class P2PConnectionData
    {
        public string TargetUserId { get; set; } = "";
        public string TargetUsername { get; set; } = "";
        public string TargetConnectionId { get; set; } = "";
        public bool IsHost { get; set; }
    }

    /// <summary>
    /// The three streaming fields mirror SessionStreamStateData, so a joined-session snapshot and a
    /// stream-state change describe the stream with the same fields.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class CollaborationSessionData
    {
        public string SessionId { get; set; } = "";
        public string HostUserId { get; set; } = "";
        public string HostUsername { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so an omitted participants field gives zero participants rather
        /// than null.
        /// </summary>
        public List<SessionParticipantData> Participants { get; set; } = new();
        public bool IsStreaming { get; set; }
        public string StreamerUserId { get; set; } = "";
        public string StreamerUsername { get; set; } = "";
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class SessionEndedData
    {
        public string SessionId { get; set; } = "";
        /// <summary>
        /// Non-nullable, so a missing end time reads as DateTime.MinValue.
        /// </summary>
        public DateTime EndedAt { get; set; }
    }

    /// <summary>
    /// Immutable: IsConnected is set once in the constructor and has no setter.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; }

        public ConnectionStatusChangedEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }
    }

    /// <summary>
    /// Wraps a FriendStatusData and forwards its fields through getters. The constructor does not
    /// check for null, so with a null payload each forwarding getter throws NullReferenceException
    /// on first access.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendStatusChangedEventArgs : EventArgs
    {
        public FriendStatusData StatusData { get; }
        public string FriendId => StatusData.FriendId;
        public string Username => StatusData.FriendUsername;
        public bool IsOnline => StatusData.IsOnline;
        /// <summary>
        /// Derived on each read from IsOnline. For example, IsOnline true gives "Online" and false
        /// gives "Offline". No other value is produced.
        /// </summary>
        public string Status => IsOnline ? "Online" : "Offline";
        /// <summary>
        /// Renames LastActive. The value is whatever the payload reported, and no clock is read
        /// here.
        /// </summary>
        public DateTime ChangedAt => StatusData.LastActive;
        public string? CurrentSession => StatusData.CurrentSession;

        public FriendStatusChangedEventArgs(FriendStatusData statusData)
        {
            StatusData = statusData;
        }

    }

    /// <summary>
    /// Holds three values copied in the constructor. Status is a raw int that is passed through
    /// with no validation.
    /// </summary>
    public class UserStatusChangedEventArgs : EventArgs
    {
        public string UserId { get; }
        public string Username { get; }
        public int Status { get; }
        public UserStatusChangedEventArgs(string id, string name, int status)
        {
            UserId = id;
            Username = name;
            Status = status;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendRequestReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as given, with no null check.
        /// </summary>
        public FriendRequestData RequestData { get; }

        public FriendRequestReceivedEventArgs(FriendRequestData requestData)
        {
            RequestData = requestData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendRequestAcceptedEventArgs : EventArgs
    {
        /// <summary>
        /// Same forwarding pattern as FriendStatusChangedEventArgs. Each getter reads AcceptedData,
        /// so a null payload makes them throw.
        /// </summary>
        public FriendAcceptedData AcceptedData { get; }
        public string FriendId => AcceptedData.FriendId;
        public string Username => AcceptedData.FriendUsername;
        public string ProfilePic => AcceptedData.ProfilePic;
        public string AvatarColor => AcceptedData.AvatarColor;

        public FriendRequestAcceptedEventArgs(FriendAcceptedData acceptedData)
        {
            AcceptedData = acceptedData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendRequestDeclinedEventArgs : EventArgs
    {
        public FriendDeclinedData DeclinedData { get; }

        public FriendRequestDeclinedEventArgs(FriendDeclinedData declinedData)
        {
            DeclinedData = declinedData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendRequestCancelledEventArgs : EventArgs
    {
        public FriendRequestCancelledData CancelledData { get; }

        public FriendRequestCancelledEventArgs(FriendRequestCancelledData cancelledData)
        {
            CancelledData = cancelledData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class FriendRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Both identifying fields of the removed friend are reached through this property. There
        /// are no forwarding getters here.
        /// </summary>
        public FriendRemovedData RemovedData { get; }

        public FriendRemovedEventArgs(FriendRemovedData removedData)
        {
            RemovedData = removedData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class CollaborationInviteReceivedEventArgs : EventArgs
    {
        public CollaborationInviteData InviteData { get; }

        public CollaborationInviteReceivedEventArgs(CollaborationInviteData inviteData)
        {
            InviteData = inviteData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class CollaborationInviteAcceptedEventArgs : EventArgs
    {
        public CollaborationInviteAcceptedData AcceptedData { get; }

        public CollaborationInviteAcceptedEventArgs(CollaborationInviteAcceptedData acceptedData)
        {
            AcceptedData = acceptedData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class CollaborationInviteDeclinedEventArgs : EventArgs
    {
        public CollaborationInviteDeclinedData DeclinedData { get; }

        public CollaborationInviteDeclinedEventArgs(CollaborationInviteDeclinedData declinedData)
        {
            DeclinedData = declinedData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class P2PConnectionRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Passed through unchanged. Readers take IsHost and the target ids straight from
        /// ConnectionData.
        /// </summary>
        public P2PConnectionData ConnectionData { get; }

        public P2PConnectionRequestedEventArgs(P2PConnectionData connectionData)
        {
            ConnectionData = connectionData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class CollaborationSessionJoinedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the full session snapshot, including participants and stream state, as received.
        /// </summary>
        public CollaborationSessionData SessionData { get; }
        public CollaborationSessionJoinedEventArgs(CollaborationSessionData sessionData)
        {
            SessionData = sessionData;
        }
    }

    /// <summary>
    /// Stream-state change for one session. When IsStreaming is false, the streamer fields may
    /// simply keep their empty-string defaults.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class SessionStreamStateData
    {
        public string SessionId { get; set; } = "";
        public bool IsStreaming { get; set; }
        public string StreamerUserId { get; set; } = "";
        public string StreamerUsername { get; set; } = "";
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class SessionStreamStateChangedEventArgs : EventArgs
    {
        public SessionStreamStateData State { get; }

        public SessionStreamStateChangedEventArgs(SessionStreamStateData state)
        {
            State = state;
        }
    }

    /// <summary>
    /// Thumbnail is an opaque string. This type does not parse it or check its format.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class SessionStreamThumbnailData
    {
        public string SessionId { get; set; } = "";
        public string StreamerUserId { get; set; } = "";
        public string Thumbnail { get; set; } = "";
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class SessionStreamThumbnailEventArgs : EventArgs
    {
        public SessionStreamThumbnailData Data { get; }

        public SessionStreamThumbnailEventArgs(SessionStreamThumbnailData data)
        {
            Data = data;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class UserJoinedSessionEventArgs : EventArgs
    {
        public SessionParticipantData ParticipantData { get; }
        public UserJoinedSessionEventArgs(SessionParticipantData participantData)
        {
            ParticipantData = participantData;
        }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class UserLeftSessionEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as given. The type of this property is separate from the participant type used by
        /// UserJoinedSessionEventArgs.
        /// </summary>
        public UserLeftSessionData UserData { get; }
        public UserLeftSessionEventArgs(UserLeftSessionData userData)
        {
            UserData = userData;
        }
    }

    /// <summary>
    /// One direct chat message. Times are Unix milliseconds stored as long. For example,
    /// SentAtUnixMs 1000 and DeliveredAtUnixMs 2500 mean delivery came 1500 ms after sending.
    /// DateTimeOffset.FromUnixTimeMilliseconds converts either value.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatMessageData
    {
        /// <summary>
        /// Same wire name as the messageId of the reaction and deletion payloads, which is how
        /// those events point at a message.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("messageId")]
        public string MessageId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("fromUserId")]
        public string FromUserId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("fromUsername")]
        public string FromUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("toUsername")]
        public string ToUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("body")]
        public string Body { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("sentAtUnixMs")]
        public long SentAtUnixMs { get; set; }
        /// <summary>
        /// Nullable. The Delivered getter below tests only this field for null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("deliveredAtUnixMs")]
        public long? DeliveredAtUnixMs { get; set; }
        /// <summary>
        /// Has no initializer, unlike the other properties here, so it is null when the payload
        /// omits it. Readers should not assume an empty array.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("hearts")]
        public string[] Hearts { get; set; }

        /// <summary>True once the server recorded a delivery time.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool Delivered => DeliveredAtUnixMs != null;
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatMessageReceivedEventArgs : EventArgs
    {
        public ChatMessageData Message { get; }

        public ChatMessageReceivedEventArgs(ChatMessageData message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// One typing notification. IsTyping reports the sender's current state at AtUnixMs rather than
    /// a count or duration.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatTypingData
    {
        [System.Text.Json.Serialization.JsonPropertyName("fromUserId")]
        public string FromUserId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("fromUsername")]
        public string FromUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("toUsername")]
        public string ToUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("isTyping")]
        public bool IsTyping { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("atUnixMs")]
        public long AtUnixMs { get; set; }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatTypingChangedEventArgs : EventArgs
    {
        public ChatTypingData TypingData { get; }

        public ChatTypingChangedEventArgs(ChatTypingData typingData)
        {
            TypingData = typingData;
        }
    }

    /// <summary>
    /// Reaction change on one message. IsAdd separates an added reaction from a withdrawn one, and
    /// Reaction is stored as an opaque string.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatReactionData
    {
        [System.Text.Json.Serialization.JsonPropertyName("messageId")]
        public string MessageId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("fromUserId")]
        public string FromUserId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("fromUsername")]
        public string FromUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("toUsername")]
        public string ToUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("reaction")]
        public string Reaction { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("isAdd")]
        public bool IsAdd { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("atUnixMs")]
        public long AtUnixMs { get; set; }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatReactionChangedEventArgs : EventArgs
    {
        public ChatReactionData ReactionData { get; }

        public ChatReactionChangedEventArgs(ChatReactionData data)
        {
            ReactionData = data;
        }
    }

    /// <summary>
    /// Carries only the sender, recipient and time. It has no message id, so it applies to the
    /// conversation as a whole.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatSessionResetData
    {
        [System.Text.Json.Serialization.JsonPropertyName("fromUserId")]
        public string FromUserId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("fromUsername")]
        public string FromUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("toUsername")]
        public string ToUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("atUnixMs")]
        public long AtUnixMs { get; set; }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatSessionResetEventArgs : EventArgs
    {
        public ChatSessionResetData ResetData { get; }

        public ChatSessionResetEventArgs(ChatSessionResetData data)
        {
            ResetData = data;
        }
    }

    /// <summary>
    /// Wraps the favorites list under a "urls" key. It defaults to an empty array, so a missing key
    /// yields zero entries rather than null.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class GifFavoritesEnvelope
    {
        [System.Text.Json.Serialization.JsonPropertyName("urls")]
        public string[] Urls { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Deletion notice. It identifies the message only by MessageId, so the receiver must already
    /// hold that message to act on it.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatMessageDeletedData
    {
        [System.Text.Json.Serialization.JsonPropertyName("messageId")]
        public string MessageId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("fromUserId")]
        public string FromUserId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("fromUsername")]
        public string FromUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("toUsername")]
        public string ToUsername { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("atUnixMs")]
        public long AtUnixMs { get; set; }
    }

    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatMessageDeletedEventArgs : EventArgs
    {
        public ChatMessageDeletedData DeleteData { get; }

        public ChatMessageDeletedEventArgs(ChatMessageDeletedData data)
        {
            DeleteData = data;
        }
    }

    /// <summary>
    /// Wraps a list under "messages". Each element uses ChatMessageData's own wire names, and the
    /// list starts empty so an omitted key yields no messages.
    /// </summary>
    [VirtualizeCode]
    [HideStrings]
    [ObfuscateControlFlow]
    public class ChatHistoryEnvelope
    {
        [System.Text.Json.Serialization.JsonPropertyName("messages")]
        public List<ChatMessageData> Messages { get; set; } = new();
    }
}
