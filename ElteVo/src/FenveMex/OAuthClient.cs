using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ElteVo.Services;
using ElteVo.Storage;
using FendeNor.Engine.Diagnostics;

namespace FenveMex
{
    /// <summary>
    /// Browser sign-in against the backend's OAuth endpoints (authorization code with PKCE S256 and
    /// a loopback redirect on 127.0.0.1), refresh-token resume without a browser, and sign-out.
    /// Tokens are kept encrypted with SecureStore in the app data folder. Token requests carry the
    /// device id (Program.hwid) so the server can bind and ban devices.
    /// </summary>
    public static class OAuthClient
    {
        public sealed class OAuthResult
        {
            public string Id { get; init; } = "";
            public string Username { get; init; } = "";
            public string Email { get; init; } = "";
            public string AccessToken { get; init; } = "";
        }

        private sealed class StoredSession
        {
            public string RefreshToken { get; set; } = "";
            public string AccessToken { get; set; } = "";
            public string Id { get; set; } = "";
            public string Username { get; set; } = "";
            public string Email { get; set; } = "";
        }

        private const string ClientId = "eltevo-desktop";
        private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(5);
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

        private static string TokenFile => AppPaths.Combine("oauth.dat");

        /// <summary>Why the last sign-in or refresh failed, in words the login panel can show (e.g. the ban reason).</summary>
        public static string? LastError { get; private set; }

        /// <summary>
        /// Opens the sign-in page and says whether a browser could be started. The system browser by
        /// default; tests put a delegate here that drives the page itself.
        /// </summary>
        internal static Func<string, bool> OpenBrowser { get; set; } = OpenSystemBrowser;

        public static bool HasStoredSession() => !string.IsNullOrEmpty(LoadStored()?.RefreshToken);

