using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace ElteVo.StandIn;

/// <summary>
/// The realtime hub at /hub. Every method except AuthenticateUserSecure needs a connection bound
/// by it; unbound calls get false / empty answers. Pushes go out after the store lock is released.
/// </summary>
[Authorize]
public sealed partial class BackendHub : Hub
{
    private readonly Store _s;
    public BackendHub(Store store) { _s = store; }

    /// <summary>The bound, not banned caller (call under the lock).</summary>
    private User? Me()
    {
        if (!_s.ConnUser.TryGetValue(Context.ConnectionId, out var uid)) return null;
        var u = _s.Users[uid];
        return u.BanReason == null ? u : null;
    }

    /// <summary>Runs f under the lock with the bound caller (or returns fallback), then sends the queued pushes.</summary>
    private async Task<T> Run<T>(T fallback, Func<User, Outbox, T> f)
    {
        var ob = new Outbox(_s);
        T result;
        lock (_s.Gate)
        {
            var me = Me();
            result = me == null ? fallback : f(me, ob);
        }
        await ob.SendAsync();
        return result;
    }

    private Task Run(Action<User, Outbox> f) => Run(0, (me, ob) => { f(me, ob); return 0; });

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var ob = new Outbox(_s);
        lock (_s.Gate) _s.UnbindLocked(Context.ConnectionId, ob);
        await ob.SendAsync();
        await base.OnDisconnectedAsync(exception);
    }

    public async Task<AuthResult> AuthenticateUserSecure(string userId, string username, string secret)
    {
        var ob = new Outbox(_s);
        AuthResult r;
        lock (_s.Gate)
        {
            var tokenUser = Context.UserIdentifier;
            if (tokenUser == null || tokenUser != userId || !_s.Users.TryGetValue(userId, out var u))
                r = new AuthResult(false, "The sign-in does not match this account.");
            else if (u.BanReason != null)
                r = new AuthResult(false, u.BanReason);
            else
            {
                _s.Bind(Context.ConnectionId, u, ob);
                r = new AuthResult(true, "");
            }
        }
        await ob.SendAsync();
        return r;
    }

    /// <summary>The licence stand-in: every key is refused.</summary>
    public AuthResult ActivateLicense(string key) => new(false, "This licence key is not valid.");

    public Task<bool> SubmitBugReport(string text, string log) => Run(false, (me, _) =>
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        _s.BugReports.Add((me.Id, text.Length > 10_000 ? text[..10_000] : text,
            log is { Length: > 2_000_000 } ? log[^2_000_000..] : log ?? "", DateTime.UtcNow));
        return true;
    });
}
