using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ArmDot.Client;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ElteVo.UI.Controls;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using ElteVo.UI.Views;
using ElteVo.UI.Views.Tabs;
using ElteVo.Utils;

namespace ElteVo.UI.Views;

[HideStrings, ObfuscateControlFlow]
public partial class OverlayShellWindow : Window
{
    private Button? _activeTab;
    private readonly Dictionary<string, Control> _tabs = new(); // lazily created per tab
    private IDockController? _dock;   // docks to FL's right edge; resnaps when Studio moves
    public PixelRect? TrackedFlPixelRect => _dock?.TrackedFlPixelRect; // FL client screen pos, for anchoring picker panels
    public bool DockMenuCollapsed => _dock?.IsMenuCollapsed ?? false; // FL's Studio↔Browser dock mode
    private DispatcherTimer? _dotsTimer;
    private readonly Stopwatch _dotsClock = new();
    private double _dotsTimeMs;
    private bool _authBusy;

    private const int LoadingHostAnimMs = 200;
    private const double DotGrowMs = 80d;
    private const double DotHoldMs = 280d;
    private const double DotShrinkMs = 80d;
    /// <summary>
    /// DotCycleMs must equal grow + hold + shrink (80 + 280 + 80), and DotTotalMs must be three
    /// cycles (3 × 440). If one phase changes, these two values must change with it.
    /// </summary>
    private const double DotCycleMs = 440d;
    private const double DotTotalMs = 1320d;

