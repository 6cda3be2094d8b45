using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace ElteVo.StandIn;

public sealed record AuthCode(string UserId, string ClientId, string RedirectUri, string Challenge, DateTime Expires);

public sealed partial class Store
{
    public readonly Dictionary<string, AuthCode> Codes = new();
    public readonly Dictionary<string, (string UserId, DateTime Expires)> AccessTokens = new();
    public readonly Dictionary<string, string> RefreshTokens = new();   // token -> user id
    public const int AccessTokenSeconds = 3600;

    /// <summary>Resolves a bearer token to its user; null when unknown or expired.</summary>
    public User? UserForToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Gate)
            return AccessTokens.TryGetValue(token, out var t) && t.Expires >= DateTime.UtcNow ? Users[t.UserId] : null;
    }
}

/// <summary>Bearer authentication against the store's access tokens (header, or ?access_token= for the hub).</summary>
public sealed class StoreTokenHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public new const string Scheme = "StandInBearer";
    private readonly Store _store;

    public StoreTokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> o, ILoggerFactory l, UrlEncoder e, Store store)
        : base(o, l, e) { _store = store; }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? token = null;
        var h = Request.Headers.Authorization.ToString();
        if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = h[7..].Trim();
        else if (Request.Path.StartsWithSegments("/hub")) token = Request.Query["access_token"];
        if (string.IsNullOrEmpty(token)) return Task.FromResult(AuthenticateResult.NoResult());
        var u = _store.UserForToken(token);
        if (u == null) return Task.FromResult(AuthenticateResult.Fail("invalid token"));
        // A banned user may still open the hub, where AuthenticateUserSecure answers with the ban reason
        // and every other method refuses; REST routes refuse outright.
        if (u.BanReason != null && !Request.Path.StartsWithSegments("/hub")) return Task.FromResult(AuthenticateResult.Fail(u.BanReason));
        var id = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, u.Id), new Claim(ClaimTypes.Name, u.Username) }, Scheme);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(id), Scheme)));
    }
}

/// <summary>Sign-in stand-in: authorization code + PKCE (S256) + refresh tokens. Asks only a username; no password.</summary>
public static partial class OAuthRoutes
{
    public const string ClientId = "eltevo-desktop";

    [GeneratedRegex("^[A-Za-z0-9_.-]{2,24}$")]
    private static partial Regex NameRx();

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/oauth/authorize", (HttpRequest r) =>
            Results.Content(Page(r.Query["client_id"], r.Query["redirect_uri"], r.Query["state"], r.Query["code_challenge"],
                r.Query["code_challenge_method"], r.Query["response_type"], null), "text/html; charset=utf-8"));

        app.MapPost("/oauth/authorize", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            string clientId = f["client_id"].ToString(), redirect = f["redirect_uri"].ToString(), state = f["state"].ToString(),
                challenge = f["code_challenge"].ToString(), method = f["code_challenge_method"].ToString(),
                responseType = f["response_type"].ToString(), username = f["username"].ToString().Trim();
            if (clientId != ClientId || responseType != "code" || string.IsNullOrEmpty(redirect) || method != "S256"
                || string.IsNullOrEmpty(challenge) || !Uri.TryCreate(redirect, UriKind.Absolute, out _))
                return Results.BadRequest("invalid_request");
            if (!NameRx().IsMatch(username))
                return Results.Content(Page(clientId, redirect, state, challenge, method, responseType,
                    "Use 2-24 letters, digits, '_', '.' or '-'."), "text/html; charset=utf-8");
            string location;
            lock (store.Gate)
            {
                var u = store.GetOrCreateUser(username);
                if (u.BanReason != null)
                    location = Append(redirect, $"error=access_denied&error_description={Uri.EscapeDataString(u.BanReason)}&state={Uri.EscapeDataString(state ?? "")}");
                else
                {
                    var code = Store.NewId(24);
                    store.Codes[code] = new AuthCode(u.Id, clientId, redirect, challenge, DateTime.UtcNow.AddMinutes(5));
                    location = Append(redirect, $"code={code}&state={Uri.EscapeDataString(state ?? "")}");
                }
            }
            return Results.Redirect(location);
        });

        app.MapPost("/oauth/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            var grant = f["grant_type"].ToString();
            lock (store.Gate)
            {
                User u;
                if (grant == "authorization_code")
                {
                    var code = f["code"].ToString();
                    if (!store.Codes.Remove(code, out var c) || c.Expires < DateTime.UtcNow)
                        return Err("invalid_grant", "Unknown or expired code.");
                    if (c.RedirectUri != f["redirect_uri"].ToString() || c.ClientId != f["client_id"].ToString())
                        return Err("invalid_grant", "redirect_uri or client_id does not match.");
                    var verifier = f["code_verifier"].ToString();
                    var hash = Store.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
                    if (string.IsNullOrEmpty(verifier) || hash != c.Challenge)
                        return Err("invalid_grant", "PKCE verification failed.");
                    u = store.Users[c.UserId];
                }
                else if (grant == "refresh_token")
                {
                    if (!store.RefreshTokens.Remove(f["refresh_token"].ToString(), out var uid))
                        return Err("invalid_grant", "Unknown refresh token.");
                    u = store.Users[uid];
                }
                else return Err("unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");

                if (u.BanReason != null) return Err("access_denied", u.BanReason);
                if (!string.IsNullOrEmpty(f["hwid"])) u.Hwid = f["hwid"].ToString();
                var access = Store.NewId(32);
                var refresh = Store.NewId(32);
                store.AccessTokens[access] = (u.Id, DateTime.UtcNow.AddSeconds(Store.AccessTokenSeconds));
                store.RefreshTokens[refresh] = u.Id;
                return Results.Json(new Dictionary<string, object>
                {
                    ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = Store.AccessTokenSeconds,
                    ["token_type"] = "Bearer", ["user"] = new { id = u.Id, username = u.Username, email = u.Email },
                });
            }
        });

        app.MapPost("/oauth/revoke", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            var t = f["token"].ToString();
            lock (store.Gate) { store.AccessTokens.Remove(t); store.RefreshTokens.Remove(t); }
            return Results.Ok();
        });
    }

    private static IResult Err(string error, string description) =>
        Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: 400);

    private static string Append(string uri, string query) => uri + (uri.Contains('?') ? "&" : "?") + query;

    private static string Page(string? clientId, string? redirect, string? state, string? challenge, string? method, string? responseType, string? error)
    {
        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
        return $$"""
<!doctype html><html><head><meta charset="utf-8"><title>Sign in</title>
<style>body{font-family:sans-serif;background:#1e1f22;color:#eee;display:flex;justify-content:center;margin-top:15vh}
form{background:#2b2d31;padding:24px;border-radius:8px}input{display:block;margin:8px 0;padding:6px;width:220px}.e{color:#f66}</style></head>
<body><form method="post" action="/oauth/authorize">
<h3>Sign in</h3><label for="u">Username</label>
<input id="u" name="username" autofocus required maxlength="24">
{{(error == null ? "" : $"<div class=\"e\">{H(error)}</div>")}}
<input type="hidden" name="client_id" value="{{H(clientId)}}"><input type="hidden" name="redirect_uri" value="{{H(redirect)}}">
<input type="hidden" name="state" value="{{H(state)}}"><input type="hidden" name="code_challenge" value="{{H(challenge)}}">
<input type="hidden" name="code_challenge_method" value="{{H(method)}}"><input type="hidden" name="response_type" value="{{H(responseType)}}">
<button type="submit">Continue</button></form></body></html>
""";
    }
}
