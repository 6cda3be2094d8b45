using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using SignalRService = ElteVo.Services.SignalRService.SignalRService;

namespace ElteVo.Tests;

/// <summary>Sign-in through the backend stand-in's OAuth pages (PKCE code grant), as the browser would do it.</summary>
internal static class StandInSignIn
{
    public const string Redirect = "http://127.0.0.1:1/callback";

    /// <summary>The user's id and access token; a new name is a new user.</summary>
    public static async Task<(string Id, string Token)> TokenAsync(string baseUrl, string username)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var verifier = "v-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var auth = await http.PostAsync(baseUrl + "/oauth/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "eltevo-desktop", ["response_type"] = "code", ["redirect_uri"] = Redirect, ["state"] = "s",
            ["code_challenge"] = challenge, ["code_challenge_method"] = "S256", ["username"] = username,
        }));
        Assert.Equal(HttpStatusCode.Redirect, auth.StatusCode);
        var code = auth.Headers.Location!.ToString().Split("code=")[1].Split('&')[0];
        var tok = await http.PostAsync(baseUrl + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = Redirect,
            ["code_verifier"] = verifier, ["client_id"] = "eltevo-desktop",
        }));
        var body = JsonDocument.Parse(await tok.Content.ReadAsStringAsync()).RootElement;
        return (body.GetProperty("user").GetProperty("id").GetString()!, body.GetProperty("access_token").GetString()!);
    }

    /// <summary>Signs the app in as <paramref name="username"/> through its own client: Program.CurrentUser, then SignalRService connect and authenticate.</summary>
    public static async Task<string> SignInAppAsync(string baseUrl, string username)
    {
        var (id, token) = await TokenAsync(baseUrl, username);
        await SignalRService.Instance.DisconnectAsync();
        ElteVo.Program.CurrentUser = new ElteVo.CurrentUserData { Id = id, Username = username, Token = token };
        Assert.True(await SignalRService.Instance.ConnectAsync());
        Assert.True(await SignalRService.Instance.AuthenticateUserSecureAsync(id, username, ""));
        return id;
    }

    /// <summary>Another user on a plain hub connection of its own (the app's client is one per process).</summary>
    public static async Task<(HubConnection Hub, string Id, string Token)> RawHubAsync(string baseUrl, string username)
    {
        var (id, token) = await TokenAsync(baseUrl, username);
        var hub = new HubConnectionBuilder()
            .WithUrl(baseUrl + "/hub", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .Build();
        await hub.StartAsync();
        var auth = await hub.InvokeAsync<JsonElement>("AuthenticateUserSecure", id, username, "");
        Assert.True(auth.GetProperty("success").GetBoolean());
        return (hub, id, token);
    }
}
