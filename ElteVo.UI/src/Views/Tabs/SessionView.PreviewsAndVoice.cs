/*
 * Handles the session view's stream settings popup and voice controls: preview outlines for shared
 * windows, window ownership, the public link row, audio compression limits and the mic and deafen
 * button. Preview state lives in _previewColors, which maps a window id to a color from 1 to 8 and
 * is mirrored to StreamingCoordinator on every change. AnimateStreamSettingsPopup and the delayed
 * callbacks it queues share _streamSettingsOpen, so a close that arrives during an open, or the
 * reverse, wins cleanly. InitVoiceControls and DetachVoice form a pair around the _voiceWired flag
 * and the stored handler fields, and the popup tab methods share _popupTab and the canvas
 * positions of the tab buttons.
 */
using ArmDot.Client;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElteVo.Boot;
using ElteVo.Core.Engine;
using ElteVo.Core.Networking;
using ElteVo.Core.Security;
using ElteVo.Services.Chat;
using ElteVo.UI.Controls;
using ElteVo.UI.ViewModels;
using ElteVo.UI.ViewModels.Tabs.Friends;
using ElteVo.UI.ViewModels.Tabs.LeftRuntime;
using ElteVo.UI.Views.Dialogs;
using ElteVo.UI.Services;
using ElteVo.UI.Views.Tabs.Friends;
using ElteVo.UI.Views.Tabs.LeftRuntime;
using ElteVo.UI.Views.Tabs.Right;
using ElteVo.Network;
using FendeNor.Engine.Audio;
using FendeNor.Engine.Input.WindowRouting;
using global::Avalonia.Input.Platform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Program = ElteVo.Program;
using WpfElasticEaseOut = ElteVo.UI.Views.OverlayShellWindow.WpfElasticEaseOut;

namespace ElteVo.UI.Views.Tabs;

public partial class SessionView : UserControl, ITabOverlayPrewarm
{
    /// <summary>
    /// Works as a toggle. A window that already has a color loses its outline; any other window
    /// takes the next free color. The routing list is rebuilt afterwards so it shows the new
    /// outline state.
    /// </summary>
    private void TogglePreview(string windowId)
    {
        try
        {
            if (_previewColors.Remove(windowId))
                StreamingCoordinator.SetPreviewOutline(windowId, null);
            else
            {
                byte color = NextPreviewColor();
                _previewColors[windowId] = color;
                StreamingCoordinator.SetPreviewOutline(windowId, color);
            }

            RebuildWindowRoutingList();
        }
        catch { }
    }

    /// <summary>
    /// Returns the lowest color from 1 to 8 that no preview uses. When all eight are taken it falls
    /// back to Count % 8 + 1, so colors start to repeat: with 8 previews this gives 1, and with 9
    /// it gives 2.
    /// </summary>
    private byte NextPreviewColor()
    {
        var used = new HashSet<byte>(_previewColors.Values);
        for (byte c = 1; c <= 8; c++)
            if (!used.Contains(c))
                return c;
        return (byte)(_previewColors.Count % 8 + 1);
    }

    /// <summary>
    /// Returns early when nothing is outlined, so the coordinator is not called without need. The
    /// local map is cleared before that call, so it ends up empty even if the call throws.
    /// </summary>
    private void ClearAllPreviews()
    {
        if (_previewColors.Count == 0)
            return;
        _previewColors.Clear();
        try
        {
            StreamingCoordinator.ClearPreviewOutlines();
        }
        catch { }
    }

