using System;
using System.Threading.Tasks;
using FenveMex;
using ElteVo;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Controls;
using ElteVo.Managers;
using ElteVo.Security;
using ElteVo.Services;
using FendeNor.Engine.Diagnostics;
using ElteVo.Services.Voice;
using ElteVo.Services.Cosmetics;

namespace ElteVo.UI.Services;

/// <summary>
/// One-stop bootstrap for a real user session: HWID, OAuth login via FenveMex, core session
/// handshake, friends load, and websocket realtime bridge.
/// </summary>
internal static class CoreBootstrap
{
    public static bool IsLoggedIn => Program.CurrentUser != null;

    public static CurrentUserData? CurrentUser => Program.CurrentUser;

    public static event Action? LoggedIn;

    public static event Action? LoggedOut;

    public static FriendsManager? Friends => Program.FriendsManager;

    public static FriendsRealtimeBridge? RealtimeBridge { get; private set; }

    /// <summary>
    /// Exceptions from the stored-session probe are treated as "no session", so callers can branch
    /// on the result without their own try/catch.
    /// </summary>
    public static bool HasStoredSession()
    {
        try
        {
            return OAuthClient.HasStoredSession();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each probe runs only while its field is blank, so repeated calls keep the first successful
    /// values. A failed probe is logged and leaves the field blank so a later call can retry it.
    /// </summary>
    public static void EnsureHardwareId()
    {
        if (string.IsNullOrWhiteSpace(Program.hwid))
        {
            try
            {
                Program.hwid = HardwareIdProvider.GetHardwareId();
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[Bootstrap] hwid probe failed: " + ex.Message);
            }
        }

        if (string.IsNullOrWhiteSpace(Program.hwidComponents))
        {
            try
            {
                Program.hwidComponents = HardwareIdProvider.GetComponentTokens();
            }
            catch (Exception ex)
            {
                AppLogger.Trace("[Bootstrap] hwid components probe failed: " + ex.Message);
            }
        }

        // Outside Windows and macOS, or with the override enabled, the app runs independent.
        if (Program.IsIndependentAppProvider == null)
        {
            // The provider is evaluated on each call, so toggling the override takes effect
            // without reassigning it. && binds tighter than ||, so the override applies on any
            // platform.
            Program.IsIndependentAppProvider = () =>
                !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() ||
                OverlaySettings.IndependentAppEnabled;
        }
    }

    /// <summary>Try resuming session from stored refresh tokens (no browser).</summary>
    public static async Task<bool> TryResumeSessionAsync()
    {
        // The hardware id is filled before any token refresh, so the sign-in calls can read it.
        EnsureHardwareId();
        try
        {
            if (!OAuthClient.HasStoredSession())
                return false;

            var result = await OAuthClient.TryRefreshLoginAsync();
            // A null refresh result means the stored tokens could not be used. The caller gets
            // false and can fall back to the interactive login.
            if (result == null)
                return false;

            return await OnLoggedInAsync(result);
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] Resume session failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Interactive browser login then core bootstrap.</summary>
    public static async Task<(bool ok, string? error)> LoginInteractiveAsync()
    {
        EnsureHardwareId();
        try
        {
            var result = await OAuthClient.LoginInteractiveAsync();
            if (result == null)
            {
                // A blank LastError falls back to a generic message, so the UI always has text to
                // show.
                var err = string.IsNullOrWhiteSpace(OAuthClient.LastError)
                    ? "Login failed."
                    : OAuthClient.LastError;
                return (false, err);
            }

            var ok = await OnLoggedInAsync(result);
            if (ok)
                return (true, null);

            // OnLoggedInAsync returns false only after a failed connect or a rejected auth. This
            // message is read afterwards, so it reflects that attempt, or the generic text if none
            // was recorded.
            var auth = Program.SignalRService.LastAuthMessage ?? "Authentication failed.";
            return (false, auth);
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] Interactive login error: " + ex.Message);
            return (false, "Login error: " + ex.Message);
        }
    }

    public static async Task LogoutAsync()
    {
        // Tear down the realtime bridge before clearing state so socket handlers
        // can't fire on a now-empty FriendsManager.
        try { RealtimeBridge?.Dispose(); } catch { }
        RealtimeBridge = null;
        // Each teardown step is isolated, so one failing step doesn't skip the rest. CurrentUser,
        // and with it IsLoggedIn, is always cleared.
        try { await Program.SignalRService.DisconnectAsync(); } catch { }
        try { await OAuthClient.LogoutAsync(); } catch { }
        Program.CurrentUser = null;
        Program.FriendsManager = null;
        try { CosmeticsManager.ResetAll(); } catch { }
        // Drop the cached session key so a stale key never survives across accounts.
        try { ChatCrypto.ResetSessionCache(); } catch { }
        // Drop the message cache and its file so the next account doesn't see ghost entries.
        try { SentMessageCache.Clear(); } catch { }
        try { GifFavorites.Clear(); } catch { }
        try { ElteVo.UI.Controls.Avatars.Reset(); } catch { }
        // Subscriber exceptions are swallowed so a faulty handler cannot make logout throw.
        try { LoggedOut?.Invoke(); } catch { }
    }

    /// <summary>
    /// Voice setup is best-effort. Any failure is logged and sign-in continues.
    /// </summary>
    private static void InitVoice(string userId)
    {
        try
        {
            var voice = VoiceManager.Instance;
            voice.LocalUserId = userId;
            voice.ApplyPersistedSettings();
            AppLogger.Info("Voice", $"Voice ready (mic={(voice.MicEnabled ? "on" : "off")}, " +
                                    $"noise suppression={(voice.Settings.NoiseSuppression ? "on" : "off")}).");
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] Voice init failed: " + ex.Message);
        }
    }

    private static async Task<bool> OnLoggedInAsync(OAuthClient.OAuthResult result)
    {
        // CurrentUser is set before connecting, so IsLoggedIn reads true during the handshake.
        // Both failure paths below reset it to null.
        Program.CurrentUser = new CurrentUserData
        {
            Id = result.Id,
            Username = result.Username,
            Email = result.Email,
            Token = result.AccessToken,
        };

        // The user's saved message texts, before any chat push can arrive.
        SentMessageCache.Load(result.Username);

        try { CoreGuard.Activate(HostAuthorization.Sign); }
        catch (Exception ex) { AppLogger.Trace("[Bootstrap] Host authorization failed: " + ex.Message); }

        if (!await Program.SignalRService.ConnectAsync())
        {
            AppLogger.Trace("[Bootstrap] SignalR connect failed.");
            Program.CurrentUser = null;
            return false;
        }

        // The third argument is passed as an empty string.
        if (!await Program.SignalRService.AuthenticateUserSecureAsync(result.Id, result.Username, ""))
        {
            AppLogger.Trace("[Bootstrap] SignalR auth rejected: " + Program.SignalRService.LastAuthMessage);
            Program.CurrentUser = null;
            return false;
        }

        // Publish this device's chat identity key so friends can open encrypted sessions with us.
        try { await ChatCrypto.PublishIdentityAsync(); }
        catch (Exception ex) { AppLogger.Trace("[Bootstrap] Chat identity publish failed: " + ex.Message); }

        try
        {
            SecurityManager.CheckLocalBanAfterLogin();
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] Local-ban self-heal failed: " + ex.Message);
        }

        // The new FriendsManager is published before the bridge is built, so handlers and other
        // readers see the instance that is about to load.
        var fm = new FriendsManager();
        Program.FriendsManager = fm;

        // Bridge SignalR socket events → FriendsManager. Wired before
        // LoadFriendsDataAsync so events that arrive while the snapshot is
        // still loading are not dropped.
        try
        {
            // Any bridge left from a previous sign-in is disposed first, so two bridges never feed
            // managers at once.
            RealtimeBridge?.Dispose();
            RealtimeBridge = new FriendsRealtimeBridge(fm);
            RealtimeBridge.Wire();
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] RealtimeBridge wire failed: " + ex.Message);
        }

