using FendeNor.Engine.Diagnostics;
using Microsoft.AspNetCore.SignalR.Client;

namespace ElteVo.Services;

/// <summary>
/// Server-side authorisation of one stream activation, over the hub.
/// Host: keeps the server's roster of users allowed to watch (GetStreamRoster), reloads it when the
/// server pushes StreamRosterChanged and every <see cref="RefreshInterval"/>, and raises
/// <see cref="RosterChanged"/> so transports of users no longer on it are dropped.
/// Both roles: the server's StreamAuthRevoked(sessionId, reason) push raises <see cref="Revoked"/>
/// once (reasons such as kicked_by_host, removed_from_session, session_ended). A host whose roster
/// cannot be reloaded <see cref="MaxRefreshFailures"/> times in a row is revoked with refresh_failed.
/// </summary>
public sealed class StreamAuthHandler : IDisposable
{
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);
    public const int MaxRefreshFailures = 3;

    private readonly HubConnection _hub;
    private readonly string _sessionId;
    private readonly string _userId;
    private readonly bool _isHost;
    private readonly List<IDisposable> _subscriptions = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private volatile HashSet<string> _roster = new(StringComparer.Ordinal);
    private Timer? _refreshTimer;
    private int _failures;
    private int _revoked;
    private bool _disposed;

    public StreamAuthHandler(HubConnection hubConnection, string sessionId, string userId, bool isHost)
    {
        _hub = hubConnection ?? throw new ArgumentNullException(nameof(hubConnection));
        _sessionId = sessionId ?? "";
        _userId = userId ?? "";
        _isHost = isHost;
    }

    /// <summary>The stream is no longer authorised; the argument is the server's reason.</summary>
    public event Action<string>? Revoked;

    /// <summary>Host: the roster of authorised viewers changed.</summary>
    public event Action? RosterChanged;

    /// <summary>Host: whether <paramref name="userId"/> is on the server's roster for this session.</summary>
    public bool IsAuthorized(string userId) => !string.IsNullOrEmpty(userId) && _roster.Contains(userId);

    /// <summary>Listens for the server's pushes; a host also loads the roster (throws when it cannot).</summary>
    public async Task InitializeAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Each handler is removed through its own subscription, so other services on the same
        // connection keep theirs.
        _subscriptions.Add(_hub.On<string, string>("StreamAuthRevoked", OnRevokedPush));
        if (!_isHost) return;

        _subscriptions.Add(_hub.On<string>("StreamRosterChanged", sid =>
        {
            if (string.Equals(sid, _sessionId, StringComparison.Ordinal)) _ = RefreshAsync();
        }));
        if (!await TryLoadRosterAsync().ConfigureAwait(false))
            throw new InvalidOperationException("The stream roster could not be loaded from the server.");
        _refreshTimer = new Timer(_ => _ = RefreshAsync(), null, RefreshInterval, RefreshInterval);
    }

    private void OnRevokedPush(string sessionId, string reason)
    {
        if (!string.Equals(sessionId, _sessionId, StringComparison.Ordinal)) return;
        Revoke(string.IsNullOrWhiteSpace(reason) ? "not_authorized" : reason);
    }

    private void Revoke(string reason)
    {
        if (_disposed || Interlocked.Exchange(ref _revoked, 1) != 0) return;
        AppLogger.Info("StreamAuth", $"Stream authorisation revoked for session {_sessionId}: {reason}.");
        try { _refreshTimer?.Dispose(); } catch { }
        try { Revoked?.Invoke(reason); }
        catch (Exception ex) { AppLogger.Trace("[StreamAuth] Revoked handler threw: " + ex.Message); }
    }

    /// <summary>Reloads the roster; repeated failures revoke with refresh_failed.</summary>
    private async Task RefreshAsync()
    {
        if (_disposed || Volatile.Read(ref _revoked) != 0) return;
        // Serialised rather than skipped, so a push arriving during a timer reload is not lost.
        try { await _refreshGate.WaitAsync().ConfigureAwait(false); }
        catch (ObjectDisposedException) { return; }
        try
        {
            if (await TryLoadRosterAsync().ConfigureAwait(false)) _failures = 0;
            else if (++_failures >= MaxRefreshFailures) Revoke("refresh_failed");
        }
        finally
        {
            try { _refreshGate.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Asks the server for the roster. An answer without this user is not a valid roster (the
    /// connection is not bound to a member yet, e.g. right after a hub reconnect) and counts as a failure.
    /// </summary>
    private async Task<bool> TryLoadRosterAsync()
    {
        try
        {
            var ids = await _hub.InvokeAsync<string[]>("GetStreamRoster", _sessionId).ConfigureAwait(false);
            if (ids == null || !ids.Contains(_userId, StringComparer.Ordinal)) return false;
            var next = new HashSet<string>(ids.Where(i => !string.IsNullOrEmpty(i)), StringComparer.Ordinal);
            var prev = _roster;
            _roster = next;
            if (!next.SetEquals(prev))
            {
                try { RosterChanged?.Invoke(); }
                catch (Exception ex) { AppLogger.Trace("[StreamAuth] RosterChanged handler threw: " + ex.Message); }
            }
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[StreamAuth] GetStreamRoster failed: {ex.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _refreshTimer?.Dispose(); } catch { }
        foreach (var s in _subscriptions) try { s.Dispose(); } catch { }
        _subscriptions.Clear();
        _refreshGate.Dispose();
    }
}
