/*
 * Builds the per-peer chat appearance menu and applies its choices. CreateMenuRow makes clickable
 * rows that either run an action or, when isPro is false, only show a Pro notice. Each action
 * opens a color grid or image picker on the owning view and, once a value is picked, writes it
 * into the peer's ChatAppearanceOverride through SetOverride before redrawing the messages or the
 * background. The nested state and setter classes hold the values that the picker, swatch, pattern
 * and slider handlers need when they fire. ChatInvite_Click sends a collaboration invite to the
 * current partner and keeps the invite button disabled while the send is pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using ElteVo.Utils;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Views.Tabs
{
    public partial class ChatView : UserControl
    {
        private sealed partial class PeerColorMenu
        {
            /// <summary>
            /// Returns one menu entry whose look and behaviour depend on isPro. A Pro row
            /// highlights on hover and runs onClick on release. A non-Pro row is dimmed, shows the
            /// No cursor, has no hover effect, and only shows the Pro notice when released.
            /// </summary>
            internal Control CreateMenuRow(string label, Action onClick)
            {
                // Transparent rather than null background so the whole padded area, not just the
                // text, receives pointer events.
                Border c =
                    new Border
                    {
                       Background = Brushes.Transparent,
                       CornerRadius = new CornerRadius(4.0f),
                       Padding = new Thickness(10.0f, 7.0f, 14.0f, 7.0f),
                       Cursor = new Cursor(isPro ? StandardCursorType.Hand : StandardCursorType.No),
                       Opacity = (isPro ? 1.0 : 0.45)
                    };
                // c, h and row all refer to the same Border; row is the one captured by the
                // handlers below.
                Border h = c;
                TextBlock i =
                    new TextBlock
                    {
                       Text = label,
                       Foreground = ChatView.MenuLabelBrush,
                       FontSize = 12.5f,
                       VerticalAlignment = VerticalAlignment.Center
                    };
                h.Child = i;
                Border row = c;
                if (isPro)
                {
                    row.PointerEntered += 
                        delegate (object _, PointerEventArgs _)
                        {
                            row.Background = ChatView.MenuHoverBrush;
                        };
                    row.PointerExited += 
                        delegate (object _, PointerEventArgs _)
                        {
                            row.Background = Brushes.Transparent;
                        };
                    row.PointerReleased += 
                        delegate (object _, PointerReleasedEventArgs _)
                        {
                            // The flyout is hidden before the action runs, so the menu closes even
                            // if onClick throws; any exception from onClick is discarded by the
                            // empty catch.
                            flyout.Hide();
                            try
                            {
                                onClick();
                            }
                            catch
                            {
                            }
                        };
                }
                else
                {
                    // Non-Pro rows ignore onClick entirely: releasing the row closes the menu and
                    // shows a three-second info notice instead.
                    row.PointerReleased += 
                        delegate (object _, PointerReleasedEventArgs _)
                        {
                            flyout.Hide();
                            try
                            {
                                NotificationManager.Info(
                                                         "Pro feature",
                                                         "Custom chat colors are part of the ElteVo Pro subscription.",
                                                         null,
                                                         3);
                            }
                            catch
                            {
                            }
                        };
                }
                return row;
            }

            /// <summary>
            /// Same Pro notice as the non-Pro row handler, in a form that can be attached directly
            /// as a PointerReleased handler.
            /// </summary>
            internal void ShowProRequired(object sender, PointerReleasedEventArgs e)
            {
                flyout.Hide();
                try
                {
                    NotificationManager.Info("Pro feature", "Custom chat colors are part of the ElteVo Pro subscription.", null, 3);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Nothing changes here; the grid picker calls ApplyMyBubbleColor later, and only if
            /// the user picks a swatch.
            /// </summary>
            internal void PickMyBubbleColor()
            {
                view.ShowColorGridPicker(ApplyMyBubbleColor);
            }

            internal void ApplyMyBubbleColor(Color picked)
            {
                // The color is stored as a hex string in the peer's override; the bubbles only
                // change once RebuildMessagesPanel redraws them.
                SetOverride(
                            peer,
                            delegate (ChatAppearanceOverride ov)
                            {
                                ov.MyBubble = ChatView.ToHexColor(picked);
                            }
                );
                view.RebuildMessagesPanel();
            }

            internal void PickTheirBubbleColor()
            {
                view.ShowColorGridPicker(ApplyTheirBubbleColor);
            }

            internal void ApplyTheirBubbleColor(Color picked)
            {
                SetOverride(
                            peer,
                            delegate (ChatAppearanceOverride ov)
                            {
                                ov.TheirBubble = ChatView.ToHexColor(picked);
                            }
                );
                view.RebuildMessagesPanel();
            }

            internal void PickBackgroundColor()
            {
                view.ShowColorGridPicker(ApplyBackgroundColor);
            }

            internal void ApplyBackgroundColor(Color picked)
            {
                // Background changes redraw only the chat background through
                // ApplyChatBackgroundOverride, not the message list.
                SetOverride(
                            peer,
                            delegate (ChatAppearanceOverride ov)
                            {
                                ov.Background = ChatView.ToHexColor(picked);
                                // Clearing the image means a picked color replaces any earlier
                                // background image choice in this peer's override.
                                ov.BackgroundImage = null;
                            }
                );
                view.ApplyChatBackgroundOverride();
            }

            internal void PickBackgroundImage()
            {
                view.PickImageThen(ApplyBackgroundImage);
            }

            internal void ApplyBackgroundImage(string path)
            {
                // Unlike ApplyBackgroundColor, this leaves any stored Background color in place
                // and only sets the image path.
                SetOverride(
                            peer,
                            delegate (ChatAppearanceOverride ov)
                            {
                                ov.BackgroundImage = path;
                            }
                );
                view.ApplyChatBackgroundOverride();
            }

            internal void PickMyBubblePattern()
            {
                view.PickImageThen(ApplyMyBubblePattern);
            }

            internal void ApplyMyBubblePattern(string path)
            {
                // Patterns bypass SetOverride and go through SetBubblePattern; true selects the
                // user's own bubbles.
                view.SetBubblePattern(peer, true, path);
                view.RebuildMessagesPanel();
            }

            /// <summary>
            /// Drops every appearance override for this peer, then saves and redraws both the
            /// messages and the background, since the removed entry may have held either kind of
            /// setting.
            /// </summary>
            internal void ResetAppearance()
            {
                lock (_chatAppearanceLock)
                {
                    _chatAppearanceByPeer.Remove(peer);
                    // Removes both the exact key and its lower-invariant form, so an entry stored
                    // under either spelling is cleared; if peer is already lowercase the second
                    // call finds nothing.
                    _chatAppearanceByPeer.Remove(peer.ToLowerInvariant());
                }
                // Saving happens after the lock is released, so only the map edit is done under
                // _chatAppearanceLock.
                SaveChatAppearance();
                view.RebuildMessagesPanel();
                view.ApplyChatBackgroundOverride();
            }
        }

        /// <summary>
        /// Holds the row, its action and its menu so the hover and release handlers can run as
        /// instance methods, behaving like the Pro branch of CreateMenuRow.
        /// </summary>
        private sealed class MenuRowState
        {
            public Border row;

            public Action onClick;

            public PeerColorMenu owner;

            public MenuRowState()
            {
            }

            internal void OnRowPointerEntered(object sender, PointerEventArgs e)
            {
                row.Background = ChatView.MenuHoverBrush;
            }

            internal void OnRowPointerExited(object sender, PointerEventArgs e)
            {
                row.Background = Brushes.Transparent;
            }

            internal void OnRowPointerReleased(object sender, PointerReleasedEventArgs e)
            {
                // Hides the owning menu's flyout first, then runs the action and discards any
                // exception it raises.
                owner.flyout.Hide();
                try
                {
                    onClick();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each setter class keeps the picked value for one kind of override and applies it the
        /// same way as the matching inline delegate in PeerColorMenu.
        /// </summary>
        private sealed class MyBubbleColorSetter
        {
            public Color picked;

            public MyBubbleColorSetter()
            {
            }

            internal void Apply(ChatAppearanceOverride ov)
            {
                ov.MyBubble = ChatView.ToHexColor(picked);
            }
        }

        private sealed class TheirBubbleColorSetter
        {
            public Color picked;

            public TheirBubbleColorSetter()
            {
            }

            internal void Apply(ChatAppearanceOverride ov)
            {
                ov.TheirBubble = ChatView.ToHexColor(picked);
            }
        }

        private sealed class BackgroundColorSetter
        {
            public Color picked;

            public BackgroundColorSetter()
            {
            }

            internal void Apply(ChatAppearanceOverride ov)
            {
                ov.Background = ChatView.ToHexColor(picked);
                ov.BackgroundImage = null;
            }
        }

        private sealed class BackgroundImageSetter
        {
            public string path;

            public BackgroundImageSetter()
            {
            }

            internal void Apply(ChatAppearanceOverride ov)
            {
                ov.BackgroundImage = path;
            }
        }

        /// <summary>
        /// Shared by all swatches of one grid: the callback to receive the chosen color, the border
        /// brush to restore after hover, and the flyout to close.
        /// </summary>
        private sealed class ColorGridPickerState
        {
            public Action<Color> onPicked;

            public SolidColorBrush idleStroke;

            public Flyout flyout;

            public ColorGridPickerState()
            {
            }
        }

        /// <summary>
        /// One per swatch; captured is the color that swatch reports when released.
        /// </summary>
        private sealed class ColorSwatchState
        {
            public Border swatch;

            public Color captured;

            public ColorGridPickerState picker;

            public ColorSwatchState()
            {
            }

            internal void OnSwatchPointerEntered(object sender, PointerEventArgs e)
            {
                swatch.BorderBrush = Brushes.White;
            }

            internal void OnSwatchPointerExited(object sender, PointerEventArgs e)
            {
                // Restores the grid's shared idle stroke rather than a per-swatch brush.
                swatch.BorderBrush = picker.idleStroke;
            }

            internal void OnSwatchPointerReleased(object sender, PointerReleasedEventArgs e)
            {
                // The grid closes before onPicked runs, so a throwing callback still leaves the
                // picker hidden; the exception is dropped.
                picker.flyout.Hide();
                try
                {
                    picker.onPicked(captured);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One per pattern choice; mine picks which side's bubbles the pattern key applies to.
        /// </summary>
        private sealed class BubblePatternOption
        {
            public ChatView owner;

            public string peer;

            public bool mine;

            public string patternKey;

            public Flyout parentFlyout;

            public BubblePatternOption()
            {
            }

            internal void OnPointerReleased(object sender, PointerReleasedEventArgs e)
            {
                // Stores the pattern, redraws the message list, and only then closes the pattern
                // flyout.
                owner.SetBubblePattern(peer, mine, patternKey);
                owner.RebuildMessagesPanel();
                parentFlyout.Hide();
            }
        }

        private sealed class PatternOpacityState
        {
            public ChatView owner;

            public string peer;

            public global::Avalonia.Controls.Slider slider;

            public PatternOpacityState()
            {
            }

            internal void OnSliderValueChanged(object sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
            {
                // Runs on every value change while the slider moves, so each step stores the
                // opacity and rebuilds the whole message panel.
                owner.SetBubblePatternOpacity(peer, slider.Value);
                owner.RebuildMessagesPanel();
            }
        }

        private async void ChatInvite_Click(object? sender, RoutedEventArgs e)
        {
            var s = ElteVo.Program.FriendsManager;
            // Nothing happens when there is no friends manager or no current partner.
            if (s == null || _partnerName.Length == 0) return;
            // The offline or already-in-session notice is shown before the button is touched, so
            // this path never disables it.
            if (!s.CanInviteFriend(_partnerName))
            {
                NotificationManager.Info("Can't invite", "They're offline or already in your session.", null, 3);
                return;
            }

            // Disabled during the await so the user cannot start overlapping invites; finally
            // re-enables it whether the send succeeds, fails or throws.
            ChatInviteButton.IsEnabled = false;
            try
            {
                // The host's current stream width and height are passed along with the invite.
                var (w, h) = ElteVo.UI.Services.StreamingCoordinator.GetHostStreamSize();
                // The invite card is posted only when the invite was sent; a failed send has already
                // shown its notice, and a throwing send only writes the log entry.
                if (await s.SendCollaborationInviteAsync(_partnerName, "Collaboration", null, w, h))
                    PostInviteCardToChat(_partnerName);
            }
            catch (System.Exception ex)
            {
                // Because this is an async void handler, exceptions are caught here and only
                // logged; nothing is rethrown to the caller.
                UiLog.Add($"Chat invite failed: {ex.Message}");
            }
            finally
            {
                ChatInviteButton.IsEnabled = true;
            }
        }
    }
}