        // Friend and session loading failures are logged but do not fail the sign-in. The user
        // still counts as logged in, possibly with an empty list.
        try { await fm.LoadFriendsDataAsync(); }
        catch (Exception ex) { AppLogger.Trace("[Bootstrap] LoadFriendsDataAsync failed: " + ex.Message); }

        try { await fm.InitializeSessionAsync(null); }
        catch (Exception ex) { AppLogger.Trace("[Bootstrap] InitializeSessionAsync failed: " + ex.Message); }

        // Prefetch the signed-in user's own profile pic + subscription tier so the
        // sidebar avatar and subscription state render correctly on first paint.
        // Best-effort — if the call fails the client falls back to local state.
        try
        {
            var myData = await Program.SignalRService.GetUserDataAsync(result.Id);
            // CurrentUser is rechecked after the await because a logout during the call sets it to
            // null.
            if (myData is not null && Program.CurrentUser is not null)
            {
                // An empty server value does not overwrite a picture already present. The
                // subscription fields are always taken from the server.
                if (!string.IsNullOrEmpty(myData.ProfilePic))
                    Program.CurrentUser.ProfilePic = myData.ProfilePic;
                Program.CurrentUser.SubscriptionTier = myData.SubscriptionTier;
                Program.CurrentUser.SubscriptionExpiresAt = myData.SubscriptionExpiresAt;
                Program.CurrentUser.SubscriptionStartedAt = myData.SubscriptionStartedAt;
                Program.CurrentUser.HasBetaBadge = myData.HasBetaBadge;
            }

            // Fallback path when the user data didn't carry a profile pic.
            if (Program.CurrentUser is not null && string.IsNullOrEmpty(Program.CurrentUser.ProfilePic))
            {
                try
                {
                    var profile = await Program.SignalRService.GetUserProfileAsync(result.Id, false);
                    if (!string.IsNullOrEmpty(profile?.ProfilePic))
                        Program.CurrentUser.ProfilePic = profile!.ProfilePic;
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] Prefetch user data failed: " + ex.Message);
        }

        // Sync the local cosmetic cache now that we're authenticated.
        try
        {
            ElteVo.Services.Cosmetics.CosmeticsManager.LoadFromDisk();
            // The server pull is not awaited, so sign-in finishes before cosmetics arrive. Its
            // later exceptions never reach this catch, which covers only the disk load and the
            // start of the call.
            _ = ElteVo.Services.Cosmetics.CosmeticsManager.PullMyFromServerAsync(
                () => ElteVo.Program.SignalRService.GetCosmeticsAsync());
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] Cosmetics pull failed: " + ex.Message);
        }

        try
        {
            // The own picture and every friend's non-empty picture are gathered into one batch for
            // warming.
            var pics = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(Program.CurrentUser?.ProfilePic))
                pics.Add(Program.CurrentUser!.ProfilePic!);
            foreach (var f in fm.Friends)
                if (!string.IsNullOrEmpty(f.ProfilePicBase64)) pics.Add(f.ProfilePicBase64!);
            Avatars.WarmPfps(pics);
            Avatars.PrefetchProfiles(System.Linq.Enumerable.Select(fm.Friends, f => f.Username));
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] Avatar preload failed: " + ex.Message);
        }

        // Bring up voice now that we're authenticated — sets LocalUserId and applies
        // the persisted settings. A failure here is logged but does not abort login.
        InitVoice(result.Id);

        AppLogger.Info("Bootstrap", $"Signed in as {result.Username} ({result.Id}); friends={fm.Friends.Count}.");
        // LoggedIn fires last, after every step, and a handler exception cannot change the true
        // result.
        try { LoggedIn?.Invoke(); } catch { }
        return true;
    }
}
