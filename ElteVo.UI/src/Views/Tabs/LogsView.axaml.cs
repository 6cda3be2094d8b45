/*
 * A developer test tab whose click handlers each open a popup, overlay or window, or run a
 * pipeline check, without a live session. Outcomes are reported through the DevTestStatus text and
 * the UiLog. Three fields hold state between clicks. One stops the encode test from running twice
 * at once. The other two keep the radial menu and quick-chat test windows so that a second click
 * closes them instead of opening another.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using ElteVo.UI.Diagnostics;
using FendeNor.Engine.Encoding;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElteVo.UI.Views.Tabs;

/// <summary>
/// "Dev tools": a single test bench with a button for every popup / window /
/// pipeline stage, so each surface can be checked without a live session or a
/// second user.
/// </summary>
[ArmDot.Client.HideStrings]
[ArmDot.Client.ObfuscateControlFlow]
public partial class LogsView : UserControl {
    /// <summary>
    /// Set on the UI thread when the encode test starts, and cleared only inside the callback
    /// posted back to the UI thread.
    /// </summary>
    private bool _hwEncodeTestRunning;
    /// <summary>
    /// Non-null while the test radial menu is open; its MenuClosed handler resets it.
    /// </summary>
    private HostRadialMenuWindow? _radialTest;
    private MinecraftChatWindow? _quickChatTest;

    /// <summary>
    /// If no user is signed in, the card shows the name "you", and that name also stands in for the
    /// missing id.
    /// </summary>
    public LogsView() {
        InitializeComponent();

        // ProfileCard demo: the current user's own card.
        Controls.ProfileCard.AttachUser(ProfileCardButton, () => {
            var cu = ElteVo.Program.CurrentUser;
            var name = cu?.Username ?? "you";
            return (cu?.Id ?? name, name, Controls.Avatars.Resolve(name, null).Item2, true);
        });
    }

    private void LogsCopy_Click(object? sender, RoutedEventArgs e) {
        var top = TopLevel.GetTopLevel(this);
        var cb = top?.Clipboard;
        // The clipboard can be null when the view has no top level. The write is fire-and-forget,
        // so the status text below is set without waiting for it.
        if (cb != null) _ = cb.SetTextAsync(UiLog.Snapshot());
        DevTestStatus.Text = "Logs copied to the clipboard.";
    }

    // -------- viewer loopback proof-of-life --------

    private void ViewerLoopback_Click(object? sender, RoutedEventArgs e) {
        DevTestStatus.Text = "Opening the loopback viewer - it runs capture → encode → decode → present locally and names the backends in its status strip.";
        ViewerTestWindow.ShowOrFocus();
    }

    // -------- hardware encode self-test --------

    private void HwEncodeTest_Click(object? sender, RoutedEventArgs e) {
        // Returns early on re-entry. Disabling the button also keeps a second click from starting
        // a parallel run.
        if (_hwEncodeTestRunning) return;
        _hwEncodeTestRunning = true;
        HwEncodeTestButton.IsEnabled = false;
        DevTestStatus.Text = "Running capture+encode test (10s)…";
        // Runs on the thread pool so the roughly ten-second test does not block the UI. With
        // ConfigureAwait(false), the code after the await may continue off the UI thread.
        _ = Task.Run(async () => {
            EncoderLiveTest.LiveResult? result = null;
            string? throwMsg = null;
            try {
                result = await EncoderLiveTest.RunAsync().ConfigureAwait(false);
            } catch (Exception ex) {
                // The exception is caught and turned into text, so it does not escape the
                // discarded task.
                throwMsg = $"{ex.GetType().Name}: {ex.Message}";
            }
            // Control updates must run on the Avalonia UI thread, so the button reset and the
            // status update are posted there.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                HwEncodeTestButton.IsEnabled = true;
                _hwEncodeTestRunning = false;
                // Checked in order: a thrown exception, then no result, then pass or fail.
                if (throwMsg != null) {
                    DevTestStatus.Text = "Encode test threw: " + throwMsg;
                    return;
                }
                if (result == null) {
                    DevTestStatus.Text = "Encode test produced no result.";
                    return;
                }
                if (result.Success) {
                    // N0 adds group separators and F1 keeps one decimal. For example, 1234567
                    // bytes over 10.04 s shows as "1,234,567 bytes" and "10.0s", depending on
                    // culture.
                    DevTestStatus.Text = $"PASS. backend: {result.Backend}, frames: {result.FramesEncoded} ({result.TotalBytes:N0} bytes), {result.Duration.TotalSeconds:F1}s.";
                } else {
                    DevTestStatus.Text = "FAIL. backend: " + result.Backend + ". " + result.ErrorMessage;
                }
            });
        });
    }

    // -------- floating overlays (toggle open / close) --------

    private void RadialMenu_Click(object? sender, RoutedEventArgs e) {
        // Toggle: if the menu is already open, ask it to close and stop here. The MenuClosed
        // handler then clears the field.
        if (_radialTest != null) { _radialTest.RequestClose(); return; }
        var w = new HostRadialMenuWindow();
        w.SetInitialState(false, false, true, false);
        // Interact with every ring and watch the log.
        w.OnBlockInputChanged += v => UiLog.Add($"[dev] radial: block input → {v}");
        w.OnAudioMutedChanged += v => UiLog.Add($"[dev] radial: mute → {v}");
        w.OnHostPriorityChanged += v => UiLog.Add($"[dev] radial: host mouse priority → {v}");
        w.OnMouseControlAllowlistChanged += list => UiLog.Add("[dev] radial: control allow-list → [" + string.Join(", ", list) + "]");
        // Seed a small fake viewer roster.
        w.SetControlRoster(new List<string> { "alice", "bob", "charlie" }, null);
        w.OnPrivacyModeChanged += v => UiLog.Add($"[dev] radial: privacy → {v}");
        w.OnEndSession += () => UiLog.Add("[dev] radial: end session");
        w.OnKickAll += () => UiLog.Add("[dev] radial: kick all");
        w.OnQuickChatOpen += () => UiLog.Add("[dev] radial: quick chat");
        // Clearing the field on close lets the next click build a fresh window.
        w.MenuClosed += () => _radialTest = null;
        _radialTest = w;
        w.Show();
        DevTestStatus.Text = "Radial menu opened (toggles only log here - no live session). Click again to close.";
    }

    private void EditProfile_Click(object? sender, RoutedEventArgs e) {
        // Same centered card + backdrop the live shell raises.
        Controls.CosmeticsEditor.Show();
        DevTestStatus.Text = "Edit-Profile popup opened over the shell (backdrop + centered card).";
    }

    private void EmojiPicker_Click(object? sender, RoutedEventArgs e) {
        Controls.EmojiPicker.Toggle(EmojiPickerButton,
            insertEmoji: em => DevTestStatus.Text = "Emoji picked: " + em,
            sendGif: url => DevTestStatus.Text = "GIF picked: " + url);
    }

    private void QuickChat_Click(object? sender, RoutedEventArgs e) {
        // Closing here clears the field directly. The Closed handler below also clears it when the
        // window is closed some other way.
        if (_quickChatTest != null) { _quickChatTest.Close(); _quickChatTest = null; return; }
        var w = new MinecraftChatWindow();
        w.SendTextRequested += t => {
            UiLog.Add("[dev] session chat send: " + t);
            // Local echo: the sent text is logged and appended as the user's own message, since no
            // session receives it.
            w.AppendMessage("You", t, true);
        };
        w.Closed += (_, _) => _quickChatTest = null;
        _quickChatTest = w;
        // The position is set before Show, and the seed messages are appended after it.
        w.PositionBottomLeftOfDaw();
        w.Show();
        // Seed a little chat so the list is populated.
        w.AppendMessage("loop_maker", "yo that bassline is filthy", false);
        w.AppendMessage("Demo_Producer", "swap the snare on the turnaround?", false);
        w.AppendMessage("You", "one sec, bouncing it", true);
        DevTestStatus.Text = "Session chat opened (local echo - no live session). Click again to close.";
    }

    private void RouletteDemo_Click(object? sender, RoutedEventArgs e) {
        WithGamesView(g => g.StartDemoRound());
    }

    private void RouletteDropDemo_Click(object? sender, RoutedEventArgs e) {
        // The demo round starts first, then the drop overlay is shown on top of it.
        WithGamesView(g => { g.StartDemoRound(); g.DemoDropOverlay(); });
    }

    /// <summary>Switch to the GAMES tab and run something on its (shell-owned) GamesView.</summary>
    private void WithGamesView(Action<GamesView> run) {
        // This only works while the tab is hosted in the OverlayShellWindow. Anywhere else, the
        // demo is logged as skipped.
        if (TopLevel.GetTopLevel(this) is not OverlayShellWindow shell) {
            UiLog.Add("[dev] demo: shell not found.");
            return;
        }
        // The games tab is selected before its view is fetched. If the fetch does not return a
        // GamesView, the action is silently skipped.
        shell.SelectTab("games");
        if (shell.ShotGetTabSafe("games") is GamesView g) run(g);
    }

    // -------- updater --------

    private void UpdaterPreview_Click(object? sender, RoutedEventArgs e) {
        UpdateWindow.ShowPreview();
        DevTestStatus.Text = "Updater preview opened - the bar fills and the window closes itself.";
    }

    // -------- modern notification toasts --------

    private void NotifTest_Click(object? sender, RoutedEventArgs e) {
        // The toast kind comes from the button's Tag. A non-Button sender, a null Tag or an
        // unknown string all fall through to the info case.
        var kind = (sender as Button)?.Tag as string ?? "info";
        switch (kind) {
            case "success":
                ElteVo.Utils.NotificationManager.Success("Test success",
                    "This is a success toast from the developer tab.", null, 3);
                break;
            case "warning":
                ElteVo.Utils.NotificationManager.Warning("Test warning",
                    "This is a warning toast from the developer tab.", null, 3);
                break;
            case "error":
                // This case passes 0 as the last argument where the other cases pass 3, which
                // matches its text saying it does not auto-close.
                ElteVo.Utils.NotificationManager.Error("Test error",
                    "This is an error toast - it does not auto-close.", null, 0);
                break;
            case "interactive":
                // Each of the two buttons only logs its click, so you can confirm that button
                // callbacks fire.
                ElteVo.Utils.NotificationManager.Info("Collaboration invite",
                    "TestUser invited you to collaborate.",
                    new ElteVo.UI.NotificationToastForm.NotificationButton[] {
                        new("Accept", () => ElteVo.UI.Diagnostics.UiLog.Add("[dev] interactive toast: Accept clicked")),
                        new("Decline", () => ElteVo.UI.Diagnostics.UiLog.Add("[dev] interactive toast: Decline clicked"))
                    }, 3);
                break;
            default:
                ElteVo.Utils.NotificationManager.Info("Test info",
                    "This is an info toast from the developer tab.", null, 3);
                break;
        }
        // The raw kind string is echoed back, even when an unknown Tag was shown as an info toast.
        DevTestStatus.Text = "Raised a '" + kind + "' notification - check the top-left toast.";
    }
}