    public OverlayShellWindow()
    {
        InitializeComponent();
        // Matches the XAML, where DashboardBtn starts with the "active" class.
        _activeTab = DashboardBtn;
        TabHost.Content = GetTab("dashboard"); // pre-warm the default tab so the first fade has content to show

        // Install the live perf HUD only when the window is actually on screen — logging in alone
        // shows nothing. Stop() is idempotent, so re-firing on repeat shows is harmless.
        Opened += (_, _) => { try { if (OverlaySettings.GetBool("DeveloperMode", false)) UiPerfMonitor.Start(this); } catch { } };
        SettingsView.ActivateLicenseRequested += OpenLicensePopup;
        SettingsView.DeveloperModeChanged += OnDeveloperModeChanged;
        SettingsView.LogoutRequested += OnLogoutRequested;
        DashboardView.NavigateRequested += OnDashboardNavigate;
        // These events are subscribed through the type name, so they are removed on Closed to stop
        // a closed window from receiving them.
        Closed += (_, _) =>
        {
            SettingsView.ActivateLicenseRequested -= OpenLicensePopup;
            SettingsView.DeveloperModeChanged -= OnDeveloperModeChanged;
            SettingsView.LogoutRequested -= OnLogoutRequested;
            DashboardView.NavigateRequested -= OnDashboardNavigate;
        };

        // Hook the periodic watchdog so admin bans land here even mid-session (not just at auth).
        ClientBanDetector.BanUiHandler = reason =>
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // A null or blank reason is replaced by the default suspension message, and the
                // same text is shown on the login panel.
                var msg = string.IsNullOrWhiteSpace(reason) ? "Your account has been suspended." : reason;
                try { NotificationManager.Error("Account suspended", msg); } catch { }
                // Only boot to login if we're actually signed in — _authBusy means an auth flow is
                // already running (e.g. the initial login check or a manual login). Acting mid-auth
                // is what caused the "login screen flashes a moment then disappears" bug.
                if (!_authBusy)
                {
                    try { await PerformLogoutAsync(msg); } catch { }
                }
            });
        // Cleared on close so the detector no longer calls into this window.
        Closed += (_, _) => ClientBanDetector.BanUiHandler = null;

        // Login is the initial visible layer already at normal opacity — no entrance animation here.
        // Animations only run in response to user interaction (login click, sidebar click).
        AuthLayer.IsVisible = true;
        WireShell();
        UiLog.Add("UI shell started");
    }

    private async void StartAuthFlowAsync()
    {
        if (CoreBootstrap.IsLoggedIn)
        {
            await CompleteAuthAsync();
            return;
        }

        await ShowLoadingAsync();

        // A resume that throws counts as not resumed and falls through to the browser login.
        if (CoreBootstrap.HasStoredSession())
        {
            bool resumed;
            try { resumed = await CoreBootstrap.TryResumeSessionAsync(); }
            catch { resumed = false; }

            if (resumed)
            {
                await CompleteAuthAsync();
                return;
            }
        }

        await RunInteractiveLoginAsync();
    }

    private async Task RunInteractiveLoginAsync()
    {
        // _authBusy is set before the first await, so a second click while the panel animates out
        // returns at once. The ban handler also reads it to avoid logging out mid-auth.
        if (_authBusy) return;
        _authBusy = true;
        LoginButton.IsEnabled = false;

        try
        {
            await AnimateLoginPanelOutAsync();
            await ShowLoadingAsync(showBrowserHint: true);

            var (ok, error) = await CoreBootstrap.LoginInteractiveAsync();
            if (ok)
                await CompleteAuthAsync();
            else
                await ShowLoginPanelAsync(error);
        }
        catch (Exception ex)
        {
            await ShowLoginPanelAsync("Login error: " + ex.Message);
        }
        finally
        {
            // The finally block re-enables the button and clears the flag on success, failure or
            // exception alike.
            LoginButton.IsEnabled = true;
            _authBusy = false;
        }
    }

    private void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        // Fire-and-forget is acceptable here because RunInteractiveLoginAsync catches its own
        // exceptions.
        _ = RunInteractiveLoginAsync();
    }

    private async Task ShowLoadingAsync(bool showBrowserHint = false)
    {
        // Resets all three dots to their smallest size before the host fades in.
        StopDotsPulse();
        LoadingBrowserHint.IsVisible = showBrowserHint;

        // Start at scale 0 with no transitions — set state first, then attach transitions so Avalonia
        // sees the change from 0→1 rather than snapping to the already-set value.
        LoadingDotsHost.Transitions = null;
        LoadingDotsHost.Opacity = 0;
        LoadingDotsHost.RenderTransform = Tx.Scale(0.8);
        LoadingDotsHost.IsVisible = true;

        // One render cycle at scale 0 so the transition has a source value to animate from.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

        LoadingDotsHost.Transitions = new Transitions
        {
            new DoubleTransition  { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(LoadingHostAnimMs), Easing = new CubicEaseOut() },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(LoadingHostAnimMs), Easing = new CubicEaseOut() },
        };
        LoadingDotsHost.Opacity = 1;
        LoadingDotsHost.RenderTransform = Tx.Scale(1);

        // Waits out the 200 ms entrance so the pulse doesn't start while the host is still
        // scaling.
        await Task.Delay(LoadingHostAnimMs);
        StartDotsPulse();
    }

    private async Task HideLoadingAsync()
    {
        // Returns at once when already hidden, so callers can call this unconditionally.
        if (!LoadingDotsHost.IsVisible) return;
        StopDotsPulse();

        LoadingDotsHost.Transitions = new Transitions
        {
            new DoubleTransition  { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(LoadingHostAnimMs), Easing = new CubicEaseIn() },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(LoadingHostAnimMs), Easing = new CubicEaseIn() },
        };
        LoadingDotsHost.Opacity = 0;
        LoadingDotsHost.RenderTransform = Tx.Scale(0.8);

        // The 10 ms margin past the 200 ms transition lets the fade finish before IsVisible cuts
        // it off.
        await Task.Delay(LoadingHostAnimMs + 10);
        LoadingDotsHost.IsVisible = false;
        // Transitions are removed so the next ShowLoadingAsync start-state writes apply without
        // animating.
        LoadingDotsHost.Transitions = null;
    }

    private async Task ShowLoginPanelAsync(string? error)
    {
        await HideLoadingAsync();
        // A null error leaves empty text, and a null or blank error hides the text block.
        LoginErrorText.Text = error ?? "";
        LoginErrorText.IsVisible = !string.IsNullOrWhiteSpace(error);

        LoginPanel.Transitions = null; // detach first so the start-state writes don't get animated
        LoginPanel.Opacity = 0;
        LoginPanel.RenderTransform = Tx.Scale(0.8);
        LoginPanel.IsVisible = true;

        Dispatcher.UIThread.Post(() =>
        {
            // If the panel was hidden again before this posted callback runs, the spring-in is
            // skipped.
            if (!LoginPanel.IsVisible) return;
            LoginPanel.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() },
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(420),
                    Easing = new WpfElasticEaseOut(),
                },
            };
            LoginPanel.Opacity = 1;
            LoginPanel.RenderTransform = Tx.Scale(1);
        }, DispatcherPriority.Background);
    }

    private async Task AnimateLoginPanelOutAsync()
    {
        if (!LoginPanel.IsVisible) return;

        LoginPanel.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseIn() },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseIn() },
        };
        LoginPanel.Opacity = 0;
        LoginPanel.RenderTransform = Tx.Scale(0.8);

        // 160 ms transition plus a 10 ms margin.
        await Task.Delay(170);
        LoginPanel.IsVisible = false;
        LoginPanel.Transitions = null;
    }

    private async Task CompleteAuthAsync()
    {
        // Build and realize every tab + popup behind the opaque login overlay, so the one-time
        // template and focus cost is paid before the overlay is removed and the user can click.
        try { await PrewarmTabsAsync(); } catch { }

        // Hide the login layer first so it never appears during the tab-content swap;
        // dismissing just fades out the overlay's opacity.
        await HideLoadingAsync();
        // Hidden instantly. Only AuthLayer fades.
        LoginPanel.IsVisible = false;

        AuthLayer.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(220),
                Easing = new CubicEaseOut()
            }
        };
        AuthLayer.Opacity = 0;

        // 230 ms is the 220 ms fade plus a margin. Opacity is restored to 1 so the layer is opaque
        // when logout shows it again.
        DispatcherTimer.RunOnce(() =>
        {
            AuthLayer.IsVisible = false;
            AuthLayer.Opacity = 1;
        }, TimeSpan.FromMilliseconds(230));

        UiLog.Add("Signed in as " + CoreBootstrap.CurrentUser?.Username);
        // A failure here is ignored and does not block sign-in.
        try { Services.VstBridge.OnAuthenticated(); } catch { }

        // Hand the pre-warmed tab the live user now (on this UI thread) rather than waiting
        // for a FlUserChanged bus event — removes the blank/placeholder flash when the tab shows.
        if (_tabs.TryGetValue("dashboard", out var dash) && dash is Views.Tabs.DashboardView dv)
            dv.RefreshFromCurrentUser();

        _dock?.CollapseAfterAuth(); // dock narrow; first Pro click will re-show the panel
    }

    private void StartDotsPulse()
    {
        StopDotsPulse();
        _dotsTimeMs = 0;
        _dotsClock.Restart();

        _dotsTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _dotsTimer.Tick += (_, _) =>
        {
            // Adds the real time since the last tick instead of counting ticks, so a late or
            // skipped tick doesn't slow the pulse. The modulo by DotTotalMs wraps back to dot 1's
            // slot: at 1310 ms with a 20 ms gap the time becomes 10.
            _dotsTimeMs = (_dotsTimeMs + _dotsClock.Elapsed.TotalMilliseconds) % DotTotalMs;
            _dotsClock.Restart();
            ApplyDotVisual(LoadingDot1, CalcDotSize(0, _dotsTimeMs));
            ApplyDotVisual(LoadingDot2, CalcDotSize(1, _dotsTimeMs));
            ApplyDotVisual(LoadingDot3, CalcDotSize(2, _dotsTimeMs));
        };
        _dotsTimer.Start();
    }

    private void StopDotsPulse()
    {
        _dotsTimer?.Stop();
        _dotsTimer = null;
        foreach (var dot in new[] { LoadingDot1, LoadingDot2, LoadingDot3 })
            ApplyDotVisual(dot, 0);
    }

    private static void ApplyDotVisual(Avalonia.Controls.Shapes.Ellipse dot, double sizeMultiplier)
    {
        // Maps the 0..1 multiplier to an 8..12 px diameter, applied as a scale of the 12 px
        // ellipse, with opacity running 200..255 out of 255. At 0 the scale is 8/12 ≈ 0.667 and
        // the opacity about 0.784. At 0.5 the int cast gives 10 px, so the scale is 0.833. At 1
        // both values are 1.
        var peak    = Math.Clamp(sizeMultiplier, 0d, 1d);
        var size    = Math.Clamp(8 + (int)(4d * peak), 8, 12);
        dot.RenderTransform = Tx.Scale(size / 12d);
        var opacity = Math.Clamp(200 + (int)(55d * peak), 200, 255);
        dot.Opacity = opacity / 255d;
    }

    // Cubic grow, hold, cubic shrink within each dot's slot of the cycle.
    private static double CalcDotSize(int dotIndex, double currentTimeMs)
    {
        // Each dot owns one 440 ms slot of the 1320 ms loop: dot 0 runs 0–440, dot 1 runs 440–880
        // and dot 2 runs 880–1320. Outside its slot a dot returns 0. At 500 ms dot 1 has progress
        // 60, which is in the grow phase: n = 60/80 − 1 = −0.25, so the size is 1 − 0.0156 ≈
        // 0.984.
        var progress = currentTimeMs - dotIndex * DotCycleMs;
        if (progress < 0 || progress >= DotCycleMs) return 0;

        if (progress < DotGrowMs)
        {
            var n = (progress / DotGrowMs) - 1d;   // -1 → 0 over first phase
            return 1d + (n * n * n);                // 0 → 1
        }

        if (progress < DotGrowMs + DotHoldMs)
            return 1d;

        var z = (progress - DotGrowMs - DotHoldMs) / DotShrinkMs; // 0 → 1 over last phase
        return 1d - (z * z * z);                                   // 1 → 0
    }

    private void OnDeveloperModeChanged(bool on)
    {
        LogsBtn.IsVisible = on;                 // the Developer rail button
        // LogsBtn is hidden before switching away, and the switch goes to Settings only when
        // Developer was the active tab.
        if (!on && ReferenceEquals(_activeTab, LogsBtn))
            SelectTab("settings");             // leaving dev mode while on Developer → back to Settings
        if (on)
            Services.UiPerfMonitor.Start(this);
        else
            Services.UiPerfMonitor.Stop();
    }

    // ── In-app licence popup (opened from Settings → Licence → Activate) ──
    private bool _licenseOpen;
    private int _panelFadeGeneration;

    private void OpenLicensePopup()
    {
        // _licenseOpen lets the posted open callback and the 170 ms close timer detect that a
        // close or reopen superseded them.
        _licenseOpen = true;
        LicensePopupInput.Text = string.Empty;

        // Backdrop fades in first (no scale animation on it — instant on the element).
        LicensePopup.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() },
        };
        // The card has no transitions here, so the scale(0.8) start state applies instantly.
        LicensePopupCard.Transitions = null;
        LicensePopup.Opacity = 0;
        LicensePopupCard.RenderTransform = TransformOperations.Parse("scale(0.8)");
        LicensePopup.IsVisible = true;

        Dispatcher.UIThread.Post(() =>
        {
            if (!_licenseOpen) return;
            // Spring the card from 0.8 to full size.
            LicensePopupCard.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(420),
                    Easing   = new WpfElasticEaseOut(),
                },
            };
            LicensePopup.Opacity           = 1;
            LicensePopupCard.RenderTransform = TransformOperations.Parse("scale(1)");
            LicensePopupInput.Focus();
        }, DispatcherPriority.Background);
    }

    private void CloseLicensePopup()
    {
        _licenseOpen = false;
        LicensePopup.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseIn() },
        };
        LicensePopup.Opacity = 0;
        // Hide after the fade-out completes — but only if a reopen hasn't happened since.
        DispatcherTimer.RunOnce(() =>
        {
            if (_licenseOpen) return;
            LicensePopup.IsVisible = false;
            // 170 ms is the 160 ms fade plus a margin.
            LicensePopup.Opacity = 1;   // reset so the next OpenLicensePopup Transitions animation has correct start
        }, TimeSpan.FromMilliseconds(170));
    }

    private void LicensePopupBackdrop_Pressed(object? sender, PointerPressedEventArgs e) => CloseLicensePopup();
    /// <summary>
    /// Handling the press on the card stops it from bubbling to the backdrop, which would close the
    /// popup.
    /// </summary>
    private void LicensePopupCard_Pressed(object? sender, PointerPressedEventArgs e) => e.Handled = true;
    private void LicensePopupCancel_Click(object? sender, RoutedEventArgs e) => CloseLicensePopup();
    private async void LicensePopupActivate_Click(object? sender, RoutedEventArgs e)
    {
        // The key goes to the server's licence check; the client unlocks nothing itself. Pro
        // only shows once the server's user data says so.
        var key = (LicensePopupInput.Text ?? "").Trim();
        LicensePopupActivateButton.IsEnabled = false;
        try
        {
            var (ok, message) = await global::ElteVo.Services.SignalRService.SignalRService.Instance.ActivateLicenseAsync(key);
            if (!ok)
            {
                NotificationManager.Error("Licence not activated",
                    string.IsNullOrWhiteSpace(message) ? "The licence key was refused." : message, null, 5);
                return;
            }

            CloseLicensePopup();
            await RefreshEntitlementAsync();
            NotificationManager.Success("Licence activated",
                string.IsNullOrWhiteSpace(message) ? "Your licence is active." : message, null, 3);
        }
        finally
        {
            LicensePopupActivateButton.IsEnabled = true;
        }
    }

    /// <summary>Re-reads the subscription fields from the server after an activation.</summary>
    private static async Task RefreshEntitlementAsync()
    {
        var cu = ElteVo.Program.CurrentUser;
        if (cu == null) return;
        try
        {
            var data = await global::ElteVo.Services.SignalRService.SignalRService.Instance.GetUserDataAsync(cu.Id);
            if (data == null || ElteVo.Program.CurrentUser != cu) return;
            cu.SubscriptionTier = data.SubscriptionTier;
            cu.SubscriptionExpiresAt = data.SubscriptionExpiresAt;
            cu.SubscriptionStartedAt = data.SubscriptionStartedAt;
        }
        catch (Exception ex) { UiLog.Add("Entitlement refresh failed: " + ex.Message); }
    }

    /// <summary>Builds every lazily-created tab and realizes the shared popups in an invisible,
    /// focus-safe window-level host — so all the one-time control-library cost is paid now, before
    /// the window is shown. When a tab later becomes the content it's already built (instant).</summary>
    private async Task PrewarmTabsAsync()
    {
        // Every sidebar panel except dashboard, which is built eagerly in the constructor.
        var tabs = new[] { "friends", "online", "session", "projects", "linkups", "games", "settings", "logs" };
        var sw = Stopwatch.StartNew();

        foreach (var tab in tabs)
        {
            try
            {
                var c = GetTab(tab);                       // creates the tab if not yet built
                if (ReferenceEquals(TabHost.Content, c)) continue; // pre-warmed constructor case
                // A control can have only one parent. Mounting it in the near-invisible
                // PrewarmHost realizes its template off-screen.
                PrewarmHost.Content = c;                  // mount offscreen
                (c as ITabOverlayPrewarm)?.PrewarmOverlaysBegin();
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                (c as ITabOverlayPrewarm)?.PrewarmOverlaysEnd();
                c = null;
            }
            catch { }
        }
        // Releases the last prewarmed tab so SelectTab can mount it into TabHost.
        PrewarmHost.Content = null;

        // Realize the shared popups while the login overlay still covers the window, so their
        // one-time IsOpen + template materialization happens before the window goes visible.

        // LicensePopup (the always-present activation dialog).
        try
        {
            // Shown for one background pass at near-zero opacity, then hidden again. Opacity is
            // restored to 1 for OpenLicensePopup's fade.
            LicensePopup.Opacity   = 0.01;
            LicensePopup.IsVisible = true;
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            LicensePopup.IsVisible = false;
            LicensePopup.Opacity   = 1;
        }
        catch { }

        // Representative stand-ins for the runtime-materialized popups the first open realizes too
        // (emoji/profile flyouts + the producer-picker "w" combo template).
        try
        {
            var flyout = new FlyoutPresenter { Content = new TextBlock { Text = "w" } };
            flyout.Classes.Add("profilecard");
            var emoji = new FlyoutPresenter { Content = new TextBlock { Text = "w" } };
            emoji.Classes.Add("emojipicker");

            var combo = new ComboBox { ItemsSource = new[] { "w", "x" }, SelectedIndex = 0 };
            var popup = new Popup
            {
                Placement = PlacementMode.AnchorAndGravity,
                PlacementTarget = this,
                // Near-invisible host for a flyout, a menu flyout, the stand-ins and the combo.
                Child = new StackPanel
                {
                    Opacity = 0.01,
                    Children =
                    {
                        new FlyoutPresenter { Content = new TextBlock { Text = "w" } },
                        new MenuFlyoutPresenter { ItemsSource = new[] { "w" } },
                        flyout,
                        emoji,
                        combo,
                    }
                },
            };
            ((ISetLogicalParent)popup).SetParent(this);
            // Giving the popup the window as its logical parent lets class styles such as
            // "profilecard" resolve while it is open. The parent is removed again afterwards.
            popup.IsOpen = true;
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            try
            {
                // The dropdown opens and closes within one background pass so its template is
                // realized too.
                combo.IsDropDownOpen = true;
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                combo.IsDropDownOpen = false;
            }
            catch { }
            popup.IsOpen = false;
            ((ISetLogicalParent)popup).SetParent(null);
        }
        catch { }

        // Panel-fade chrome: drive a tiny offscreen marker through the same transitions
        // AnimatePanelFadeIn uses, so their first run is paid here, then reset the panel
        // transforms unless a real tab fade has started in the meantime.
        try
        {
            var marker = new Border
            {
                Width = 8, Height = 8,
                Opacity = 0.01,
                IsHitTestVisible = false,
            };
            PrewarmHost.Content = marker;

            marker.RenderTransform = TransformOperations.Parse("translateX(6px) scale(0.985)");

            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

            marker.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(50), Easing = new CubicEaseOut() },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(50), Easing = new WpfBackEaseOut() },
            };
            marker.Opacity = 0.02;
            marker.RenderTransform = TransformOperations.Parse("translateX(0px) scale(1)");

            await Task.Delay(100);
            PrewarmHost.Content = null;

            // If SelectTab starts a real fade during the awaits below, the generation changes.
            // That fade then owns the panel transforms, and they are left alone.
            var gen = _panelFadeGeneration;

            PanelScaleHost.RenderTransform = TransformOperations.Parse("scale(1)");
            TabHost.RenderTransform = TransformOperations.Parse("translateY(0px)");
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            if (gen == _panelFadeGeneration)
            {
                PanelScaleHost.RenderTransform = null;
                TabHost.RenderTransform = null;
            }
        }
        catch { }

        UiLog.Add($"Tab + popup prewarm complete in {sw.ElapsedMilliseconds} ms");
    }

    private void Sidebar_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
            SelectTab(btn);
    }

    // Exposed for the visual-QA harness only — a typed, minimal wrapper bounded to non-secret UI state.
    internal Control ShotGetTabSafe(string tab) => GetTab(tab);   // builds + caches the tab (same as SelectTab)

    /// <summary>Routes a Dashboard tile-button click to its target tab (e.g. "settings").</summary>
    private void OnDashboardNavigate(string tag)
    {
        if (string.IsNullOrEmpty(tag)) return;
        Dispatcher.UIThread.Post(() => { try { SelectTab(tag); } catch { } });
    }

    // Exposed for the visual-QA harness only — non-secret UI state, same contract as ShotGetTabSafe.
    internal void SelectTab(string tag)
    {
        // Matches rail buttons by Tag, hidden ones included, so "logs" resolves even outside
        // developer mode. An unknown tag, or the untagged Exit button, matches nothing and nothing
        // happens.
        var match = SidebarButtonsHost.Children.OfType<Button>()
            .FirstOrDefault(x => x.Tag as string == tag);
        if (match != null) SelectTab(match);
    }

    private void SelectTab(Button b)
    {
        // Clicking the active tab does nothing, so it doesn't re-fade.
        if (ReferenceEquals(b, _activeTab)) return;
        _activeTab?.Classes.Remove("active");
        b.Classes.Add("active");
        _activeTab = b;

        // The XAML transition animates the indicator to the button's Canvas.Top over 220 ms.
        Canvas.SetTop(SidebarIndicator, Canvas.GetTop(b));

        var tab = (b.Tag as string) ?? "";
        // Tags without a title entry are shown as-is.
        PanelTitle.Text = tab switch
        {
            "dashboard" => "Dashboard",
            "friends" => "Friends",
            "online" => "Find producers",
            "session" => "Session",
            "projects"  => "Projects",
            "linkups" => "Linkups",
            "games" => "Gamemodes",
            "logs" => "Logs",
            "settings" => "Settings",
            _ => tab,
        };

        var content = GetTab(tab);
        // The tab may still be mounted in PrewarmHost from prewarming. It is detached first
        // because it cannot have two parents.
        if (ReferenceEquals(PrewarmHost.Content, content))
            PrewarmHost.Content = null;
        TabHost.Content = content;
        AnimatePanelFadeIn();
    }

    private void AnimatePanelFadeIn()
    {
        // Each call bumps the generation. The posted callback and the cleanup timer bail out if a
        // newer fade started, so a quick second click is not stripped by the first click's
        // cleanup.
        var gen = ++_panelFadeGeneration;

        // No transitions yet — set terminal start state before attaching so Avalonia sees the change
        PanelScaleHost.Transitions = null;
        TabHost.Transitions        = null;
        PanelScaleHost.RenderTransform = TransformOperations.Parse("scale(0.985)");
        TabHost.RenderTransform        = TransformOperations.Parse("translateY(10px)");

        // Defer the transition-attach to the background layer pass — by now the tab content's
        // layout / measure cycle has closed, so setting RenderTransform / Transitions doesn't
        // re-enter measurement.
        Dispatcher.UIThread.Post(() =>
        {
            if (gen != _panelFadeGeneration) return;

            PanelScaleHost.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(240),
                    Easing   = new WpfBackEaseOut(),
                },
            };
            TabHost.Transitions = new Transitions
            {
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseOut() },
            };
            PanelScaleHost.RenderTransform = TransformOperations.Parse("scale(1)");
            TabHost.RenderTransform        = TransformOperations.Parse("translateY(0px)");

            // Detach transitions just after they finish so subsequent interactive layout doesn't
            // re-trigger animations, then clear the RenderTransform value outright. With the
            // transitions detached first, the value lands as a single assignment without animating,
            // so the tab subtree renders at its plain layout bounds again.
            DispatcherTimer.RunOnce(() =>
            {
                if (gen != _panelFadeGeneration) return;
                PanelScaleHost.Transitions = null;
                TabHost.Transitions        = null;
                PanelScaleHost.RenderTransform = null;
                TabHost.RenderTransform        = null;
            }, TimeSpan.FromMilliseconds(280));
        }, DispatcherPriority.Background);
    }

    private Control GetTab(string tab)
    {
        // One instance is kept per tag until logout clears the cache. Unknown tags get a
        // placeholder, which is cached the same way.
        if (_tabs.TryGetValue(tab, out var existing))
            return existing;

        var created = tab switch
        {
            "dashboard" => (Control)new DashboardView(),
            "friends"   => new FriendsView(),
            "online"    => new OnlineView(),
            "settings"  => new SettingsView(),
            "games"     => new GamesView(),
            "session"   => new SessionView(),
            "linkups" => new LinkupsView(),
            "projects"    => new ProjectsView(),
            "logs"      => new LogsView(),
            _           => BuildPlaceholder(tab),
        };

        _tabs[tab] = created;
        return created;
    }

    private static Control BuildPlaceholder(string tab) => new Border
    {
        Classes = { "panelCard" },
        Margin = new Thickness(0, 48, 0, 10),
        Child = new StackPanel
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = tab.ToUpperInvariant(), FontSize = 15, FontWeight = FontWeight.SemiBold, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                new TextBlock { Text = "Port pending - see CONVERSION.md", Classes = { "settingsDesc" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
            }
        }
    };

    private void TopStrip_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Drag-only on the top strip and rail, and only while the window is floating —
        // when docked the window follows FL instead.
        if (_dock is { IsFloating: false })
            return;
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    // ── Body edge resize ──
    // While floating, a press within ResizeEdgePx of the window border starts a resize from
    // that edge: an OS resize drag on Windows, a manual resize loop on macOS.
    private const double ResizeEdgePx = 6;

    // Mac-only edge-resize state. The native resize drag doesn't reach us there, so the resize
    // is done by hand in the pointer-move loop: anchor the opposite edges, apply the pointer
    // delta to width/height and move the window so it grows/shrinks like a real OS drag.
    private WindowEdge? _macResizeEdge;        // null when not resizing
    private PixelPoint _macResizeStartPointer;
    private PixelPoint _macResizeStartPos;
    private double _macResizeStartW;
    private double _macResizeStartH;

    private void InstallEdgeResize()
    {
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            // The property pattern matches only a non-null controller. With no dock controller,
            // the window is treated as floating.
            if (_dock is { IsFloating: false })
                return;

            var pt = e.GetCurrentPoint(this);
            if (!pt.Properties.IsLeftButtonPressed)
                return;
            // Presses inside a popup (its own top level) also tunnel through here; they are no edge.
            if (TopLevel.GetTopLevel(e.Source as Visual) != this)
                return;

            var hit = HitTestResizeEdge(e.GetPosition(this));
            if (hit is { } edge)
            {
                if (OperatingSystem.IsMacOS())
                {
                    BeginMacResize(edge, e);
                }
                else
                {
                    BeginResizeDrag(edge, e);
                }
                // Marking the tunnelled press handled keeps the strip's move-drag handler and the
                // controls under the edge from also acting on it.
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        if (OperatingSystem.IsMacOS())
        {
            // Pointer-up / capture-loss must clear the resize state, otherwise the next
            // mouse-move after release would keep dragging.
            AddHandler(PointerReleasedEvent, (_, _) =>
            {
                _macResizeEdge = null;
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
            AddHandler(PointerCaptureLostEvent, (_, _) =>
            {
                _macResizeEdge = null;
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        AddHandler(PointerMovedEvent, (_, e) =>
        {
            if (_dock is { IsFloating: false })
                return;

            // Mac: drive the manual resize loop while the button is down and skip the
            // hover/cursor logic.
            if (_macResizeEdge is not null)
            {
                UpdateMacResize(e);
                return;
            }

            var hit = HitTestResizeEdge(e.GetPosition(this));
            // Runs on every move, so leaving the 6 px band restores the default cursor.
            Cursor = hit switch
            {
                WindowEdge.West or WindowEdge.East => new Cursor(StandardCursorType.SizeWestEast),
                WindowEdge.North or WindowEdge.South => new Cursor(StandardCursorType.SizeNorthSouth),
                WindowEdge.NorthWest or WindowEdge.SouthEast => new Cursor(StandardCursorType.TopLeftCorner),
                WindowEdge.NorthEast or WindowEdge.SouthWest => new Cursor(StandardCursorType.TopRightCorner),
                _ => Cursor.Default,
            };
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void BeginMacResize(WindowEdge edge, PointerPressedEventArgs e)
    {
        _macResizeEdge = edge;
        // The start pointer is kept in screen coordinates because a west or north resize moves the
        // window itself. Window-relative positions would shift under the pointer as the drag runs.
        _macResizeStartPointer = this.PointToScreen(e.GetPosition(this));
        _macResizeStartPos = Position;
        _macResizeStartW = Bounds.Width;
        _macResizeStartH = Bounds.Height;
        // Keep mouseDragged events flowing to this Window even when the cursor leaves
        // it mid-drag.
        e.Pointer.Capture(this);
    }

    private void UpdateMacResize(PointerEventArgs e)
    {
        if (_macResizeEdge is not { } edge)
            return;

        var currentScreen = this.PointToScreen(e.GetPosition(this));
        var dx = currentScreen.X - _macResizeStartPointer.X;
        var dy = currentScreen.Y - _macResizeStartPointer.Y;

        // The floor of 1 keeps the window from collapsing to zero size when MinWidth or MinHeight
        // is 0.
        var minW = Math.Max(1, MinWidth);
        var minH = Math.Max(1, MinHeight);

        // Every move is computed from the snapshot taken at press time, not from the previous
        // move, so rounding never accumulates across a drag.
        double curX = _macResizeStartPos.X;
        double curY = _macResizeStartPos.Y;
        var curW = _macResizeStartW;
        var curH = _macResizeStartH;

        // Anchor opposite edges. Floor at min so new pos+size stays consistent.
        var growsWest = edge is WindowEdge.West or WindowEdge.NorthWest or WindowEdge.SouthWest;
        var growsEast = edge is WindowEdge.East or WindowEdge.NorthEast or WindowEdge.SouthEast;
        var growsNorth = edge is WindowEdge.North or WindowEdge.NorthEast or WindowEdge.NorthWest;
        var growsSouth = edge is WindowEdge.South or WindowEdge.SouthEast or WindowEdge.SouthWest;

        if (growsWest)
        {
            // When dragging the west edge, moving right (positive dx) narrows the window. X shifts
            // by the width that was lost, so the east edge stays put. The clamp also stops X from
            // sliding once the minimum is hit. From x = 100, w = 548 and dx = +50, the result is w
            // = 498, x = 150.
            var newW = Math.Max(minW, curW - dx);
            curX += (curW - newW);
            curW = newW;
        }
        else if (growsEast)
        {
            curW = Math.Max(minW, curW + dx);
        }

        if (growsNorth)
        {
            // Mirrors the west case: Y shifts by the height that was lost, so the south edge stays
            // anchored.
            var newH = Math.Max(minH, curH - dy);
            curY += (curH - newH);
            curH = newH;
        }
        else if (growsSouth)
        {
            curH = Math.Max(minH, curH + dy);
        }

        Width = curW;
        Height = curH;
        Position = new PixelPoint((int)Math.Round(curX), (int)Math.Round(curY));
    }

    private WindowEdge? HitTestResizeEdge(Point p)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        const double g = ResizeEdgePx;
        var left = p.X <= g;
        var right = p.X >= w - g;
        var top = p.Y <= g;
        var bottom = p.Y >= h - g;

        // Corners are tested before single edges, so a press within 6 px of two borders resizes
        // diagonally. For example, (3, 500) on a 548-wide window gives West, while (3, 3) gives
        // NorthWest.
        if (top && left) return WindowEdge.NorthWest;
        if (top && right) return WindowEdge.NorthEast;
        if (bottom && left) return WindowEdge.SouthWest;
        if (bottom && right) return WindowEdge.SouthEast;
        if (left) return WindowEdge.West;
        if (right) return WindowEdge.East;
        if (top) return WindowEdge.North;
        if (bottom) return WindowEdge.South;
        return null;
    }

    private void Logout_Click(object? sender, RoutedEventArgs e)
    {
        // The rail EXIT button: shut the application down, write a clean-exit marker,
        // then terminate the process.
        try
        {
            // Shutdown is attempted first, and its failure is ignored so the exit still proceeds.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.Shutdown(0);
        }
        catch { }

        // Explicit clean-exit marker, so anyone reading Fatal.log can tell this path quit
        // the process and that it was not a crash.
        FendeNor.Engine.Diagnostics.AppLogger.Fatal("Exit",
            "CLEAN EXIT — user clicked the rail EXIT button (Process.Kill self-terminate). NOT a crash.");
        // The marker is written and flushed before Kill, since nothing after a successful Kill
        // runs. Environment.Exit is reached only if Kill throws or returns.
        FendeNor.Engine.Diagnostics.AppLogger.FlushNow(1500);

        try { System.Diagnostics.Process.GetCurrentProcess().Kill(); } catch { }
        Environment.Exit(0);
    }

    // Triggered by logging out inside the Settings → Account tab. The button is wired in
    // SettingsView so we don't need to capture a control reference here.
    private void OnLogoutRequested() => _ = PerformLogoutAsync();

    private async Task PerformLogoutAsync(string? error = null)
    {
        // A failed logout is logged, but the UI still resets to the login state.
        try { await CoreBootstrap.LogoutAsync(); }
        catch (Exception ex) { UiLog.Add("Logout error: " + ex.Message); }

        // Reset tab state so the next login lands on a fresh dashboard. We drop the cached
        // tab instances so they rebuild against the new user identity on next open rather
        // than reusing stale totals.
        _tabs.Clear();
        PrewarmHost.Content = null;
        // TabHost is assigned directly because SelectTab returns early when Dashboard is already
        // the active button, which would leave stale content shown.
        TabHost.Content = GetTab("dashboard");
        SelectTab("dashboard");

        // Drop any half-faded opacity from the post-login fade-out, then bring the auth
        // overlay back as a normal-opacity panel awaiting the Login button.
        AuthLayer.Transitions = null;
        AuthLayer.Opacity = 1;
        AuthLayer.IsVisible = true;
        _dock?.ForceExpanded();

        await ShowLoginPanelAsync(error);
    }

    [HideStrings]
    internal sealed class WpfElasticEaseOut : Easing
    {
        public override double Ease(double progress)
        {
            var t = 1d - progress;
            // t runs from 1 to 0 as progress runs from 0 to 1. The exponential envelope is divided
            // by e^6 − 1 so it equals 1 at t = 1 and 0 at t = 0. Because sin(2.5π) = 1, Ease(0) =
            // 0 and Ease(1) = 1. At progress 0.4 the sine is −1 and the envelope is about 0.0885,
            // so the curve overshoots to about 1.088.
            var wobble = (Math.Exp(6d * t) - 1d) / (Math.Exp(6d) - 1d) * Math.Sin(2.5 * Math.PI * t);
            return 1d - wobble;
        }
    }

    [HideStrings]
    private sealed class WpfBackEaseOut : Easing
    {
        private const double Amplitude = 0.22;

        public override double Ease(double progress)
        {
            var t = 1d - progress;
            // Ease(0) = 1 − (1 − 0) = 0 and Ease(1) = 1. At progress 0.5 the result is 1 − (0.125
            // − 0.11) = 0.985. At progress 0.7 the back term goes negative and the curve
            // overshoots to about 1.026.
            var back = Math.Pow(t, 3d) - t * Amplitude * Math.Sin(Math.PI * t);
            return 1d - back;
        }
    }
}
