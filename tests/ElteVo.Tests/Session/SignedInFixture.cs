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
    private const string Redirect = "http://127.0.0.1:1/callback";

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
    public async Task<(string Id, string Token)> TokenFor(string username)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var verifier = "v-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var auth = await http.PostAsync(Server.Url + "/oauth/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "eltevo-desktop", ["response_type"] = "code", ["redirect_uri"] = Redirect, ["state"] = "s",
            ["code_challenge"] = challenge, ["code_challenge_method"] = "S256", ["username"] = username,
        }));
        Assert.Equal(HttpStatusCode.Redirect, auth.StatusCode);
        var code = auth.Headers.Location!.ToString().Split("code=")[1].Split('&')[0];
        var tok = await http.PostAsync(Server.Url + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = Redirect,
            ["code_verifier"] = verifier, ["client_id"] = "eltevo-desktop",
        }));
        var body = JsonDocument.Parse(await tok.Content.ReadAsStringAsync()).RootElement;
        return (body.GetProperty("user").GetProperty("id").GetString()!, body.GetProperty("access_token").GetString()!);
    }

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
