using System;
using System.Collections.Generic;

namespace ElteVo.Services.SignalRService;

// Hub payloads that SignalRClient.cs names or the callers read but nothing declared. They carry no
// JSON name attributes: the hub's JSON protocol writes camelCase and reads case-insensitively.

/// <summary>A friend request; IsIncoming is relative to the user who receives it.</summary>
public class FriendRequestData
{
    public string Id { get; set; } = "";
    public string FromUserId { get; set; } = "";
    public string FromUsername { get; set; } = "";
    public string? ToUserId { get; set; }
    public string ToUsername { get; set; } = "";
    public bool IsIncoming { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? FromUserAvatarColor { get; set; }
    public string? FromUserProfilePic { get; set; }
    public string? ToUserAvatarColor { get; set; }
    public string? ToUserProfilePic { get; set; }
}

/// <summary>A collaboration invite. SessionId is the inviter's room code.</summary>
public class CollaborationInviteData
{
    public string Id { get; set; } = "";
    public string FromUserId { get; set; } = "";
    public string FromUsername { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string? Message { get; set; }
    public DateTime CreatedAt { get; set; }
    public int HostScreenW { get; set; }
    public int HostScreenH { get; set; }
}

public class SessionParticipantData
{
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
    public bool IsHost { get; set; }
}

public class UserLeftSessionData
{
    public string SessionId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
}

// ---- Game lobbies ---------------------------------------------------------------------------

public class GameLobbyMemberInfo
{
    public string Username { get; set; } = "";
    public bool IsHost { get; set; }
}

public class GameLobbyState
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string HostUsername { get; set; } = "";
    public List<GameLobbyMemberInfo> Members { get; set; } = new();
    public List<GameLobbyMemberInfo> Spectators { get; set; } = new();
    public int MaxPlayers { get; set; }
    public int MaxSpectators { get; set; }
    public bool AllowSpectators { get; set; }
    /// <summary>True while the round runs (the list offers watch / rejoin then).</summary>
    public bool Started { get; set; }
    public int RoundMinutes { get; set; }
    public List<string> Sounds { get; set; } = new();
}

/// <summary>One relayed lobby message kept in the round journal.</summary>
public class GameLobbyRoundEvent
{
    public string Kind { get; set; } = "";
    public string FromUsername { get; set; } = "";
    public string Payload { get; set; } = "";
}

/// <summary>
/// A round that starts (Resume false) or the state to resume a running round (Resume true with
/// Journal, PhaseAgeMs and Absent).
/// </summary>
public class GameLobbyStartedInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string HostUsername { get; set; } = "";
    public List<string> Players { get; set; } = new();
    public List<string> Spectators { get; set; } = new();
    public int RoundMinutes { get; set; }
    public List<string> Sounds { get; set; } = new();
    public bool UploadTimer { get; set; }
    public bool AnonVoting { get; set; }
    public int CountdownSeconds { get; set; }
    public bool Resume { get; set; }
    public List<GameLobbyRoundEvent> Journal { get; set; } = new();
    public int PhaseAgeMs { get; set; }
    public List<string> Absent { get; set; } = new();
}

/// <summary>Answer of CreateGameLobby, JoinGameLobby, RejoinGameLobby and SpectateGameLobby.</summary>
public class GameLobbyJoinResult
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public GameLobbyState? Lobby { get; set; }
    /// <summary>Present when the round is already running.</summary>
    public GameLobbyStartedInfo? Start { get; set; }
    public bool Started { get; set; }
}

public class GameLobbyMessagePayload
{
    public string LobbyId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string FromUsername { get; set; } = "";
    /// <summary>JSON text as the sender wrote it.</summary>
    public string Payload { get; set; } = "";
}

public class RoundProgressionEntry
{
    public string Username { get; set; } = "";
}

public class RoundProgressionInfo
{
    public List<RoundProgressionEntry> Results { get; set; } = new();
}

// ---- Sessions / streaming -------------------------------------------------------------------

/// <summary>Answer of StartSessionStream ("go live").</summary>
public class SessionStreamStartResult
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}

/// <summary>Answer of RequestStreamQualityForTier: quality -1 means "not in a room".</summary>
public class StreamQualityTierResult
{
    public int Quality { get; set; }
    public int Fps { get; set; }
    public bool IsPro { get; set; }
}

/// <summary>Answer of IssueStreamCapability: an empty Token means refused.</summary>
public class StreamCapabilityResult
{
    public string Token { get; set; } = "";
    public int Quality { get; set; }
    public int Fps { get; set; }
    public long ExpiresAtUnix { get; set; }
    public bool IsPro { get; set; }
}

// ---- Plain answers ----------------------------------------------------------------------------

/// <summary>Answer of AuthenticateUserSecure and ActivateLicense.</summary>
public class HubStatusResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>Answer of UploadProfilePicture.</summary>
public class ProfilePictureUploadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
