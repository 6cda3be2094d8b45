using ElteVo.Services.SignalRService;
using ElteVo.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElteVo.Tests.Session;

/// <summary>
/// Tests that use the app-wide <see cref="SignalRService.Instance"/> or <c>Program.CurrentUser</c>.
/// SignalRService is one per process (one signed-in user at a time), so these tests share one
/// stand-in server and run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class SignedInCollection : ICollectionFixture<SignedInFixture>
{
    public const string Name = "Signed-in client";
}

public sealed class SignedInFixture : IAsyncLifetime
{

    public RunningServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await StandInServer.StartAsync();
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", Server.Url);
    }

    public async Task DisposeAsync()
    {
        try { await SignalRService.Instance.DisconnectAsync(); } catch { }
        await Server.DisposeAsync();
    }

    /// <summary>Signs <paramref name="username"/> in through the app's own client (Program.CurrentUser + SignalRService).</summary>
    public Task<string> SignInAppAsync(string username) => StandInSignIn.SignInAppAsync(Server.Url, username);

    /// <summary>Another user on a plain hub connection of its own.</summary>
    public async Task<(HubConnection Hub, string Id)> OtherUserAsync(string username)
    {
        var (hub, id, _) = await StandInSignIn.RawHubAsync(Server.Url, username);
        return (hub, id);
    }
}
