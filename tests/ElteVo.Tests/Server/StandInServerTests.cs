using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElteVo.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElteVo.Tests.Server;

public class StandInServerTests
{
    private const string Redirect = "http://127.0.0.1:1/callback";

    private static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static HttpClient Http() => new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>Username form post; returns the code from the redirect.</summary>
    private static async Task<string> AuthorizeAsync(HttpClient http, string baseUrl, string username, string verifier)
    {
        var resp = await http.PostAsync(baseUrl + "/oauth/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "eltevo-desktop", ["response_type"] = "code", ["redirect_uri"] = Redirect, ["state"] = "s1",
            ["code_challenge"] = Challenge(verifier), ["code_challenge_method"] = "S256", ["username"] = username,
        }));
        Assert.Equal(HttpStatusCode.Redirect, resp.StatusCode);
        var loc = resp.Headers.Location!.ToString();
        Assert.StartsWith(Redirect + "?code=", loc);
        Assert.EndsWith("&state=s1", loc);
        return loc.Split("code=")[1].Split('&')[0];
    }

    private static async Task<(HttpStatusCode Status, JsonElement Body)> TokenAsync(HttpClient http, string baseUrl, Dictionary<string, string> form)
    {
        var resp = await http.PostAsync(baseUrl + "/oauth/token", new FormUrlEncodedContent(form));
        return (resp.StatusCode, JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    private static Dictionary<string, string> CodeGrant(string code, string verifier) => new()
    {
        ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = Redirect,
        ["code_verifier"] = verifier, ["client_id"] = "eltevo-desktop",
    };

    /// <summary>Signs in, connects the hub and binds the connection like the client does.</summary>
    [Fact]
    public async Task Sign_in_checks_pkce_and_rotates_refresh_tokens()
    {
        await using var srv = await StandInServer.StartAsync();
        using var http = Http();
        const string verifier = "correct-verifier-0123456789-0123456789-abcdef";

        var code = await AuthorizeAsync(http, srv.Url, "alice", verifier);
        var (bad, badBody) = await TokenAsync(http, srv.Url, CodeGrant(code, "wrong-verifier-0123456789-0123456789-abcdef"));
        Assert.Equal(HttpStatusCode.BadRequest, bad);
        Assert.Equal("invalid_grant", badBody.GetProperty("error").GetString());

        // The code was spent by the failed attempt; a fresh one with the right verifier works.
        code = await AuthorizeAsync(http, srv.Url, "alice", verifier);
        var (ok, tokens) = await TokenAsync(http, srv.Url, CodeGrant(code, verifier));
        Assert.Equal(HttpStatusCode.OK, ok);
        Assert.Equal("alice", tokens.GetProperty("user").GetProperty("username").GetString());
        var refresh = tokens.GetProperty("refresh_token").GetString()!;

        var (r1, refreshed) = await TokenAsync(http, srv.Url, new() { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh });
        Assert.Equal(HttpStatusCode.OK, r1);
        Assert.Equal(tokens.GetProperty("user").GetProperty("id").GetString(), refreshed.GetProperty("user").GetProperty("id").GetString());
        var (r2, _) = await TokenAsync(http, srv.Url, new() { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh });
        Assert.Equal(HttpStatusCode.BadRequest, r2);
    }

    [Fact]
    public async Task Licence_activation_is_always_refused()
    {
        await using var srv = await StandInServer.StartAsync();
        var (hub, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        await using var _h = hub;

        var r = await hub.InvokeAsync<JsonElement>("ActivateLicense", "AAAA-BBBB-CCCC-DDDD");

        Assert.False(r.GetProperty("success").GetBoolean());
        Assert.False(string.IsNullOrEmpty(r.GetProperty("message").GetString()));
        var data = await hub.InvokeAsync<JsonElement>("GetUserData", "");
        Assert.Equal(0, data.GetProperty("subscriptionTier").GetInt32());
    }

    [Fact]
    public async Task Stream_capability_is_clamped_for_free_and_passes_through_for_pro()
    {
        await using var srv = await StandInServer.StartAsync();
        var (hub, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "carol");
        await using var _h = hub;
        var sid = await hub.InvokeAsync<string>("CreateSoloSession");

        var free = await hub.InvokeAsync<JsonElement>("IssueStreamCapability", sid, 2, 3);
        Assert.False(string.IsNullOrEmpty(free.GetProperty("token").GetString()));
        Assert.Equal(0, free.GetProperty("quality").GetInt32());
        Assert.Equal(0, free.GetProperty("fps").GetInt32());
        Assert.False(free.GetProperty("isPro").GetBoolean());

        srv.Store.SetPro("carol", true);
        var pro = await hub.InvokeAsync<JsonElement>("IssueStreamCapability", sid, 2, 3);
        Assert.Equal(2, pro.GetProperty("quality").GetInt32());
        Assert.Equal(3, pro.GetProperty("fps").GetInt32());
        Assert.True(pro.GetProperty("isPro").GetBoolean());
    }

    [Fact]
    public async Task Stream_capability_is_refused_outside_the_session()
    {
        await using var srv = await StandInServer.StartAsync();
        var (host, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "dave");
        var (other, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "erin");
        await using var _h = host;
        await using var _o = other;
        var sid = await host.InvokeAsync<string>("CreateSoloSession");

        var r = await other.InvokeAsync<JsonElement>("IssueStreamCapability", sid, 0, 0);

        Assert.Equal("", r.GetProperty("token").GetString());
        Assert.Empty(await other.InvokeAsync<string[]>("GetStreamRoster", sid));
    }

    [Fact]
    public async Task Ban_pushes_to_the_client_and_refuses_authentication_with_the_reason()
    {
        await using var srv = await StandInServer.StartAsync();
        var (hub, userId, token) = await StandInSignIn.RawHubAsync(srv.Url, "frank");
        await using var _h = hub;
        var banned = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<string>("AccountBanned", reason => banned.TrySetResult(reason));

        await srv.Store.Ban("frank", "Cheating in Beat Roulette");

        Assert.Equal("Cheating in Beat Roulette", await banned.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(await hub.InvokeAsync<bool>("SetUserStatus", 2));

        // A reconnect (new connection, same token) is refused with the reason the client shows.
        await using var again = new HubConnectionBuilder()
            .WithUrl(srv.Url + "/hub", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token)).Build();
        await again.StartAsync();
        var auth = await again.InvokeAsync<JsonElement>("AuthenticateUserSecure", userId, "frank", "");
        Assert.False(auth.GetProperty("success").GetBoolean());
        Assert.Equal("Cheating in Beat Roulette", auth.GetProperty("message").GetString());

        using var http = Http();
        var resp = await http.PostAsync(srv.Url + "/oauth/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "eltevo-desktop", ["response_type"] = "code", ["redirect_uri"] = Redirect, ["state"] = "s2",
            ["code_challenge"] = Challenge("x-verifier-0123456789-0123456789-0123456789"), ["code_challenge_method"] = "S256", ["username"] = "frank",
        }));
        var location = Uri.UnescapeDataString(resp.Headers.Location!.OriginalString);
        Assert.Contains("error=access_denied", location);
        Assert.Contains("error_description=Cheating in Beat Roulette", location);
    }

    private static TaskCompletionSource<string> NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task Linkup_match_then_both_accepting_tells_both_and_brings_them_into_the_host_sides_session()
    {
        await using var srv = await StandInServer.StartAsync();
        var (a, aId, _) = await StandInSignIn.RawHubAsync(srv.Url, "gina");
        var (b, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "hugo");
        await using var _a = a;
        await using var _b = b;
        var matched = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var aAccepted = new[] { NewSignal(), NewSignal() };
        var bAccepted = NewSignal();
        var aCount = 0;
        b.On<JsonElement>("LinkupMatched", m => matched.TrySetResult(m));
        a.On<string>("LinkupPartnerAccepted", id => aAccepted[Math.Min(Interlocked.Increment(ref aCount), 2) - 1].TrySetResult(id));
        b.On<string>("LinkupPartnerAccepted", id => bAccepted.TrySetResult(id));
        var aJoined = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var bJoined = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        a.On<JsonElement>("CollaborationSessionJoined", r => aJoined.TrySetResult(r));
        b.On<JsonElement>("CollaborationSessionJoined", r => bJoined.TrySetResult(r));

        await a.InvokeAsync("JoinLinkupQueue", "Trap", "beat", "DE", "host");
        await b.InvokeAsync("JoinLinkupQueue", "trap", "beat", "FR", "viewer");
        var m = await matched.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(aId, m.GetProperty("partnerUserId").GetString());
        Assert.Equal("gina", m.GetProperty("partnerUsername").GetString());
        var matchId = m.GetProperty("matchId").GetString()!;

        await b.InvokeAsync("RespondLinkup", matchId, true);
        Assert.Equal(matchId, await aAccepted[0].Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await a.InvokeAsync("RespondLinkup", matchId, true);
        Assert.Equal(matchId, await bAccepted.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // The second to accept is told as well, so its client also reaches "Both in, connecting…".
        Assert.Equal(matchId, await aAccepted[1].Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // Gina chose host, so she hosts although Hugo accepted first; both get the roster of her session.
        foreach (var roster in await Task.WhenAll(aJoined.Task, bJoined.Task).WaitAsync(TimeSpan.FromSeconds(5)))
        {
            Assert.Equal("gina", roster.GetProperty("hostUsername").GetString());
            Assert.Equal(new[] { "gina", "hugo" }, roster.GetProperty("participants").EnumerateArray().Select(p => p.GetProperty("username").GetString()));
        }
    }
}
