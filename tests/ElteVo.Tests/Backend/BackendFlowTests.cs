using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElteVo.Services.SignalRService;
using ElteVo.StandIn;
using ElteVo.UI.Services;
using FenveMex;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElteVo.Tests.Backend;

/// <summary>One stand-in for the class, which signs the SignalRService singleton in and out.</summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public RunningServer Srv { get; private set; } = null!;
    private string? _url;
    private Func<string, bool> _browser = null!;

    public async Task InitializeAsync()
    {
        _url = Environment.GetEnvironmentVariable("ELTEVO_SERVER_URL");
        _browser = OAuthClient.OpenBrowser;
        Srv = await StandInServer.StartAsync();
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", Srv.Url);
    }

    public async Task DisposeAsync()
    {
        await SignalRService.Instance.DisconnectAsync();
        await Srv.DisposeAsync();
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", _url);
        OAuthClient.OpenBrowser = _browser;
        Program.CurrentUser = null;
    }
}

/// <summary>
/// The program's backend paths end to end: OAuthClient's browser sign-in and resume, then the real
/// SignalRService against the stand-in, with a raw hub connection as the second user.
/// </summary>
public class BackendFlowTests : IClassFixture<BackendFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly RunningServer _srv;
    private static SignalRService Svc => SignalRService.Instance;

    public BackendFlowTests(BackendFixture f) => _srv = f.Srv;

    // ---- helpers ----

    private static HttpClient NoRedirect() => new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>Plays the browser: posts the username form the sign-in page shows, then follows the redirect.</summary>
    private static bool Browser(string url, string username)
    {
        _ = Task.Run(async () =>
        {
            using var http = NoRedirect();
            var uri = new Uri(url);
            var form = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var fields = form.AllKeys.ToDictionary(k => k!, k => form[k]!);
            fields["username"] = username;
            var resp = await http.PostAsync(uri.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(fields));
            await http.GetAsync(resp.Headers.Location!);
        });
        return true;
    }

    /// <summary>Sign-in as the shell does it: OAuth in the browser, then connect and authenticate the hub.</summary>
    private static async Task<OAuthClient.OAuthResult> SignInAsync(string username)
    {
        OAuthClient.OpenBrowser = url => Browser(url, username);
        var r = await OAuthClient.LoginInteractiveAsync();
        Assert.True(r != null, OAuthClient.LastError);
        await Svc.DisconnectAsync();
        Program.CurrentUser = new CurrentUserData { Id = r!.Id, Username = r.Username, Email = r.Email, Token = r.AccessToken };
        Assert.True(await Svc.ConnectAsync());
        Assert.True(await Svc.AuthenticateUserSecureAsync(r.Id, r.Username, ""), Svc.LastAuthMessage);
        return r;
    }

    /// <summary>A second user on a raw hub connection (the service is a singleton).</summary>
    private async Task<(HubConnection Hub, string Id)> RawUserAsync(string username)
    {
        var (id, token) = await StandInSignIn.TokenAsync(_srv.Url, username);
        var hub = new HubConnectionBuilder().WithUrl(_srv.Url + "/hub", o => o.AccessTokenProvider = () => Task.FromResult(token)).Build();
        await hub.StartAsync();
        var ok = await hub.InvokeAsync<JsonElement>("AuthenticateUserSecure", id, username, "");
        Assert.True(ok.GetProperty("success").GetBoolean());
        return (hub, id);
    }

    private static TaskCompletionSource<T> Tcs<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    // ---- tests ----

    [Fact]
    public async Task Browser_sign_in_then_resume_without_a_browser()
    {
        var r = await SignInAsync("shell_ann");
        Assert.True(Svc.IsAuthenticated);
        var me = await Svc.GetUserDataAsync(r.Id);
        Assert.Equal("shell_ann", me!.Username);
        Assert.Equal(0, me.SubscriptionTier);

        // A second start: the stored refresh token signs in, and no browser may be opened.
        OAuthClient.OpenBrowser = _ => throw new InvalidOperationException("browser opened on resume");
        Assert.True(OAuthClient.HasStoredSession());
        var resumed = await OAuthClient.TryRefreshLoginAsync();
        Assert.Equal(r.Id, resumed!.Id);
        Assert.NotEqual(r.AccessToken, resumed.AccessToken);
    }

    [Fact]
    public async Task Friend_request_accepted_then_chat_relayed_and_echoed()
    {
        await SignInAsync("shell_host1");
        var (bob, bobId) = await RawUserAsync("shell_bob1");
        await using var _ = bob;

        var requestSeen = Tcs<string>();
        bob.On<JsonElement>("FriendRequestReceived", d => requestSeen.TrySetResult(d.GetProperty("id").GetString()!));
        var accepted = Tcs<FriendAcceptedData>();
        EventHandler<FriendRequestAcceptedEventArgs> onAccepted = (_, e) => accepted.TrySetResult(e.AcceptedData);
        Svc.FriendRequestAccepted += onAccepted;
        var chats = new List<ChatMessageData>();
        var twoChats = Tcs<bool>();
        EventHandler<ChatMessageReceivedEventArgs> onChat = (_, e) => { lock (chats) { chats.Add(e.Message); if (chats.Count == 2) twoChats.TrySetResult(true); } };
        Svc.ChatMessageReceived += onChat;
        try
        {
            var sent = await Svc.SendFriendRequestAsync("shell_bob1");
            Assert.True(sent.success);
            Assert.True(await bob.InvokeAsync<bool>("AcceptFriendRequest", await requestSeen.Task.WaitAsync(Wait)));
            Assert.Equal(bobId, (await accepted.Task.WaitAsync(Wait)).FriendId);

            var bobGot = Tcs<string>();
            bob.On<JsonElement>("ChatMessageReceived", d => bobGot.TrySetResult(d.GetProperty("body").GetString()!));
            Assert.True(await Svc.SendChatMessageAsync("shell_bob1", "hello bob", "m1"));
            Assert.Equal("hello bob", await bobGot.Task.WaitAsync(Wait));
            Assert.True(await bob.InvokeAsync<bool>("SendChatMessage", "shell_host1", "hi host", "m2"));

            // The sender's own copy (echo) and the reply both arrive through the service.
            await twoChats.Task.WaitAsync(Wait);
            Assert.Contains(chats, c => c.MessageId == "m1" && c.FromUsername == "shell_host1");
            Assert.Contains(chats, c => c.MessageId == "m2" && c.Body == "hi host");
        }
        finally
        {
            Svc.FriendRequestAccepted -= onAccepted;
            Svc.ChatMessageReceived -= onChat;
        }
    }

    [Fact]
    public async Task Invite_accepted_joins_one_session_and_capability_follows_the_rules()
    {
        var host = await SignInAsync("shell_host2");
        var (guest, guestId) = await RawUserAsync("shell_guest2");
        var (outsider, _) = await RawUserAsync("shell_out2");
        await using var g = guest;
        await using var o = outsider;

        var invite = Tcs<JsonElement>();
        guest.On<JsonElement>("CollaborationInviteReceived", d => invite.TrySetResult(d));
        var accepted = Tcs<CollaborationInviteAcceptedData>();
        EventHandler<CollaborationInviteAcceptedEventArgs> onAccepted = (_, e) => accepted.TrySetResult(e.AcceptedData);
        Svc.CollaborationInviteAccepted += onAccepted;
        try
        {
            Assert.True(await Svc.SendCollaborationInviteAsync("shell_guest2"));
            var inv = await invite.Task.WaitAsync(Wait);
            var sessionId = inv.GetProperty("sessionId").GetString()!;
            Assert.True(await guest.InvokeAsync<bool>("AcceptCollaborationInvite", inv.GetProperty("id").GetString(), sessionId));
            Assert.Equal(guestId, (await accepted.Task.WaitAsync(Wait)).AcceptedByUserId);

            var (ok, roster) = await Svc.RequestSessionRosterAsync();
            Assert.True(ok);
            Assert.Equal(sessionId, roster!.SessionId);
            Assert.Equal(new[] { host.Id, guestId }.OrderBy(x => x), roster.Participants.Select(p => p.UserId).OrderBy(x => x));

            // Free host asks for the top preset: the server clamps to Low / lowest fps.
            var free = await Svc.IssueStreamCapabilityAsync(sessionId, 2, 3);
            Assert.NotEqual("", free.token);
            Assert.Equal((0, 0, false), (free.quality, free.fps, free.isPro));
            // A non-member gets no token for this session.
            var refused = await outsider.InvokeAsync<JsonElement>("IssueStreamCapability", sessionId, 0, 0);
            Assert.Equal("", refused.GetProperty("token").GetString());
            // Only the server makes a user Pro.
            _srv.Store.SetPro("shell_host2", true);
            var pro = await Svc.IssueStreamCapabilityAsync(sessionId, 2, 3);
            Assert.Equal((2, 3, true), (pro.quality, pro.fps, pro.isPro));
        }
        finally
        {
            Svc.CollaborationInviteAccepted -= onAccepted;
        }
    }

    [Fact]
    public async Task Lobby_created_joined_and_started_with_two_players()
    {
        await SignInAsync("shell_host3");
        var (p2, _) = await RawUserAsync("shell_p3");
        await using var _p = p2;

        var started = Tcs<GameLobbyStartedInfo>();
        Action<GameLobbyStartedInfo> onStarted = s => started.TrySetResult(s);
        Svc.GameLobbyStarted += onStarted;
        try
        {
            var created = await Svc.CreateGameLobbyAsync("roulette", "Test room", 4, 5, "kick,snare", false, true, false, true);
            Assert.True(created!.Success);
            var lobbyId = created.Lobby!.Id;
            Assert.False(await Svc.StartGameLobbyAsync(lobbyId));   // alone: needs two players

            var joined = await p2.InvokeAsync<JsonElement>("JoinGameLobby", lobbyId);
            Assert.True(joined.GetProperty("success").GetBoolean());
            Assert.True(await Svc.StartGameLobbyAsync(lobbyId));
            var info = await started.Task.WaitAsync(Wait);
            Assert.Equal(new[] { "shell_host3", "shell_p3" }, info.Players.OrderBy(x => x));
        }
        finally
        {
            Svc.GameLobbyStarted -= onStarted;
        }
    }

    [Fact]
    public async Task Licence_is_refused_and_a_ban_ends_the_session_and_blocks_sign_in()
    {
        var r = await SignInAsync("shell_dan");
        var (ok, message) = await Svc.ActivateLicenseAsync("ALPHA-TESTER-KEY");
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(message));
        Assert.Equal(0, (await Svc.GetUserDataAsync(r.Id))!.SubscriptionTier);

        // A ban pushed mid-session reaches the shell's handler with the reason.
        var banned = Tcs<string?>();
        ClientBanDetector.Start();
        ClientBanDetector.BanUiHandler = reason => banned.TrySetResult(reason);
        try
        {
            await _srv.Store.Ban("shell_dan", "Spamming the lobby");
            Assert.Equal("Spamming the lobby", await banned.Task.WaitAsync(Wait));
        }
        finally { ClientBanDetector.BanUiHandler = null; }

        // The hub refuses the old token's user, and a fresh browser sign-in shows the reason.
        Assert.True(await Svc.ConnectAsync());
        Assert.False(await Svc.AuthenticateUserSecureAsync(r.Id, r.Username, ""));
        Assert.Equal("Spamming the lobby", Svc.LastAuthMessage);
        OAuthClient.OpenBrowser = url => Browser(url, "shell_dan");
        Assert.Null(await OAuthClient.LoginInteractiveAsync());
        Assert.Equal("Spamming the lobby", OAuthClient.LastError);
        await Svc.DisconnectAsync();
    }
}
