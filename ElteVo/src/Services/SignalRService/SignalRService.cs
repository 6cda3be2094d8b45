using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Network;
using Microsoft.AspNetCore.SignalR.Client;

namespace ElteVo.Services.SignalRService;

/// <summary>
/// The realtime client of the backend hub ({ServerConfig.BaseUrl}/hub). One instance lives for the
/// whole program (<see cref="Instance"/> and <c>Program.SignalRService</c>), so views may subscribe
/// to its events before sign-in and stay subscribed across logins. Hub method names are the member
/// names without "Async"; pushes carry the event's name. Events are raised off the UI thread.
/// </summary>
public sealed class SignalRService
{
    public static SignalRService Instance { get; } = new();

    private const string Cat = "SignalR";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    /// <summary>A cached profile younger than this is served without asking the server.</summary>
    internal static readonly TimeSpan ProfileFreshFor = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private HubConnection? _connection;
    private string? _connectionUrl;
    private volatile bool _authenticated;
    /// <summary>Set by DisconnectAsync so the reconnect policy gives up.</summary>
    private volatile bool _stopping;
    // Credentials of the last successful AuthenticateUserSecure, replayed after a reconnect.
    private string? _authUserId;
    private string? _authUsername;
    private string? _authSecret;

    private readonly ConcurrentDictionary<string, CachedProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);
    private sealed record CachedProfile(UserProfileData Data, DateTime FetchedUtc);

    private SignalRService() { }

    // =====================================================================================
    // State
    // =====================================================================================

    /// <summary>False while the connection is down or reconnecting.</summary>
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>True only while connected and bound to the signed-in user on the server.</summary>
    public bool IsAuthenticated => IsConnected && _authenticated;

    public string? CurrentUserId { get; private set; }
    public string? CurrentUsername { get; private set; }

    /// <summary>The server's message of the last authentication attempt (e.g. a ban reason).</summary>
    public string? LastAuthMessage { get; private set; }

    public string? LastProfilePictureUploadError { get; private set; }

    // =====================================================================================
    // Events
    // =====================================================================================

    public event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;
    /// <summary>Raised after an automatic reconnect once the connection is authenticated again.</summary>
    public event EventHandler? ReauthenticatedAfterReconnect;
    /// <summary>Server push AccountBanned(reason): the signed-in account was suspended.</summary>
    public event Action<string>? AccountBanned;

    public event EventHandler<FriendRequestReceivedEventArgs>? FriendRequestReceived;
    public event EventHandler<FriendRequestAcceptedEventArgs>? FriendRequestAccepted;
    public event EventHandler<FriendRequestDeclinedEventArgs>? FriendRequestDeclined;
    public event EventHandler<FriendRequestCancelledEventArgs>? FriendRequestCancelled;
    public event EventHandler<FriendStatusChangedEventArgs>? FriendStatusChanged;
    public event EventHandler<FriendRemovedEventArgs>? FriendRemoved;
    public event EventHandler<UserStatusChangedEventArgs>? UserStatusChanged;

    public event EventHandler<ChatMessageReceivedEventArgs>? ChatMessageReceived;
    public event EventHandler<ChatTypingChangedEventArgs>? ChatTypingChanged;
    public event EventHandler<ChatReactionChangedEventArgs>? ChatReactionChanged;
    public event EventHandler<ChatMessageDeletedEventArgs>? ChatMessageDeleted;
    public event EventHandler<ChatSessionResetEventArgs>? ChatSessionReset;

    public event EventHandler<CollaborationInviteReceivedEventArgs>? CollaborationInviteReceived;
    public event EventHandler<CollaborationInviteAcceptedEventArgs>? CollaborationInviteAccepted;
    public event EventHandler<CollaborationInviteDeclinedEventArgs>? CollaborationInviteDeclined;
    public event EventHandler<CollaborationSessionJoinedEventArgs>? CollaborationSessionJoined;
    public event EventHandler<UserJoinedSessionEventArgs>? UserJoinedSession;
    public event EventHandler<UserLeftSessionEventArgs>? UserLeftSession;
    public event EventHandler<SessionEndedData>? SessionEnded;
    public event EventHandler<SessionStreamStateChangedEventArgs>? SessionStreamStateChanged;
    public event EventHandler<SessionStreamThumbnailEventArgs>? SessionStreamThumbnail;
    public event EventHandler<P2PConnectionRequestedEventArgs>? P2PConnectionRequested;

    /// <summary>A browser viewer of the public watch link sent an offer: (viewerId, viewerName, sdp).</summary>
    public event Action<string, string, string>? WatchOfferReceived;

    /// <summary>The open lobbies of the subscribed game type changed; carries the new list.</summary>
    public event Action<List<GameLobbyState>>? GameLobbyListChanged;
    public event Action<GameLobbyState>? GameLobbyStateChanged;
    public event Action<string>? GameLobbyClosed;
    public event Action<GameLobbyStartedInfo>? GameLobbyStarted;
    public event Action<GameLobbyMessagePayload>? GameLobbyMessage;
    public event Action<RoundProgressionInfo>? RoundProgression;

    public event Action<LinkupMatchPayload>? LinkupMatched;
    public event Action<string>? LinkupPartnerAccepted;
    public event Action<string>? LinkupCancelled;

    // =====================================================================================
    // Connection / authentication
    // =====================================================================================

    /// <summary>The shared hub connection (null before the first connect).</summary>
    public HubConnection? GetHubConnection() => _connection;

    /// <summary>Opens the hub connection with the signed-in user's access token.</summary>
    public async Task<bool> ConnectAsync()
    {
        var hub = EnsureConnection();
        try
        {
            if (hub.State == HubConnectionState.Connected && _authenticated) return true;
            // A connection left over from a sign-in that failed carries that sign-in's token
            // (the server binds the token at connect time): start over with the current one.
            if (hub.State != HubConnectionState.Disconnected)
                await hub.StopAsync().ConfigureAwait(false);
            _stopping = false;
            using var cts = new CancellationTokenSource(ConnectTimeout);
            await hub.StartAsync(cts.Token).ConfigureAwait(false);
            AppLogger.Info(Cat, "Connected to " + ServerConfig.BaseUrl + "/hub");
            RaiseStatus(true);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Cat, "Connect failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Binds this connection to the user on the server. The server checks that the access token
    /// belongs to <paramref name="userId"/> and refuses banned users (LastAuthMessage = reason).
    /// </summary>
    public async Task<bool> AuthenticateUserSecureAsync(string userId, string username, string secret)
    {
        try
        {
            var r = await Hub.InvokeAsync<HubStatusResult?>("AuthenticateUserSecure", userId, username, secret ?? "").ConfigureAwait(false);
            LastAuthMessage = string.IsNullOrWhiteSpace(r?.Message) ? null : r!.Message;
            if (r?.Success != true)
            {
                _authenticated = false;
                return false;
            }
            _authUserId = userId;
            _authUsername = username;
            _authSecret = secret ?? "";
            CurrentUserId = userId;
            CurrentUsername = username;
            _authenticated = true;
            return true;
        }
        catch (Exception ex)
        {
            _authenticated = false;
            LastAuthMessage = "Authentication failed: " + ex.Message;
            AppLogger.Warn(Cat, LastAuthMessage);
            return false;
        }
    }

    /// <summary>Closes the connection (logout) and forgets the signed-in user and cached profiles.</summary>
    public async Task DisconnectAsync()
    {
        _stopping = true;
        _authenticated = false;
        _authUserId = _authUsername = _authSecret = null;
        CurrentUserId = null;
        CurrentUsername = null;
        _profiles.Clear();
        var hub = _connection;
        if (hub != null && hub.State != HubConnectionState.Disconnected)
            await hub.StopAsync().ConfigureAwait(false);
    }

    private HubConnection Hub => _connection ?? throw new InvalidOperationException("Not connected to the server.");

    private HubConnection EnsureConnection()
    {
        lock (_gate)
        {
            // A connection follows the configured backend: a new address gets a new connection.
            var url = ServerConfig.BaseUrl + "/hub";
            if (_connection != null && _connectionUrl == url) return _connection;
            if (_connection != null)
            {
                // The old connection's close must not mark the new one signed out.
                _connection.Reconnecting -= OnReconnecting;
                _connection.Reconnected -= OnReconnected;
                _connection.Closed -= OnClosed;
                _ = _connection.DisposeAsync().AsTask();
            }
            var hub = new HubConnectionBuilder()
                .WithUrl(url, o =>
                {
                    // Read on every (re)connect, so a refreshed token is picked up.
                    o.AccessTokenProvider = () => Task.FromResult(ElteVo.Program.CurrentUser?.Token);
                })
                .WithAutomaticReconnect(new KeepRetryingPolicy(this))
                .Build();
            hub.Reconnecting += OnReconnecting;
            hub.Reconnected += OnReconnected;
            hub.Closed += OnClosed;
            RegisterPushes(hub);
            _connection = hub;
            _connectionUrl = url;
            return hub;
        }
    }

    private Task OnReconnecting(Exception? ex)
    {
        _authenticated = false;
        AppLogger.Warn(Cat, "Connection lost, reconnecting: " + (ex?.Message ?? "-"));
        RaiseStatus(false);
        return Task.CompletedTask;
    }

    private Task OnReconnected(string? connectionId)
    {
        RaiseStatus(true);
        var userId = _authUserId;
        var username = _authUsername;
        var secret = _authSecret;
        if (userId == null || username == null) return Task.CompletedTask;
        // The server binds users per connection, so the new connection authenticates again before
        // the consumers re-pull their state.
        _ = Task.Run(async () =>
        {
            if (await AuthenticateUserSecureAsync(userId, username, secret ?? "").ConfigureAwait(false))
            {
                AppLogger.Info(Cat, "Reconnected and re-authenticated.");
                Raise(nameof(ReauthenticatedAfterReconnect), () => ReauthenticatedAfterReconnect?.Invoke(this, EventArgs.Empty));
            }
            else
            {
                AppLogger.Warn(Cat, "Re-authentication after reconnect failed: " + (LastAuthMessage ?? "-"));
            }
        });
        return Task.CompletedTask;
    }

    private Task OnClosed(Exception? ex)
    {
        _authenticated = false;
        if (ex != null) AppLogger.Warn(Cat, "Connection closed: " + ex.Message);
        RaiseStatus(false);
        return Task.CompletedTask;
    }

    private void RaiseStatus(bool connected)
        => Raise(nameof(ConnectionStatusChanged), () => ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(connected)));

    private static void Raise(string name, Action raise)
    {
        try { raise(); }
        catch (Exception ex) { AppLogger.Warn(Cat, name + " handler failed: " + ex.Message); }
    }

    /// <summary>Retries forever (0, 2, 5, 10 s, then every 30 s) until DisconnectAsync.</summary>
    private sealed class KeepRetryingPolicy : IRetryPolicy
    {
        private static readonly TimeSpan[] Delays =
            { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) };
        private readonly SignalRService _owner;
        public KeepRetryingPolicy(SignalRService owner) => _owner = owner;

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            if (_owner._stopping) return null;
            var n = retryContext.PreviousRetryCount;
            return n < Delays.Length ? Delays[n] : TimeSpan.FromSeconds(30);
        }
    }

    private void RegisterPushes(HubConnection hub)
    {
        hub.On<string>("AccountBanned", reason => Raise(nameof(AccountBanned), () => AccountBanned?.Invoke(reason ?? "")));

        hub.On<FriendRequestData>("FriendRequestReceived", d => Raise(nameof(FriendRequestReceived), () => FriendRequestReceived?.Invoke(this, new FriendRequestReceivedEventArgs(d))));
        hub.On<FriendAcceptedData>("FriendRequestAccepted", d => Raise(nameof(FriendRequestAccepted), () => FriendRequestAccepted?.Invoke(this, new FriendRequestAcceptedEventArgs(d))));
        hub.On<FriendDeclinedData>("FriendRequestDeclined", d => Raise(nameof(FriendRequestDeclined), () => FriendRequestDeclined?.Invoke(this, new FriendRequestDeclinedEventArgs(d))));
        hub.On<FriendRequestCancelledData>("FriendRequestCancelled", d => Raise(nameof(FriendRequestCancelled), () => FriendRequestCancelled?.Invoke(this, new FriendRequestCancelledEventArgs(d))));
        hub.On<FriendStatusData>("FriendStatusChanged", d => Raise(nameof(FriendStatusChanged), () => FriendStatusChanged?.Invoke(this, new FriendStatusChangedEventArgs(d))));
        hub.On<FriendRemovedData>("FriendRemoved", d => Raise(nameof(FriendRemoved), () => FriendRemoved?.Invoke(this, new FriendRemovedEventArgs(d))));
        hub.On<string, string, int>("UserStatusChanged", (id, name, status) => Raise(nameof(UserStatusChanged), () => UserStatusChanged?.Invoke(this, new UserStatusChangedEventArgs(id, name, status))));

        hub.On<ChatMessageData>("ChatMessageReceived", d => Raise(nameof(ChatMessageReceived), () => ChatMessageReceived?.Invoke(this, new ChatMessageReceivedEventArgs(d))));
        hub.On<ChatTypingData>("ChatTypingChanged", d => Raise(nameof(ChatTypingChanged), () => ChatTypingChanged?.Invoke(this, new ChatTypingChangedEventArgs(d))));
        hub.On<ChatReactionData>("ChatReactionChanged", d => Raise(nameof(ChatReactionChanged), () => ChatReactionChanged?.Invoke(this, new ChatReactionChangedEventArgs(d))));
        hub.On<ChatMessageDeletedData>("ChatMessageDeleted", d => Raise(nameof(ChatMessageDeleted), () => ChatMessageDeleted?.Invoke(this, new ChatMessageDeletedEventArgs(d))));
        hub.On<ChatSessionResetData>("ChatSessionReset", d => Raise(nameof(ChatSessionReset), () => ChatSessionReset?.Invoke(this, new ChatSessionResetEventArgs(d))));

        hub.On<CollaborationInviteData>("CollaborationInviteReceived", d => Raise(nameof(CollaborationInviteReceived), () => CollaborationInviteReceived?.Invoke(this, new CollaborationInviteReceivedEventArgs(d))));
        hub.On<CollaborationInviteAcceptedData>("CollaborationInviteAccepted", d => Raise(nameof(CollaborationInviteAccepted), () => CollaborationInviteAccepted?.Invoke(this, new CollaborationInviteAcceptedEventArgs(d))));
        hub.On<CollaborationInviteDeclinedData>("CollaborationInviteDeclined", d => Raise(nameof(CollaborationInviteDeclined), () => CollaborationInviteDeclined?.Invoke(this, new CollaborationInviteDeclinedEventArgs(d))));
        hub.On<CollaborationSessionData>("CollaborationSessionJoined", d => Raise(nameof(CollaborationSessionJoined), () => CollaborationSessionJoined?.Invoke(this, new CollaborationSessionJoinedEventArgs(d))));
        hub.On<SessionParticipantData>("UserJoinedSession", d => Raise(nameof(UserJoinedSession), () => UserJoinedSession?.Invoke(this, new UserJoinedSessionEventArgs(d))));
        hub.On<UserLeftSessionData>("UserLeftSession", d => Raise(nameof(UserLeftSession), () => UserLeftSession?.Invoke(this, new UserLeftSessionEventArgs(d))));
        hub.On<SessionEndedData>("SessionEnded", d => Raise(nameof(SessionEnded), () => SessionEnded?.Invoke(this, d)));
        hub.On<SessionStreamStateData>("SessionStreamStateChanged", d => Raise(nameof(SessionStreamStateChanged), () => SessionStreamStateChanged?.Invoke(this, new SessionStreamStateChangedEventArgs(d))));
        hub.On<SessionStreamThumbnailData>("SessionStreamThumbnail", d => Raise(nameof(SessionStreamThumbnail), () => SessionStreamThumbnail?.Invoke(this, new SessionStreamThumbnailEventArgs(d))));
        hub.On<P2PConnectionData>("P2PConnectionRequested", d => Raise(nameof(P2PConnectionRequested), () => P2PConnectionRequested?.Invoke(this, new P2PConnectionRequestedEventArgs(d))));
        hub.On<string, string, string>("WatchOfferReceived", (viewerId, viewerName, sdp) => Raise(nameof(WatchOfferReceived), () => WatchOfferReceived?.Invoke(viewerId, viewerName, sdp)));

        hub.On<List<GameLobbyState>>("GameLobbyListChanged", d => Raise(nameof(GameLobbyListChanged), () => GameLobbyListChanged?.Invoke(d ?? new List<GameLobbyState>())));
        hub.On<GameLobbyState>("GameLobbyStateChanged", d => Raise(nameof(GameLobbyStateChanged), () => GameLobbyStateChanged?.Invoke(d)));
        hub.On<string>("GameLobbyClosed", id => Raise(nameof(GameLobbyClosed), () => GameLobbyClosed?.Invoke(id)));
        hub.On<GameLobbyStartedInfo>("GameLobbyStarted", d => Raise(nameof(GameLobbyStarted), () => GameLobbyStarted?.Invoke(d)));
        hub.On<GameLobbyMessagePayload>("GameLobbyMessage", d => Raise(nameof(GameLobbyMessage), () => GameLobbyMessage?.Invoke(d)));
        hub.On<RoundProgressionInfo>("RoundProgression", d => Raise(nameof(RoundProgression), () => RoundProgression?.Invoke(d)));

        hub.On<LinkupMatchPayload>("LinkupMatched", d => Raise(nameof(LinkupMatched), () => LinkupMatched?.Invoke(d)));
        hub.On<string>("LinkupPartnerAccepted", id => Raise(nameof(LinkupPartnerAccepted), () => LinkupPartnerAccepted?.Invoke(id)));
        hub.On<string>("LinkupCancelled", reason => Raise(nameof(LinkupCancelled), () => LinkupCancelled?.Invoke(reason)));
    }

    // Call helpers: a failed call is logged and answered with the given fallback. A single array
    // argument must be wrapped (new object?[] { arr }), or params would spread its items.
    private async Task<T> CallOr<T>(string method, T fallback, params object?[] args)
    {
        try { return await Hub.InvokeCoreAsync<T>(method, args).ConfigureAwait(false); }
        catch (Exception ex)
        {
            AppLogger.Warn(Cat, method + " failed: " + ex.Message);
            return fallback;
        }
    }

    private async Task Call(string method, params object?[] args)
    {
        try { await Hub.InvokeCoreAsync(method, args).ConfigureAwait(false); }
        catch (Exception ex) { AppLogger.Warn(Cat, method + " failed: " + ex.Message); }
    }

    // =====================================================================================
    // Users / profiles / presence / discovery
    // =====================================================================================

    public Task<UserData?> GetUserDataAsync(string userId) => CallOr<UserData?>("GetUserData", null, userId);

    /// <summary>
    /// A user's public profile by id or username. A fresh cached copy is answered locally unless
    /// <paramref name="forceRefresh"/>; a fetched one is cached under the asked key, id and name.
    /// </summary>
    public async Task<UserProfileData?> GetUserProfileAsync(string idOrUsername, bool forceRefresh = false)
    {
        if (string.IsNullOrWhiteSpace(idOrUsername)) return null;
        if (!forceRefresh && TryGetCachedProfile(idOrUsername, out var cached)) return cached;
        var profile = await CallOr<UserProfileData?>("GetUserProfile", null, idOrUsername, forceRefresh).ConfigureAwait(false);
        if (profile != null) StoreProfile(idOrUsername, profile);
        return profile;
    }

    /// <summary>
    /// Profiles of many users in one call, keyed (case-insensitively) by the asked name. Fresh
    /// cached ones are not asked again unless <paramref name="forceRefresh"/>. Null when the call fails.
    /// </summary>
    public async Task<Dictionary<string, UserProfileData>?> GetUserProfilesBatchAsync(List<string> names, bool forceRefresh = false)
    {
        var result = new Dictionary<string, UserProfileData>(StringComparer.OrdinalIgnoreCase);
        var need = new List<string>();
        foreach (var name in (names ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!forceRefresh && TryGetCachedProfile(name, out var cached)) result[name] = cached;
            else need.Add(name);
        }
        if (need.Count == 0) return result;
        try
        {
            var map = await Hub.InvokeAsync<Dictionary<string, UserProfileData>?>("GetUserProfilesBatch", need.ToArray(), forceRefresh).ConfigureAwait(false);
            if (map != null)
            {
                foreach (var (key, profile) in map)
                {
                    if (profile == null || string.IsNullOrEmpty(key)) continue;
                    StoreProfile(key, profile);
                    result[key] = profile;
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Cat, "GetUserProfilesBatch failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>A cached profile that is still fresh.</summary>
    public bool TryGetCachedProfile(string idOrUsername, [MaybeNullWhen(false)] out UserProfileData profile)
    {
        if (TryGetCachedProfileStale(idOrUsername, out profile, out var stale) && !stale) return true;
        profile = null;
        return false;
    }

    /// <summary>Any cached profile; <paramref name="stale"/> says it is older than the freshness window.</summary>
    public bool TryGetCachedProfileStale(string idOrUsername, [MaybeNullWhen(false)] out UserProfileData cached, out bool stale)
    {
        cached = null;
        stale = false;
        if (string.IsNullOrWhiteSpace(idOrUsername) || !_profiles.TryGetValue(idOrUsername.Trim(), out var entry)) return false;
        cached = entry.Data;
        stale = DateTime.UtcNow - entry.FetchedUtc > ProfileFreshFor;
        return true;
    }

    /// <summary>Drops the cached profile asked for by this id or name, under every key it is stored.</summary>
    public void InvalidateProfileCache(string? idOrName)
    {
        if (string.IsNullOrWhiteSpace(idOrName)) return;
        var key = idOrName.Trim();
        _profiles.TryRemove(key, out _);
        foreach (var (k, entry) in _profiles)
        {
            if (string.Equals(entry.Data.UserId, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Data.Username, key, StringComparison.OrdinalIgnoreCase))
                _profiles.TryRemove(k, out _);
        }
    }

    private void StoreProfile(string askedKey, UserProfileData profile)
    {
        var entry = new CachedProfile(profile, DateTime.UtcNow);
        _profiles[askedKey.Trim()] = entry;
        if (!string.IsNullOrWhiteSpace(profile.UserId)) _profiles[profile.UserId] = entry;
        if (!string.IsNullOrWhiteSpace(profile.Username)) _profiles[profile.Username] = entry;
    }

    /// <summary>Uploads the own picture (base64). On false, LastProfilePictureUploadError says why.</summary>
    public async Task<bool> UploadProfilePictureAsync(string base64)
    {
        LastProfilePictureUploadError = null;
        try
        {
            var r = await Hub.InvokeAsync<ProfilePictureUploadResult?>("UploadProfilePicture", base64).ConfigureAwait(false);
            if (r?.Success == true) return true;
            LastProfilePictureUploadError = string.IsNullOrWhiteSpace(r?.Error) ? "The server refused the picture." : r!.Error;
            return false;
        }
        catch (Exception ex)
        {
            LastProfilePictureUploadError = ex.Message;
            return false;
        }
    }

    /// <summary>0 Online, 1 appear offline, 2 do not disturb.</summary>
    public Task<bool> SetUserStatusAsync(int status) => CallOr("SetUserStatus", false, status);

    /// <summary>The own stored status; throws when the server can't be asked.</summary>
    public async Task<int> GetUserStatusAsync() => await Hub.InvokeAsync<int>("GetUserStatus").ConfigureAwait(false);

    /// <summary>Listed producers online, nearest first; throws when the server can't be asked.</summary>
    public async Task<OnlineUsersResult> GetOnlineUsersAsync(int limit)
    {
        var r = await Hub.InvokeAsync<OnlineUsersResult?>("GetOnlineUsers", limit).ConfigureAwait(false) ?? new OnlineUsersResult();
        r.Entries ??= new List<OnlineUserEntry>();
        return r;
    }

    public async Task<DiscoveryStats?> GetDiscoveryStatsAsync()
    {
        var s = await CallOr<DiscoveryStats?>("GetDiscoveryStats", null).ConfigureAwait(false);
        if (s == null) return null;
        // The dashboard reads the face strings' Length, so nulls become "".
        s.Faces = (s.Faces ?? new List<DiscoveryFace>()).Where(f => f != null).ToList();
        foreach (var f in s.Faces)
        {
            f.Username ??= "";
            f.AvatarColor ??= "";
            f.ProfilePic ??= "";
        }
        return s;
    }

    /// <summary>Opts the own user in or out of the public online list.</summary>
    public Task<bool> SetOnlineListVisibilityAsync(bool listed) => CallOr("SetOnlineListVisibility", false, listed);

    // =====================================================================================
    // Friends
    // =====================================================================================

    public async Task<(bool success, bool alreadyPending, string requestId, string profilePicUrl, string avatarColor)> SendFriendRequestAsync(string username)
    {
        var r = await CallOr<SendFriendRequestResponse?>("SendFriendRequest", null, username).ConfigureAwait(false);
        if (r == null) return (false, false, null, null, null);
        // A mutual accept made the two friends at once: like an already pending request it must
        // not add an outgoing request row.
        return (r.Success, r.AlreadyPending || r.MutualAccept, r.RequestId, r.ToUserProfilePic, r.ToUserAvatarColor);
    }

    public Task<bool> AcceptFriendRequestAsync(string requestId) => CallOr("AcceptFriendRequest", false, requestId);
    public Task<bool> DeclineFriendRequestAsync(string requestId) => CallOr("DeclineFriendRequest", false, requestId);
    /// <summary>Cancels the own outgoing request to <paramref name="username"/>.</summary>
    public Task<bool> CancelFriendRequestAsync(string username) => CallOr("CancelFriendRequest", false, username);
    public Task<bool> RemoveFriendAsync(string username) => CallOr("RemoveFriend", false, username);

    // =====================================================================================
    // Chat (bodies are end-to-end encrypted or plain markers; the server only relays them)
    // =====================================================================================

    public Task<bool> SendChatMessageAsync(string toUsername, string body, string messageId)
        => CallOr("SendChatMessage", false, toUsername, body, messageId);

    public Task SendChatTypingAsync(string toUsername, bool isTyping) => Call("SendChatTyping", toUsername, isTyping);
    public Task DeleteChatMessageAsync(string peerUsername, string messageId) => Call("DeleteChatMessage", peerUsername, messageId);
    public Task ResetChatSessionAsync(string peerUsername) => Call("ResetChatSession", peerUsername);

    public Task SetChatReactionAsync(string peerUsername, string messageId, string reaction, bool isAdd)
        => Call("SetChatReaction", peerUsername, messageId, reaction, isAdd);

    /// <summary>The last <paramref name="limit"/> messages with <paramref name="partner"/>, oldest first.</summary>
    public async Task<List<ChatMessageData>?> GetChatHistoryAsync(string partner, int limit = 100)
    {
        var env = await CallOr<ChatHistoryEnvelope?>("GetChatHistory", null, partner, limit).ConfigureAwait(false);
        return env?.Messages;
    }

    /// <summary>The user's published identity key (base64 SPKI, ECDH P-256); null or "" when unknown.</summary>
    public Task<string?> GetIdentityKeyAsync(string username) => CallOr<string?>("GetIdentityKey", null, username);
    public Task<bool> PublishIdentityKeyAsync(string spkiB64) => CallOr("PublishIdentityKey", false, spkiB64);

    public async Task<string[]?> GetGifFavoritesAsync()
    {
        var env = await CallOr<GifFavoritesEnvelope?>("GetGifFavorites", null).ConfigureAwait(false);
        return env?.Urls;
    }

    public Task<bool> SetGifFavoritesAsync(string[] urls) => CallOr("SetGifFavorites", false, new object?[] { urls });

    // =====================================================================================
    // Cosmetics (an opaque JSON string per user)
    // =====================================================================================

    public Task<string?> GetCosmeticsAsync() => CallOr<string?>("GetCosmetics", null);
    public Task<string?> GetCosmeticsForAsync(string username) => CallOr<string?>("GetCosmeticsFor", null, username);
    public Task<Dictionary<string, string>?> GetCosmeticsBatchAsync(string[] usernames) => CallOr<Dictionary<string, string>?>("GetCosmeticsBatch", null, new object?[] { usernames });
    public Task<bool> SetCosmeticsAsync(string json) => CallOr("SetCosmetics", false, json);

    // =====================================================================================
    // Rooms, invites, collaboration sessions
    // =====================================================================================

    /// <summary>A dormant room with the caller as host; returns its code (= session id).</summary>
    public Task<string?> CreateRoomAsync() => CallOr<string?>("CreateRoom", null);
    public Task<bool> JoinRoomAsync(string roomCode) => CallOr("JoinRoom", false, roomCode);
    public Task LeaveRoomAsync(string roomCode) => Call("LeaveRoom", roomCode);

    /// <summary>A session with the caller alone; the server then pushes CollaborationSessionJoined.</summary>
    public Task<string?> CreateSoloSessionAsync() => CallOr<string?>("CreateSoloSession", null);

    public Task<bool> SendCollaborationInviteAsync(string friendUsername, string inviteType = "Collaboration", string message = null, int hostScreenW = 0, int hostScreenH = 0)
        => CallOr("SendCollaborationInvite", false, friendUsername, inviteType, message, hostScreenW, hostScreenH);

    public Task<bool> AcceptCollaborationInviteAsync(string inviteId, string sessionId)
        => CallOr("AcceptCollaborationInvite", false, inviteId, sessionId);

    public Task DeclineCollaborationInviteAsync(string inviteId) => Call("DeclineCollaborationInvite", inviteId);
    public Task LeaveCollaborationSessionAsync() => Call("LeaveCollaborationSession");

    /// <summary>(true, roster) or (true, null) when in no session; (false, null) when the call failed.</summary>
    public async Task<(bool success, CollaborationSessionData? roster)> RequestSessionRosterAsync()
    {
        try
        {
            var roster = await Hub.InvokeAsync<CollaborationSessionData?>("RequestSessionRoster").ConfigureAwait(false);
            return (true, roster);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Cat, "RequestSessionRoster failed: " + ex.Message);
            return (false, null);
        }
    }

    /// <summary>Host only: removes a member; the server revokes their stream access.</summary>
    public Task<bool> KickFromSessionAsync(string sessionId, string userId) => CallOr("KickFromSession", false, sessionId, userId);

    /// <summary>User ids allowed to watch the session's stream (its members).</summary>
    public Task<string[]?> GetStreamRosterAsync(string sessionId) => CallOr<string[]?>("GetStreamRoster", null, sessionId);

    // =====================================================================================
    // Stream quality / capability / go-live / ICE
    // =====================================================================================

    /// <summary>The quality and fps indices the server allows for the user's tier; quality &lt; 0 = not in a room.</summary>
    public async Task<(int quality, int fps, bool isPro)> RequestStreamQualityForTierAsync(int qualityIndex, int fpsIndex)
    {
        var r = await CallOr<StreamQualityTierResult?>("RequestStreamQualityForTier", null, qualityIndex, fpsIndex).ConfigureAwait(false);
        return r == null ? (-1, -1, false) : (r.Quality, r.Fps, r.IsPro);
    }

    /// <summary>
    /// A server-signed stream capability. An empty token means the server refused; a failed call
    /// throws (it is not a refusal).
    /// </summary>
    public async Task<(string token, int quality, int fps, long expUnixSec, bool isPro)> IssueStreamCapabilityAsync(string sessionId, int qualityIndex, int fpsIndex)
    {
        var r = await Hub.InvokeAsync<StreamCapabilityResult?>("IssueStreamCapability", sessionId, qualityIndex, fpsIndex).ConfigureAwait(false);
        if (r == null) return ("", qualityIndex, fpsIndex, 0, false);
        return (r.Token ?? "", r.Quality, r.Fps, r.ExpiresAtUnix, r.IsPro);
    }

    public Task<SessionStreamStartResult?> StartSessionStreamAsync(string sessionId) => CallOr<SessionStreamStartResult?>("StartSessionStream", null, sessionId);

    public Task<List<WebRtcIceServerConfig>?> GetWebRtcIceServersAsync() => CallOr<List<WebRtcIceServerConfig>?>("GetWebRtcIceServers", null, (object?)null);

    // =====================================================================================
    // Public (browser) watch link
    // =====================================================================================

    public Task<bool> RegisterWatchLinkAsync(string token) => CallOr("RegisterWatchLink", false, token);
    public Task UnregisterWatchLinkAsync() => Call("UnregisterWatchLink");
    public Task SubmitWatchAnswerAsync(string viewerId, string answerSdp) => Call("SubmitWatchAnswer", viewerId, answerSdp);

    // =====================================================================================
    // Game lobbies
    // =====================================================================================

    public Task<GameLobbyJoinResult?> CreateGameLobbyAsync(string gameType, string name, int maxPlayers, int roundMinutes, string soundsCsv, bool isPrivate, bool uploadTimer, bool anonVoting, bool allowSpectators)
        => CallOr<GameLobbyJoinResult?>("CreateGameLobby", null, gameType, name, maxPlayers, roundMinutes, soundsCsv, isPrivate, uploadTimer, anonVoting, allowSpectators);

    public Task<GameLobbyJoinResult?> JoinGameLobbyAsync(string lobbyId) => CallOr<GameLobbyJoinResult?>("JoinGameLobby", null, lobbyId);
    public Task<GameLobbyJoinResult?> RejoinGameLobbyAsync(string lobbyId) => CallOr<GameLobbyJoinResult?>("RejoinGameLobby", null, lobbyId);
    public Task<GameLobbyJoinResult?> SpectateGameLobbyAsync(string lobbyId) => CallOr<GameLobbyJoinResult?>("SpectateGameLobby", null, lobbyId);

    /// <summary>Host only; false when fewer than 2 players are in.</summary>
    public Task<bool> StartGameLobbyAsync(string lobbyId) => CallOr("StartGameLobby", false, lobbyId);
    public Task LeaveGameLobbyAsync(string lobbyId) => Call("LeaveGameLobby", lobbyId);

    /// <summary>Joins the browse list of a game type and returns its open lobbies; changes then arrive as GameLobbyListChanged.</summary>
    public Task<List<GameLobbyState>?> SubscribeGameLobbiesAsync(string gameType) => CallOr<List<GameLobbyState>?>("SubscribeGameLobbies", null, gameType);
    public Task UnsubscribeGameLobbiesAsync(string gameType) => Call("UnsubscribeGameLobbies", gameType);

    public Task SendGameLobbyMessageAsync(string lobbyId, string kind, string payloadJson) => Call("SendGameLobbyMessage", lobbyId, kind, payloadJson);
    public Task SubmitRoundResultAsync(string lobbyId, string roundId, string standingsJson) => Call("SubmitRoundResult", lobbyId, roundId, standingsJson);

    // =====================================================================================
    // Linkups
    // =====================================================================================

    public Task JoinLinkupQueueAsync(string genre, string intent, string country, string role) => Call("JoinLinkupQueue", genre, intent, country, role);
    public Task LeaveLinkupQueueAsync() => Call("LeaveLinkupQueue");
    public Task RespondLinkupAsync(string matchId, bool accept) => Call("RespondLinkup", matchId, accept);

    // =====================================================================================
    // Licence, bug report
    // =====================================================================================

    /// <summary>Sends a licence key to the server's check; nothing is unlocked on the client.</summary>
    public async Task<(bool success, string message)> ActivateLicenseAsync(string key)
    {
        try
        {
            var r = await Hub.InvokeAsync<HubStatusResult?>("ActivateLicense", key).ConfigureAwait(false);
            return (r?.Success == true, r?.Message ?? "");
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Cat, "ActivateLicense failed: " + ex.Message);
            return (false, "Could not reach the licence server: " + ex.Message);
        }
    }

    public Task<bool> SubmitBugReportAsync(string text, string log) => CallOr("SubmitBugReport", false, text, log);

    // =====================================================================================
    // Nested payloads
    // =====================================================================================

    public class UserProfileData
    {
        public string? UserId { get; set; }
        public string Username { get; set; } = "";
        public string? ProfilePic { get; set; }
        public string? AvatarColor { get; set; }
        public string? Bio { get; set; }
        public List<string> DisplayBadges { get; set; } = new();
        // Progression shown on the profile card.
        public string Rank { get; set; } = "";
        public string RankTier { get; set; } = "";
        public int RankDivision { get; set; }
        public int Elo { get; set; }
        public int Level { get; set; }
        public long Xp { get; set; }
        public long LevelXpFloor { get; set; }
        public long LevelXpCeil { get; set; }
        public string Badge { get; set; } = "";
        public int RouletteWins { get; set; }
        public int RoulettePlayed { get; set; }
        public List<SocialLink> Socials { get; set; } = new();
    }

    public class SocialLink
    {
        public string Platform { get; set; } = "";
        public string Url { get; set; } = "";
    }

    public class OnlineUserEntry
    {
        public string Username { get; set; } = "";
        public string? AvatarColor { get; set; }
        public string? ProfilePic { get; set; }
        /// <summary>ISO 3166-1 alpha-2 code.</summary>
        public string? Country { get; set; }
        public string? CountryName { get; set; }
        /// <summary>0 same country, 1 close, 2 same continent, 3 far.</summary>
        public int Proximity { get; set; }
        public bool InSession { get; set; }
        public bool IsFriend { get; set; }
        public bool RequestPending { get; set; }
    }

    public class OnlineUsersResult
    {
        /// <summary>Asked again too soon; the list is not sent.</summary>
        public bool Throttled { get; set; }
        /// <summary>Whether the caller itself is on the public list.</summary>
        public bool Listed { get; set; }
        public int OnlineNow { get; set; }
        public List<OnlineUserEntry> Entries { get; set; } = new();
    }

    public class DiscoveryFace
    {
        public string Username { get; set; } = "";
        public string AvatarColor { get; set; } = "";
        public string ProfilePic { get; set; } = "";
    }

    public class DiscoveryStats
    {
        public int OnlineNow { get; set; }
        public int Nearby { get; set; }
        public int FriendsOnline { get; set; }
        public bool Listed { get; set; }
        public List<DiscoveryFace> Faces { get; set; } = new();
    }

    public class LinkupMatchPayload
    {
        public string MatchId { get; set; } = "";
        public string PartnerUserId { get; set; } = "";
        public string PartnerUsername { get; set; } = "";
    }
}
