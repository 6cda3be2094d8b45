using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using ElteVo.Models;
using ElteVo.Services;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using ArmDot.Client;
using ElteVo.Security;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Managers
{
    [VirtualizeCode]
    [ObfuscateControlFlow]
    [HideStrings]
    public class FriendsManager
    {
        #region Fields

        private readonly List<FriendItem> _friendsList = new List<FriendItem>();
        private readonly List<FriendRequest> _friendRequests = new List<FriendRequest>();
        private readonly List<FriendRequest> _outgoingRequests = new List<FriendRequest>();
        private readonly List<SessionParticipant> _sessionParticipants = new List<SessionParticipant>();
        private string _currentRoomCode;
        private bool _isRoomHost;
        private object _p2pManager;
        private readonly object _friendsLock = new object();
        private DateTime _lastRosterResyncUtc = DateTime.MinValue;
        private static readonly TimeSpan RosterResyncThrottle = TimeSpan.FromSeconds(5);

        #endregion

        #region Properties

        /// <summary>
        /// Read-only wrappers over the live lists. They reflect later changes and are not
        /// snapshots.
        /// </summary>
        public IReadOnlyList<FriendItem> Friends => _friendsList.AsReadOnly();
        public IReadOnlyList<FriendRequest> FriendRequests => _friendRequests.AsReadOnly();
        public IReadOnlyList<FriendRequest> OutgoingRequests => _outgoingRequests.AsReadOnly();
        public IReadOnlyList<SessionParticipant> SessionParticipants => _sessionParticipants.AsReadOnly();
        public string CurrentRoomCode => _currentRoomCode;
        public bool IsRoomHost => _isRoomHost;

        #endregion

        #region Events

        public event EventHandler FriendsListChanged;
        public event EventHandler FriendRequestsChanged;
        public event EventHandler OutgoingRequestsChanged;
        public event EventHandler SessionParticipantsChanged;
        public event EventHandler<string> RoomCreated;
        public event EventHandler<string> RoomJoined;
        public event EventHandler RoomLeft;

        public event Action<string, string> CollaborationUserLeft;

        #endregion

        #region Session Management

        public async Task InitializeSessionAsync(object p2pManager)
        {
            try
            {
                AntiTamper.Enable(); _p2pManager = p2pManager;

                // Add current user to session participants first
                AddCurrentUserToSession();

                // Automatically create session room when connecting to server
                await CreateSessionRoomAsync();

            }
            catch (Exception)
            {
                // Silent fail
            }
        }


        /// <summary>
        /// Replaces any existing roster with just the current user, marked as host, so it must run
        /// before room creation adds anyone else. Without a signed-in user it does nothing.
        /// </summary>
        private void AddCurrentUserToSession()
        {
            if (Program.CurrentUser == null) return;

            var participant = new SessionParticipant
            {
                UserId = Program.CurrentUser.Id,
                Username = Program.CurrentUser.Username,
                DisplayName = Program.CurrentUser.Username,
                IsCurrentUser = true,
                IsHost = true, // Current user is initially the host
                JoinedAt = DateTime.Now,
                AvatarColor = GenerateAvatarColor(Program.CurrentUser.Username)
            };

            _sessionParticipants.Clear();
            _sessionParticipants.Add(participant);
            SessionParticipantsChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task<string> CreateSessionRoomAsync()
        {
            // Friend-Grinder hook for FriendsManager
            FriendGrinder();
            
            try
            {
                if (Program.SignalRService?.IsConnected != true)
                {
                    return null;
                }

                // The room code is assigned before the null check, so a failed creation clears any
                // previous code.
                _currentRoomCode = await Program.SignalRService.CreateRoomAsync();
                if (!string.IsNullOrEmpty(_currentRoomCode))
                {
                    _isRoomHost = true;
                    
                    RoomCreated?.Invoke(this, _currentRoomCode);
                    return _currentRoomCode;
                }
            }
            catch (Exception)
            {
                // Silent fail
            }

            return null;
        }

        public async Task<bool> JoinSessionRoomAsync(string roomCode)
        {
            try
            {
                if (Program.SignalRService?.IsConnected != true)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(roomCode))
                {
                    return false;
                }

                // Join room via SignalR service
                bool joined = await Program.SignalRService.JoinRoomAsync(roomCode);
                if (joined)
                {
                    // Joining makes this client a guest. The host flag is cleared even if this
                    // client had created a room before.
                    _currentRoomCode = roomCode;
                    _isRoomHost = false;
                    
                    RoomJoined?.Invoke(this, roomCode);
                    
                    if (_p2pManager != null)
                    {
                        AppLogger.Trace($"Legacy P2P manager reference - using modern system instead");
                    }
                    else
                    {
                        AppLogger.Trace($"No P2P manager available - modern system will handle connections");
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                // Silent fail
            }

            return false;
        }

        /// <summary>
        /// Without a username the label is "User-" plus the first 8 characters of the connection
        /// id, and the color is derived from the id. No duplicate check is done here, unlike
        /// OnUserJoinedCollaborationSession.
        /// </summary>
        public void OnUserJoinedSession(string connectionId, string username = null)
        {
            var participant = new SessionParticipant
            {
                UserId = connectionId,
                Username = username ?? $"User-{connectionId.Substring(0, 8)}",
                DisplayName = username ?? $"User-{connectionId.Substring(0, 8)}",
                IsCurrentUser = false,
                JoinedAt = DateTime.Now,
                AvatarColor = GenerateAvatarColor(username ?? connectionId)
            };

            _sessionParticipants.Add(participant);
            SessionParticipantsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnUserLeftSession(string connectionId)
        {
            var participant = _sessionParticipants.FirstOrDefault(p => p.UserId == connectionId);
            if (participant != null)
            {
                _sessionParticipants.Remove(participant);
                SessionParticipantsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Filters out invalid entries, then orders by IsCurrentUser descending so the local user
        /// comes first. OrderByDescending is stable, so everyone else keeps their join order.
        /// </summary>
        public List<SessionParticipant> GetActiveSessionParticipants()
        {
            return _sessionParticipants
                .Where(p => p.HasValidData())
                .ToList()
                .OrderByDescending(p => p.IsCurrentUser) // Show current user first
                .ToList();
        }

        #endregion

        #region Real Data Implementation

        /// <summary>
        /// Rebuilds all three lists from one server snapshot. The shared lists are replaced only
        /// after every item is built, so a failure partway leaves the previous data in place, and
        /// the three change events fire together after the swap.
        /// </summary>
        public async Task LoadFriendsDataAsync()
        {
            // A failed check is reported through TamperWatch, but the friends data load below
            // still runs afterwards.
            if (!EmbeddedIntegrityCheck_MethodE())
            {
                FendeNor.Engine.Diagnostics.AppLogger.Trace("[SECURITY-E] Embedded integrity check failed in FriendsManager");
                ElteVo.Security.TamperWatch.RejectIntegrityMismatch("EmbeddedCheckE", "FriendsManager embedded integrity check (E) failed.");
            }
            try
            {
                // Without a signed-in user id nothing is loaded and no events fire.
                if (Program.CurrentUser?.Id == null)
                {
                    return;
                }

                var userData = await Program.SignalRService.GetUserDataAsync(Program.CurrentUser.Id);
                if (userData != null)
                {
                    var friends = new List<FriendItem>();
                    var incomingRequests = new List<FriendRequest>();
                    var outgoingRequests = new List<FriendRequest>();

                    // Process friends and their avatar colors with deduplication
                    if (userData.Friends != null)
                    {
                        // Case-insensitive, so "Alice" and "alice" collapse to the first
                        // occurrence. Blank usernames are skipped before deduplication.
                        var seenUsernames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Case-insensitive deduplication
                        
                        foreach (var friend in userData.Friends)
                        {
                            // Skip if username is null or empty
                            if (string.IsNullOrWhiteSpace(friend.Username))
                            {
                                continue;
                            }
                            
                            // Deduplicate by username (case-insensitive)
                            if (!seenUsernames.Add(friend.Username))
                            {
                                continue;
                            }
                            
                            // Generate color first, then override with server color if available
                            Color avatarColor = GenerateAvatarColor(friend.Username); // Default fallback
                            
                            if (!string.IsNullOrEmpty(friend.AvatarColor))
                            {
                                try
                                {
                                    // FromHtml accepts forms such as "#5865F2" or named colors.
                                    // Anything it rejects keeps the generated color.
                                    avatarColor = ColorTranslator.FromHtml(friend.AvatarColor);
                                }
                                catch
                                {
                                    // Keep generated color if server color fails
                                }
                            }
                            
                            var friendItem = new FriendItem
                            {
                                Username = friend.Username,
                                DisplayName = friend.Username,
                                IsOnline = friend.IsOnline,
                                Status = friend.IsOnline ? "Online" : "Offline",
                                LastSeen = friend.LastActive,
                                AvatarColor = avatarColor,
                                ProfilePicBase64 = friend.ProfilePic,
                                CurrentSession = friend.CurrentSession,
                                HasBetaBadge = friend.HasBetaBadge,
                            };

                            friends.Add(friendItem);
                        }
                    }

                    // Process friend requests and their avatar colors
                    if (userData.FriendRequests != null)
                    {

                        for (int i = 0; i < userData.FriendRequests.Count; i++)
                        {
                            var request = userData.FriendRequests[i];

                            // Generate color first, then override with server color if available
                            Color avatarColor = GenerateAvatarColor(request.IsIncoming ? request.FromUsername : request.ToUsername); // Default fallback
                            string fromAvatarColor = null;
                            string toAvatarColor = null;
                            string fromProfilePic = null;
                            string toProfilePic = null;
                            
                            // Try to get avatar color from server data
                            try
                            {
                                // Read by reflection so the request DTO need not declare these
                                // optional properties. A missing property leaves the value null
                                // and the generated color is used.
                                var requestType = request.GetType();
                                var fromAvatarProp = requestType.GetProperty("FromUserAvatarColor");

                                if (fromAvatarProp != null)
                                {
                                    fromAvatarColor = fromAvatarProp.GetValue(request)?.ToString();
                                }
                                
                                var fromProfilePicProp = requestType.GetProperty("FromUserProfilePic");
                                if (fromProfilePicProp != null)
                                {
                                    fromProfilePic = fromProfilePicProp.GetValue(request)?.ToString();
                                }

                            }
                            catch (Exception propEx)
                            {
                                FendeNor.Engine.Diagnostics.AppLogger.Trace($"    - Could not access FromUser properties: {propEx.Message}");
                            }
                            
                            try
                            {
                                var requestType = request.GetType();
                                var toAvatarProp = requestType.GetProperty("ToUserAvatarColor");

                                if (toAvatarProp != null)
                                {
                                    toAvatarColor = toAvatarProp.GetValue(request)?.ToString();
                                }
                                
                                var toProfilePicProp = requestType.GetProperty("ToUserProfilePic");
                                if (toProfilePicProp != null)
                                {
                                    toProfilePic = toProfilePicProp.GetValue(request)?.ToString();
                                }

                            }
                            catch (Exception propEx)
                            {
                                FendeNor.Engine.Diagnostics.AppLogger.Trace($"    - Could not access ToUser properties: {propEx.Message}");
                            }

                            // Check if we have a valid server avatar color
                            var usernameForColor = request.IsIncoming ? request.FromUsername : request.ToUsername;
                            // Recomputed from the counterpart's name, which is the sender for
                            // incoming requests and the recipient for outgoing ones. It is then
                            // overridden below only by a parsable server color.
                            avatarColor = GenerateAvatarColor(usernameForColor);

                            var serverColor = request.IsIncoming ? fromAvatarColor : toAvatarColor;
                            var serverPic = request.IsIncoming ? fromProfilePic : toProfilePic;

                            if (!string.IsNullOrEmpty(serverColor))
                            {
                                try
                                {
                                    avatarColor = ColorTranslator.FromHtml(serverColor);
                                    // Valid server color found, using it
                                }
                                catch
                                {
                                    // Server color format invalid, keeping generated color
                                }
                            }
                            else
                            {
                                // No server color available, using generated color
                                FendeNor.Engine.Diagnostics.AppLogger.Trace($"    - No server color provided, using generated: {avatarColor}");
                            }

                            var friendRequest = new FriendRequest
                            {
                                Id = request.Id,
                                Username = request.IsIncoming ? request.FromUsername : request.ToUsername,
                                DisplayName = request.IsIncoming ? request.FromUsername : request.ToUsername,
                                IsIncoming = request.IsIncoming,
                                RequestTime = request.CreatedAt,
                                AvatarColor = avatarColor,
                                ProfilePicBase64 = serverPic
                            };

                            // Incoming and outgoing requests come from the same server list and
                            // are split here by IsIncoming.
                            if (request.IsIncoming)
                            {
                                incomingRequests.Add(friendRequest);
                            }
                            else
                            {
                                outgoingRequests.Add(friendRequest);
                            }
                        }
                    }

                    // Clear and refill happen under the lock, so a reader holding the lock never
                    // sees a half-built list.
                    lock (_friendsLock)
                    {
                        _friendsList.Clear();
                        _friendsList.AddRange(friends);
                        
                        _friendRequests.Clear();
                        _friendRequests.AddRange(incomingRequests);
                        
                        _outgoingRequests.Clear();
                        _outgoingRequests.AddRange(outgoingRequests);
                    }

                    FriendsListChanged?.Invoke(this, EventArgs.Empty);
                    FriendRequestsChanged?.Invoke(this, EventArgs.Empty);
                    OutgoingRequestsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        #endregion

        #region SignalR Event Handlers

        /// <summary>
        /// Drops a notification that repeats a known request id, or that comes from a user with an
        /// incoming request already listed (case-insensitive). Either case prevents a second entry
        /// for the same sender.
        /// </summary>
        public void OnFriendRequestReceived(FriendRequestReceivedEventArgs e)
        {
            // First check for existing request with same ID
            var existingRequestById = _friendRequests.Any(r => r.Id == e.RequestId);
            
            // Additional check for duplicate by username
            var existingRequestByUsername = _friendRequests.Any(r => 
                r.Username.Equals(e.FromUsername, StringComparison.OrdinalIgnoreCase) && r.IsIncoming);
            
            if (existingRequestById || existingRequestByUsername)
            {
                // Duplicate request detected, ignore and return early
                AppLogger.Trace($"[FriendsManager] Ignoring duplicate incoming friend request from {e.FromUsername} ({e.RequestId})");
                return;
            }

            // Use the actual sender's avatar color from the notification
            Color avatarColor;

            // An unparsable server color falls back to the generated color, just like an absent
            // one.
            if (!string.IsNullOrEmpty(e.FromUserAvatarColor))
            {
                try 
                {
                    avatarColor = ColorTranslator.FromHtml(e.FromUserAvatarColor);
                }
                catch 
                {
                    avatarColor = GenerateAvatarColor(e.FromUsername);
                }
            }
            else
            {
                avatarColor = GenerateAvatarColor(e.FromUsername);
            }

            // Add the new request to list immediately for instant UI feedback
            var friendRequest = new FriendRequest
            {
                Id = e.RequestId,
                Username = e.FromUsername,
                DisplayName = !string.IsNullOrEmpty(e.FromDisplayName) ? e.FromDisplayName : e.FromUsername,
                IsIncoming = true,
                RequestTime = e.SentAt,
                AvatarColor = avatarColor,
                ProfilePicBase64 = e.FromUserProfilePic
            };

            _friendRequests.Add(friendRequest);
            FriendRequestsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Updates local state at once for immediate UI feedback, then reloads from the server
        /// after 2 seconds so the optimistic entry is replaced by server data.
        /// </summary>
        public void OnFriendRequestAccepted(FriendRequestAcceptedEventArgs e)
        {
            AppLogger.Trace($"[FriendsManager] Friend request accepted event: {e.Username}");
            
            // Smart state update - immediately add/update friend without waiting for refresh
            var friendUsername = e.Username;
            var profilePic = e.ProfilePic;
            var avatarColor = e.AvatarColor;
            
            // Determine avatar color from acceptance data or generate fallback
            Color friendAvatarColor = GenerateAvatarColor(friendUsername);
            if (!string.IsNullOrEmpty(avatarColor))
            {
                try
                {
                    friendAvatarColor = ColorTranslator.FromHtml(avatarColor);
                }
                catch
                {
                    // Keep generated color if server color fails
                }
            }
            
            // Update local friends list
            lock (_friendsLock)
            {
                // Check if friend already exists
                var existingFriend = _friendsList.FirstOrDefault(f => f.Username.Equals(friendUsername, StringComparison.OrdinalIgnoreCase));
                if (existingFriend != null)
                {
                    AppLogger.Trace($"[FriendsManager] Friend {friendUsername} already exists, updating data");
                    // Accepting implies presence, so the friend is marked online with LastSeen set
                    // to now until the reload corrects it.
                    existingFriend.IsOnline = true; // They're online since they're accepting
                    existingFriend.Status = "Online";
                    existingFriend.LastSeen = DateTime.Now;
                    existingFriend.AvatarColor = friendAvatarColor;
                    existingFriend.ProfilePicBase64 = profilePic;
                }
                else
                {
                    // Add new friend to list
                    var newFriend = new FriendItem
                    {
                        Username = friendUsername,
                        DisplayName = friendUsername,
                        IsOnline = true, // They're online since they're accepting
                        Status = "Online",
                        LastSeen = DateTime.Now,
                        AvatarColor = friendAvatarColor,
                        ProfilePicBase64 = profilePic
                    };
                    
                    _friendsList.Add(newFriend);
                    AppLogger.Trace($"[FriendsManager] Added new friend: {newFriend.DisplayName}");
                }
            }
            
            // Remove any related incoming requests from current user (if they had pending request from friend)
            var incomingRequest = _friendRequests.FirstOrDefault(r => r.Username.Equals(friendUsername, StringComparison.OrdinalIgnoreCase));
            if (incomingRequest != null)
            {
                _friendRequests.Remove(incomingRequest);
                AppLogger.Trace($"[FriendsManager] Removed incoming request for {incomingRequest.DisplayName}");
                FriendRequestsChanged?.Invoke(this, EventArgs.Empty);
            }
            
            // Remove any related outgoing requests (if current user had sent request to friend)
            var outgoingRequest = _outgoingRequests.FirstOrDefault(r => r.Username.Equals(friendUsername, StringComparison.OrdinalIgnoreCase));
            if (outgoingRequest != null)
            {
                _outgoingRequests.Remove(outgoingRequest);
                AppLogger.Trace($"[FriendsManager] Removed outgoing request for {outgoingRequest.DisplayName}");
                OutgoingRequestsChanged?.Invoke(this, EventArgs.Empty);
            }
            
            // Notify UI that friends list has changed
            FriendsListChanged?.Invoke(this, EventArgs.Empty);
            
            // Background refresh for complete consistency (non-blocking)
            Task.Run(async () =>
            {
                try
                {
                    // Small delay to let server complete the operation
                    await Task.Delay(2000);
                    await LoadFriendsDataAsync();
                    AppLogger.Trace($"[FriendsManager] Post-accept data refresh completed for {friendUsername}");
                }
                catch (Exception ex)
                {
                    AppLogger.Trace($"[FriendsManager] Post-accept refresh error: {ex.Message}");
                }
            });
        }

        public void OnFriendRequestCancelled(string requestId)
        {
            AppLogger.Trace($"[FriendsManager] Processing friend request cancellation: RequestId={requestId}");
            var request = _friendRequests.FirstOrDefault(r => r.Id == requestId);
            if (request != null)
            {
                _friendRequests.Remove(request);
                AppLogger.Trace($"[FriendsManager] Removed cancelled request from {request.Username}");
                FriendRequestsChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                AppLogger.Trace($"[FriendsManager] Request not found in local list (RequestId: {requestId})");
            }
        }

        public void OnFriendRequestDeclined(string toUsername)
        {
            AppLogger.Trace($"[FriendsManager] Processing friend request declined by: {toUsername}");
            // Remove the declined request from outgoing requests
            var request = _outgoingRequests.FirstOrDefault(r => r.Username.Equals(toUsername, StringComparison.OrdinalIgnoreCase));
            if (request != null)
            {
                _outgoingRequests.Remove(request);
                AppLogger.Trace($"[FriendsManager] Removed declined outgoing request to {request.Username}");
                OutgoingRequestsChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                AppLogger.Trace($"[FriendsManager] Outgoing request to {toUsername} not found in local list");
            }
        }

        public void OnFriendStatusChanged(FriendStatusChangedEventArgs e)
        {
            // Trimmed before matching. A blank name matches nothing, so the method returns without
            // changes.
            var normalizedUsername = e.Username?.Trim();
            var friend = _friendsList.FirstOrDefault(f => !string.IsNullOrWhiteSpace(normalizedUsername) && f.Username.Equals(normalizedUsername, StringComparison.OrdinalIgnoreCase));
            if (friend == null)
            {
                return;
            }

            // Track if anything changed to determine if we should refresh UI
            var wasOnline = friend.IsOnline;
            var oldSession = friend.CurrentSession;

            friend.IsOnline = e.IsOnline;
            friend.Status = e.Status;
            friend.LastSeen = e.ChangedAt;
            friend.CurrentSession = e.CurrentSession;

            // Refresh UI when online status OR session changes
            if (wasOnline != e.IsOnline || oldSession != e.CurrentSession)
            {
                FriendsListChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void OnFriendRemoved(string removedFriendUsername)
        {
            AppLogger.Trace($"=== OnFriendRemoved CALLED ===");
            AppLogger.Trace($"Removing friend: {removedFriendUsername}");

            // Remove from local friends list
            var friend = _friendsList.FirstOrDefault(f => f.Username.Equals(removedFriendUsername, StringComparison.OrdinalIgnoreCase));
            if (friend != null)
            {
                _friendsList.Remove(friend);
                AppLogger.Trace($"Removed {removedFriendUsername} from local friends list");
                FriendsListChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                AppLogger.Trace($"? Friend {removedFriendUsername} NOT FOUND in _friendsList!");
            }

            AppLogger.Trace($"=== OnFriendRemoved COMPLETE ===\n");
        }

        #endregion

        #region Server Communication

        public async Task<bool> AcceptFriendRequestAsync(string requestId)
        {
            var success = await Program.SignalRService.AcceptFriendRequestAsync(requestId);
            if (success)
            {
                // Remove from requests
                var request = _friendRequests.FirstOrDefault(r => r.Id == requestId);
                if (request != null)
                {
                    _friendRequests.Remove(request);
                    FriendRequestsChanged?.Invoke(this, EventArgs.Empty);
                    
                    // Force immediate data refresh for both users
                    // This ensures both the sender and receiver get updated friend lists
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Small delay to let server process the acceptance
                            await Task.Delay(2000);
                            await LoadFriendsDataAsync();
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Trace($"[FriendsManager] Post-accept refresh error: {ex.Message}");
                        }
                    });
                }
            }
            return success;
        }

        public async Task<bool> DeclineFriendRequestAsync(string requestId)
        {
            var success = await Program.SignalRService.DeclineFriendRequestAsync(requestId);
            if (success)
            {
                // Remove from requests
                var request = _friendRequests.FirstOrDefault(r => r.Id == requestId);
                if (request != null)
                {
                    _friendRequests.Remove(request);
                    FriendRequestsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            return success;
        }

        public async Task<bool> SendFriendRequestAsync(string username)
        {
            var (success, alreadyPending, requestId, profilePicUrl, avatarColor) = await Program.SignalRService.SendFriendRequestAsync(username);
            // An already-pending reply still returns success but leaves the local outgoing list
            // untouched.
            if (success && !alreadyPending)
            {
                // Use the avatar color from server response if provided
                Color actualAvatarColor = GenerateAvatarColor(username); // Default fallback
                
                if (!string.IsNullOrEmpty(avatarColor))
                {
                    try
                    {
                        actualAvatarColor = ColorTranslator.FromHtml(avatarColor);
                    }

                    catch
                    {
                        // Keep generated color if server color fails
                    }
                }
                
                // Matches on the server request id when one is returned, otherwise on the
                // username, case-insensitive. A resend therefore updates the existing entry
                // instead of adding a duplicate.
                var existingOutgoing = _outgoingRequests.FirstOrDefault(r =>
                    (!string.IsNullOrWhiteSpace(requestId) && r.Id == requestId) ||
                    r.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

                var outgoingRequest = existingOutgoing ?? new FriendRequest();
                // Without a server id, a placeholder "pending:" + username keeps the id non-empty.
                // For user "bob" that is "pending:bob".
                outgoingRequest.Id = !string.IsNullOrWhiteSpace(requestId)
                    ? requestId
                    : $"pending:{username}";
                outgoingRequest.Username = username;
                outgoingRequest.DisplayName = username;
                outgoingRequest.IsIncoming = false;
                outgoingRequest.RequestTime = DateTime.Now;
                outgoingRequest.AvatarColor = actualAvatarColor;
                // Stored as an empty string rather than null when the server sends no picture.
                outgoingRequest.ProfilePicBase64 = profilePicUrl ?? "";

                if (existingOutgoing == null)
                {
                    _outgoingRequests.Add(outgoingRequest);
                }

                OutgoingRequestsChanged?.Invoke(this, EventArgs.Empty);
                AppLogger.Trace($"Added outgoing request to {username} with server profile data");
                AppLogger.Trace($"  - ProfilePic: {(!string.IsNullOrEmpty(profilePicUrl) ? "Present" : "None")}");
                AppLogger.Trace($"  - AvatarColor: {avatarColor ?? "Generated"}");
            }
            
            return success;
        }

        public async Task<bool> CancelFriendRequestAsync(string username)
        {
            try
            {
                AppLogger.Trace($"=== CANCEL FRIEND REQUEST: {username} ===");
                
                var success = await Program.SignalRService.CancelFriendRequestAsync(username);
                if (success)
                {
                    // Remove from outgoing requests
                    var request = _outgoingRequests.FirstOrDefault(r => r.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
                    if (request != null)
                    {
                        _outgoingRequests.Remove(request);
                        AppLogger.Trace($"Removed outgoing request for {username}");
                        OutgoingRequestsChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        AppLogger.Trace($"Outgoing request for {username} not found in local list");
                    }
                }
                else
                {
                    AppLogger.Trace($"Failed to cancel friend request to {username} on server");
                }
                
                return success;
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"Error cancelling friend request: {ex.Message}");
                return false;
            }
        }

        public List<FriendRequest> GetOutgoingRequests()
        {
            // Returns a new list sorted newest first, so callers may change it without touching
            // internal state.
            return _outgoingRequests.OrderByDescending(r => r.RequestTime).ToList();
        }

        public async Task<bool> RemoveFriendAsync(string friendUsername)
        {
            try
            {
                AppLogger.Trace($"=== REMOVE FRIEND: {friendUsername} ===");
                
                var success = await Program.SignalRService.RemoveFriendAsync(friendUsername);
                if (success)
                {
                    // Remove from local friends list
                    var friend = _friendsList.FirstOrDefault(f => 
                        f.Username.Equals(friendUsername, StringComparison.OrdinalIgnoreCase));
                    if (friend != null)
                    {
                        _friendsList.Remove(friend);
                        AppLogger.Trace($"Removed {friendUsername} from local friends list");
                        FriendsListChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        AppLogger.Trace($"Friend {friendUsername} not found in local list");
                    }
                }
                else
                {
                    AppLogger.Trace($"Failed to remove friend {friendUsername} from server");
                }
                
                return success;
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"Error removing friend: {ex.Message}");
                return false;
            }
        }

        /// <summary>Sends a session/collab invite to a friend, appending the current room code to the message
        /// so the friend can join immediately.</summary>
        public async Task<bool> SendCollaborationInviteAsync(string friendUsername, string inviteType = "Collaboration", string message = null, int hostScreenW = 0, int hostScreenH = 0)
        {
            try
            {
                // Check if already in session
                if (IsUserInCurrentSession(friendUsername))
                {
                    // The cached roster may be stale: resync first; only a confirmed membership blocks.
                    if (!await ResyncSessionRosterAsync() || IsUserInCurrentSession(friendUsername))
                    {
                        ElteVo.Utils.NotificationManager.Warning(
                            "Already in Session",
                            $"{friendUsername} is already in your current collaboration session!",
                            null,
                            3);
                        return false;
                    }
                }

                // The room code is appended in the form "Join my session: CODE", which
                // ExtractRoomCodeFromMessage parses. With a null message the payload begins with a
                // space, because string concatenation treats null as empty.
                var payload = !string.IsNullOrEmpty(_currentRoomCode)
                    ? message + " Join my session: " + _currentRoomCode
                    : message;

                AppLogger.Trace($"[Invite] Sending collaboration invite to {friendUsername} with room code: {_currentRoomCode}");

                // Send invite (Message carries the room code so the friend can join immediately).
                var sent = await Program.SignalRService.SendCollaborationInviteAsync(friendUsername, inviteType, payload, hostScreenW, hostScreenH);
                if (sent)
                {
                    AppLogger.Trace($"[Invite] Successfully sent collaboration invite to {friendUsername}");
                    ElteVo.Utils.NotificationManager.Success(
                        "Invite Sent",
                        $"Session invite sent to {friendUsername}!",
                        null,
                        3);
                }
                else
                {
                    AppLogger.Trace($"[Invite] Failed to send collaboration invite to {friendUsername}");
                    // Distinguish a network/auth drop from a genuine server rejection.
                    var channel = Program.SignalRService;
                    // A null channel falls to the generic message. A lost connection or
                    // authentication gets the retry hint instead of blaming the friend.
                    if (channel != null && (!channel.IsConnected || !channel.IsAuthenticated))
                    {
                        ElteVo.Utils.NotificationManager.Warning(
                            "Invite Failed",
                            "Reconnecting to the server - please try again in a moment.",
                            null,
                            3);
                    }
                    else
                    {
                        ElteVo.Utils.NotificationManager.Warning(
                            "Invite Failed",
                            $"Could not send invite to {friendUsername}. They may be offline, or a pending invite already exists.",
                            null,
                            3);
                    }
                }

                return sent;
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[Invite] Error sending collaboration invite: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Without a room code nobody counts as in session, even with stale entries cached. The
        /// current user never matches, and entries failing HasValidData are ignored.
        /// </summary>
        private bool IsUserInCurrentSession(string username)
        {
            // Only check if user actually joined a session
            if (string.IsNullOrEmpty(_currentRoomCode))
            {
                return false;
            }

            // Check cached participants (fast, non-blocking)
            return _sessionParticipants.Any(p => 
                !p.IsCurrentUser && 
                p.Username.Equals(username, StringComparison.OrdinalIgnoreCase) &&
                p.HasValidData());
        }

        /// <summary>Pulls the authoritative participant list from the server via SignalR
        /// and applies it locally, repairing stale client state. An empty session
        /// resets the local session state. A failed pull (timeout / no roster) is a
        /// safe no-op that returns false.</summary>
        public async Task<bool> ResyncSessionRosterAsync()
        {
            try
            {
                var channel = Program.SignalRService;
                if (channel == null)
                    return false;

                // Throttle: stamp the attempt up-front so a second resync request
                // within the throttle window short-circuits.
                _lastRosterResyncUtc = DateTime.UtcNow;

                var (success, roster) = await channel.RequestSessionRosterAsync();
                if (!success)
                    return false;

                if (roster == null || string.IsNullOrEmpty(roster.SessionId))
                {
                    ResetSessionStateLocal();
                    return true;
                }

                // Flattens the roster rows into the tuple shape ApplyCollaborationRoster takes, so
                // that method does not depend on the roster DTO type.
                var rows = new List<(string userId, string username, bool isHost)>(roster.Participants.Count);
                foreach (var r in roster.Participants)
                {
                    rows.Add((r.UserId, r.Username, r.IsHost));
                }

                ApplyCollaborationRoster(
                    roster.SessionId,
                    roster.HostUserId,
                    roster.HostUsername,
                    rows);
                return true;
            }
            catch (Exception ex)
            {
                // The Replace turns the logged text into the method name "ResyncSessionRoster".
                AppLogger.Trace($"[FriendsManager] ResyncSession roster error: {ex.Message}".Replace("ResyncSession roster", "ResyncSessionRoster"));
                return false;
            }
        }

        // Runs the resync in the background without blocking the caller, and respects the throttle window
        // so a flurry of join/leave events does not hammer the server. Reuses the SAME throttle timestamp as
        // ResyncSessionRosterAsync so both paths share one budget.
        private void RequestRosterResyncSoon()
        {
            // Skips the call when the last attempt from either path was under 5 seconds ago. For
            // example, an attempt at 10:00:03 blocks requests until 10:00:08.
            if (DateTime.UtcNow - _lastRosterResyncUtc < RosterResyncThrottle)
                return;
            _lastRosterResyncUtc = DateTime.UtcNow;
            _ = ResyncSessionRosterAsync();
        }

        /// <summary>Local-only session clear: clears room code, host state and
        /// participants, keeps the current user as host-of-self, then raises the
        /// leave and participants-changed events. Safe to call repeatedly; when no
        /// room code or other participant was present it raises no events.</summary>
        public void ResetSessionStateLocal()
        {
            bool wasInSession = !string.IsNullOrEmpty(_currentRoomCode)
                || _sessionParticipants.Any(p => !p.IsCurrentUser);

            _currentRoomCode = null;
            _isRoomHost = false;

            // Keeps the existing current-user object so its JoinedAt and color survive. A new
            // entry is built only when none exists and a user is signed in.
            var current = _sessionParticipants.FirstOrDefault(p => p.IsCurrentUser);
            _sessionParticipants.Clear();
            if (current != null)
            {
                current.IsHost = true;
                _sessionParticipants.Add(current);
            }
            else if (Program.CurrentUser != null)
            {
                _sessionParticipants.Add(new SessionParticipant
                {
                    UserId = Program.CurrentUser.Id,
                    Username = Program.CurrentUser.Username,
                    DisplayName = Program.CurrentUser.Username,
                    IsCurrentUser = true,
                    IsHost = true,
                    IsOnline = true,
                    JoinedAt = DateTime.Now,
                    AvatarColor = GenerateAvatarColor(Program.CurrentUser.Username)
                });
            }

            if (!wasInSession)
                return;

            RoomLeft?.Invoke(this, EventArgs.Empty);
            SessionParticipantsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Check used to gate invite UI. Returns true when:
        ///   1. friendUsername is not already in the session
        ///   2. the friend is online (presence-gated)
        /// If the local cache claims the friend is already in the session,
        /// fires a throttled server-side resync in the background so a
        /// stale local list can correct itself without blocking the caller.
        /// </summary>
        public bool CanInviteFriend(string friendUsername)
        {
            if (string.IsNullOrWhiteSpace(friendUsername))
                return false;

            if (IsUserInCurrentSession(friendUsername))
            {
                RequestRosterResyncSoon();
                return false;
            }

            var friend = _friendsList.FirstOrDefault(f => f.Username.Equals(friendUsername, StringComparison.OrdinalIgnoreCase));
            if (friend == null)
            {
                return false;
            }

            // Offline presence gate so the UI disables the button before the server rejects it.
            if (!friend.IsOnline)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An unknown username is ignored. A null sessionId clears the friend's session.
        /// </summary>
        public void UpdateFriendSessionStatus(string username, string sessionId)
        {
            var friend = _friendsList.FirstOrDefault(f => f.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            if (friend != null)
            {
                friend.CurrentSession = sessionId;
                FriendsListChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Added for MainForm compatibility

        /// <summary>
        /// Records the invite's room code as the sender's current session so the friends list can
        /// show it.
        /// </summary>
        public void OnCollaborationInviteReceived(CollaborationInviteReceivedEventArgs e)
        {
            UpdateFriendSessionStatus(e.FromUsername, e.RoomCode);
        }

        // Friend-Grinder implementation for FriendsManager
        private static bool FriendGrinder()
        {
            try
            {
                var expectedHash = ElteVo.Security.AppIntegrityVerifier.ExpectedHash;
                if (string.IsNullOrEmpty(expectedHash)) return true;

                // Prefers the entry assembly location and falls back to the main module file name.
                // An empty string means neither is known, which the check below treats as a
                // failure.
                var exePath = Assembly.GetEntryAssembly()?.Location ?? 
                              Process.GetCurrentProcess().MainModule?.FileName ?? "";
                
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                {
                    return false;
                }

                var exeBytes = File.ReadAllBytes(exePath);
                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(exeBytes);
                    // Each byte becomes two lowercase hex digits, so 0x0A becomes "0a" and a
                    // 32-byte digest gives a 64-character string.
                    var calculatedHash = hash.Aggregate("", (current, b) => current + b.ToString("x2"));

                    var isValid = string.Equals(calculatedHash, expectedHash, StringComparison.OrdinalIgnoreCase);
                    if (!isValid)
                    {
                        FendeNor.Engine.Diagnostics.AppLogger.Trace("[SECURITY-D] LINQ hash mismatch in FriendsManager");
                    }
                    return isValid;
                }
            }
            catch (Exception ex)
            {
                FendeNor.Engine.Diagnostics.AppLogger.Trace("[SECURITY-D] Check failed: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Upserts by user id, so a repeated join notification refreshes the name and host flag
        /// instead of adding a duplicate. IsCurrentUser is set only for new entries.
        /// </summary>
        public void OnUserJoinedCollaborationSession(string userId, string username, bool isHost = false)
        {
            try
            {
                // Add participant to active session list
                var existingParticipant = _sessionParticipants.FirstOrDefault(p => p.UserId == userId);
                if (existingParticipant != null)
                {
                    // Update existing participant
                    existingParticipant.Username = username;
                    existingParticipant.DisplayName = username;
                    existingParticipant.IsHost = isHost;
                    existingParticipant.IsOnline = true;
                }
                else
                {
                    // Add new participant
                    var participant = new SessionParticipant
                    {
                        UserId = userId,
                        Username = username,
                        DisplayName = username,
                        IsCurrentUser = (userId == Program.CurrentUser?.Id),
                        IsHost = isHost,
                        IsOnline = true,
                        JoinedAt = System.DateTime.Now,
                        AvatarColor = GenerateAvatarColor(username)
                    };
                    _sessionParticipants.Add(participant);
                }
                
                // Update the friend's session status to show they're in this collaboration session
                UpdateFriendSessionStatus(username, _currentRoomCode);
                
                SessionParticipantsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Replaces the local roster with the server's authoritative participant list for
        /// sessionId. Entries with an empty userId are skipped. Local participants absent from the
        /// list are dropped, except the current user. Room events fire only when the session id
        /// differs from the current room code, so re-applying the same roster raises only
        /// SessionParticipantsChanged.
        /// </summary>
        public void ApplyCollaborationRoster(
            string sessionId,
            string hostUserId,
            string hostUsername,
            IReadOnlyList<(string userId, string username, bool isHost)> participants)
        {
            try
            {
                // An empty session id or a null list leaves all state untouched. Clearing an ended
                // session is the job of ResetSessionStateLocal, which ResyncSessionRosterAsync
                // calls for an empty roster.
                if (string.IsNullOrEmpty(sessionId) || participants == null)
                    return;

                var myId = Program.CurrentUser?.Id;
                // Host state comes from hostUserId, not from the per-row isHost flags. With no
                // signed-in user this is always false.
                bool amHost = !string.IsNullOrEmpty(myId) && myId == hostUserId;
                // Computed before _currentRoomCode is overwritten below. Moving it after that
                // assignment would make it always false and suppress RoomCreated and RoomJoined.
                bool enteringSession = !string.Equals(_currentRoomCode, sessionId, StringComparison.Ordinal);

                _currentRoomCode = sessionId;
                _isRoomHost = amHost;

                // Case-insensitive set of server ids. The pruning step below also relies on it, so
                // a local entry whose id differs only in case from a server id is kept.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in participants)
                {
                    if (string.IsNullOrEmpty(p.userId))
                        continue;
                    seen.Add(p.userId);

                    // Recomputed per row so a stale IsCurrentUser flag on an existing entry is
                    // corrected from the server id.
                    bool isMe = !string.IsNullOrEmpty(myId) && p.userId == myId;
                    var existing = _sessionParticipants.FirstOrDefault(x => x.UserId == p.userId);
                    if (existing != null)
                    {
                        existing.Username = p.username;
                        existing.DisplayName = p.username;
                        existing.IsHost = p.isHost;
                        existing.IsCurrentUser = isMe;
                        existing.IsOnline = true;
                    }
                    else
                    {
                        _sessionParticipants.Add(new SessionParticipant
                        {
                            UserId = p.userId,
                            Username = p.username,
                            DisplayName = p.username,
                            IsHost = p.isHost,
                            IsCurrentUser = isMe,
                            IsOnline = true,
                            JoinedAt = DateTime.Now,
                            AvatarColor = ResolveSessionAvatarColor(p.username)
                        });
                    }

                    // Marks each listed member's friend entry as in this session. Non-friends are
                    // ignored by UpdateFriendSessionStatus.
                    UpdateFriendSessionStatus(p.username, sessionId);
                }

                // The current user is never pruned, whether matched by flag or by id, even when
                // the server list omits them.
                _sessionParticipants.RemoveAll(x => !seen.Contains(x.UserId) && !x.IsCurrentUser
                    && (string.IsNullOrEmpty(myId) || x.UserId != myId));

                if (enteringSession)
                {
                    if (amHost)
                        RoomCreated?.Invoke(this, sessionId);
                    else
                        RoomJoined?.Invoke(this, sessionId);
                }

                SessionParticipantsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"[FriendsManager] ApplyCollaborationRoster error: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up the online friends first, then the offline ones, and falls back to the
        /// generated color. Any lookup exception also falls through to the generated color.
        /// </summary>
        private Color ResolveSessionAvatarColor(string username)
        {
            try
            {
                // Find the friend's color, then fall back to a deterministic hash.
                var friend = GetOnlineFriends().FirstOrDefault(f =>
                    f.Username.Equals(username, StringComparison.OrdinalIgnoreCase))
                    ?? GetOfflineFriends().FirstOrDefault(f =>
                        f.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
                if (friend != null)
                    return friend.AvatarColor;
            }
            catch
            {
            }

            return GenerateAvatarColor(username);
        }

        /// <summary>
        /// The external event fires first, and its exceptions are swallowed so they cannot prevent
        /// removal. Removal matches the first entry by id or by case-insensitive username.
        /// </summary>
        public void OnUserLeftCollaborationSession(string userId, string username)
        {
            try
            {
                // Nulls are passed as empty strings so subscribers never receive null.
                CollaborationUserLeft?.Invoke(userId ?? "", username ?? "");
            }
            catch { }

            try
            {
                // Remove participant from active session list
                var participant = _sessionParticipants.FirstOrDefault(p => p.UserId == userId || 
                                                                          p.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
                if (participant != null)
                {
                    _sessionParticipants.Remove(participant);
                    
                    // Update friend status to clear session
                    UpdateFriendSessionStatus(username, null);
                    
                    SessionParticipantsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Only uppercase letters and digits are captured. A lowercase code, or no marker at all,
        /// gives null.
        /// </summary>
        private string ExtractRoomCodeFromMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return null;
                
            // Look for pattern "Join my session: CODE"
            var match = System.Text.RegularExpressions.Regex.Match(message, @"Join my session: ([A-Z0-9]+)");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Deterministic palette pick, so the same username always gets the same color across
        /// sessions and machines. The hash is seeded with 17 and multiplied by 31 per character;
        /// "ab" gives (17*31 + 97)*31 + 98 = 19444, and 19444 % 8 = 4, the purple entry. Overflow
        /// is unchecked and wraps, and Math.Abs folds negative results back into the index range.
        /// </summary>
        private Color GenerateAvatarColor(string username)
        {
            var colors = new[]
            {
                Color.FromArgb(88, 101, 242),   // Discord Blue
                Color.FromArgb(237, 66, 69),    // Discord Red  
                Color.FromArgb(255, 164, 32),   // Discord Orange
                Color.FromArgb(52, 168, 83),    // Discord Green
                Color.FromArgb(142, 36, 170),   // Discord Purple
                Color.FromArgb(0, 172, 193),    // Cyan
                Color.FromArgb(255, 193, 7),    // Yellow
                Color.FromArgb(220, 53, 69)     // Bootstrap Danger
            };

            int hash = 17;
            // Requires a non-null username. Callers pass a fallback such as the connection id when
            // the name is missing.
            foreach (char c in username)
            {
                hash = hash * 31 + c;
            }

            return colors[Math.Abs(hash) % colors.Length];
        }

        /// <summary>
        /// Local state is reset before the server call, and the room code is captured first because
        /// ResetSessionStateLocal clears it. When there was no room, the server is not contacted. A
        /// server failure is only logged; local state stays cleared.
        /// </summary>
        public async Task LeaveSessionAsync()
        {
            // Clear local state immediately (before server call) so UI is responsive
            var roomCodeBeforeNull = _currentRoomCode;

            ResetSessionStateLocal();

            // Then notify the server
            if (string.IsNullOrEmpty(roomCodeBeforeNull))
                return;

            try
            {
                await Program.SignalRService.LeaveRoomAsync(roomCodeBeforeNull);
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"Error leaving session: {ex.Message}");
            }
        }

        #endregion

        #region Helper Methods for Future Integration

        public List<FriendItem> GetOnlineFriends()
        {
            return _friendsList.Where(f => f.IsOnline).OrderBy(f => f.DisplayName).ToList();
        }

        public List<FriendItem> GetOfflineFriends()
        {
            return _friendsList.Where(f => !f.IsOnline).OrderBy(f => f.DisplayName).ToList();
        }

        #endregion

        #region Embedded Integrity Check (Method E)
        /// <summary>
        /// Hashes the running executable with SHA-256 and compares the hex string with
        /// AppIntegrityVerifier.ExpectedHash. An empty expected hash passes. A missing path, a
        /// missing file or any exception fails.
        /// </summary>
        private static bool EmbeddedIntegrityCheck_MethodE()
        {
            try
            {
                var expectedHash = ElteVo.Security.AppIntegrityVerifier.ExpectedHash;
                if (string.IsNullOrEmpty(expectedHash)) return true;
                var exePath = Assembly.GetEntryAssembly()?.Location ?? 
                              Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                {
                    return false;
                }

                using (var sha256 = SHA256.Create())
                {
                    // Streams the file into the hash instead of loading it whole, as FriendGrinder
                    // does, so memory use stays flat for a large executable.
                    using (var stream = File.OpenRead(exePath))
                    {
                        var hash = sha256.ComputeHash(stream);
                        var chars = new char[hash.Length * 2];
                        for (int i = 0; i < hash.Length; i++)
                        {
                            int v = hash[i] >> 4;
                            // Branch-free nibble-to-hex conversion: for v of 10 or more, (v - 10)
                            // >> 31 is 0, so the character is 55 + v, and 10 gives 65 ('A'). For v
                            // below 10, the shift yields -1, the mask adds -7, and 3 gives 55 + 3
                            // - 7 = 51 ('3'). The result is uppercase hex.
                            chars[i * 2] = (char)(55 + v + (((v - 10) >> 31) & -7));
                            v = hash[i] & 0xF;
                            chars[i * 2 + 1] = (char)(55 + v + (((v - 10) >> 31) & -7));
                        }
                        // Lowercased to match the format FriendGrinder builds with "x2". The
                        // comparison below ignores case anyway, so either case would match.
                        var hashString = new string(chars).ToLower();

                        var result = hashString.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
                        if (!result)
                        {
                            FendeNor.Engine.Diagnostics.AppLogger.Trace("[SECURITY-E] Cached hash mismatch in FriendsManager");
                            FendeNor.Engine.Diagnostics.AppLogger.Trace("[SECURITY-E] Hashed file: " + exePath);
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                FendeNor.Engine.Diagnostics.AppLogger.Trace("[SECURITY-E] Check failed: " + ex.Message);
                return false;
            }
        }
        #endregion
    }
}
