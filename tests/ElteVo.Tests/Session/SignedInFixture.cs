using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElteVo.Services.SignalRService;
using ElteVo.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElteVo.Tests.Session;

/// <summary>
/// Tests that use the app-wide <see cref="SignalRService.Instance"/> or <c>Program.CurrentUser</c>.
/// SignalRService keeps one hub connection whose URL is fixed when it is first built, so these
/// tests share one stand-in server and run one at a time.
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

    /// <summary>OAuth sign-in against the stand-in: (user id, access token).</summary>
    public Task<(string Id, string Token)> TokenFor(string username)
        => StandInSignIn.TokenAsync(Server.Url, username);

    /// <summary>Signs <paramref name="username"/> in through the app's own client (Program.CurrentUser + SignalRService).</summary>
    public async Task<string> SignInAppAsync(string username)
    {
        var (id, token) = await TokenFor(username);
        await SignalRService.Instance.DisconnectAsync();
        ElteVo.Program.CurrentUser = new ElteVo.CurrentUserData { Id = id, Username = username, Token = token };
        Assert.True(await SignalRService.Instance.ConnectAsync());
        Assert.True(await SignalRService.Instance.AuthenticateUserSecureAsync(id, username, ""));
        return id;
    }

    /// <summary>Another user on a plain hub connection of its own.</summary>
    public async Task<(HubConnection Hub, string Id)> OtherUserAsync(string username)
    {
        var (id, token) = await TokenFor(username);
        var hub = new HubConnectionBuilder()
            .WithUrl(Server.Url + "/hub", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .Build();
        await hub.StartAsync();
        var r = await hub.InvokeAsync<JsonElement>("AuthenticateUserSecure", id, username, "");
        Assert.True(r.GetProperty("success").GetBoolean());
        return (hub, id);
    }
}
