namespace ElteVo.StandIn;

// Wire shapes (serialized camelCase). Field names follow the client's payload classes.

public record AuthResult(bool Success, string Message);

public record FriendDto(string Id, string Username, string ProfilePic, string AvatarColor, bool IsOnline,
    DateTime LastActive, string? CurrentSession, bool HasBetaBadge);

public record FriendRequestDto(string Id, string FromUserId, string FromUsername, string ToUserId, string ToUsername,
    bool IsIncoming, DateTime CreatedAt, string FromUserAvatarColor, string FromUserProfilePic,
    string ToUserAvatarColor, string ToUserProfilePic);

public record UserDataDto(string Id, string Username, string ProfilePic, List<FriendDto> Friends,
    List<FriendRequestDto> FriendRequests, string? CurrentSession, bool IsOnline, bool IsAdmin, int SubscriptionTier,
    DateTime? SubscriptionExpiresAt, DateTime? SubscriptionStartedAt, bool HasBetaBadge);

public record UserProfileDto(string UserId, string Username, string ProfilePic, string AvatarColor, string Bio,
    List<string> DisplayBadges, string Rank, string RankTier, int RankDivision, int Elo, int Level, long Xp,
    long LevelXpFloor, long LevelXpCeil, string Badge, int RouletteWins, int RoulettePlayed);

public record OnlineUserEntryDto(string Username, string AvatarColor, string ProfilePic, string Country, string CountryName,
    int Proximity, bool InSession, bool IsFriend, bool RequestPending);

public record OnlineUsersResultDto(bool Throttled, bool Listed, int OnlineNow, List<OnlineUserEntryDto> Entries);

public record FaceDto(string Username, string AvatarColor, string ProfilePic);

public record DiscoveryStatsDto(int OnlineNow, int Nearby, int FriendsOnline, bool Listed, List<FaceDto> Faces);

public record UploadResultDto(bool Success, string? Error);

public record FriendStatusDto(string FriendId, string FriendUsername, bool IsOnline, DateTime LastActive, string? CurrentSession);
public record SendFriendRequestDto(bool Success, bool MutualAccept, bool AlreadyPending, string? RequestId, string? Message,
    string? ToUserProfilePic, string? ToUserAvatarColor);
public record FriendAcceptedDto(string FriendId, string FriendUsername, string ProfilePic, string AvatarColor);
public record FriendDeclinedDto(string ToUserId, string ToUsername);
public record FriendCancelledDto(string CancelledByUserId, string CancelledByUsername, string RequestId);
public record FriendRemovedDto(string RemovedFriendId, string RemovedFriendUsername);

public record ChatMessageDto(string MessageId, string FromUserId, string FromUsername, string ToUsername, string Body,
    long SentAtUnixMs, long? DeliveredAtUnixMs, string[] Hearts);
public record ChatTypingDto(string FromUserId, string FromUsername, string ToUsername, bool IsTyping, long AtUnixMs);
public record ChatReactionDto(string MessageId, string FromUserId, string FromUsername, string ToUsername, string Reaction,
    bool IsAdd, long AtUnixMs);
public record ChatSessionResetDto(string FromUserId, string FromUsername, string ToUsername, long AtUnixMs);
public record ChatMessageDeletedDto(string MessageId, string FromUserId, string FromUsername, string ToUsername, long AtUnixMs);
public record ChatHistoryDto(List<ChatMessageDto> Messages);
public record GifFavoritesDto(string[] Urls);

public record SessionParticipantDto(string UserId, string Username, bool IsHost);
public record CollaborationSessionDto(string SessionId, string HostUserId, string HostUsername,
    List<SessionParticipantDto> Participants, bool IsStreaming, string StreamerUserId, string StreamerUsername);
public record SessionEndedDto(string SessionId, DateTime EndedAt);
public record SessionStreamStateDto(string SessionId, bool IsStreaming, string StreamerUserId, string StreamerUsername);
public record UserLeftSessionDto(string SessionId, string UserId, string Username);
public record CollaborationInviteDto(string Id, string FromUserId, string FromUsername, string ToUsername, string InviteType,
    string SessionId, string Message, DateTime CreatedAt, int HostScreenW, int HostScreenH);
public record InviteAcceptedDto(string InviteId, string AcceptedByUserId, string AcceptedByUsername, string SessionId);
public record InviteDeclinedDto(string InviteId, string DeclinedByUserId, string DeclinedByUsername);
public record QualityDto(int Quality, int Fps, bool IsPro);
public record CapabilityDto(string Token, int Quality, int Fps, long ExpiresAtUnix, bool IsPro);
public record StartStreamDto(bool Success, string Reason);
public record IceServerDto(List<string> Urls, string Username, string Credential);

public record GameLobbyMemberDto(string Username, bool IsHost);
public record GameLobbyStateDto(string Id, string GameType, string Name, string HostUsername, List<GameLobbyMemberDto> Members,
    List<GameLobbyMemberDto> Spectators, int MaxPlayers, int MaxSpectators, bool AllowSpectators, List<string> Sounds,
    bool IsPrivate, bool Started, int RoundMinutes, bool UploadTimer, bool AnonVoting);
public record GameLobbyRoundEventDto(string Kind, string FromUsername, string Payload);
public record GameLobbyStartedDto(string Id, string Name, string HostUsername, List<string> Players, List<string> Spectators,
    int RoundMinutes, List<string> Sounds, bool UploadTimer, bool AnonVoting, int CountdownSeconds, bool Resume,
    List<GameLobbyRoundEventDto> Journal, int PhaseAgeMs, List<string> Absent);
public record GameLobbyMessageDto(string LobbyId, string Kind, string FromUsername, string Payload);
public record RoundProgressionEntryDto(string Username, int Rank, int Beats, int XpGained, int EloDelta, long Xp, int Level, int Elo);
public record RoundProgressionDto(string LobbyId, string RoundId, List<RoundProgressionEntryDto> Results);
public record LobbyResultDto(bool Success, string? Reason, GameLobbyStateDto? Lobby);
public record LobbyJoinResultDto(bool Success, string? Reason, GameLobbyStateDto? Lobby, GameLobbyStartedDto? Start);
public record SpectateResultDto(bool Success, string? Reason, bool Started, GameLobbyStartedDto? Start, GameLobbyStateDto? Lobby);

public record LinkupMatchDto(string MatchId, string PartnerUserId, string PartnerUsername);
