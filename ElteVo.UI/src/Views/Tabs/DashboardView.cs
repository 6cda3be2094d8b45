using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Views.Tabs;


[ArmDot.Client.HideStrings]
[ArmDot.Client.ObfuscateControlFlow]
public partial class DashboardView : UserControl
{
    private static readonly Color OnlineDot   = Color.Parse("#FFE765");
    private static readonly Color QuietDot    = Color.Parse("#3A3A36");
    private static readonly Color ValueFg     = Color.Parse("#D2D2C8");
    private static readonly Color ValueDimFg  = Color.Parse("#6E6E64");
    private static readonly Color RigGood     = Color.Parse("#43B581");
    private static readonly Color RigFair     = Color.Parse("#E0A33E");
    private static readonly Color RigPoor     = Color.Parse("#ED4A4A");

    private static readonly TimeSpan StatsInterval = TimeSpan.FromSeconds(30);
    private DispatcherTimer? _timer;
    private bool _loading;

    private const double FaceSize = 30;

    /// <summary>
    /// Fires with a target page key ("online", "session", "linkups", "friends", "settings")
    /// when a quick-link is clicked.
    /// </summary>
    public static event Action<string>? NavigateRequested;

    public DashboardView()
    {
        InitializeComponent();
        // Paint whatever user data is already loaded.
        RefreshFromCurrentUser();

        AttachedToVisualTree += (_, _) => { StartTimer(); RefreshStatsAsync(); RefreshNewsAsync(); RefreshLocalState(); EnsureRig(); };
        DetachedFromVisualTree += (_, _) => StopTimer();
    }

    // ----------------------------------------------------------- news banner

    private bool _newsLoaded;

