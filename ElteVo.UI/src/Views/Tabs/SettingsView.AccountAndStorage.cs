/*
 * Wires the settings tab's privacy, input-binding, account and cloud-storage controls to local
 * settings and to the server. Checkboxes write straight to OverlaySettings, while integer values
 * are batched through one shared 400 ms timer, and the native-present flag is kept in its own JSON
 * file. Server reads run off the UI thread and post their results back through the dispatcher.
 * Guard flags stop programmatic checkbox changes and overlapping quota refreshes from triggering
 * their handlers again. Radial-menu rebinding listens on the top-level window until a usable key
 * or side mouse button is pressed, then stores a "key:N" or "mouse:N" string that DescribeBinding
 * turns back into a label.
 */
using System.IO;
using ArmDot.Client;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.UI;
using ElteVo.UI.Controls;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElteVo.UI.Views.Tabs;

public partial class SettingsView : UserControl
{
    private void WireOnlineListVisibility()
    {
        // Shows the locally saved value first, defaulting to listed, so the toggle has a state
        // before the server answers.
        OnlineListToggle.IsChecked = OverlaySettings.GetBool(OnlineListKey, true);
        OnlineListToggle.IsCheckedChanged += async (_, _) =>
        {
            // Set while the code itself flips the checkbox, so a revert or a server sync does not
            // save again or send another server call.
            if (_onlineListSyncing) return;
            var listed = OnlineListToggle.IsChecked == true;
            // Saved before the server call, so the local value changes at once and is undone below
            // only if the server explicitly refuses.
            OverlaySettings.SetBool(OnlineListKey, listed);
            try
            {
                var ok = await ElteVo.Services.SignalRService.SignalRService.Instance
                    .SetOnlineListVisibilityAsync(listed);
                if (!ok)
                {
                    // Reverts both the checkbox and the saved key to the previous value. The flag
                    // brackets the revert so this same handler does not fire a second request.
                    _onlineListSyncing = true;
                    OnlineListToggle.IsChecked = !listed;
                    OverlaySettings.SetBool(OnlineListKey, !listed);
                    _onlineListSyncing = false;
                    ElteVo.Utils.NotificationManager.Error("Couldn't save", "That privacy setting didn't reach the server. Try again.");
                }
            }
            catch (Exception ex)
            {
                // A thrown exception is only logged. Unlike a false result, the local value is
                // kept.
                UiLog.Add("SetOnlineListVisibility failed: " + ex.Message);
            }
        };
        // Re-syncs each time the view is re-attached, so the server's value overrides a stale
        // local one.
        AttachedToVisualTree += (_, _) => _ = SyncOnlineListFromServerAsync();
        _ = SyncOnlineListFromServerAsync();
    }

