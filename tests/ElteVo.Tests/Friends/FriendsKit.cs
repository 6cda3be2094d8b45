using System.Text.Json;
using ElteVo.Managers;
using ElteVo.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using SignalRService = ElteVo.Services.SignalRService.SignalRService;

namespace ElteVo.Tests.Friends;

/// <summary>
/// SignalRService is one per process (one signed-in user at a time): every test that signs in
/// through it shares this one stand-in server and runs one at a time.
/// </summary>
[CollectionDefinition("SignalRService")]
public sealed class SignalRServiceCollection : ICollectionFixture<SharedServer> { }

public sealed class SharedServer : IAsyncLifetime
{
    public RunningServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await StandInServer.StartAsync();
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", Server.Url);
    }

    public async Task DisposeAsync()
    {
        await SignalRService.Instance.DisconnectAsync();
        await Server.DisposeAsync();
    }
}

/// <summary>Sign-in helpers: the program's own client (SignalRService + FriendsManager + bridge) and raw second users.</summary>
internal static class FriendsKit
{

    /// <summary>A name no earlier test used on the shared server.</summary>
    public static string Name(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Signs the program in as <paramref name="username"/> the way the bootstrap does: CurrentUser,
    /// connect, authenticate, a FriendsManager with its bridge wired, then the friends snapshot.
    /// </summary>
    public static async Task<Client> SignInClientAsync(RunningServer srv, string username)
    {
        await StandInSignIn.SignInAppAsync(srv.Url, username);
        var fm = new FriendsManager();
        ElteVo.Program.FriendsManager = fm;
        var bridge = new FriendsRealtimeBridge(fm);
        bridge.Wire();
        await fm.LoadFriendsDataAsync();
        return new Client(username, fm, bridge);
    }

    /// <summary>Another user on a raw hub connection (the client is a singleton, so the other side is raw).</summary>
    public static async Task<HubConnection> SignInRawAsync(RunningServer srv, string username)
        => (await StandInSignIn.RawHubAsync(srv.Url, username)).Hub;

    /// <summary>Makes the client's user and a raw user friends (raw sends, client accepts through the manager).</summary>
    public static async Task BefriendAsync(Client me, HubConnection other)
    {
        var sent = await other.InvokeAsync<JsonElement>("SendFriendRequest", me.Username);
        var id = sent.GetProperty("requestId").GetString()!;
        await Until(() => me.Friends.FriendRequests.Any(r => r.Id == id));
        Assert.True(await me.Friends.AcceptFriendRequestAsync(id));
        await me.Friends.LoadFriendsDataAsync();
    }

    /// <summary>
    /// Polls without running UI jobs: for waits off the UI thread, and in the friends views, where a
    /// view left by an earlier test may still have jobs queued for a dispatcher thread that is gone.
    /// </summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(20);
        }
    }

    public sealed class Client : IAsyncDisposable
    {
        public string Username { get; }
        public FriendsManager Friends { get; }
        public FriendsRealtimeBridge Bridge { get; }

        public Client(string username, FriendsManager fm, FriendsRealtimeBridge bridge)
        {
            Username = username;
            Friends = fm;
            Bridge = bridge;
        }

        public async ValueTask DisposeAsync()
        {
            Bridge.Dispose();
            await SignalRService.Instance.DisconnectAsync();
            ElteVo.Program.FriendsManager = null;
            ElteVo.Program.CurrentUser = null;
        }
    }
}
