/*
 * Keeps a session header's four participant slots in step with the session manager. Room and
 * roster events, plus late avatar, frame, effect and name-colour lookups, all go through
 * PostRefresh onto the UI thread. There RefreshFromManager builds an ordered roster and
 * PopulateSlots places up to four avatar cards on a canvas, animating new occupants in and sliding
 * kept ones to their new positions. PopulateSlots also passes slot-to-user maps to the voice and
 * plugin-link code and raises join toasts. The _slotParticipants array is the shared state read
 * later by right-click menus and mute badges, and OnLoggedOut removes every subscription.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ElteVo.Managers;
using ElteVo.UI.Controls;
using Avalonia.Interactivity;
using ElteVo.Services.Voice;
using FendeNor.Engine.Input.WindowRouting;
using ElteVo.UI.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteVo.UI.Views.Tabs;

public partial class SessionView : UserControl, ITabOverlayPrewarm
{
    /// <summary>
    /// _btnShown holds the last requested state for each control. Repeated requests for the same
    /// state are ignored, and the delayed callbacks check it to see whether a newer request has
    /// replaced the one that scheduled them.
    /// </summary>
    private void AnimateButtonVisibility(Avalonia.Controls.Control b, bool show)
    {
        if (_btnShown.TryGetValue(b, out var cur) && cur == show) return;
        _btnShown[b] = show;

        b.RenderTransformOrigin = Avalonia.RelativePoint.Center;

        if (show)
        {
            // Transitions are cleared first so the starting scale and opacity apply at once
            // instead of animating from the current values.
            b.Transitions = null;
            b.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(0.5)");
            b.Opacity = 0;
            b.IsVisible = true;

            // Posting at Background priority lets the start values take effect before transitions
            // are attached, so that setting the targets below actually animates.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A hide request made before this runs wins, and the button stays in its hidden
                // animation.
                if (_btnShown.TryGetValue(b, out var shouldBeShown) && !shouldBeShown) return;

                b.Transitions = new Avalonia.Animation.Transitions
                {
                    new Avalonia.Animation.DoubleTransition
                    {
                        // The Canvas.Left transition is included so the button still slides if it
                        // is moved while this set is active.
                        Property = Avalonia.Controls.Canvas.LeftProperty,
                        Duration = TimeSpan.FromMilliseconds(320),
                        Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                    },
                    new Avalonia.Animation.TransformOperationsTransition
                    {
                        Property = Avalonia.Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(380),
                        Easing = new Avalonia.Animation.Easings.BackEaseOut(),
                    },
                    new Avalonia.Animation.DoubleTransition
                    {
                        Property = Avalonia.Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                        Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                    },
                };

                b.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
                b.Opacity = 1;

                // 400 ms is just past the longest transition (380 ms). After that, if the button
                // is still meant to be shown, the rest transitions replace the entrance set and
                // the transform is cleared back to its default.
                Avalonia.Threading.DispatcherTimer.RunOnce(() =>
                {
                    if (_btnShown.TryGetValue(b, out var still) && still)
                    {
                        b.Transitions = ButtonRestTransitions();
                        b.ClearValue(Avalonia.Visual.RenderTransformProperty);
                    }
                }, TimeSpan.FromMilliseconds(400));

            }, Avalonia.Threading.DispatcherPriority.Background);
        }
        else
        {
            // A button that is already invisible has nothing to animate out. _btnShown was still
            // set to false above.
            if (!b.IsVisible) return;

            b.Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Avalonia.Controls.Canvas.LeftProperty,
                    Duration = TimeSpan.FromMilliseconds(320),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                },
                new Avalonia.Animation.TransformOperationsTransition
                {
                    Property = Avalonia.Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(160),
                    Easing = new Avalonia.Animation.Easings.CubicEaseIn(),
                },
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Avalonia.Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(160),
                    Easing = new Avalonia.Animation.Easings.CubicEaseIn(),
                },
            };

            // Shrinks to 0.6 and fades over 160 ms, with ease-in easing, while the button is still
            // visible.
            b.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(0.6)");
            b.Opacity = 0;

            // At 180 ms the fade has finished. If no show request came in meanwhile, the button is
            // collapsed first and then its transform and opacity are reset, so the reset is never
            // seen.
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                if (_btnShown.TryGetValue(b, out var stillHidden) && !stillHidden)
                {
                    b.IsVisible = false;
                    b.Transitions = ButtonRestTransitions();
                    b.ClearValue(Avalonia.Visual.RenderTransformProperty);
                    b.Opacity = 1;
                }
            }, TimeSpan.FromMilliseconds(180));
        }
    }

    /// <summary>
    /// Unhooks every handler this view added. Setting _fm to null turns RefreshFromManager into a
    /// no-op and makes moderation options unavailable in new context menus.
    /// </summary>
    private void OnLoggedOut()
    {
        if (_fm != null)
        {
            _fm.SessionParticipantsChanged -= OnSessionChanged;
            _fm.RoomCreated -= OnRoomEvent;
            _fm.RoomJoined -= OnRoomEvent;
            _fm.RoomLeft -= OnRoomLeft;
            _fm = null;
        }
        ElteVo.UI.Controls.Avatars.LocalCosmeticsChanged -= PostRefresh;
        ElteVo.UI.Services.CoreBootstrap.LoggedOut -= OnLoggedOut;
        DetachVoice();
        try { ElteVo.UI.Services.StreamingCoordinator.DawWindowsChanged -= OnDawWindowsChanged; } catch { }
        try { ElteVo.UI.Services.StreamingCoordinator.MultiCursorStateChanged -= OnMultiCursorStateChanged; } catch { }
        try { ElteVo.UI.Services.StreamingCoordinator.PublicWatchWatchersChanged -= OnPublicWatchWatchersChanged; } catch { }
        if (_pluginInstancesHandler != null)
        {
            try { ElteVo.Services.PluginBridge.PluginBridgeServer.Instance.InstancesChanged -= _pluginInstancesHandler; } catch { }
            _pluginInstancesHandler = null;
        }
    }

    private void OnSessionChanged(object? s, EventArgs e) => PostRefresh();
    private void OnRoomEvent(object? s, string roomCode)
    {
        // Creating or joining a room fills the roster with people who were already present. For 3
        // seconds PopulateSlots therefore skips join toasts, so each of them does not get
        // announced.
        _suppressJoinToastsUntil = DateTime.UtcNow.AddSeconds(3);
        PostRefresh();
    }
    private void OnRoomLeft(object? s, EventArgs e) => PostRefresh();
    private void PostRefresh()
    {
        // Runs at once when already on the UI thread, otherwise posts. It also serves as the
        // callback for avatar lookups that finish later.
        if (Dispatcher.UIThread.CheckAccess()) RefreshFromManager();
        else Dispatcher.UIThread.Post(RefreshFromManager);
    }

    private void RefreshFromManager()
    {
        if (_fm == null) return;
        // Drops invalid entries, then puts the current user first and the rest in join order. The
        // avatar colour becomes #RRGGBB in hex, so R=35, G=35, B=35 gives "#232323".
        var list = _fm.SessionParticipants
            .Where(p => p.HasValidData())
            .OrderByDescending(p => p.IsCurrentUser)
            .ThenBy(p => p.JoinedAt)
            .Select(p => new { DisplayName = p.GetDisplayName(), p })
            .Select(x => new Participant(
                x.DisplayName,
                $"#{x.p.AvatarColor.R:X2}{x.p.AvatarColor.G:X2}{x.p.AvatarColor.B:X2}",
                x.p.Username,
                x.p.IsCurrentUser,
                x.p.UserId,
                x.p.IsHost))
            .ToList();
        // When the manager reports nobody, a single local placeholder keeps the user's own slot on
        // screen. If no user is signed in, its username and id are empty strings.
        if (list.Count == 0)
        {
            var me = ElteVo.Program.CurrentUser?.Username ?? "";
            list.Add(new Participant(me, "#232323", me, true, ElteVo.Program.CurrentUser?.Id ?? "", false));
        }
        PopulateSlots(list);
    }

    private void OnSlotPointerReleased(int idx, PointerReleasedEventArgs e)
    {
        // Only a right-button release opens a menu. Out-of-range indexes, empty slots and
        // participants with no username are ignored.
        if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Right) return;
        if (idx < 0 || idx >= _slotParticipants.Length) return;
        var p = _slotParticipants[idx];
        if (p == null || string.IsNullOrEmpty(p.Username)) return;

        var (slotCard, _, _, _) = Slots(idx);
        var menu = BuildSlotContextMenu(p, slotCard);
        if (menu == null) return;
        // The event is marked handled only when there is a menu to show.
        e.Handled = true;
        menu.Open(slotCard);
    }

    private void RefreshMutedBadges()
    {
        // The loop is capped at four because there are only four badge controls.
        for (int i = 0; i < _slotParticipants.Length && i < 4; i++)
        {
            var p = _slotParticipants[i];
            MutedBadge(i).IsVisible = p != null && IsParticipantMuted(p);
        }
    }

    /// <summary>
    /// Index 3 and any other value outside 0–2 map to Slot3Muted.
    /// </summary>
    private Control MutedBadge(int idx) => idx switch
    {
        0 => Slot0Muted,
        1 => Slot1Muted,
        2 => Slot2Muted,
        _ => Slot3Muted,
    };

    /// <summary>
    /// The local user is never shown as muted. Anyone else counts as muted if muted locally or
    /// muted for the whole session.
    /// </summary>
    private static bool IsParticipantMuted(Participant p)
    {
        if (p.IsCurrentUser || string.IsNullOrEmpty(p.UserId)) return false;
        var vm = ElteVo.Services.Voice.VoiceManager.Instance;
        return vm.IsUserMutedLocally(p.UserId) || vm.IsUserSessionMuted(p.UserId);
    }

    /// <summary>
    /// Builds the menu fresh on each right-click. "View profile" is always added, and voice and
    /// moderation entries depend on who is clicked and whether the local user hosts.
    /// </summary>
    private Avalonia.Controls.ContextMenu? BuildSlotContextMenu(Participant p, Control anchor)
    {
        var items = new List<object>();

        var profile = new Avalonia.Controls.MenuItem { Header = "View profile" };
        profile.Click += (_, _) => ElteVo.UI.Controls.ProfileCard.ShowUser(
            anchor, p.Username, p.Name, p.ColorHex, p.IsCurrentUser);
        items.Add(profile);

        // Moderation requires the local user to host the room. After logout _fm is null, so this
        // is false.
        bool canModerate = _fm?.IsRoomHost == true;

        if (!p.IsCurrentUser && !string.IsNullOrEmpty(p.UserId))
        {
            var voice = ElteVo.Services.Voice.VoiceManager.Instance;
            items.Add(new Avalonia.Controls.Separator());

            // The mute state is read when the menu is built, and the click sets the opposite of
            // that reading.
            bool muted = voice.IsUserMutedLocally(p.UserId);
            var mu = new Avalonia.Controls.MenuItem
            {
                Header = (muted ? "Unmute " : "Mute ") + p.Name + " for me",
            };
            mu.Click += (_, _) => voice.SetUserMutedLocally(p.UserId, !muted);
            items.Add(mu);

            // Hosts can never be muted for everyone, nor kicked, from this menu.
            if (canModerate && !p.IsHost)
            {
                bool mutedAll = voice.IsUserSessionMuted(p.UserId);
                var ma = new Avalonia.Controls.MenuItem
                {
                    Header = (mutedAll ? "Unmute " : "Mute ") + p.Name + " for everyone",
                };
                // The "danger" class marks only the muting action, not the unmute.
                if (!mutedAll) ma.Classes.Add("danger");
                ma.Click += (_, _) => voice.SetUserSessionMuted(p.UserId, !mutedAll);
                items.Add(ma);
            }
        }

        // A kick needs the same conditions as session muting: the local user hosts, and the target
        // is another, non-host user with an id.
        if (canModerate && !p.IsCurrentUser && !p.IsHost && !string.IsNullOrEmpty(p.UserId))
        {
            items.Add(new Avalonia.Controls.Separator());
            var kick = new Avalonia.Controls.MenuItem
            {
                Header = "Kick " + p.Name + " from session",
            };
            kick.Classes.Add("danger");
            kick.Click += async (_, _) => await KickParticipantAsync(p);
            items.Add(kick);
        }

        if (items.Count == 0) return null;
        return new Avalonia.Controls.ContextMenu { ItemsSource = items };
    }

    /// <summary>
    /// Maps a slot index to its card, background ellipse, initial text and name label. Any index
    /// outside 0–2 falls through to slot 3.
    /// </summary>
    private (Grid, Ellipse, TextBlock, TextBlock) Slots(int i) => i switch
    {
        0 => (Slot0, Slot0Bg, Slot0Initial, Name0),
        1 => (Slot1, Slot1Bg, Slot1Initial, Name1),
        2 => (Slot2, Slot2Bg, Slot2Initial, Name2),
        _ => (Slot3, Slot3Bg, Slot3Initial, Name3),
    };

    internal void PopulateSlots(IReadOnlyList<Participant> participants)
    {
        // Participants past the fourth are not shown.
        int count = Math.Min(participants.Count, 4);

        // Left positions centred on the canvas. One to three slots are spaced 100 apart around
        // 187, so three people give 87, 187 and 287. Four slots are spaced 90 apart. A count of 0
        // takes the default branch but fills no slots.
        double[] targetLefts = count switch
        {
            1 => new double[] { 187 },
            2 => new double[] { 137, 237 },
            3 => new double[] { 87, 187, 287 },
            _ => new double[] { 60, 150, 240, 330 },
        };

        _inMultiSession = count > 1;
        UpdateSessionButtons();

        // Captured before _slotParticipants is overwritten below, and compared case-insensitively,
        // to tell who is new.
        var previousUsernames = _slotParticipants
            .Where(p => p != null)
            .Select(p => p!.Username)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // No toasts on the first populate, since _rosterSeeded is still false, nor inside the
        // window set by OnRoomEvent. The local user is never announced.
        if (_rosterSeeded && DateTime.UtcNow >= _suppressJoinToastsUntil)
        {
            for (int i = 0; i < count; i++)
            {
                var np = participants[i];
                if (np.IsCurrentUser) continue;
                if (previousUsernames.Contains(np.Username)) continue;
                try
                {
                    ElteVo.Utils.NotificationManager.Info(
                        "Session", np.Name + " joined the session.", default, 3);
                }
                catch { }
            }
        }
        _rosterSeeded = true;

        try
        {
            // Both maps are fixed at four entries, with null for empty slots. A failure in either
            // is swallowed so the slot layout below still runs.
            var userIds = new string?[4];
            for (int i = 0; i < 4 && i < count; i++)
                userIds[i] = participants[i].UserId;
            ElteVo.Services.Voice.VoiceManager.Instance.UpdateSlotUserMap(userIds);
            UpdateSpeakingSlotMap(userIds);
        }
        catch { }
        try
        {
            var slotParts = new Participant?[4];
            for (int i = 0; i < 4 && i < count; i++) slotParts[i] = participants[i];
            UpdatePluginLinkSlotLabels(slotParts);
        }
        catch { }

        for (int i = 0; i < 4; i++)
        {
            var (slotCard, bgEllipse, initial, nameLabel) = Slots(i);

            var newP = i < count ? participants[i] : null;
            var prevP = _slotParticipants[i];
            // The previous occupant is kept in prevP to decide below whether this slot changed.
            _slotParticipants[i] = newP;

            bool hasPerson = newP != null;
            slotCard.IsVisible = hasPerson;
            nameLabel.IsVisible = hasPerson;

            if (newP == null)
            {
                initial.Text = "";
                nameLabel.Text = "";
                continue;
            }

            // PostRefresh is passed as the callback so that an avatar loaded later re-runs the
            // whole refresh.
            var resolved = ElteVo.UI.Controls.Avatars.Resolve(
                newP.Username, PostRefresh);
            bool photoSet = ElteVo.UI.Controls.Avatars.FillEllipse(
                bgEllipse, newP.ColorHex, resolved.Pfp);
            // With no photo, the uppercased first character of the name is shown, or "?" for an
            // empty name.
            initial.IsVisible = !photoSet;
            initial.Text = photoSet
                ? ""
                : (newP.Name.Length > 0 ? newP.Name[..1].ToUpperInvariant() : "?");

            // Frame and effect overlays; my own slot is intentionally skipped.
            ElteVo.UI.Controls.Avatars.ApplyFrameOverlay(
                slotCard,
                newP.IsCurrentUser ? null : newP.Username,
                size: 50,
                onResolved: PostRefresh);
            ElteVo.UI.Controls.Avatars.ApplyEffectOverlay(
                slotCard,
                newP.IsCurrentUser ? null : newP.Username,
                size: 50,
                onResolved: PostRefresh);

            nameLabel.Text = newP.Name;
            MutedBadge(i).IsVisible = IsParticipantMuted(newP);

            // No name effect: the slotName style's colour applies (a local value read from an
            // unstyled label would pin the default black).
            var nameBrush = ElteVo.UI.Controls.Avatars.ResolveNameBrush(
                newP.IsCurrentUser ? null : newP.Username,
                null,
                PostRefresh);
            // ClearValue, rather than setting a brush, lets the style's colour take effect again.
            if (nameBrush != null) nameLabel.Foreground = nameBrush;
            else nameLabel.ClearValue(TextBlock.ForegroundProperty);

            double toX = targetLefts[i];
            // A slot counts as changed when it was empty or its username differs, ignoring case.
            bool slotChanged = prevP == null
                || !string.Equals(prevP.Username, newP.Username, StringComparison.OrdinalIgnoreCase);

            // A kept occupant gets a Canvas.Left transition so it slides to its new position. A
            // new occupant has its transitions cleared so it jumps there, and AnimateSlotIn then
            // plays the entrance.
            if (!slotChanged)
            {
                EnsureLayoutSlide(slotCard);
                EnsureLayoutSlide(nameLabel);
            }
            else
            {
                slotCard.Transitions = null;
                nameLabel.Transitions = null;
            }

            Canvas.SetLeft(slotCard, toX);
            Canvas.SetTop(slotCard, 22);
            // The label sits 25 left of the card and below it, so a card at 187 puts its label at
            // 162.
            Canvas.SetLeft(nameLabel, toX - 25);
            Canvas.SetTop(nameLabel, 77);

            if (slotChanged)
            {
                AnimateSlotIn(slotCard, nameLabel);
            }
        }
    }

    /// <summary>
    /// Leaves the transitions alone if a Canvas.Left DoubleTransition already exists. Otherwise it
    /// replaces the whole collection with one that slides only Canvas.Left, dropping any other
    /// transitions.
    /// </summary>
    private static void EnsureLayoutSlide(Control el)
    {
        if (el.Transitions != null &&
            el.Transitions.OfType<DoubleTransition>().Any(t =>
                t.Property == Canvas.LeftProperty))
            return;
        el.Transitions = new Avalonia.Animation.Transitions
        {
            new Avalonia.Animation.DoubleTransition
            {
                Property = Canvas.LeftProperty,
                Duration = TimeSpan.FromMilliseconds(320),
                Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
            },
        };
    }
}