    /// <summary>
    /// Drops previews for windows that are no longer in the given list. Ids are compared ordinally.
    /// </summary>
    private void PrunePreviews(List<DawWindow> windows)
    {
        if (_previewColors.Count == 0)
            return;
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in windows)
            live.Add(w.Id);
        // The keys to remove are copied with ToList first, because removing from _previewColors
        // while enumerating its Keys would throw. Each outline is cleared inside its own try, so
        // one failure does not stop the rest.
        foreach (var id in _previewColors.Keys.Where(i => !live.Contains(i)).ToList())
        {
            _previewColors.Remove(id);
            try
            {
                StreamingCoordinator.SetPreviewOutline(id, null);
            }
            catch { }
        }
    }

    /// <summary>
    /// Steps the owner of a window through the list in order: unowned, then viewer 0, 1, and so on
    /// up to the last viewer, then unowned again. With three viewers and viewer 2 as owner, next is
    /// 3, which is at least Count, so the window is unassigned. An owner who is not in the list
    /// gives FindIndex -1, so next is 0 and the first viewer takes the window.
    /// </summary>
    private void CycleWindowOwner(string windowId, List<(string Uid, string Name, byte Color)> viewers)
    {
        try
        {
            if (viewers.Count == 0)
            {
                SetPublicLinkHint("Nobody has joined yet.", "#9A9A92");
                return;
            }

            var current = StreamingCoordinator.GetWindowOwner(windowId);
            int idx = current == null ? -1 : viewers.FindIndex(v => string.Equals(v.Uid, current, StringComparison.Ordinal));
            int next = idx + 1;
            if (next >= viewers.Count)
                StreamingCoordinator.UnassignWindow(windowId);
            else
                StreamingCoordinator.AssignWindow(viewers[next].Uid, windowId);
            RebuildWindowRoutingList();
        }
        catch { }
    }

    /// <summary>
    /// Builds a small grey line of text that wraps, for notes inside the routing UI.
    /// </summary>
    private static TextBlock MutedLine(string text) => new()
    {
        Text = text,
        FontSize = 11.0,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.Parse("#64645F"))
    };

    /// <summary>
    /// Events that arrive before the view is loaded are ignored, since the controls they would
    /// rebuild are not yet in use.
    /// </summary>
    private void OnDawWindowsChanged(List<DawWindow> windows)
    {
        if (!IsLoaded)
            return;
        RebuildWindowRoutingList();
    }

    private void OnMultiCursorStateChanged(string reason)
    {
        if (!IsLoaded)
            return;
        RefreshWindowRouting();
    }

    /// <summary>
    /// Rebuilds the row of watcher pills from the start on each call. A null or empty array clears
    /// the row and hides the panel. The panel shows only when there are watchers and the public
    /// link panel is also visible.
    /// </summary>
    private void OnPublicWatchWatchersChanged(string[] names)
    {
        try
        {
            PublicLinkWatchersWrap.Children.Clear();
            bool anyWatchers = names != null && names.Length > 0;
            PublicLinkWatchersPanel.IsVisible = anyWatchers && PublicLinkPanel.IsVisible;
            if (!anyWatchers)
                return;
            foreach (var raw in names)
            {
                // Each raw name is resolved to a display name, a color and a picture. These fill
                // an 18 px avatar disc that sits next to the name inside a rounded pill.
                var (display, colorHex, pfp) = Avatars.Resolve(raw, null);
                var disc = new Ellipse { Width = 18, Height = 18 };
                Avatars.FillEllipse(disc, colorHex, pfp);
                var pill = new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#1C1C1C")),
                    CornerRadius = new CornerRadius(999.0),
                    Padding = new Thickness(5, 3, 9, 3),
                    Margin = new Thickness(0, 0, 6, 4)
                };
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                row.Children.Add(disc);
                row.Children.Add(new TextBlock
                {
                    Text = display,
                    FontSize = 11.0,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.Parse("#D2D2C8"))
                });
                pill.Child = row;
                PublicLinkWatchersWrap.Children.Add(pill);
            }
        }
        catch { }
    }

    /// <summary>
    /// The status dot is green while the link is live and grey when it is not.
    /// </summary>
    private void UpdatePublicLinkRow(bool live, string statusText)
    {
        PublicLinkStatusText.Text = statusText;
        PublicLinkStatusDot.Fill = new SolidColorBrush(live
            ? Color.FromRgb(35, 165, 90)
            : Color.FromRgb(90, 90, 90));
    }

    /// <summary>
    /// The text is set before the color is parsed. A bad hex string therefore still updates the
    /// text and only keeps the old foreground.
    /// </summary>
    private void SetPublicLinkHint(string text, string colorHex)
    {
        PublicLinkHint.Text = text;
        try
        {
            PublicLinkHint.Foreground = new SolidColorBrush(Color.Parse(colorHex));
        }
        catch { }
    }

    /// <summary>
    /// Pressing the dimmed backdrop outside the popup closes it.
    /// </summary>
    private void StreamSettingsBackdrop_Pressed(object sender, PointerPressedEventArgs e)
    {
        AnimateStreamSettingsPopup(open: false);
    }

    /// <summary>
    /// _streamSettingsOpen records the latest request. The callbacks queued below check it, so a
    /// close during opening, or a reopen during closing, is not overridden.
    /// </summary>
    private void AnimateStreamSettingsPopup(bool open)
    {
        _streamSettingsOpen = open;
        if (open)
        {
            // Controls are synced before the popup shows, so a free user never sees compression
            // switched off, and the window list follows whether this user is hosting now.
            SyncAudioCompressionUi();
            RefreshWindowRouting();
            // Transitions are replaced on every open and close. Opening eases out with an elastic
            // scale; closing uses shorter cubic ease-in curves.
            StreamSettingsBackdrop.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(200.0), Easing = new CubicEaseOut() }
            };
            StreamSettingsPopup.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(180.0), Easing = new CubicEaseOut() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(420.0), Easing = new WpfElasticEaseOut() }
            };
            StreamSettingsBackdrop.IsVisible = true;
            StreamSettingsPopup.IsVisible = true;
            // Final values are set in a later dispatcher pass at Background priority, after the
            // controls have become visible. That way they change from their current values and the
            // transitions run, instead of jumping straight to the end.
            Dispatcher.UIThread.Post(delegate
            {
                if (!_streamSettingsOpen)
                    return;
                StreamSettingsBackdrop.Opacity = 0.55;
                StreamSettingsPopup.Opacity = 1.0;
                StreamSettingsPopup.RenderTransform = TransformOperations.Parse("scale(1)");
            }, DispatcherPriority.Background);
        }
        else
        {
            StreamSettingsBackdrop.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(160.0), Easing = new CubicEaseIn() }
            };
            StreamSettingsPopup.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(140.0), Easing = new CubicEaseIn() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(160.0), Easing = new CubicEaseIn() }
            };
            StreamSettingsBackdrop.Opacity = 0.0;
            StreamSettingsPopup.Opacity = 0.0;
            // Shrinks the popup to 0.85 as it fades, which is the scale the opening animation
            // grows from.
            StreamSettingsPopup.RenderTransform = TransformOperations.Parse("scale(0.85)");
            // Hides the controls only after 170 ms, which is past the longest closing transition
            // of 160 ms, and only if no reopen has happened in the meantime.
            DispatcherTimer.RunOnce(delegate
            {
                if (!_streamSettingsOpen)
                {
                    StreamSettingsPopup.IsVisible = false;
                    StreamSettingsBackdrop.IsVisible = false;
                }
            }, TimeSpan.FromMilliseconds(170.0));
        }
    }

    /// <summary>
    /// Free users are forced to compressed audio, and both the toggle and the slider are disabled
    /// for them. Pro users choose between compression with a bitrate and lossless PCM.
    /// </summary>
    private void SyncAudioCompressionUi()
    {
        bool pro = Program.CurrentUser?.HasActiveProSubscription() == true;
        bool compress = CompressAudioToggle.IsChecked == true;
        // The slider value is truncated and clamped to 96–510 kbps. For example, 256.7 reads as
        // 256 and 50 reads as 96.
        int step = Math.Clamp((int)AudioBitrateSlider.Value, 96, 510);
        // Set while the controls are changed in code. It is reset in finally, so it is cleared
        // even if a setter throws.
        _suppressToggleEvents = true;
        try
        {
            if (!pro)
            {
                CompressAudioToggle.IsChecked = true;
                compress = true;
            }
            CompressAudioToggle.IsEnabled = pro;
            AudioBitrateSlider.IsEnabled = pro && compress;
            AudioBitrateSlider.Opacity = pro && compress ? 1.0 : 0.4;
            AudioBitrateValueLabel.Text = !pro
                ? "128 kbps · Free"
                : compress
                    ? $"{step} kbps"
                    : "Lossless PCM · best (~1536 kbps)";
            CompressAudioInfoLabel.Text = !pro
                ? "Free plays audio at 128 kbps. Go Pro for up to 510 kbps, or lossless PCM (best)."
                : compress
                    ? "Compressed audio, up to 510 kbps. Turn compression off for lossless PCM (best, far higher quality)."
                    : "Lossless PCM, the highest quality (far above 510 kbps). Best for mixing on a strong connection; uses much more upload.";
        }
        finally
        {
            _suppressToggleEvents = false;
        }
    }

    // ---------------------------------------------------------------- voice
    private void InitVoiceControls()
    {
        // Guarded by _voiceWired so the handlers are attached once. DetachVoice clears the flag so
        // a later call can wire them again.
        if (_voiceWired)
            return;
        _voiceWired = true;
        var voice = ElteVo.Services.Voice.VoiceManager.Instance;
        try
        {
            // When no user is signed in, the voice manager gets an empty id.
            voice.LocalUserId = global::ElteVo.Program.CurrentUser?.Id ?? "";
        }
        catch { }
        // While hovered, the glyph turns white only when the mic is live and not deafened. Leaving
        // the button restores the full state.
        VoiceMicButton.PointerEntered += delegate
        {
            if (voice.MicEnabled && !voice.Deafened)
                VoiceMicGlyph.Fill = Brushes.White;
        };
        VoiceMicButton.PointerExited += delegate
        {
            ApplyVoiceButtonState();
        };
        VoiceMicButton.Click += delegate
        {
            // A click while deafened only undeafens and leaves the mic setting as it was.
            if (voice.Deafened)
            {
                voice.Deafened = false;
                return;
            }

            voice.SetMicEnabled(!voice.MicEnabled);
        };
        // Registered for the tunnel phase, so a right press is seen first. It toggles deafen and
        // marks the event handled.
        VoiceMicButton.AddHandler(InputElement.PointerPressedEvent,
            (EventHandler<PointerPressedEventArgs>)delegate (object? s, PointerPressedEventArgs e)
            {
                if (!e.GetCurrentPoint(VoiceMicButton).Properties.IsRightButtonPressed)
                    return;
                e.Handled = true;
                voice.Deafened = !voice.Deafened;
            },
            RoutingStrategies.Tunnel, handledEventsToo: false);
        // Stored in fields so DetachVoice can remove the same delegate instances. Each one posts
        // to the UI thread before it touches controls.
        _micChangedHandler = delegate
        {
            Dispatcher.UIThread.Post(ApplyVoiceButtonState);
        };
        _deafenChangedHandler = delegate
        {
            Dispatcher.UIThread.Post(ApplyVoiceButtonState);
        };
        _effectChangedHandler = delegate
        {
            Dispatcher.UIThread.Post(SyncFxCombo);
        };
        _muteChangedHandler = delegate
        {
            Dispatcher.UIThread.Post(RefreshMutedBadges);
        };
        voice.MicEnabledChanged += _micChangedHandler;
        voice.DeafenedChanged += _deafenChangedHandler;
        voice.VoiceEffectChanged += _effectChangedHandler;
        voice.UserMuteChanged += _muteChangedHandler;
        voice.UserSpeakingChanged += OnUserSpeakingChanged;
        // The slash stroke animates its dash offset over SlashMs, so it draws in and out when the
        // mic state changes.
        VoiceSlash.Transitions = new Transitions
        {
            new DoubleTransition { Property = Shape.StrokeDashOffsetProperty, Duration = TimeSpan.FromMilliseconds(SlashMs), Easing = new CubicEaseOut() }
        };
        ApplyVoiceButtonState();
        BuildStreamPopupTabs();
        BuildVoiceInputTab();
    }

    /// <summary>
    /// Each unsubscription is wrapped on its own, so one failure does not leave the other handlers
    /// attached. The fields and the flag are reset afterwards.
    /// </summary>
    private void DetachVoice()
    {
        var voice = ElteVo.Services.Voice.VoiceManager.Instance;
        try
        {
            if (_micChangedHandler != null)
                voice.MicEnabledChanged -= _micChangedHandler;
        }
        catch { }
        try
        {
            if (_deafenChangedHandler != null)
                voice.DeafenedChanged -= _deafenChangedHandler;
        }
        catch { }
        try
        {
            if (_effectChangedHandler != null)
                voice.VoiceEffectChanged -= _effectChangedHandler;
        }
        catch { }
        try
        {
            if (_muteChangedHandler != null)
                voice.UserMuteChanged -= _muteChangedHandler;
        }
        catch { }
        try
        {
            voice.UserSpeakingChanged -= OnUserSpeakingChanged;
        }
        catch { }
        _micChangedHandler = null;
        _deafenChangedHandler = null;
        _effectChangedHandler = null;
        _muteChangedHandler = null;
        _voiceWired = false;
    }

    /// <summary>
    /// Clears the existing buttons first so a rebuild does not add duplicates. Buttons are placed
    /// on a canvas at PopupTabX, with widths from PopupTabW.
    /// </summary>
    private void BuildStreamPopupTabs()
    {
        StreamPopupTabs.Children.Clear();
        _popupTabButtons.Clear();
        for (int i = 0; i < PopupTabLabels.Length; i++)
        {
            // idx is copied for each loop pass so each click handler captures its own tab index.
            int idx = i;
            var b = new Button
            {
                Classes = { "paneltab", "flat" },
                Width = PopupTabW[i],
                Height = 26,
                Content = new TextBlock { Text = PopupTabLabels[i], VerticalAlignment = VerticalAlignment.Center }
            };
            b.Click += (_, __) => SelectPopupTab(idx);
            Canvas.SetLeft(b, PopupTabX[i]);
            Canvas.SetTop(b, 0.0);
            _popupTabButtons.Add(b);
            StreamPopupTabs.Children.Add(b);
        }
        // Draws a 309 px dark divider at y 28. The yellow indicator sits on top of it and slides
        // along Canvas.Left.
        StreamPopupTabs.Children.Add(MakeLine(309.0, "#212121", 0.0, 28.0));
        _popupTabIndicator = MakeLine(PopupTabW[0], "#FFE765", PopupTabX[0], 28.0);
        _popupTabIndicator.Transitions = new Transitions
        {
            new DoubleTransition { Property = Canvas.LeftProperty, Duration = TimeSpan.FromMilliseconds(180.0), Easing = new CubicEaseOut() }
        };
        StreamPopupTabs.Children.Add(_popupTabIndicator);
        SelectPopupTab(0);
    }

    /// <summary>
    /// Needs at least two tab buttons. Non-hosts lose tab 0, and tab 1 moves into tab 0's slot.
    /// </summary>
    private void ApplyPopupTabPermissions(bool isHost)
    {
        if (_popupTabButtons.Count < 2)
            return;
        _popupTabButtons[0].IsVisible = isHost;
        Canvas.SetLeft(_popupTabButtons[1], isHost ? PopupTabX[1] : PopupTabX[0]);
        // A non-host who is not on tab 1 is moved there. SelectPopupTab then places the indicator
        // itself.
        if (!isHost && _popupTab != 1)
        {
            SelectPopupTab(1);
            return;
        }

        // Otherwise the indicator is snapped to the current button, because tab 1 may have just
        // moved.
        if (_popupTabIndicator != null)
            Canvas.SetLeft(_popupTabIndicator, Canvas.GetLeft(_popupTabButtons[_popupTab]));
    }

    private void SelectPopupTab(int idx)
    {
        // Gives the swipe direction: 1 when moving right or reselecting the same tab, -1 when
        // moving left.
        double dir = idx >= _popupTab ? 1 : -1;
        bool tabChanged = idx != _popupTab;
        _popupTab = idx;
        for (int i = 0; i < _popupTabButtons.Count; i++)
        {
            var classes = _popupTabButtons[i].Classes;
            bool active = i == idx;
            if (active && !classes.Contains("active"))
                classes.Add("active");
            else if (!active)
                classes.Remove("active");
        }

        if (_popupTabIndicator != null)
        {
            _popupTabIndicator.Width = PopupTabW[idx];
            // The position is read from the button's current Canvas.Left, so the indicator follows
            // tab 1 after it has moved. PopupTabX is used only when no button exists at that
            // index.
            Canvas.SetLeft(_popupTabIndicator, idx < _popupTabButtons.Count ? Canvas.GetLeft(_popupTabButtons[idx]) : PopupTabX[idx]);
        }

        StreamTabPane.IsVisible = idx == 0;
        VoiceTabPane.IsVisible = idx == 1;
        if (idx == 1)
            SyncFxCombo();
        // Reselecting the current tab still refreshes the panes and the FX combo, but skips the
        // swipe animation.
        if (!tabChanged)
            return;
        Visual pane = idx == 0 ? StreamTabPane : VoiceTabPane;
        ElteVo.UI.Controls.Tx.SwipeIn(pane, (int)dir);
    }
}
