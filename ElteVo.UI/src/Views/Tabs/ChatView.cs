/*
 * Runs the live side of a one-to-one chat view: typing notices in both directions, decryption of
 * message bodies, hub events for messages, reactions, deletions, session resets and session
 * invites, history loading, the header menu and the tray of pending attachments. Each peer's
 * messages live in a list in _conversations, and _messages refers to the open chat's own list, so
 * handlers use ReferenceEquals to decide whether a change must be drawn. Hub handlers read the
 * event data where they are called, then post list edits and redraws to the UI thread. Decryption
 * failures are counted per peer, and three in a row ask the hub for a coordinated session reset.
 * OnChatSessionReset later clears that count and drops the peer's received messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElteVo.UI.Controls;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using ElteVo.Utils;
using ElteVo.Managers;
using ElteVo.Services.SignalRService;

namespace ElteVo.UI.Views.Tabs
{
    public partial class ChatView
    {
        // ── outgoing typing notifications ─────────────────────────────────
        private void Composer_TextChanged(object sender, EventArgs e)
        {
            // Typing notices need a signed-in session and an open partner. With an empty partner
            // name the method returns before any timer is created.
            if (!CoreBootstrap.IsLoggedIn || _partnerName.Length == 0) return;
            // Clearing the box sends false at once rather than waiting for idle time. A stop timer
            // that is already running is not stopped here, so it still fires later.
            if (string.IsNullOrEmpty(ComposerBox.Text)) { SendTyping(false); return; }

            DateTime now = DateTime.UtcNow;
            // Throttles true to at most once every 4 seconds of continued typing. Example:
            // keystrokes at 0 s, 2 s and 4.5 s send true at 0 s and at 4.5 s only.
            if ((now - _lastTypingSentUtc).TotalSeconds >= 4)
            {
                _lastTypingSentUtc = now;
                SendTyping(true);
            }
            // Created on first use and reused for every later keystroke.
            if (_typingStopTimer == null)
                _typingStopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Restarting on each keystroke makes the 3-second countdown measure idle time since
            // the last change. Keystrokes at 0, 1 and 2 s send false at about 5 s.
            _typingStopTimer.Stop();
            // Removing the handler before adding it keeps exactly one TypingStopTick subscription,
            // however many keystrokes arrive.
            _typingStopTimer.Tick -= TypingStopTick;
            _typingStopTimer.Tick += TypingStopTick;
            _typingStopTimer.Start();
        }

        private void TypingStopTick(object sender, EventArgs e)
        {
            _typingStopTimer?.Stop();
            // Resetting to MinValue lets the first keystroke after a pause send true at once,
            // instead of waiting out the 4-second throttle.
            _lastTypingSentUtc = DateTime.MinValue;
            SendTyping(false);
        }

        private void SendTyping(bool isTyping)
        {
            // Repeats the guard because TypingStopTick also calls this, and it can fire after the
            // text handler's own checks.
            if (!CoreBootstrap.IsLoggedIn || _partnerName.Length == 0) return;
            // The returned task is not awaited, so the keystroke handler never waits on the
            // network.
            SignalRService.Instance.SendChatTypingAsync(_partnerName, isTyping);
        }

        // ── incoming typing notifications ─────────────────────────────────
        private void OnChatTypingChanged(object sender, ChatTypingChangedEventArgs e)
        {
            var t = e.TypingData;
            if (t == null) return;
            // The sender check runs inside the post, so it compares against _partnerName as it
            // stands when the UI thread runs it.
            Dispatcher.UIThread.Post(() =>
            {
                // Notices from anyone other than the open partner are dropped; names are compared
                // ignoring case.
                if (!string.Equals(t.FromUsername, _partnerName, StringComparison.OrdinalIgnoreCase))
                    return;
                if (t.IsTyping) ShowTypingBubble();
                else HideTypingBubble();
            });
        }

        private void ShowTypingBubble()
        {
            // The bubble is built only on the first show and kept as the host's child, so later
            // shows reuse it and its dot timers.
            if (TypingIndicatorHost.Child == null)
                TypingIndicatorHost.Child = BuildTypingBubble();
            TypingIndicatorHost.IsVisible = true;
            StartTypingDots();
            // Each true notice restarts a 6-second hide timer, which is longer than the 4 seconds
            // at which Composer_TextChanged repeats true. If true arrives at 0 s and nothing
            // follows, the bubble hides at 6 s.
            if (_typingHideTimer == null)
                _typingHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _typingHideTimer.Stop();
            // Same unsubscribe-then-subscribe step, so TypingHideTick is attached exactly once.
            _typingHideTimer.Tick -= TypingHideTick;
            _typingHideTimer.Tick += TypingHideTick;
            _typingHideTimer.Start();
        }

        private void TypingHideTick(object sender, EventArgs e)
        {
            _typingHideTimer?.Stop();
            HideTypingBubble();
        }

        private void HideTypingBubble()
        {
            // Stops the hide timer and every dot timer so nothing ticks while hidden. The dots
            // keep whatever opacity they last had.
            _typingHideTimer?.Stop();
            TypingIndicatorHost.IsVisible = false;
            foreach (DispatcherTimer d in _typingDotTimers) d.Stop();
        }

        private void StartTypingDots()
        {
            for (int i = 0; i < _typingDotTimers.Count; i++)
            {
                DispatcherTimer timer = _typingDotTimers[i];
                // Timers that are already pulsing are skipped, so repeated typing notices neither
                // restart nor double-start a dot.
                if (timer.IsEnabled) continue;
                // stagger the dots so they pulse in sequence
                int delay = i * 200;
                Dispatcher.UIThread.Post(async () =>
                {
                    await Task.Delay(delay);
                    // Re-checked after the delay: if the bubble was hidden or the timer was
                    // started in the meantime, this start is skipped.
                    if (TypingIndicatorHost.IsVisible && !timer.IsEnabled) timer.Start();
                });
            }
        }

        /// <summary>A quiet left-aligned card with three slowly-breathing dots.</summary>
        private Control BuildTypingBubble()
        {
            // Stops and discards timers from an earlier build so they don't keep ticking against
            // dots that are no longer shown.
            foreach (DispatcherTimer d in _typingDotTimers) d.Stop();
            _typingDotTimers.Clear();

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            for (int i = 0; i < 3; i++)
            {
                // Each dot starts dim at 0.3, and the 500 ms sine transition eases every opacity
                // change instead of jumping.
                var dot = new Ellipse
                {
                    Width  = 6,
                    Height = 6,
                    Fill   = new SolidColorBrush(Color.Parse("#7A7A80")),
                    Opacity = 0.3,
                    Transitions = new Transitions
                    {
                        new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(500), Easing = new SineEaseInOut() }
                    }
                };
                row.Children.Add(dot);

                // Each tick flips the dot between 1.0 and 0.3. Because the interval matches the
                // 500 ms transition, one full breath takes a second.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                // up is declared inside the loop, so each dot's closure keeps its own phase.
                bool up = true;
                timer.Tick += (_, _) =>
                {
                    dot.Opacity = up ? 1.0 : 0.3;
                    up = !up;
                };
                // Timers are stored in dot order, and StartTypingDots derives each dot's delay
                // from this index.
                _typingDotTimers.Add(timer);
            }

            var card = new Border
            {
                Background   = BubbleBrush,
                CornerRadius = new CornerRadius(4),
                Padding      = new Thickness(11, 9, 11, 9),
                Child        = row
            };

            // With mine: false the tail goes before the card in a left-aligned row, shaped like a
            // received message.
            var tail = BuildBubbleTail(mine: false, BubbleBrush);
            var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            stack.Children.Add(tail);
            stack.Children.Add(card);
            return stack;
        }

        // ── decrypt failure streak -> coordinated reset ───────────────────
        private void NotePeerDecryptFailure(string peer)
        {
            if (string.IsNullOrEmpty(peer)) return;
            // For a peer with no streak yet, TryGetValue leaves n at 0, so the first failure
            // counts as 1.
            _peerDecryptFailStreak.TryGetValue(peer, out int n);
            n++;
            _peerDecryptFailStreak[peer] = n;
            // HashSet.Add returns false when a reset is already pending, so each streak sends one
            // request. Failures 1 and 2 only count, the third sends the reset, and later ones send
            // nothing until a success or a reset event clears the peer.
            if (n >= 3 && _resetRequestedFor.Add(peer))
            {
                UiLog.Add($"{n} consecutive decrypt failures from {peer}; requesting coordinated ratchet reset.");
                // Fire and forget: the request's task is discarded.
                _ = SignalRService.Instance.ResetChatSessionAsync(peer);
            }
        }

        private void NotePeerDecryptSuccess(string peer)
        {
            if (string.IsNullOrEmpty(peer)) return;
            // A success ends the streak and re-arms the reset request for this peer.
            _peerDecryptFailStreak.Remove(peer);
            _resetRequestedFor.Remove(peer);
        }

        // ── session reset event from hub ──────────────────────────────────
        private void OnChatSessionReset(object sender, ChatSessionResetEventArgs e)
        {
            var d = e.ResetData;
            if (d == null) return;
            // The reset may be this user's own request echoed back, in which case the other party
            // is the recipient.
            string peer = string.Equals(d.FromUsername, Me, StringComparison.OrdinalIgnoreCase)
                ? d.ToUsername
                : d.FromUsername;
            if (string.IsNullOrEmpty(peer)) return;

            // The local crypto session is reset on the calling thread, before the UI-side cleanup
            // is posted.
            ChatCrypto.ResetSessionForPeer(peer);
            Dispatcher.UIThread.Post(() =>
            {
                _peerDecryptFailStreak.Remove(peer);
                _resetRequestedFor.Remove(peer);
                if (_conversations.TryGetValue(peer, out var list))
                {
                    // Only received messages are dropped and own messages stay. The panel is
                    // rebuilt only when this list is the one on screen.
                    list.RemoveAll(m => !m.Mine);
                    if (ReferenceEquals(list, _messages)) RebuildMessagesPanel();
                }
            });
        }

        // ── shared decrypt step ───────────────────────────────────────────
        private async Task<string> DecodeBodyAsync(string peer, bool mine, string messageId, string body)
        {
            // Bodies carrying the plaintext marker are returned as is and never touch the cache or
            // the failure streak.
            if (IsPlaintextMarkerBody(body))
                return body;

            // The cache is keyed by message id, so a body decoded once is not decrypted again.
            string decoded = SentMessageCache.TryGet(messageId);
            // A message already judged permanently undecryptable returns the placeholder with no
            // new attempt and no effect on the streak.
            if (SentMessageCache.IsUndecryptableMarker(decoded))
                return UndecryptablePlaceholder;
            if (decoded == null)
            {
                bool permanent = false;
                // An exception counts as a failure with permanent still false, so the message is
                // not marked and will be tried again next time.
                try { (decoded, permanent) = await ChatCrypto.TryDecryptIncomingDetailed(peer, body); }
                catch { decoded = null; }
                // Only decoded text and permanent failures are cached; transient failures are
                // retried the next time the body is decoded.
                if (decoded != null) SentMessageCache.Remember(messageId, decoded);
                else if (permanent) SentMessageCache.RememberUndecryptable(messageId);
            }
            if (decoded == null)
            {
                UiLog.Add($"Chat decrypt failed id={messageId} peer={peer} mine={mine}");
                // Only failures on the peer's messages count toward a reset; failures on own
                // messages are logged only.
                if (!mine) NotePeerDecryptFailure(peer);
                return UndecryptablePlaceholder;
            }
            // Any decode of a peer message, including a cache hit, clears that peer's failure
            // streak.
            if (!mine) NotePeerDecryptSuccess(peer);
            return decoded;
        }

        private void OnChatReactionChanged(object sender, ChatReactionChangedEventArgs e)
        {
            var rx = e.ReactionData;
            if (rx == null || string.IsNullOrEmpty(rx.MessageId)) return;
            // Only heart reactions are handled; any other reaction name is ignored.
            if (!string.Equals(rx.Reaction, "heart", StringComparison.OrdinalIgnoreCase)) return;

            // For an echo of this user's own reaction, the conversation belongs to the recipient.
            bool myEcho = string.Equals(rx.FromUsername, Me, StringComparison.OrdinalIgnoreCase);
            string peer = myEcho ? rx.ToUsername : rx.FromUsername;
            if (string.IsNullOrEmpty(peer)) return;

            Dispatcher.UIThread.Post(() =>
            {
                // Reactions for a peer with no buffer in this view are dropped.
                if (!_conversations.TryGetValue(peer, out var convo)) return;
                Msg? target = convo.FirstOrDefault(m => m.Id == rx.MessageId);
                if (target == null) return;

                // If the message is already in the requested state, nothing changes, so duplicate
                // echoes don't redraw.
                if (target.Hearted == rx.IsAdd) return;

                target.Hearted = rx.IsAdd;
                // Removing a heart also takes the id out of _animatedHeartIds, so a later heart is
                // no longer recorded as animated.
                if (!rx.IsAdd) _animatedHeartIds.Remove(target.Id);

                // Only the open conversation redraws the heart; other buffers just keep the
                // updated Hearted flag.
                if (ReferenceEquals(convo, _messages))
                    UpdateHeartVisual(target);
            });
        }

        private void OnChatMessageDeleted(object sender, ChatMessageDeletedEventArgs e)
        {
            var d = e.DeleteData;
            if (d == null || string.IsNullOrEmpty(d.MessageId)) return;

            bool myEcho = string.Equals(d.FromUsername, Me, StringComparison.OrdinalIgnoreCase);
            string peer = myEcho ? d.ToUsername : d.FromUsername;
            if (string.IsNullOrEmpty(peer)) return;

            Dispatcher.UIThread.Post(() =>
            {
                if (!_conversations.TryGetValue(peer, out var convo)) return;
                // The count from RemoveAll tells whether the message was held at all; zero means
                // there is nothing to redraw.
                if (convo.RemoveAll(x => x.Id == d.MessageId) == 0) return;
                // The id leaves the animated set together with the message.
                _animatedMessageIds.Remove(d.MessageId);
                if (ReferenceEquals(convo, _messages)) RebuildMessagesPanel();
            });
        }

        // ── context menu: delete ──────────────────────────────────────────
        private void DeleteMessage(Msg msg)
        {
            if (msg == null || string.IsNullOrEmpty(msg.Id)) return;
            // Works on the open conversation only: the message is removed locally first, then the
            // server is told. That call is not awaited, so the message leaves the view whatever
            // the server replies.
            _messages.RemoveAll(x => x.Id == msg.Id);
            _animatedMessageIds.Remove(msg.Id);
            RebuildMessagesPanel();
            // Without a partner the removal stays local.
            if (_partnerName.Length > 0)
                SignalRService.Instance.DeleteChatMessageAsync(_partnerName, msg.Id);
        }
    }

    public partial class ChatView : UserControl
    {
        /// <summary>
        /// Gives an empty string when no user is signed in, so sender comparisons simply fail
        /// rather than hitting a null.
        /// </summary>
        private static string Me => ElteVo.Program.CurrentUser?.Username ?? "";

        public void SetPartner(string name, string colorHex, string status)
        {
            _partnerName = name;
            _partnerColorHex = colorHex;
            PartnerName.Text = name;
            PartnerStatus.Text = status;
            // Example: "mara" gives "M", and an empty name gives "?".
            PartnerInitial.Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";

            // The first open creates the buffer. _messages then refers to that same list, so
            // changes made through either are one and the same.
            if (!_conversations.TryGetValue(name, out var list))
            {
                list = new List<Msg>();
                _conversations[name] = list;
            }
            _messages = list;
            ClearReplyTarget();
            // Every message already in the buffer is marked as animated before the rebuild.
            foreach (Msg m in _messages) _animatedMessageIds.Add(m.Id);
            ApplyChatBackgroundOverride();
            RebuildMessagesPanel();
            SmoothScroll.ScrollToEnd(MessagesScroll);

            // Pull the stored server-side history once per partner.
            if (CoreBootstrap.IsLoggedIn && _historyLoaded.Add(name))
                _ = LoadHistoryAsync(name);
        }

        private async Task LoadHistoryAsync(string partner)
        {
            try
            {
                // Asks for one page with 100 as the size; a null or empty page ends the load
                // quietly.
                var page = await SignalRService.Instance.GetChatHistoryAsync(partner, 100);
                if (page == null || page.Count == 0) return;

                // The decryptor hands results back through the callback in chunks. Each chunk is
                // merged on the UI thread at Background priority, and this call waits for each
                // merge.
                await ChatHistoryDecryptor.DecryptNewestFirstAsync(
                    partner,
                    Me,
                    page,
                    async results =>
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (!_conversations.TryGetValue(partner, out var convo))
                            {
                                convo = new List<Msg>();
                                _conversations[partner] = convo;
                            }
                            // Ids already in the buffer, such as live messages that arrived before
                            // the history, are skipped so history never duplicates them.
                            var have = new HashSet<string>(convo.Select(m => m.Id));
                            var inserted = new List<Msg>();
                            // results are already chronological (oldest → newest).
                            foreach (ChatHistoryDecryptor.Item it in results)
                            {
                                // Entries without a message or an id are skipped.
                                if (it.Msg == null || string.IsNullOrEmpty(it.Msg.MessageId)) continue;
                                if (!have.Add(it.Msg.MessageId)) continue;
                                // Ownership is decided by comparing the sender with the current
                                // user, ignoring case.
                                bool mine = string.Equals(it.Msg.FromUsername, Me, StringComparison.OrdinalIgnoreCase);
                                var msg = new Msg
                                {
                                    Id = it.Msg.MessageId,
                                    Text = it.Text,
                                    Mine = mine,
                                    SentAt = DateTimeOffset.FromUnixTimeMilliseconds(it.Msg.SentAtUnixMs).UtcDateTime,
                                    Delivered = it.Msg.Delivered,
                                    Hearted = it.Msg.Hearts?.Length > 0
                                };
                                // Chunks arrive newest first, each in order: the chunk goes in
                                // front of the newer ones already shown, keeping its own order.
                                convo.Insert(inserted.Count, msg);
                                // Counting what this chunk has inserted moves the insertion point.
                                // Buffer [C, D] with chunk [A, B] puts A at 0 giving [A, C, D],
                                // then B at 1 giving [A, B, C, D].
                                inserted.Add(msg);
                            }
                            // Redraws only when something new landed and the conversation is open;
                            // a preloaded chat just fills its buffer.
                            if (inserted.Count > 0 && ReferenceEquals(convo, _messages))
                            {
                                // Each chunk holds older messages than the one before, so it
                                // lands above them: the panel is rebuilt from the buffer.
                                RebuildMessagesPanel();
                                // Scrolls to the newest message after every chunk that was drawn.
                                SmoothScroll.ScrollToEnd(MessagesScroll);
                            }
                        }, DispatcherPriority.Background);
                    },
                    20);
            }
            catch (Exception ex)
            {
                // Any failure is logged with the partner's name, and messages merged before the
                // failure stay in the buffer.
                UiLog.Add("Chat history load failed (" + partner + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Loads a DM's history into its conversation buffer WITHOUT displacing
        /// the currently-open chat.
        /// </summary>
        public Task PreloadHistoryAsync(string partner)
        {
            // A blank name or a signed-out session does nothing and returns a completed task.
            if (string.IsNullOrWhiteSpace(partner) || !CoreBootstrap.IsLoggedIn) return Task.CompletedTask;
            // Shares the once-per-partner set with SetPartner, so opening a preloaded chat later
            // does not fetch its history again.
            if (!_historyLoaded.Add(partner)) return Task.CompletedTask;
            // Creates the buffer without touching _messages, so the open chat stays on screen.
            if (!_conversations.ContainsKey(partner))
                _conversations[partner] = new List<Msg>();
            return LoadHistoryAsync(partner);
        }

        // live incoming DM
        private void OnChatMessageReceived(object sender, ChatMessageReceivedEventArgs e)
        {
            var m = e.Message;
            // Messages without an id can't be deduplicated and are dropped.
            if (m == null || string.IsNullOrEmpty(m.MessageId)) return;

            bool mine = string.Equals(m.FromUsername, Me, StringComparison.OrdinalIgnoreCase);
            // An own message whose id is in _sentIds is the echo of one already shown. Remove both
            // tests and forgets the id, so only the first echo is skipped, and own messages not in
            // the set go on as mine.
            if (mine && _sentIds.Remove(m.MessageId)) return; // already shown optimistically

            // For own messages the conversation is the recipient's.
            string peer = mine ? m.ToUsername : m.FromUsername;
            if (string.IsNullOrEmpty(peer)) return;

            // Decoding runs asynchronously, and the task is not awaited by the event handler.
            _ = HandleInboundAsync(peer, mine, m);
        }

        private async Task HandleInboundAsync(string peer, bool mine, ChatMessageData m)
        {
            // A null body is decoded as an empty string.
            string text = await DecodeBodyAsync(peer, mine, m.MessageId, m.Body ?? "");
            // SentAt is the local time of receipt, not a time from the message data.
            var incoming = new Msg { Id = m.MessageId, Text = text, Mine = mine, SentAt = DateTime.UtcNow };

            Dispatcher.UIThread.Post(() =>
            {
                if (!_conversations.TryGetValue(peer, out var convo))
                {
                    convo = new List<Msg>();
                    _conversations[peer] = convo;
                }
                // A duplicate id is ignored, which also skips the notification.
                if (convo.Any(x => x.Id == incoming.Id)) return;
                convo.Add(incoming);
                if (ReferenceEquals(convo, _messages))
                {
                    // The open chat appends just the new message instead of rebuilding the panel.
                    AppendLastIncremental();
                    SmoothScroll.ScrollToEnd(MessagesScroll);
                }

                if (!mine)
                {
                    // A notification is shown when this conversation is not on screen, or when the
                    // dock menu is collapsed, unless the peer is muted.
                    // A chat on a tab that is not mounted has no top level and is not on screen,
                    // although a detached control still reports IsEffectivelyVisible.
                    var top = TopLevel.GetTopLevel(this);
                    // Open means three things together: this buffer is the one shown, the control
                    // is effectively visible, and it is attached to a top level.
                    bool chatOpen = ReferenceEquals(convo, _messages) && IsEffectivelyVisible && top != null;
                    var owner = top as OverlayShellWindow;
                    // Counts as not collapsed when the top level is not an OverlayShellWindow or
                    // is missing.
                    bool collapsed = owner?.DockMenuCollapsed ?? false;
                    if ((!chatOpen || collapsed) && !ChatMute.IsMuted(peer))
                        NotifyIncomingDm(peer, incoming.Text);
                }
            });
        }

        private static void NotifyIncomingDm(string peer, string text)
        {
            // Any exception while building or posting the notification is swallowed, so a bad
            // preview never interrupts message handling.
            try
            {
                string preview = text ?? "";

                // Session invite cards raise no notification from here.
                if (TryExtractInviteCard(preview, out _, out _))
                    return;

                // The undecryptable placeholder is replaced by a neutral "sent a message".
                if (preview == UndecryptablePlaceholder)
                    preview = "sent a message";
                else if (TryExtractGifUrl(preview, out _))
                    preview = "sent a GIF";
                else if (TryExtractSessionEndedCard(preview, out _, out _, out _))
                    preview = "session ended";
                else if (preview.StartsWith("flc-chatfile://", StringComparison.OrdinalIgnoreCase))
                {
                    // The third item from ParseFileRef is used as the file name. An empty name or
                    // "file" falls back to "sent a file".
                    string attName = ParseFileRef(preview).Item3;
                    preview = string.IsNullOrEmpty(attName) || attName == "file" ? "sent a file" : attName;
                }
                else if (preview.Length > 80)
                    preview = preview.Substring(0, 80) + "...";

                // Plain text over 80 characters was cut to its first 80 plus "...", so a
                // 100-character message shows 83.
                NotificationManager.Info("Message from " + peer, preview, null, 3);
            }
            catch { }
        }

        // ── header buttons ────────────────────────────────────────────────
        private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

        /// <summary>
        /// The "more" popup: view profile, mute toggle and remove friend in a
        /// programmatically anchored ContextMenu.
        /// </summary>
        private void ChatMore_Click(object sender, RoutedEventArgs e)
        {
            // With no partner the menu isn't shown.
            if (_partnerName.Length == 0) return;

            // The menu is built anew on every click, so the mute item's header shows the current
            // mute state.
            var menu = new ContextMenu();
            var profile = new MenuItem { Header = "View profile" };
            // These handlers read _partnerName when clicked, not when the menu is built.
            profile.Click += (_, _) => ProfileCard.ShowUser(
                ChatMoreButton, _partnerName, _partnerName, _partnerColorHex, false);
            menu.Items.Add(profile);

            var mute = new MenuItem
            {
                Header = ChatMute.IsMuted(_partnerName) ? "Unmute notifications" : "Mute notifications"
            };
            mute.Click += (_, _) => ChatMute.Toggle(_partnerName);
            menu.Items.Add(mute);

            menu.Items.Add(new Separator());

            var removeFriend = new MenuItem { Header = "Remove friend" };
            removeFriend.Classes.Add("danger");
            // On success the view asks to go back through BackRequested; on failure the error is
            // logged and the view stays.
            removeFriend.Click += async (_, _) =>
            {
                var fm = ElteVo.Program.FriendsManager;
                // Without a friends manager the click does nothing.
                if (fm == null) return;
                try
                {
                    await fm.RemoveFriendAsync(_partnerName);
                    BackRequested?.Invoke();
                }
                catch (Exception ex)
                {
                    UiLog.Add("Chat remove-friend failed: " + ex.Message);
                }
            };
            menu.Items.Add(removeFriend);

            // Opened anchored to the more button rather than at the pointer.
            menu.Open(ChatMoreButton);
        }

        // ── group session invite events ───────────────────────────────────
        private void OnCollaborationInvite(object sender, CollaborationInviteReceivedEventArgs e)
        {
            var inv = e.InviteData;
            // Invites without a sender are ignored, and so are echoes of this user's own invites.
            if (inv == null || string.IsNullOrEmpty(inv.FromUsername)) return;
            if (string.Equals(inv.FromUsername, Me, StringComparison.OrdinalIgnoreCase)) return;

            // Keyed by session and sender, so a repeated invite replaces the stored one for that
            // key.
            _liveInvitesByKey[MakeInviteKey(inv.SessionId, inv.FromUsername)] = inv;
            // The host's screen size from the invite is recorded before any UI work is posted.
            StreamingCoordinator.RememberHostStreamSize(inv.FromUserId, inv.HostScreenW, inv.HostScreenH);

            Dispatcher.UIThread.Post(() =>
            {
                if (_conversations.TryGetValue(inv.FromUsername, out var convo))
                {
                    // Scans from newest to oldest and acts on the first received invite card it
                    // finds, then stops.
                    for (int i = convo.Count - 1; i >= 0; i--)
                    {
                        Msg m = convo[i];
                        if (m.Mine) continue;
                        if (!TryExtractInviteCard(m.Text, out string er, out string u)) continue;
                        // If the first value extracted from the card is non-empty, the card is
                        // left as it is.
                        if (!string.IsNullOrEmpty(er)) break;
                        // Otherwise the card text is rewritten with the prefix, this invite's
                        // session id and the card's second extracted value.
                        m.Text = $"{InviteBodyPrefix}|{inv.SessionId}|{u}";
                        break;
                    }
                }
                // Rebuilds whenever the sender is the open partner, even if no card was rewritten.
                if (string.Equals(inv.FromUsername, _partnerName, StringComparison.OrdinalIgnoreCase))
                    RebuildMessagesPanel();
            });
        }

        // ── emoji picker + attachments ────────────────────────────────────
        private void Emoji_Click(object sender, RoutedEventArgs e)
            => EmojiPicker.Toggle(EmojiButton, InsertAtCaret, SendGifByUrl);

        private void InsertAtCaret(string text)
        {
            // Clamping keeps Insert in range: a caret of 7 with text "hi" becomes 2.
            int caret = System.Math.Clamp(ComposerBox.CaretIndex, 0, ComposerBox.Text?.Length ?? 0);
            string cur = ComposerBox.Text ?? "";
            ComposerBox.Text = cur.Insert(caret, text);
            // Moves the caret past the inserted text. With "hi", caret 1 and ":)" inserted, the
            // text becomes "h:)i" and the caret moves to 3.
            ComposerBox.CaretIndex = caret + text.Length;
            ComposerBox.Focus();
        }

        private async void Attach_Click(object sender, RoutedEventArgs e)
        {
            if (!CoreBootstrap.IsLoggedIn || _partnerName.Length == 0) return;
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (provider == null) return;
            // Multiple files can be picked; cancelling yields no items, so the loop does nothing.
            var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Send files",
                AllowMultiple = true
            });
            foreach (var item in picked)
            {
                // Only items that resolve to a local path are queued; others are skipped.
                string? path = item.TryGetLocalPath();
                if (!string.IsNullOrEmpty(path)) AddPendingAttachment(path);
            }
        }

        private void AddPendingAttachment(string path)
        {
            // Errors while reading file info are swallowed, so such a file is simply not added.
            try
            {
                var fi = new FileInfo(path);
                // A file that no longer exists is ignored without a message.
                if (!fi.Exists) return;

                string ext = System.IO.Path.GetExtension(fi.Name);
                // Blocked extensions are refused with a line in the chat; files without an
                // extension pass this check.
                if (!string.IsNullOrEmpty(ext) && BlockedAttachmentExtensions.Contains(ext))
                {
                    AppendSystemLine(fi.Name + " is an executable or script and can't be sent.");
                    return;
                }

                // Queued with its size read now; IsImage comes from the image extension set.
                _pendingAttachments.Add(new PendingAttachment
                {
                    FilePath = path,
                    FileName = fi.Name,
                    SizeBytes = fi.Length,
                    IsImage = ImageAttachmentExtensions.Contains(ext)
                });
                // The tray is redrawn after every change.
                RenderPendingAttachments();
            }
            catch { }
        }

        private void RemovePendingAttachment(PendingAttachment pa)
        {
            // Aborting a mid-upload attachment also aborts the transfer.
            if (pa.Sending) { try { pa.Cts?.Cancel(); } catch { } pa.Sending = false; }
            // The attachment leaves the queue and the tray is redrawn.
            _pendingAttachments.Remove(pa);
            RenderPendingAttachments();
        }

        private void RenderPendingAttachments()
        {
            // Chips are rebuilt from scratch each time, and the host is hidden when the queue is
            // empty.
            PendingAttachmentsPanel.Children.Clear();
            PendingAttachmentsHost.IsVisible = _pendingAttachments.Count > 0;
            foreach (PendingAttachment pa in _pendingAttachments)
                PendingAttachmentsPanel.Children.Add(BuildPendingChip(pa));
        }

        /// <summary>Colored type badge (accent, label) per file family.</summary>
        private static (Color Accent, string Label) PendingFileTypeBadge(string fileName)
        {
            // The label is the extension without its dot, in upper case: "song.wav" gives "WAV".
            string ext = System.IO.Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
            switch (ext)
            {
                case "WAV": case "MP3": case "M4A": case "OGG": case "AIF": case "FLAC": case "AIFF":
                    return (Color.FromRgb(0x00, 0xA8, 0xFC), ext);
                case "FLP": case "ZIP": case "RAR": case "7Z":
                    return (Color.FromRgb(0xF2, 0xA1, 0x3C), ext);
                case "MID": case "MIDI":
                    // Both MID and MIDI get the label "MIDI".
                    return (Color.FromRgb(0x9B, 0x59, 0xD6), "MIDI");
                case "PDF": case "DOC": case "TXT": case "DOCX":
                    return (Color.FromRgb(0x4A, 0xC0, 0x8A), ext);
                default:
                    // Unknown types get the default color and a label of at most four characters:
                    // "data.jsonl" gives "JSON", and no extension gives "FILE".
                    return (Color.FromRgb(0x52, 0x55, 0x5C), string.IsNullOrEmpty(ext) ? "FILE" : (ext.Length > 4 ? ext.Substring(0, 4) : ext));
            }
        }

        private static string FormatBytes(long b)
        {
            // Whole bytes below 1024. Examples: 1536 gives "1.5 KB", 1,000,000 gives "976.6 KB",
            // and 3,670,016 gives "3.5 MB".
            if (b < 1024) return b + " B";
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0.#") + " KB";
            return (b / (1024.0 * 1024.0)).ToString("0.##") + " MB";
        }
    }
}