    private async Task SyncOnlineListFromServerAsync()
    {
        try
        {
            var stats = await ElteVo.Services.SignalRService.SignalRService.Instance.GetDiscoveryStatsAsync();
            // A null result leaves the local value untouched.
            if (stats is null) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The server value replaces the local one. Like the revert in the toggle handler,
                // the flag stops this assignment from being sent back to the server.
                _onlineListSyncing = true;
                OnlineListToggle.IsChecked = stats.Listed;
                _onlineListSyncing = false;
                OverlaySettings.SetBool(OnlineListKey, stats.Listed);
            });
        }
        catch (Exception ex) { UiLog.Add("Online-list visibility sync failed: " + ex.Message); }
    }

    /// <summary>
    /// Plain local toggle with no server round trip. It loads the saved value once, then writes on
    /// every change.
    /// </summary>
    private static void BindToggle(CheckBox cb, string key, bool defaultValue)
    {
        cb.IsChecked = OverlaySettings.GetBool(key, defaultValue);
        cb.IsCheckedChanged += (_, _) => OverlaySettings.SetBool(key, cb.IsChecked == true);
    }

    private void DebouncedSave(string key, int value)
    {
        // Later calls for the same key overwrite earlier ones, so only the last value per key is
        // written when the timer fires.
        _pendingSaves[key] = value;
        // The timer and its handler are created once and reused by every later call.
        if (_saveDebounce is null)
        {
            _saveDebounce = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(400) };
            _saveDebounce.Tick += (_, _) =>
            {
                _saveDebounce.Stop();
                foreach (var (k, v) in _pendingSaves) OverlaySettings.SetInt(k, v);
                _pendingSaves.Clear();
                // The cooldown sliders are the only debounced keys; a running stream takes them now.
                StreamingCoordinator.ApplyHostInputSettingsLive();
            };
        }
        // Restarting on every call pushes the write back, so it happens only 400 ms after the last
        // change. Moving a slider quickly therefore causes one burst of writes.
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    /// <summary>
    /// Kept as a small standalone JSON file with Enabled and Tearing booleans.
    /// </summary>
    private static string NativePresentPath => System.IO.Path.Combine(ElteVo.Storage.AppPaths.Root, "native_present.json");

    /// <summary>
    /// A missing file, unreadable JSON, or an Enabled value that is not a JSON boolean all give
    /// true. That makes enabled the default.
    /// </summary>
    private static bool ReadNativePresentEnabled()
    {
        try
        {
            if (!System.IO.File.Exists(NativePresentPath)) return true;
            using (var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(NativePresentPath)))
            {
                if (doc.RootElement.TryGetProperty("Enabled", out var v)
                    && (v.ValueKind == System.Text.Json.JsonValueKind.True || v.ValueKind == System.Text.Json.JsonValueKind.False))
                    return v.GetBoolean();
            }
        }
        catch { }
        return true;
    }

    private static void WriteNativePresentEnabled(bool enabled)
    {
        try
        {
            // Tearing is carried over only when the existing file holds a literal true. A missing
            // file, bad JSON or any other value rewrites it as false.
            var preserveTearing = false;
            try
            {
                if (System.IO.File.Exists(NativePresentPath))
                {
                    using (var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(NativePresentPath)))
                    {
                        if (doc.RootElement.TryGetProperty("Tearing", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.True)
                            preserveTearing = true;
                    }
                }
            }
            catch { }
            // Creates the folder first so the first write on a fresh install does not fail.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(NativePresentPath)!);
            System.IO.File.WriteAllText(NativePresentPath,
                System.Text.Json.JsonSerializer.Serialize(new { Enabled = enabled, Tearing = preserveTearing },
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { UiLog.Add("native_present write failed: " + ex.Message); }
    }

    private void BeginRadialRebind()
    {
        // Ignores a second press while a capture is already running, so handlers are never
        // attached twice.
        if (_rebinding) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        _rebinding = true;
        RadialMenuBindButton.Content = "Press a key…";

        // The key handler marks every key as handled, so nothing reaches other controls while
        // capturing. An unbindable key only updates the button text and leaves the capture
        // running.
        _rebindKeyHandler = (_, e) =>
        {
            e.Handled = true;
            var vk = KeyToVk(e.Key);
            if (vk is not null) EndRadialRebind("key:" + vk.Value);
            else RadialMenuBindButton.Content = $"{e.Key}? (not bindable)";
        };
        // Only the two side mouse buttons finish the capture. Other clicks pass through without
        // being handled.
        _rebindPointerHandler = (_, e) =>
        {
            var pt = e.GetCurrentPoint(this);
            if (pt.Properties.IsXButton1Pressed) { e.Handled = true; EndRadialRebind("mouse:1"); }
            else if (pt.Properties.IsXButton2Pressed) { e.Handled = true; EndRadialRebind("mouse:2"); }
        };
        // Tunnel routing on the top-level window sees the event before the focused control does.
        // The handlers stay attached until EndRadialRebind removes them.
        top.AddHandler(KeyDownEvent, _rebindKeyHandler, RoutingStrategies.Tunnel);
        top.AddHandler(PointerPressedEvent, _rebindPointerHandler, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Resets the capture state and detaches both handlers. A null or empty binding leaves the
    /// stored value unchanged, and the button label is always rebuilt from whatever is stored.
    /// </summary>
    private void EndRadialRebind(string? binding)
    {
        _rebinding = false;
        var top = TopLevel.GetTopLevel(this);
        if (top is not null)
        {
            if (_rebindKeyHandler != null) top.RemoveHandler(KeyDownEvent, _rebindKeyHandler);
            if (_rebindPointerHandler != null) top.RemoveHandler(PointerPressedEvent, _rebindPointerHandler);
        }
        _rebindKeyHandler = null;
        _rebindPointerHandler = null;
        if (!string.IsNullOrEmpty(binding)) OverlaySettings.SetString("RadialMenuBinding", binding);
        // The default "key:45" is 0x2D, which DescribeBinding shows as "INSERT".
        RadialMenuBindButton.Content = DescribeBinding(OverlaySettings.GetString("RadialMenuBinding", "key:45"));
    }

    /// <summary>
    /// Maps a key to the number stored after "key:". Navigation keys get explicit values, and
    /// F-keys and letters are computed from their offset in the Key enum. For example, F5 gives
    /// 0x70 + 4 = 0x74, and C gives 0x41 + 2 = 0x43.
    /// </summary>
    private static int? KeyToVk(Key k)
    {
        switch (k)
        {
            case Key.Insert: return 0x2D;
            case Key.Delete: return 0x2E;
            case Key.Home: return 0x24;
            case Key.End: return 0x23;
            case Key.PageUp: return 0x21;
            case Key.PageDown: return 0x22;
            // The listed keys, like every key not handled above, return null and cannot be bound.
            case Key.Escape:
            case Key.LWin:
            case Key.RWin:
            case Key.LeftShift:
            case Key.RightShift:
            case Key.LeftCtrl:
            case Key.RightCtrl:
            case Key.LeftAlt:
            case Key.RightAlt:
                return null;
            case >= Key.F1 and <= Key.F12: return 0x70 + (int)(k - Key.F1);
            case >= Key.A and <= Key.Z: return 0x41 + (int)(k - Key.A);
            default: return null;
        }
    }

    /// <summary>
    /// Reverses KeyToVk for display. "key:116" is 0x74 and shows as "F5", "key:67" shows as "C",
    /// and "mouse:2" shows as "MOUSE 2". An unknown number becomes "KEY n", and any other malformed
    /// text is just upper-cased.
    /// </summary>
    private static string DescribeBinding(string binding)
    {
        if (string.IsNullOrWhiteSpace(binding)) return "INSERT";
        var parts = binding.Split(':');
        if (parts.Length == 2 && parts[0] == "key" && int.TryParse(parts[1], out var vk))
        {
            return vk switch
            {
                0x2D => "INSERT",
                0x2E => "DELETE",
                0x24 => "HOME",
                0x23 => "END",
                0x21 => "PG UP",
                0x22 => "PG DN",
                >= 0x70 and <= 0x7B => "F" + (vk - 0x70 + 1),
                >= 0x41 and <= 0x5A => ((char)vk).ToString(),
                _ => $"KEY {vk}"
            };
        }
        if (parts.Length == 2 && parts[0] == "mouse") return "MOUSE " + parts[1];
        return binding.ToUpperInvariant();
    }

    private void AdaptForPlatform()
    {
        // On Windows every row stays visible. On other platforms these Windows-oriented options
        // are hidden.
        if (OperatingSystem.IsWindows()) return;
        HideRow(HardwareEncodingToggle);
        HideRow(ForceSoftwareRenderingToggle);
        HideRow(CheckFfmpegButton);
        HideRow(RadialMenuBindButton);
        HideRow(InvisibleCursorToggle);
        HideRow(ShowProjectsFolderToggle);
        HideRow(RightShiftToggle);
    }

    private void WireAccountSection()
    {
        AccountLogoutButton.Click += (_, _) => LogoutRequested?.Invoke();
        CloudStorageRefreshButton.Click += (_, _) => _ = RefreshCloudStorageAsync();

        ChangeProfilePictureButton.Click += (_, _) => ElteVo.UI.Controls.CosmeticsEditor.Show();
        ProfilePicture.Changed += () =>
            Dispatcher.UIThread.Post(RefreshAccountCard);

        // The quota bar's width is an absolute value taken from its parent, so it has to be
        // recomputed whenever the parent is resized.
        if (CloudQuotaBar.Parent is Control quotaTrack)
            quotaTrack.SizeChanged += (_, _) => ApplyQuotaBarWidth();

        RefreshAccountCard();
        RepaintPresenceSelectorRings();
        // The presence rings are repainted when the row is attached and whenever it is resized, as
        // well as once right away.
        PresencePillRow.AttachedToVisualTree += (_, _) => RepaintPresenceSelectorRings();
        PresencePillRow.SizeChanged += (_, _) => RepaintPresenceSelectorRings();

        // The server calls start only for a signed-in user. They run without being awaited, and
        // each one posts its own result to the UI.
        if (CoreBootstrap.IsLoggedIn)
        {
            _ = LoadPresenceAsync();
            _ = LoadAccountRankAsync();
            _ = RefreshCloudStorageAsync();
        }
    }

    private async Task LoadAccountRankAsync()
    {
        var u = ElteVo.Program.CurrentUser;
        if (u is null || string.IsNullOrWhiteSpace(u.Username)) return;

        ElteVo.Services.SignalRService.SignalRService.UserProfileData? data = null;
        // A cached profile avoids a network call. Otherwise a failed fetch is swallowed and leaves
        // the rank area as it was.
        if (ElteVo.Services.SignalRService.SignalRService.Instance
                .TryGetCachedProfile(u.Username, out var cached) && cached is not null)
        {
            data = cached;
        }
        else
        {
            try { data = await ElteVo.Services.SignalRService.SignalRService.Instance.GetUserProfileAsync(u.Username); }
            catch { }
        }
        if (data is null) return;

        // Only the accent color is used, and it is resolved without a callback.
        var (_, color, _) = Avatars.Resolve(u.Username, null);
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Both hosts are cleared before new content is added, so repeated loads do not
                // stack duplicates. Badges are limited to three.
                AccountRankHost.Children.Clear();
                AccountRankHost.Children.Add(ProfileCard.BuildProgressionFor(data, u.Username, color));
                AccountBadgeRow.Children.Clear();
                var row = ProfileBadges.TryBuildMany(data.DisplayBadges, size: 15, gap: 5, max: 3);
                if (row is not null) AccountBadgeRow.Children.Add(row);
            }
            catch { }
        });
    }

    private void RefreshAccountCard()
    {
        var u = ElteVo.Program.CurrentUser;
        // With no user, every field is reset to guest values, including clearing any badges from
        // an earlier session.
        if (u is null)
        {
            UsernameLabel.Text = "Guest";
            EmailLabel.Text = "not signed in";
            SubscriptionLabel.Text = "Free user";
            StyleSubscriptionBadge(isPro: false);
            AccountBadgeRow.Children.Clear();
            UserAvatarInitialText.Text = "?";
            return;
        }

        UsernameLabel.Text = string.IsNullOrWhiteSpace(u.Username) ? "User" : u.Username;
        EmailLabel.Text = string.IsNullOrWhiteSpace(u.Email) ? "-" : u.Email;
        UserAvatarInitialText.Text = (UsernameLabel.Text.Length > 0
            ? UsernameLabel.Text[0].ToString()
            : "?").ToUpperInvariant();

        // Passes itself as onResolved to Avatars.Resolve, so any callback from the resolver reruns
        // the whole card fill.
        var (_, accentColor, picUrl) = Avatars.Resolve(u.Username, onResolved: RefreshAccountCard);
        // The profile's own picture wins over the resolved URL. The initial letter is shown only
        // when no image was loaded.
        var imgLoaded = Avatars.FillEllipse(UserAvatar, accentColor, string.IsNullOrEmpty(u.ProfilePic) ? picUrl : u.ProfilePic);
        UserAvatarInitialText.IsVisible = !imgLoaded;
        Avatars.ApplyFrameOverlay(AvatarFrameHost, null, 50);
        Avatars.ApplyEffectOverlay(AvatarFrameHost, null, 50);

        UsernameLabel.Foreground = Avatars.ResolveNameBrush(null, UsernameLabel.Foreground ?? Brushes.White);

        bool isPro;
        // If the subscription check throws, any tier above zero counts as Pro.
        try { isPro = u.HasActiveProSubscription(); }
        catch { isPro = u.SubscriptionTier > 0; }
        string subscriptionText;
        if (isPro)
        {
            // A missing expiry date, or a year of 9999 or later, is shown as Lifetime.
            if (u.SubscriptionExpiresAt is { } exp && exp.Year < 9999)
            {
                var left = exp.ToUniversalTime() - System.DateTime.UtcNow;
                // Floor rounds toward the past. With 36 hours left, days is 1 ("1 day left"). With
                // 12 hours left, days is 0 and hours are positive ("expires today"). With 5 hours
                // already past, floor(-0.2) is -1 and hours are negative ("expired").
                var days = (int)System.Math.Floor(left.TotalDays);
                subscriptionText = days > 1
                    ? $"PRO  ·  {days} days left"
                    : days == 1
                        ? "PRO  ·  1 day left"
                        : left.TotalHours > 0
                            ? "PRO  ·  expires today"
                            : "PRO  ·  expired";
            }
            else
            {
                subscriptionText = "PRO  ·  Lifetime";
            }
        }
        else
        {
            subscriptionText = "Free user";
        }
        SubscriptionLabel.Text = subscriptionText;
        StyleSubscriptionBadge(isPro);
    }

    /// <summary>
    /// Pro and free differ only in text color. Both use semi-bold.
    /// </summary>
    private void StyleSubscriptionBadge(bool isPro)
    {
        SubscriptionLabel.Foreground = new SolidColorBrush(isPro
            ? Color.FromRgb(200, 200, 190)
            : Color.FromRgb(180, 180, 170));
        SubscriptionLabel.FontWeight = FontWeight.SemiBold;
    }

    private async Task LoadPresenceAsync()
    {
        try
        {
            var status = await ElteVo.Services.SignalRService.SignalRService.Instance.GetUserStatusAsync();
            Dispatcher.UIThread.Post(() =>
            {
                // Out-of-range status codes are clamped into the enum's range, so 5 becomes 2 and
                // -1 becomes 0.
                _presence = (Presence)System.Math.Clamp(status, 0, 2);
                RepaintPresenceSelectorRings();
            });
        }
        catch
        {
        }
    }

    private async Task RefreshCloudStorageAsync()
    {
        // Drops the call if a refresh is already running or nobody is signed in. The flag is reset
        // in finally, so a failure does not block later refreshes.
        if (_quotaBusy || !CoreBootstrap.IsLoggedIn) return;
        _quotaBusy = true;
        try
        {
            var q = await ElteVo.Program.ChatFiles.GetQuotaAsync();
            Dispatcher.UIThread.Post(() => RenderQuota(q));
        }
        catch (Exception ex)
        {
            UiLog.Add("Cloud storage refresh failed: " + ex.Message);
        }
        finally
        {
            _quotaBusy = false;
        }
    }

    /// <summary>
    /// Uses 1024-based steps. 2048 shows "2 KB", 1,572,864 shows "1.5 MB", and 5,368,709,120 shows
    /// "5.0 GB". KB is shown with no decimals.
    /// </summary>
    private static string FmtBytes(long b)
    {
        if (b >= 1024L * 1024 * 1024) return $"{b / (1024.0 * 1024 * 1024):F1} GB";
        if (b >= 1024L * 1024) return $"{b / (1024.0 * 1024):F1} MB";
        if (b >= 1024L) return $"{b / 1024.0:F0} KB";
        return $"{b} B";
    }

    private void RenderQuota(ElteVo.Services.SignalRService.ChatFileService.QuotaResult? quota)
    {
        // A null result shows the service's last error text if there is one, clears the file
        // count, and empties the bar.
        if (quota is null)
        {
            var err = ElteVo.Program.ChatFiles.LastQuotaError;
            CloudQuotaUsedLabel.Text = "Could not load storage info";
            CloudQuotaTierLabel.Text = string.IsNullOrWhiteSpace(err)
                ? "No response from the storage server."
                : err;
            CloudStorageFileCountLabel.Text = "";
            _quotaFraction = 0;
            ApplyQuotaBarWidth();
            return;
        }

        CloudQuotaUsedLabel.Text = $"{FmtBytes(quota.Used)} / {FmtBytes(quota.Limit)} used";

        var isPro = string.Equals(quota.Tier, "Pro", System.StringComparison.OrdinalIgnoreCase);
        CloudQuotaTierLabel.Text = quota.Tier;
        CloudQuotaTierLabel.Foreground = new SolidColorBrush(isPro
            ? Color.FromRgb(255, 231, 101)
            : Color.FromRgb(114, 114, 106));

        // A zero or negative limit gives an empty bar instead of dividing by zero. Usage over the
        // limit is capped at a full bar.
        _quotaFraction = quota.Limit > 0
            ? System.Math.Clamp((double)quota.Used / quota.Limit, 0, 1)
            : 0;
        // The bar color changes at 95% and at 80%. For example, 900 used of 1000 gives 0.9, which
        // takes the middle color.
        CloudQuotaBar.Background = new SolidColorBrush(_quotaFraction >= 0.95
            ? Color.FromRgb(237, 66, 69)
            : _quotaFraction >= 0.8
                ? Color.FromRgb(255, 231, 101)
                : Color.FromRgb(35, 165, 89));
        ApplyQuotaBarWidth();

        var count = quota.Files.Count;
        CloudStorageFileCountLabel.Text = count switch { 0 => "No files stored", 1 => "1 file", _ => $"{count} files" };

        // The list is rebuilt from scratch on every render. An empty quota shows a hint instead of
        // rows.
        CloudStorageFilesList.Children.Clear();
        if (count == 0)
        {
            CloudStorageFilesList.Children.Add(new TextBlock
            {
                Text = "Files you send in chats appear here.",
                Foreground = new SolidColorBrush(Color.FromRgb(114, 114, 106)),
                FontSize = 11,
                Margin = new Thickness(4, 8, 4, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return;
        }

        // Files are listed newest first by modification time.
        foreach (var f in quota.Files.OrderByDescending(x => x.ModifiedUtc))
        {
            CloudStorageFilesList.Children.Add(BuildCloudFileRow(f.FileId, f.Size, f.ModifiedUtc));
        }
    }

    private void ApplyQuotaBarWidth()
    {
        if (CloudQuotaBar.Parent is not Control track) return;
        var trackWidth = track.Bounds.Width;
        // Before the first layout the parent has no width yet. Skipping here is fine because the
        // parent's SizeChanged handler applies the width later.
        if (trackWidth <= 0) return;
        CloudQuotaBar.Width = trackWidth * _quotaFraction;
    }
}