        /// <summary>
        /// Signs in with the stored refresh token, no browser. Null when there is none or the server
        /// refused it; a refused token is deleted, since it will not work again.
        /// </summary>
        public static async Task<OAuthResult?> TryRefreshLoginAsync()
        {
            LastError = null;
            var stored = LoadStored();
            if (string.IsNullOrEmpty(stored?.RefreshToken))
                return null;

            var (result, refused) = await RequestTokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = stored.RefreshToken,
            }).ConfigureAwait(false);
            if (result == null && refused)
                DeleteStored();
            return result;
        }

        /// <summary>
        /// Opens {base}/oauth/authorize in the browser, waits up to 5 minutes for the redirect to the
        /// loopback listener and exchanges the code. Null on failure, with the reason in LastError.
        /// </summary>
        public static async Task<OAuthResult?> LoginInteractiveAsync()
        {
            LastError = null;
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            var state = Base64Url(RandomNumberGenerator.GetBytes(16));

            using var listener = StartLoopbackListener(out var redirectUri);
            if (listener == null)
            {
                LastError = "Could not open a local port for the sign-in redirect.";
                return null;
            }

            var url = ServerConfig.BaseUrl + "/oauth/authorize"
                      + "?client_id=" + Uri.EscapeDataString(ClientId)
                      + "&response_type=code"
                      + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                      + "&state=" + Uri.EscapeDataString(state)
                      + "&code_challenge=" + Uri.EscapeDataString(challenge)
                      + "&code_challenge_method=S256";
            if (!OpenBrowser(url))
            {
                LastError = "Could not open the web browser for sign-in.";
                return null;
            }

            var answer = await WaitForRedirectAsync(listener).ConfigureAwait(false);
            if (answer == null)
            {
                LastError = "Sign-in timed out. Please try again.";
                return null;
            }
            if (!string.IsNullOrEmpty(answer["error"]))
            {
                LastError = string.IsNullOrWhiteSpace(answer["error_description"]) ? "Sign-in was refused (" + answer["error"] + ")." : answer["error_description"];
                return null;
            }
            if (answer["state"] != state || string.IsNullOrEmpty(answer["code"]))
            {
                LastError = "The sign-in answer did not match this request. Please try again.";
                return null;
            }

            var (result, _) = await RequestTokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = answer["code"]!,
                ["redirect_uri"] = redirectUri,
                ["code_verifier"] = verifier,
                ["client_id"] = ClientId,
            }).ConfigureAwait(false);
            return result;
        }

        /// <summary>Revokes the stored tokens at the server (best effort) and deletes them.</summary>
        public static async Task LogoutAsync()
        {
            var stored = LoadStored();
            try
            {
                if (stored == null) return;
                foreach (var token in new[] { stored.RefreshToken, stored.AccessToken })
                {
                    if (string.IsNullOrEmpty(token)) continue;
                    try
                    {
                        using var response = await Http.PostAsync(ServerConfig.BaseUrl + "/oauth/revoke",
                            new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token })).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Trace("[OAuth] revoke failed: " + ex.Message);
                    }
                }
            }
            finally
            {
                DeleteStored();
            }
        }

        /// <summary>
        /// POSTs to /oauth/token. On success the tokens are stored and the user returned. On failure
        /// LastError gets the server's error_description; refused is true for a 4xx answer, i.e. the
        /// grant itself was turned down rather than the server or network failing.
        /// </summary>
        private static async Task<(OAuthResult? result, bool refused)> RequestTokenAsync(Dictionary<string, string> form)
        {
            if (!string.IsNullOrEmpty(ElteVo.Program.hwid))
                form["hwid"] = ElteVo.Program.hwid;
            try
            {
                using var response = await Http.PostAsync(ServerConfig.BaseUrl + "/oauth/token", new FormUrlEncodedContent(form)).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = TryParse(body);
                var root = doc?.RootElement;

                if (!response.IsSuccessStatusCode)
                {
                    LastError = Str(root, "error_description") ?? Str(root, "error") ?? $"The sign-in server answered {(int)response.StatusCode}.";
                    AppLogger.Trace($"[OAuth] token request ({form["grant_type"]}) refused: {(int)response.StatusCode} {LastError}");
                    return (null, (int)response.StatusCode is >= 400 and < 500);
                }

                JsonElement? user = root is { } r && r.ValueKind == JsonValueKind.Object && r.TryGetProperty("user", out var u) ? u : null;
                var session = new StoredSession
                {
                    AccessToken = Str(root, "access_token") ?? "",
                    // A server that does not rotate refresh tokens sends none back: keep the current one.
                    RefreshToken = Str(root, "refresh_token") ?? form.GetValueOrDefault("refresh_token") ?? "",
                    Id = Str(user, "id") ?? "",
                    Username = Str(user, "username") ?? "",
                    Email = Str(user, "email") ?? "",
                };
                if (session.AccessToken.Length == 0 || session.Id.Length == 0)
                {
                    LastError = "The sign-in server sent an incomplete answer.";
                    return (null, false);
                }

                Save(session);
                return (new OAuthResult
                {
                    Id = session.Id,
                    Username = session.Username,
                    Email = session.Email,
                    AccessToken = session.AccessToken,
                }, false);
            }
            catch (Exception ex)
            {
                LastError = "Could not reach the sign-in server: " + ex.Message;
                AppLogger.Trace("[OAuth] token request failed: " + ex.Message);
                return (null, false);
            }
        }

        // ── loopback redirect ─────────────────────────────────────────────────────────────────

        /// <summary>A listener on a free 127.0.0.1 port; redirectUri is its /callback address.</summary>
        private static HttpListener? StartLoopbackListener(out string redirectUri)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                int port;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                try { port = ((IPEndPoint)probe.LocalEndpoint).Port; }
                finally { probe.Stop(); }

                var listener = new HttpListener();
                var prefix = $"http://127.0.0.1:{port}/";
                listener.Prefixes.Add(prefix);
                try
                {
                    listener.Start();
                    redirectUri = prefix + "callback";
                    return listener;
                }
                catch (HttpListenerException)
                {
                    // The port was taken between the probe and Start; try another.
                    listener.Close();
                }
            }
            redirectUri = "";
            return null;
        }

        /// <summary>The query of the first request to /callback, or null when none came in time.</summary>
        private static async Task<NameValueCollection?> WaitForRedirectAsync(HttpListener listener)
        {
            var deadline = DateTime.UtcNow + LoginTimeout;
            while (true)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) return null;

                var next = listener.GetContextAsync();
                if (await Task.WhenAny(next, Task.Delay(remaining)).ConfigureAwait(false) != next)
                {
                    // The listener is closed on return, which ends the pending wait.
                    _ = next.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    return null;
                }

                var context = await next.ConfigureAwait(false);
                if (!string.Equals(context.Request.Url?.AbsolutePath, "/callback", StringComparison.Ordinal))
                {
                    // e.g. the browser asking for /favicon.ico
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var query = new NameValueCollection(context.Request.QueryString);
                var failed = !string.IsNullOrEmpty(query["error"]);
                var message = failed
                    ? "Sign-in failed: " + WebUtility.HtmlEncode(query["error_description"] ?? query["error"])
                    : "You are signed in. You can close this tab and return to ElteVo.";
                await RespondAsync(context, message).ConfigureAwait(false);
                return query;
            }
        }

        private static async Task RespondAsync(HttpListenerContext context, string message)
        {
            try
            {
                var html = "<!doctype html><html><head><meta charset=\"utf-8\"><title>ElteVo</title></head>"
                           + "<body style=\"background:#111;color:#D2D2C8;font-family:Segoe UI,sans-serif;text-align:center;padding-top:80px\">"
                           + "<h2 style=\"color:#FFE765\">ElteVo</h2><p>" + message + "</p></body></html>";
                var bytes = Encoding.UTF8.GetBytes(html);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            }
            catch { }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        private static bool OpenSystemBrowser(string url)
        {
            try
            {
                ProcessStartInfo psi;
                if (OperatingSystem.IsWindows())
                {
                    psi = new ProcessStartInfo(url) { UseShellExecute = true };
                }
                else
                {
                    psi = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
                    psi.ArgumentList.Add(url);
                }
                Process.Start(psi)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[OAuth] could not open the browser: " + ex.Message);
                return false;
            }
        }

        // ── token storage ────────────────────────────────────────────────────────────────────

        private static StoredSession? LoadStored()
        {
            try
            {
                var json = SecureStore.ReadAllText(TokenFile);
                return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<StoredSession>(json);
            }
            catch
            {
                return null;
            }
        }

        private static void Save(StoredSession session) =>
            SecureStore.WriteAllText(TokenFile, JsonSerializer.Serialize(session));

        private static void DeleteStored()
        {
            try { System.IO.File.Delete(TokenFile); } catch { }
        }

        // ── helpers ──────────────────────────────────────────────────────────────────────────

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static JsonDocument? TryParse(string body)
        {
            try { return string.IsNullOrWhiteSpace(body) ? null : JsonDocument.Parse(body); }
            catch { return null; }
        }

        private static string? Str(JsonElement? element, string name) =>
            element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
    }
}
