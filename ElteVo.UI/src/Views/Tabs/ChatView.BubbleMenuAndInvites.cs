/*
 * Builds the chat view's heart reaction chip, the per-message context menu and its glyphs, and
 * handles the special pipe-separated marker bodies for invite cards, session-ended cards and GIFs.
 * The TryExtract methods parse those bodies back into their fields. Invite cards are then checked
 * against a shared map of live invites, keyed by session and inviter, to choose between a live
 * banner and a session-ended line. One-time event subscriptions and a one-minute timer post
 * repaints of the open chat to the UI thread. Leaving a room rewrites each conversation's newest
 * invite card in place as a session-ended body.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Controls;

namespace ElteVo.UI.Views.Tabs;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Builds the small heart chip shown under a hearted message. It uses the `mine` flag to mirror
    /// its side, so it sits on the same side as the bubble it belongs to.
    /// </summary>
    private Control BuildHeartReaction(Msg msg, bool mine)
    {
        // Filled ♥, scaled uniformly into a 14×13 box inside the chip.
        var heart = new Path
        {
            Data = Geometry.Parse("M 8,14 C 8,14 1.5,10 1.5,5.5 C 1.5,3.5 3,2 5,2 C 6.5,2 7.5,3 8,4 C 8.5,3 9.5,2 11,2 C 13,2 14.5,3.5 14.5,5.5 C 14.5,10 8,14 8,14 Z"),
            Fill = HeartBrush,
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 13,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        // The negative top margin of -4 pulls the chip up into the bubble above it. The 11 px
        // inset is applied on the right for own messages and on the left for others.
        var pill = new Border
        {
            Background = HeartPillBrush,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(7, 0, 7, 0),
            Height = 20,
            HorizontalAlignment = mine
                ? Avalonia.Layout.HorizontalAlignment.Right
                : Avalonia.Layout.HorizontalAlignment.Left,
            Margin = new Thickness(mine ? 0 : 11, -4, mine ? 11 : 0, 2),
            Child = heart,
            RenderTransformOrigin = RelativePoint.Center,
            Tag = "heart"
        };

        // Drop-in pop (opacity 0→1, scale 0.5→1 with an elastic ease) plays
        // once per message id; later panel rebuilds show the heart at rest.
        if (_animatedHeartIds.Add(msg.Id))
        {
            // The start state is set before any Transitions exist, so it applies instantly instead
            // of animating from the defaults.
            pill.Opacity = 0;
            pill.RenderTransform = TransformOperations.Parse("scale(0.5)");
            // Deferred at Background priority so the chip is laid out at opacity 0 and scale 0.5
            // first. The transitions attached in the callback then animate the change to the rest
            // values.
            Dispatcher.UIThread.Post(() =>
            {
                // Opacity settles in 160 ms while the scale runs for 380 ms with the elastic ease,
                // so the overshoot plays after the chip is already fully visible.
                pill.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(160),
                        Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                    },
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(380),
                        Easing = new WpfElasticEaseOut5()
                    }
                };
                // Assigning the end values after Transitions is what starts both animations.
                pill.Opacity = 1;
                pill.RenderTransform = TransformOperations.Parse("scale(1)");
            }, DispatcherPriority.Background);
        }

        return pill;
    }
    /// <summary>
    /// Opens a pointer-placed flyout of actions for one message. Every row's handler hides the
    /// flyout before running its action, so the menu never stays open over a reply box, a delete or
    /// another menu.
    /// </summary>
    private void ShowBubbleMenu(Control anchor, Msg msg)
    {
        var stack = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical, RenderTransformOrigin = new RelativePoint(0.5, 0, RelativeUnit.Relative) };
        // PlacementMode.Pointer together with showAtPointer below opens the menu where the user
        // clicked rather than at the anchor's edge.
        var flyout = new Flyout
        {
            Placement = PlacementMode.Pointer,
            Content = stack,
        };
        // The "chatmenu" class lets styles target this presenter only, not other flyouts.
        flyout.FlyoutPresenterClasses.Add("chatmenu");

        stack.Children.Add(BuildMenuRow(BuildReplyGlyph(), "Reply", () => { flyout.Hide(); SetReplyTarget(msg); }));
        stack.Children.Add(BuildMenuRow(BuildCopyGlyph(), "Copy text", () => { flyout.Hide(); CopyToClipboard(msg.Text); }));
        // The label follows the message's current Hearted state. The toggle task is discarded, so
        // the menu does not wait for it.
        stack.Children.Add(BuildMenuRow(BuildHeartGlyph(), msg.Hearted ? "Remove heart" : "Add heart", () => { flyout.Hide(); _ = ToggleHeartAsync(msg); }));
        // Delete is offered only for the user's own messages and is drawn in the delete red for
        // both icon and label.
        if (msg.Mine)
            stack.Children.Add(BuildMenuRow(BuildTrashGlyph(DeleteRedBrush), "Delete", () => { flyout.Hide(); DeleteMessage(msg); }, DeleteRedBrush));
        stack.Children.Add(BuildMenuRow(BuildPaletteGlyph(), "Chat appearance", () => { flyout.Hide(); ShowChatAppearanceMenu(); }));

        // The flyout is shown first so that the stack gets a visual parent, which the posted
        // callback below looks up.
        flyout.ShowAt(anchor, showAtPointer: true);

        // Pop-in once the popup host has been realised.
        stack.Opacity = 0;
        // Scales from the top centre (RenderTransformOrigin 0.5, 0), so the menu grows downward
        // from the pointer.
        stack.RenderTransform = TransformOperations.Parse("scale(0.85)");
        Dispatcher.UIThread.Post(() =>
        {
            // If the popup host is not realised by the time this runs, the callback returns
            // without adding transitions or changing the stack's values.
            if (stack.GetVisualParent() is not Visual host) return;
            host.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(110), Easing = new Avalonia.Animation.Easings.CubicEaseOut() },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new Avalonia.Animation.Easings.BackEaseOut() },
            };
            stack.Opacity = 1;
            stack.RenderTransform = TransformOperations.Parse("scale(1)");
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Builds one clickable menu row: a 16×16 icon cell, then the label. The label uses the menu
    /// label colour unless `labelBrush` overrides it.
    /// </summary>
    private static Control BuildMenuRow(Control icon, string label, Action onClick, IBrush? labelBrush = null)
    {
        // The first column is a fixed 22 px: a 16 px icon plus spacing, so labels line up across
        // rows whatever the glyph's width.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("22,Auto") };
        var iconHost = new Grid { Width = 16, Height = 16, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        iconHost.Children.Add(icon);
        Grid.SetColumn(iconHost, 0);
        content.Children.Add(iconHost);
        var text = new TextBlock
        {
            Text = label,
            Foreground = labelBrush ?? MenuLabelBrush,
            FontSize = 12.5,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(text, 1);
        content.Children.Add(text);

        // The transparent background, not null, makes the whole padded row hit-testable, so hover
        // and press work between the icon and the text.
        var row = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 14, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content,
        };
        // Hover feedback is done by swapping the background on enter and exit rather than through
        // a style.
        row.PointerEntered += (_, _) => row.Background = MenuHoverBrush;
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        // The action fires on pointer press, not on release.
        row.PointerPressed += (_, _) => onClick();
        return row;
    }

    // 16×16 trash-can outline; the stroke defaults to the menu label colour.
    private static Control BuildTrashGlyph(IBrush? stroke = null) => new Path
    {
        Data = Geometry.Parse("M2.5,4 L13.5,4 M6,4 L6,2.8 L10,2.8 L10,4 M4,4 L4.7,14 L11.3,14 L12,4 M7,6.5 L7,11.5 M9.5,6.5 L9.5,11.5"),
        Stroke = stroke ?? MenuLabelBrush,
        StrokeThickness = 1.4,
        StrokeLineCap = PenLineCap.Round,
        StrokeJoin = PenLineJoin.Round,
        Stretch = Stretch.Uniform,
        Width = 16,
        Height = 16,
    };

    // Corner-up-left arrow, stroked.
    private static Control BuildReplyGlyph() => new Path
    {
        Data = Geometry.Parse("M 6,3 L 2,7 L 6,11 M 2,7 L 10,7 C 13,7 14,9 14,12"),
        Stroke = MenuLabelBrush,
        StrokeThickness = 1.5,
        StrokeLineCap = PenLineCap.Round,
        StrokeJoin = PenLineJoin.Round,
        Stretch = Stretch.Uniform,
        Width = 16,
        Height = 16,
    };

    // feather `copy`, chrome-stroked.
    private static Control BuildCopyGlyph() => new Grid
    {
        Width = 16,
        Height = 16,
        Children =
        {
            new Rectangle
            {
                // The back card sits at offset (5,1) and the front card at (2,4). As the later
                // child, the front card draws on top, which gives the overlap.
                Width = 9, Height = 11,
                Stroke = MenuLabelBrush, StrokeThickness = 1.4, RadiusX = 1.5, RadiusY = 1.5,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Thickness(5, 1, 0, 0),
            },
            new Rectangle
            {
                Width = 9, Height = 11,
                Fill = new SolidColorBrush(Color.Parse("#1A1A1C")),   // solid fill so the front card hides the one behind
                Stroke = MenuLabelBrush, StrokeThickness = 1.4, RadiusX = 1.5, RadiusY = 1.5,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Thickness(2, 4, 0, 0),
            },
        }
    };

    // feather `palette`, chrome-stroked.
    private static Control BuildPaletteGlyph() => new Path
    {
        Data = Geometry.Parse("M 8,2 C 4.5,2 1.5,4.8 1.5,8.2 C 1.5,11.6 4.3,14 7.4,14 C 8.4,14 9,13.4 9,12.6 C 9,12.2 8.8,11.9 8.6,11.6 C 8.4,11.3 8.2,11 8.2,10.6 C 8.2,9.8 8.9,9.2 9.7,9.2 L 11.4,9.2 C 13.1,9.2 14.5,7.9 14.5,6.3 C 14.5,3.8 11.5,2 8,2 Z M 4.5,8.5 m -1,0 a 1,1 0 1,0 2,0 a 1,1 0 1,0 -2,0 M 6,5 m -1,0 a 1,1 0 1,0 2,0 a 1,1 0 1,0 -2,0 M 10,4.6 m -1,0 a 1,1 0 1,0 2,0 a 1,1 0 1,0 -2,0"),
        Stroke = MenuLabelBrush,
        StrokeThickness = 1.3,
        Stretch = Stretch.Uniform,
        Width = 15,
        Height = 15,
    };

    // Same ♥ geometry as the heart chip, at 14×14.
    private static Control BuildHeartGlyph() => new Path
    {
        Data = Geometry.Parse("M 8,14 C 8,14 1.5,10 1.5,5.5 C 1.5,3.5 3,2 5,2 C 6.5,2 7.5,3 8,4 C 8.5,3 9.5,2 11,2 C 13,2 14.5,3.5 14.5,5.5 C 14.5,10 8,14 8,14 Z"),
        Fill = HeartBrush,
        Stretch = Stretch.Uniform,
        Width = 14,
        Height = 14,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
    };
    /// <summary>Parses an invite-card body ("flinvite|{sessionId}|{inviter}").
    /// Returns false (leaving the out params empty) for anything that isn't
    /// one.</summary>
    internal static bool TryExtractInviteCard(string? text, out string sessionId, out string inviterUsername)
    {
        // The out values are reset first so that every false return leaves them empty. For
        // example, `{InviteBodyPrefix}|abc|bob` gives sessionId "abc" and inviter "bob", while
        // `{InviteBodyPrefix}||alice` gives an empty sessionId and still returns true.
        sessionId = "";
        inviterUsername = "";
        if (string.IsNullOrEmpty(text)) return false;
        if (!text.StartsWith(InviteBodyPrefix, StringComparison.Ordinal)) return false;
        var rest = text.Substring(InviteBodyPrefix.Length);
        // Rejects bodies where the prefix is followed by anything but a pipe, such as a longer
        // word that merely starts with the prefix.
        if (!rest.StartsWith("|", StringComparison.Ordinal)) return false;
        var parts = rest.Substring(1).Split('|');
        // Any fields after the second are ignored.
        if (parts.Length < 2) return false;
        sessionId = parts[0];
        inviterUsername = parts[1];
        return true;
    }

    /// <summary>Parses "flsessend|{sessionId}|{durationSec}|{endedUnixSec}".
    /// The end time is optional; the result reflects whether the duration
    /// parsed.</summary>
    internal static bool TryExtractSessionEndedCard(string? text, out string sessionId, out long durationSec, out long endedUnix)
    {
        // For example, `|s1|300` after the prefix gives sessionId "s1", duration 300 and endedUnix
        // 0, and returns true.
        sessionId = "";
        durationSec = 0;
        endedUnix = 0;
        if (string.IsNullOrEmpty(text)) return false;
        if (!text.StartsWith(SessionEndedBodyPrefix, StringComparison.Ordinal)) return false;
        var rest = text.Substring(SessionEndedBodyPrefix.Length);
        if (!rest.StartsWith("|", StringComparison.Ordinal)) return false;
        var parts = rest.Substring(1).Split('|');
        if (parts.Length < 2) return false;
        sessionId = parts[0];
        // A missing or unparsable end time leaves endedUnix at 0 without affecting the result.
        if (parts.Length >= 3) long.TryParse(parts[2], out endedUnix);
        // When the duration does not parse, the method returns false, but sessionId and possibly
        // endedUnix are already assigned.
        return long.TryParse(parts[1], out durationSec);
    }

    /// <summary>Parses a GIF body ("flgif|{url}") back to its media URL.</summary>
    internal static bool TryExtractGifUrl(string? text, out string url)
    {
        url = "";
        if (string.IsNullOrEmpty(text)) return false;
        if (!text.StartsWith(GifBodyPrefix + "|", StringComparison.Ordinal)) return false;
        // Everything after the first pipe is the URL, including any later pipes. So
        // `{GifBodyPrefix}|a|b` yields "a|b", and a bare `{GifBodyPrefix}|` returns false.
        url = text.Substring(GifBodyPrefix.Length + 1);
        return url.Length > 0;
    }

    // True for bodies carrying one of the special markers (invite card,
    // session-ended card, GIF) rather than plain chat text.
    private static bool IsPlaintextMarkerBody(string body) =>
        body.StartsWith("flinvite|", StringComparison.Ordinal) ||
        body.StartsWith("flsessend|", StringComparison.Ordinal) ||
        body.StartsWith("flgif|", StringComparison.Ordinal);

    /// <summary>Composite session+inviter key for the live-invite map.
    /// Lowercases the inviter so a case mismatch in the username can't
    /// miss the entry.</summary>
    private static string MakeInviteKey(string sessionId, string? fromUsername)
        => sessionId + "|" + (fromUsername ?? "").ToLowerInvariant();

    /// <summary>Resolves an invite card to a live invite: first by the exact
    /// session+inviter key, then by session id alone, and finally by the
    /// most recent invite from <paramref name="inviterUsername"/>.</summary>
    private static bool TryResolveLiveInvite(string? sessionId, string? inviterUsername, out CollaborationInviteData? invite)
    {
        // The map is static, so all ChatView instances resolve against the same set of live
        // invites.
        invite = null;
        if (!string.IsNullOrEmpty(sessionId) &&
            _liveInvitesByKey.TryGetValue(MakeInviteKey(sessionId, inviterUsername), out var exact) && exact is not null)
        {
            invite = exact;
            return true;
        }
        // The second pass ignores the inviter and compares session ids case-insensitively. It
        // takes whichever matching entry the enumeration reaches first.
        if (!string.IsNullOrEmpty(sessionId))
        {
            foreach (var kv in _liveInvitesByKey)
            {
                if (kv.Value is not null && string.Equals(kv.Value.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                {
                    invite = kv.Value;
                    return true;
                }
            }
        }
        // The last fallback covers cards with an empty session id, such as those built by
        // PostInviteCardToChat.
        if (!string.IsNullOrEmpty(inviterUsername))
        {
            CollaborationInviteData? best = null;
            foreach (var kv in _liveInvitesByKey)
            {
                var c = kv.Value;
                if (c is null) continue;
                if (!string.Equals(c.FromUsername, inviterUsername, StringComparison.OrdinalIgnoreCase)) continue;
                // A strict `>` means that when CreatedAt ties, the entry enumerated first wins.
                if (best is null || c.CreatedAt > best.CreatedAt) best = c;
            }
            if (best is not null)
            {
                invite = best;
                return true;
            }
        }
        return false;
    }

    /// <summary>Subscribes once to the invite and session events that
    /// repaint the cards in the open chat.</summary>
    private void EnsureChatCardsWired()
    {
        // The flag is set before subscribing, so this runs once even if wiring throws. If
        // FriendsManager is null at that moment, its two events are not subscribed later.
        if (_chatCardsWired) return;
        _chatCardsWired = true;
        try
        {
            var signalR = SignalRService.Instance;
            signalR.CollaborationInviteAccepted += (_, _) => RepaintOpenChat();
            signalR.CollaborationInviteDeclined += (_, _) => RepaintOpenChat();
            var friends = ElteVo.Program.FriendsManager;
            if (friends is not null)
            {
                friends.SessionParticipantsChanged += (_, _) => RepaintOpenChat();
                // Leaving a room rewrites the stored cards rather than just repainting them.
                friends.RoomLeft += (_, _) => LocalizeSessionEnded();
            }
        }
        catch (Exception ex)
        {
            UiLog.Add("ChatCards wiring failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Starts a single 60-second timer, guarded by the null check. It lets invite cards pass from
    /// banner to session-ended line as InviteLiveWindow elapses, even when no event arrives.
    /// </summary>
    private void EnsureInviteExpiryTimer()
    {
        if (_inviteExpiryTimer is not null) return;
        _inviteExpiryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _inviteExpiryTimer.Tick += (_, _) =>
        {
            try
            {
                // An empty partner name means no chat is open, so there is nothing to repaint.
                if (_partnerName.Length == 0) return;
                // Re-render only when the open thread holds an invite card.
                bool hasInviteCard = System.Linq.Enumerable.Any(_messages,
                    m => TryExtractInviteCard(m.Text, out _, out _));
                if (hasInviteCard) RebuildMessagesPanel();
            }
            catch { }
        };
        _inviteExpiryTimer.Start();
    }

    /// <summary>Repaints the open chat panel on the UI thread when invite/
    /// session membership changes elsewhere. No-op when no chat is
    /// open.</summary>
    private void RepaintOpenChat()
    {
        // Posting to the UI thread lets the event handlers call this whatever thread raised the
        // event. The open-chat check runs at execution time, not at posting time.
        Dispatcher.UIThread.Post(() =>
        {
            if (_partnerName.Length > 0) RebuildMessagesPanel();
        }, DispatcherPriority.Background);
    }

    /// <summary>When the room is left, rewrites the most recent invite card
    /// of every conversation into a "session ended" card, clears the joined
    /// session and repaints the open chat if its card changed.</summary>
    private void LocalizeSessionEnded()
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                long nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                bool updated = false;
                // Each conversation is scanned from its newest message backward, and only the
                // first invite card found is rewritten.
                foreach (var kv in _conversations)
                {
                    var list = kv.Value;
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var m = list[i];
                        if (TryExtractInviteCard(m.Text, out var sid, out _))
                        {
                            // Duration is the time since the card was sent, clamped to 0 for a
                            // future SentAt. For example, a card sent 90 s ago becomes
                            // `{SessionEndedBodyPrefix}|{sid}|90|{nowSec}`.
                            long dur = (long)Math.Max(0, (DateTime.UtcNow - m.SentAt).TotalSeconds);
                            m.Text = $"{SessionEndedBodyPrefix}|{sid}|{dur}|{nowSec}";
                            // Cards in other conversations are still rewritten; only a change in
                            // the open chat marks a repaint as needed.
                            if (!string.Equals(kv.Key, _partnerName, StringComparison.OrdinalIgnoreCase)) break;
                            updated = true;
                            break;
                        }
                    }
                }
                // The joined session is cleared whether or not any card changed.
                _joinedSessionId = "";
                if (updated) RebuildMessagesPanel();
            }
            catch { }
        });
    }

    /// <summary>
    /// Posts an invite card into <paramref name="toUsername"/>'s conversation
    /// like a normal outgoing message: stored under that key, shown and
    /// scrolled to the end when it's the open chat, then sent.
    /// </summary>
    public void PostInviteCardToChat(string toUsername)
    {
        try
        {
            // A blank recipient, or no signed-in user, leaves everything unchanged and sends
            // nothing.
            if (string.IsNullOrWhiteSpace(toUsername)) return;
            var me = ElteVo.Program.CurrentUser?.Username;
            if (string.IsNullOrEmpty(me)) return;

            // The session field is left empty, so receivers resolve this card through the inviter
            // fallback in TryResolveLiveInvite.
            var body = $"{InviteBodyPrefix}||{me}";
            var msgId = Guid.NewGuid().ToString("N");
            // The id is recorded in _sentIds and SentMessageCache before the send, so the local
            // copy can be associated with this message id when the message comes back.
            _sentIds.Add(msgId);
            SentMessageCache.Remember(msgId, body);
            // A conversation list is created on first use, keyed by the recipient name as given.
            if (!_conversations.TryGetValue(toUsername, out var conv))
            {
                conv = new List<Msg>();
                _conversations[toUsername] = conv;
            }
            conv.Add(new Msg { Id = msgId, Text = body, Mine = true, SentAt = DateTime.UtcNow });
            // Reference equality with _messages is how the code decides the recipient's
            // conversation is the open one.
            if (ReferenceEquals(conv, _messages))
            {
                RebuildMessagesPanel();
                SmoothScroll.ScrollToEnd(MessagesScroll);
            }

            // The send happens after the local copy is stored and shown.
            SignalRService.Instance.SendChatMessageAsync(toUsername, body, msgId);
        }
        catch (Exception ex)
        {
            UiLog.Add("PostInviteCardToChat failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Native invite card. The newest invite on its side of the thread shows
    /// as a banner while it is still live or was sent within
    /// <see cref="InviteLiveWindow"/>; anything else renders as a
    /// session-ended line.
    /// </summary>
    private Control BuildInviteCardBubble(Msg msg, string sessionId, string inviter)
    {
        // Chooses between the live banner and the ended line for one invite card.
        bool mine = msg.Mine;
        // Only the newest card on its own side counts as latest. The `>=` comparison means cards
        // sharing that exact timestamp all qualify.
        bool isLatestForThisSide = mine
            ? msg.SentAt >= _latestOutgoingInviteAt
            : msg.SentAt >= _latestIncomingInviteAt;

        // The exact-key lookup is tried first; the wider resolver runs only when it misses.
        bool isPending = !string.IsNullOrEmpty(sessionId) &&
            _liveInvitesByKey.ContainsKey(MakeInviteKey(sessionId, inviter));
        if (!isPending && TryResolveLiveInvite(sessionId, inviter, out _))
        {
            isPending = true;
        }

        // A card within InviteLiveWindow of its send time stays a banner even when no live invite
        // matches. For example, a latest card sent 30 s ago shows as a banner if the window is
        // longer than that.
        bool isRecent = DateTime.UtcNow - msg.SentAt <= InviteLiveWindow;
        if (isLatestForThisSide && (isPending || isRecent))
            return BuildInviteCardBannerStyle(sessionId, inviter, mine);

        // Older or superseded cards show only their send time, converted to local time.
        return BuildSessionEndedLine(msg.SentAt.ToLocalTime());
    }
}