    /// <summary>
    /// Pulls the newest news item, fetches its associated image,
    /// and swipes the banner in. No news — or any error — leaves the banner
    /// hidden; it's decoration, never worth surfacing a failure over.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshNewsAsync()
    {
        // The flag is set before the first await, so a second attach during the fetch starts no
        // second fetch. A failed fetch is also not retried for this instance.
        if (_newsLoaded) return;
        _newsLoaded = true;  // once per dashboard load — the row changes rarely
        try
        {
            var item = await ElteVo.Services.NewsService.GetLatestAsync();
            if (item == null) return;
            var imagePath = await ElteVo.Services.NewsService.GetImagePathAsync(item);

            // The controls are touched only inside this UI-thread call, whichever thread the
            // awaits resume on.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                NewsTitle.Text = item.Title;
                NewsBody.Text  = item.Body ?? "";
                NewsBody.IsVisible = !string.IsNullOrWhiteSpace(item.Body);
                if (imagePath != null)
                {
                    try { NewsImage.Source = new Avalonia.Media.Imaging.Bitmap(imagePath); }
                    catch { /* corrupt cache file — skip the image, keep banner */ }
                }
                NewsBanner.IsVisible = true;
                ElteVo.UI.Views.Tx.SwipeIn(NewsBanner);
            });
        }
        catch (Exception ex)
        {
            UiLog.Add("News banner: " + ex.Message);
        }
    }



    // ------------------------------------------------------- readiness score

    /// <summary>
    /// The whole rig story, reduced to one verdict.
    ///
    /// Cached statically, not per instance, so a re-created dashboard can
    /// repaint without probing the hardware again.
    /// </summary>
    private static FendeNor.Engine.Diagnostics.RigReadiness.Result? _rig;

    /// <summary>The hardware-encoding setting _rig was probed with; null when the setting
    /// isn't stored.</summary>
    private static bool? _rigHwFlag;
    private bool _rigInFlight;

    /// <summary>
    /// First call kicks off the probe off the UI thread; the headline shows
    /// "Checking..." in the meantime. Later calls repaint from the static
    /// cache unless the hardware-encoding setting has changed since.
    /// </summary>
    private void EnsureRig()
    {
        // Only the hardware-encoding setting feeds into the probe; a change to it
        // forces a fresh probe.
        bool? hwNow;
        try
        {
            // An unset key gives null rather than GetBool's default, so an unset setting and a
            // stored true are cached as different probes.
            hwNow = ElteVo.UI.Services.OverlaySettings.HasKey("UseHardwareEncoding")
                ? ElteVo.UI.Services.OverlaySettings.GetBool("UseHardwareEncoding", true)
                : (bool?)null;
        }
        catch
        {
            hwNow = null;
        }
        // A cached result is reused only when it was probed with the same setting. Null matches
        // null, so an unset key and an unreadable one share a cache entry.
        if (_rig != null && _rigHwFlag == hwNow) { ShowRig(_rig.Value); return; }
        // This is a per-instance guard, so repeated attaches on one view don't stack probes while
        // one is running.
        if (_rigInFlight) return;
        _rigInFlight = true;

        System.Threading.Tasks.Task.Run(() =>
        {
            FendeNor.Engine.Diagnostics.RigReadiness.Result r;
            try   { r = FendeNor.Engine.Diagnostics.RigReadiness.Describe(hwNow); }
            catch (Exception ex)
            {
                UiLog.Add("Rig probe failed: " + ex.Message);
                _rigInFlight = false;
                return;
            }

            // The result and the setting it was probed with are stored together, so the next
            // EnsureRig compares against the right flag.
            _rig      = r;
            _rigHwFlag = hwNow;
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before ShowRig, so a throw there can't leave it stuck and
                // block later probes.
                _rigInFlight = false;
                try { ShowRig(r); } catch { /* the user may have navigated away */ }
            });
        });
    }

    private void ShowRig(FendeNor.Engine.Diagnostics.RigReadiness.Result r)
    {
        RigHeadline.Text = r.Headline;
        // Any tier other than Good or Fair is painted red.
        RigDot.Fill = new SolidColorBrush(r.Level switch
        {
            FendeNor.Engine.Diagnostics.RigReadiness.Tier.Good => RigGood,
            FendeNor.Engine.Diagnostics.RigReadiness.Tier.Fair => RigFair,
            _ => RigPoor,
        });

        RigGpu.Text = r.Gpu;
        RigEncoder.Text = r.Encoder;
        RigDetail.Text = r.Detail;
        // An empty Detail hides its line instead of leaving a blank gap.
        RigDetail.IsVisible = r.Detail.Length > 0;
        RigFixLink.IsVisible = r.FixableInSettings;
        RigSection.IsVisible = true;
    }




    private void StartTimer()
    {
        // Attach can fire more than once. StopTimer nulls the field, so a later attach builds a
        // fresh timer.
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = StatsInterval };
        // Ticks repeat only the stats and the session row. The news and the rig check are not
        // refreshed by the timer.
        _timer.Tick += (_, _) => { RefreshStatsAsync(); RefreshLocalState(); };
        _timer.Start();
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void Card_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        var page = b.Tag as string;
        // The Tag holds the page key. A button with no Tag raises nothing.
        if (!string.IsNullOrEmpty(page))
            NavigateRequested?.Invoke(page);
    }

    /// <summary>
    /// Paints the plan and build rows from ElteVo.Program.CurrentUser, then
    /// refreshes the stats and the local session state.
    /// </summary>
    public void RefreshFromCurrentUser()
    {
        var cu = ElteVo.Program.CurrentUser;
        if (cu == null) return;

        bool pro;
        // If the subscription check throws, the plan shows as Free.
        try { pro = cu.HasActiveProSubscription(); }
        catch { pro = false; }

        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        SetUser(cu.Username, pro: pro, version: version?.ToString(3) ?? "dev");
        RefreshStatsAsync();
        RefreshLocalState();
    }

    /// <summary>Fill in the summary rows; these truly don't change between polls.</summary>
    public void SetUser(string username, bool pro, string version)
    {
        SetValue(PlanVal,    pro ? "Pro" : "Free", pro);
        BuildVal.Text = "BETA " + version;
    }

    // ------------------------------------------------------------ stats poll

    private async System.Threading.Tasks.Task RefreshStatsAsync()
    {
        // The constructor, attach and every timer tick can all call this. While a poll is
        // awaiting, the others return rather than queue. The finally block clears the flag even
        // when the call throws.
        if (_loading) return;
        _loading = true;
        try
        {
            var stats = await SignalRService.Instance.GetDiscoveryStatsAsync();
            if (stats != null) ApplyStats(stats);
        }
        catch (Exception ex)
        {
            // The log keeps the reason for a support thread.
            UiLog.Add("Dashboard stats failed: " + ex.Message);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The count is the headline. The line below it is the deliberately-small
    /// breakdown that explains it without competing with it. FriendsOnline is
    /// NOT added into OnlineNow.
    /// </summary>
    private void ApplyStats(SignalRService.DiscoveryStats stats)
    {
        RoomCount.Text = stats.OnlineNow.ToString();
        LiveDot.Fill = new SolidColorBrush(stats.OnlineNow > 0 ? OnlineDot : QuietDot);
        // Only exactly one producer gets the singular. Zero reads "PRODUCERS".
        RoomLabel.Text = stats.OnlineNow == 1 ? "PRODUCER ONLINE" : "PRODUCERS ONLINE";

        // The empty-room text also covers a negative count.
        if (stats.OnlineNow <= 0)
        {
            RoomBreakdown.Text = "Nobody's on right now. Leave ElteVo open and you'll see people arrive.";
        }
        else
        {
            var bits = new List<string>(2);
            if (stats.Nearby > 0)
                bits.Add($"{stats.Nearby} near you");
            if (stats.FriendsOnline > 0)
                bits.Add(stats.FriendsOnline == 1
                    ? "1 friend on"
                    : $"{stats.FriendsOnline} friends on");
            // This is the case where people are online but none are nearby and no friends are on.
            RoomBreakdown.Text = bits.Count > 0
                ? string.Join("  ·  ", bits)
                : "Nobody nearby yet, but the list isn't empty.";
        }

        // Dim for "Yes", bright for "Hidden", so being unlisted is the value that stands out.
        SetValue(VisibleVal, stats.Listed ? "Yes" : "Hidden", strong: !stats.Listed);

        BuildFaceRow(stats);
    }

    /// <summary>
    /// Rebuilt from scratch every poll rather than diffed. Hidden entirely
    /// when there are no faces to show.
    /// </summary>
    private void BuildFaceRow(SignalRService.DiscoveryStats stats)
    {
        // The row is cleared first, so an empty poll leaves no faces from the last one behind.
        FaceRow.Children.Clear();
        if (stats.Faces.Count == 0)
        {
            FaceRow.IsVisible = false;
            return;
        }

        try
        {
            // Profile pictures are prefetched only for faces that have one. A failure here doesn't
            // stop the row from being built.
            ElteVo.UI.Controls.Avatars.WarmPfps(
                stats.Faces.Select(f => f.ProfilePic).Where(p => p.Length > 0));
        }
        catch { /* best effort */ }

        foreach (var f in stats.Faces)
        {
            // Solid behind each face so the negative spacing of the row reads as
            // overlap instead of the photos just sitting crowded together.
            var avatar = ElteVo.UI.Controls.Avatars.BuildWithCosmetics(f.Username, f.AvatarColor.Length > 0 ? f.AvatarColor : "#5865F2", f.ProfilePic.Length > 0 ? f.ProfilePic : null, f.Username, FaceSize);
            // The ring is 4 wider than the face: a 30 face gets a 34 ring, leaving 2 on each side.
            // A radius of half the size, 17, makes it a circle.
            var ring = new Border
            {
                Width = FaceSize + 4,
                Height = FaceSize + 4,
                CornerRadius = new CornerRadius((FaceSize + 4) / 2),
                Background = new SolidColorBrush(Color.Parse("#141414")),
                Child = avatar,
            };
            ToolTip.SetTip(ring, f.Username);
            // Each lambda captures its own f, because a foreach variable is fresh per iteration.
            ElteVo.UI.Controls.ProfileCard.AttachUser(avatar, () => (f.Username, f.Username, f.AvatarColor.Length > 0 ? f.AvatarColor : "#5865F2", false));

            FaceRow.Children.Add(ring);
        }

        // "+N" overflow tile when more people are here than we're showing.
        var overflow = stats.OnlineNow - stats.Faces.Count;
        if (overflow > 0)
        {
            var chip = new Border
            {
                Width = FaceSize + 4,
                Height = FaceSize + 4,
                CornerRadius = new CornerRadius((FaceSize + 4) / 2),
                Background = new SolidColorBrush(Color.Parse("#141414")),
                Child = new Border
                {
                    Width = FaceSize,
                    Height = FaceSize,
                    CornerRadius = new CornerRadius(FaceSize / 2),
                    Background = new SolidColorBrush(Color.Parse("#1E1E1E")),
                    Child = new TextBlock
                    {
                        Text = overflow > 99 ? "99+" : "+" + overflow,
                        FontSize = 10,
                        FontWeight = FontWeight.Bold,
                        Foreground = new SolidColorBrush(Color.Parse("#8C8C84")),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    },
                },
            };

            FaceRow.Children.Add(chip);
        }

        FaceRow.IsVisible = true;
    }

    // --------------------------------------------------------- local state

    private void RefreshLocalState()
    {
        try
        {
            bool hosting = ElteVo.UI.Services.StreamingCoordinator.IsHosting;
            SetValue(SessionVal, hosting ? "Live" : "Not started", strong: hosting);
        }
        catch
        {
            // If the coordinator can't be read, the row shows the dim idle state.
            SetValue(SessionVal, "Not started", false);
        }
    }

    private static void SetValue(TextBlock target, string text, bool strong)
    {
        target.Text = text;
        target.Foreground = new SolidColorBrush(strong ? ValueFg : ValueDimFg);
    }
}
