/*
 * Rebuilds the chat transcript as Avalonia controls and renders each message according to its
 * content. RebuildMessagesPanel walks the message list once to find the newest invite in each
 * direction. It then clears the panel and appends an optional encryption banner, time dividers,
 * group headers and bubbles. BuildBubble classifies each message as an invite card, session-ended
 * line, GIF, image link, file attachment or plain text, picks a content builder, and wraps the
 * result with cosmetics, tail, reply strip, reaction, time and a one-time entrance animation.
 * Plain text becomes inlines that mix clickable links, catalog emoji glyphs and runs drawn with
 * the emoji font fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ArmDot.Client;
using ElteVo.Services;

namespace ElteVo.UI.Views.Tabs
{
    // Rendering part of ChatView: builds the assembled message list
    // (top banner, timestamp dividers, bubbles with emoji + URL
    // linkification, attachments with image previews) and the styled
    // avatar + name header.
    public partial class ChatView
    {
        /// <summary>
        /// Discards and recreates every child of MessagesPanel, so it can be called again at any
        /// time, for example from the identity callbacks. Controls from earlier passes are not
        /// reused.
        /// </summary>
        private void RebuildMessagesPanel()
        {
            // One pass over the messages so the bubble renderer can tell if a message that looks
            // like an invite is the latest one of its own direction.
            _latestOutgoingInviteAt = DateTime.MinValue;
            _latestIncomingInviteAt = DateTime.MinValue;
            foreach (var m in _messages)
                if (TryExtractInviteCard(m.Text, out _, out _))
                {
                    if (m.Mine) { if (m.SentAt > _latestOutgoingInviteAt) _latestOutgoingInviteAt = m.SentAt; }
                    else if (m.SentAt > _latestIncomingInviteAt) _latestIncomingInviteAt = m.SentAt;
                }
            // Resetting _lastDividerTime to null guarantees the first message of the rebuilt list
            // always gets a divider.
            MessagesPanel.Children.Clear();
            _lastDividerTime = null;

            // Banner at the top of the chat: declares the 1:1 channel is end-to-end
            // encrypted. Gated on HasPeerIdentityKey so we never claim E2E when no
            // identity key for this peer is known.
            try
            {
                // An empty partner name skips the key lookup entirely, so no banner is shown.
                if (_partnerName.Length > 0 && ElteVo.Services.SignalRService.ChatCrypto.HasPeerIdentityKey(_partnerName))
                    MessagesPanel.Children.Add(BuildE2eEncryptedBanner());
            }
            catch { /* user not signed in yet / keystore unavailable, fall through */ }

            for (int i = 0; i < _messages.Count; i++)
            {
                Msg m = _messages[i];
                // A message continues a run when it has the same direction as the previous one and
                // was sent at most 60 s after it. For example, with sends at 10:00:00, 10:00:45
                // and 10:02:00 from one side, only the second is a continuation, and the third
                // starts a new group with its own header.
                bool contL = i > 0 && _messages[i - 1].Mine == m.Mine
                    && (m.SentAt - _messages[i - 1].SentAt) <= TimeSpan.FromSeconds(60);
                // isLast mirrors the continuation rule from the other side: the next message has
                // the other direction or comes more than 60 s later. In the example above, the
                // second message (75 s before the third) ends its run.
                bool isLast = i == _messages.Count - 1
                    || _messages[i + 1].Mine != m.Mine
                    || (_messages[i + 1].SentAt - m.SentAt) > TimeSpan.FromSeconds(60);

                // Timestamp divider on session gaps (first message, or after the gap threshold)
                if (_lastDividerTime == null || (m.SentAt - _lastDividerTime.Value) >= TimestampGapThreshold)
                {
                    MessagesPanel.Children.Add(BuildTimestampDivider(m.SentAt));
                    _lastDividerTime = m.SentAt;
                }

                // Headers appear only at the start of a run. Continuations get a tight 5 px gap
                // instead of the run spacing.
                if (!contL) MessagesPanel.Children.Add(BuildBubbleHeader(m));
                double margin = contL ? 5 : BubbleSpacingBetweenRun;
                MessagesPanel.Children.Add(BuildBubble(m, isLast, margin));
            }
            // Records how many messages the panel now reflects.
            _panelMessageCount = _messages.Count;
        }

        private Control BuildTimestampDivider(DateTime utcWhen)
        {
            // Only UTC values are converted. Local or Unspecified kinds are shown as they are.
            DateTime local = utcWhen.Kind == DateTimeKind.Utc ? utcWhen.ToLocalTime() : utcWhen;
            DateTime now = DateTime.Now;
            string label;
            // Labels pick the closest form: Today, Yesterday, a weekday name for dates less than 7
            // days back, otherwise month and day. A date later than today gives a negative day
            // count and so also gets the weekday form.
            if (local.Date == now.Date) label = $"Today  {local:HH:mm}";
            else if (local.Date == now.Date.AddDays(-1)) label = $"Yesterday  {local:HH:mm}";
            else if ((now.Date - local.Date).TotalDays < 7) label = $"{local:dddd}  {local:HH:mm}";
            else label = local.ToString("MMM d  HH:mm");
            return new TextBlock
            {
                Text = label,
                Foreground = DividerBrush,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, BubbleSpacingBetweenRun, 0, 6),
            };
        }

        // Header for a speaker's message group: avatar + username. Identity and
        // cosmetics resolve asynchronously and re-render via the callback.
        private Control BuildBubbleHeader(Msg msg)
        {
            var me = msg.Mine;
            // Own messages use the signed-in username, or "You" when no user is set.
            string who = me ? (ElteVo.Program.CurrentUser?.Username ?? "You") : _partnerName;
            var (display, color, pfp) = ElteVo.UI.Controls.Avatars.Resolve(who, OnHeaderIdentityResolved);
            // Only incoming headers pass the peer name to the cosmetic and name-color lookups. Own
            // headers pass null there.
            var avatar = ElteVo.UI.Controls.Avatars.BuildWithCosmetics(display, color, pfp,
                me ? null : who, 24, true,
                OnHeaderIdentityResolved);
            var nameLabel = new TextBlock
            {
                Text = display,
                // The peer's name color cosmetic; falls back to MenuLabelBrush until it resolves.
                Foreground = ElteVo.UI.Controls.Avatars.ResolveNameBrush(me ? null : who, MenuLabelBrush, OnHeaderIdentityResolved),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Alignment and child order mirror each other: own headers are right-aligned with the
            // name before the avatar, and peer headers are left-aligned with the avatar first.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = me ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(0, BubbleSpacingBetweenRun, 0, 3),
            };
            if (me)
            {
                nameLabel.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(nameLabel);
                row.Children.Add(avatar);
            }
            else
            {
                nameLabel.Margin = new Thickness(8, 0, 0, 0);
                row.Children.Add(avatar);
                row.Children.Add(nameLabel);
            }
            return row;
        }

        // Identity/cosmetics load asynchronously; once they resolve the header
        // rebuilds so the colored name and cosmetics appear without reopening.
        private void OnHeaderIdentityResolved() => RebuildMessagesPanel();

        /// <summary>
        /// Returns a centered rounded card with a lock glyph and one wrapped sentence, its width
        /// capped at 360.
        /// </summary>
        private Control BuildE2eEncryptedBanner()
        {
            // Single muted card at the top of the chat: small lock + a friendly,
            // subtitle-grade line explaining what E2E actually protects against.
            // Deliberately understated so it reads as reassurance, not a warning.
            var textRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            textRow.Children.Add(new TextBlock
            {
                Text = "🔒", FontSize = 11, Foreground = BannerBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            });
            textRow.Children.Add(new TextBlock
            {
                Text = "Messages are end-to-end encrypted. No one outside this chat, not even ElteVo, can read them.",
                FontSize = 10.5, Foreground = BannerBrush,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 360, TextAlignment = Avalonia.Media.TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            return new Border
            {
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#222226")),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(BubbleSpacingBetweenRun, 6, BubbleSpacingBetweenRun, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 10),
                Child = textRow,
            };
        }

        private Control BuildBubble(Msg msg, bool isLastInRun, double topMargin)
        {
            bool mine = msg.Mine;
            // The "msg:" + Id tag lets other code locate a message's container in the panel.
            var outer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(0, topMargin, 0, 0),
                Tag = "msg:" + msg.Id,
            };

            // The last bubble of a run gets a square corner at the bottom on its sender's side,
            // where the tail attaches. Other bubbles are rounded on all four corners.
            CornerRadius cr = isLastInRun
                ? (mine ? new CornerRadius(4, 4, 0, 4) : new CornerRadius(4, 4, 4, 0))
                : new CornerRadius(4);

            // File messages render as attachment content instead of the raw
            // flc-chatfile:// URI; normal text messages are untouched.
            bool isFileMessage = msg.Text.StartsWith("flc-chatfile://", StringComparison.OrdinalIgnoreCase);
            long endedSecs = 0;
            string gifUrl = "";
            // TryExtractInviteCard FIRST so other matchers can't promote an invite
            // message into e.g. a GIF or URL-image bubble.
            bool isInvite = TryExtractInviteCard(msg.Text, out _, out _);
            // Each matcher runs only when every earlier one failed, so a message is classified as
            // exactly one of invite, session-ended, GIF, image link, file or text. File URIs are
            // additionally excluded from the image-link check.
            bool isSessionEnded = !isInvite && TryExtractSessionEndedCard(msg.Text, out _, out _, out endedSecs);
            bool isGif = !isInvite && !isSessionEnded && TryExtractGifUrl(msg.Text, out gifUrl);
            string imgUrl = "";
            bool isUrlImage = !isInvite && !isSessionEnded && !isGif && !isFileMessage
                              && TryExtractSoleImageLink(msg.Text, out imgUrl);
            bool isSpecialCard = isInvite || isSessionEnded;
            Control content;
            if (isInvite)
            {
                // Repeated here because the first call discarded its out values.
                TryExtractInviteCard(msg.Text, out string inviteProfileId, out string inviteChallengerName);
                content = BuildInviteCardBubble(msg, inviteProfileId, inviteChallengerName);
            }
            else if (isSessionEnded)
            {
                // Uses the Unix-seconds end time carried in the message when it is positive, and
                // falls back to the message's own send time otherwise.
                DateTime localEnd = endedSecs > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(endedSecs).ToLocalTime().DateTime
                    : msg.SentAt.ToLocalTime();
                content = BuildSessionEndedLine(localEnd);
            }
            else if (isGif)
            {
                content = BuildUrlImagePreview(gifUrl);
            }
            else if (isUrlImage)
            {
                content = BuildUrlImagePreview(imgUrl);
            }
            else if (isFileMessage)
            {
                content = BuildFileContent(msg.Text);
            }
            else
            {
                content = BuildBubbleText(msg.Text);
            }
            // GIF previews get the same card treatment as image links.
            isUrlImage |= isGif || isUrlImage;

            // Plain text bubbles use the default fill unless a custom bubble color
            // resolves; special cards and image previews are transparent.
            var bubbleGroundBrush = BubbleBrush;
            // Only plain text bubbles take the custom color and pattern. A new brush is allocated
            // only when the resolved color differs from the default.
            bool customizableBubble = !isSpecialCard && !isUrlImage && !isFileMessage;
            if (customizableBubble)
            {
                Color resolved = ResolveBubbleColor(mine, BubbleBrush.Color);
                if (resolved != BubbleBrush.Color)
                    bubbleGroundBrush = new SolidColorBrush(resolved);
            }
            // Padding is 0 for cards and previews, 3 for image attachments, and 11×7 for text and
            // other files. Cards may grow to 360 wide and everything else to 280.
            var border = new Border
            {
                Background = (isSpecialCard || isUrlImage) ? Brushes.Transparent : bubbleGroundBrush,
                CornerRadius = cr,
                Padding = isSpecialCard || isUrlImage ? new Thickness(0)
                       : isFileMessage && IsImageRef(msg.Text) ? new Thickness(3)
                       : new Thickness(11, 7, 11, 7),
                MaxWidth = isSpecialCard ? 360 : 280,
                Child = content,
            };

            // Pattern cosmetic: a tiling brush layered under the bubble content,
            // clipped to the bubble's own rounding.
            if (customizableBubble)
            {
                string bubblePattern = ResolveBubblePattern(mine);
                if (bubblePattern != null)
                {
                    IBrush patternBrush = BuildPatternBrush(bubblePattern, ResolvePatternOpacity());
                    if (patternBrush != null)
                    {
                        // The pattern layer's negative margin cancels the 11×7 text padding, so
                        // the tiles reach the bubble edges while the text keeps its inset.
                        // ClipToBounds then trims the layer to the rounded corners.
                        var stack = new Grid();
                        stack.Children.Add(new Border
                        {
                            Background = patternBrush,
                            CornerRadius = cr,
                            Margin = new Thickness(-11, -7, -11, -7),
                        });
                        // Detaching content from the border first is required because an Avalonia
                        // control can have only one parent, and adding it to the grid while still
                        // attached would fail.
                        border.Child = null;
                        stack.Children.Add(content);
                        border.Child = stack;
                        border.ClipToBounds = true;
                    }
                }
            }

            // Cards and image previews never get a tail or a time line, even at the end of a run.
            if (isSpecialCard || isUrlImage)
                isLastInRun = false;

            // A double tap toggles the heart reaction. Right-button releases open the context menu
            // and are marked handled so they do not bubble further.
            border.DoubleTapped += (_, _) => ToggleHeart(msg);
            border.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Right)
                {
                    e.Handled = true;
                    ShowBubbleMenu(border, msg);
                }
            };

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Tag = "row",
            };

            if (isLastInRun)
            {
                // The tail takes the bubble's custom fill when it has one.
                var tail = BuildBubbleTail(mine, customizableBubble ? bubbleGroundBrush : null);
                if (mine)
                {
                    row.Children.Add(border);
                    row.Children.Add(tail);
                }
                else
                {
                    row.Children.Add(tail);
                    row.Children.Add(border);
                }
            }
            else
            {
                // Bubbles without a tail are inset 7 px on the sender's side, where a tail would
                // otherwise sit.
                border.Margin = new Thickness(mine ? 0 : 7, 0, mine ? 7 : 0, 0);
                row.Children.Add(border);
            }

            // Quote strip above the bubble when this message was sent as a reply.
            if (!string.IsNullOrEmpty(msg.ReplyToFrom))
                outer.Children.Add(BuildReplyQuoteStrip(msg, mine));

            outer.Children.Add(row);

            // Reaction badge below the row.
            if (msg.Hearted)
                outer.Children.Add(BuildHeartReaction(msg, mine));

            if (isLastInRun)
            {
                outer.Children.Add(new TextBlock
                {
                    Text = msg.SentAt.ToLocalTime().ToString("HH:mm"),
                    Foreground = TimestampBrush,
                    FontSize = 10,
                    HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Margin = new Thickness(mine ? 0 : 9, 3, mine ? 9 : 0, 0),
                });
            }

            // HashSet.Add returns false for ids already seen, so each message animates only the
            // first time it is built, not on later rebuilds.
            if (_animatedMessageIds.Add(msg.Id))
            {
                // Fades in, rises and scales up from the bubble's own side.
                outer.RenderTransformOrigin = mine
                    ? new RelativePoint(1, 0.5, RelativeUnit.Relative)
                    : new RelativePoint(0, 0.5, RelativeUnit.Relative);
                outer.Opacity = 0;
                outer.RenderTransform = TransformOperations.Parse("translateY(10px) scale(0.94)");

                // The starting opacity and transform are set before any transitions exist, so they
                // apply instantly. Transitions are attached only in this posted background
                // callback, which makes the change to the final values the part that animates.
                Dispatcher.UIThread.Post(() =>
                {
                    outer.Transitions = new Transitions
                    {
                        new DoubleTransition
                        {
                            Property = OpacityProperty,
                            Duration = TimeSpan.FromMilliseconds(190),
                            Easing = new CubicEaseOut(),
                        },
                        new TransformOperationsTransition
                        {
                            Property = RenderTransformProperty,
                            Duration = TimeSpan.FromMilliseconds(230),
                            Easing = new CubicEaseOut(),
                        },
                    };
                    outer.Opacity = 1;
                    outer.RenderTransform = TransformOperations.Parse("translateY(0px) scale(1)");
                }, DispatcherPriority.Background);
            }

            return outer;
        }

        /// <summary>
        /// Emoji glyphs are drawn at 17. If building the inlines throws, the bubble falls back to
        /// the unformatted text.
        /// </summary>
        private static Control BuildBubbleText(string text)
        {
            var content = new TextBlock
            {
                Foreground = BubbleTextBrush,
                FontSize = 13.5,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            try
            {
                var inlines = new InlineCollection();
                AppendEmojiAndUrlAwareInlines(inlines, text, 17);
                content.Inlines = inlines;
            }
            catch { content.Text = text; }
            return content;
        }

        // Builds with an Inlines collection instead of .Text so URLs can become
        // interactive Hyperlink-styled runs (click to open in the system
        // browser) while plain text keeps flowing through the emoji-aware path.
        private static void AppendEmojiAndUrlAwareInlines(InlineCollection inlines, string text, double glyphSize)
        {
            // Walks the URL matches with a cursor. Text between matches goes through the
            // emoji-aware path, and each match becomes a link.
            if (string.IsNullOrEmpty(text)) return;
            var matches = UrlRegex.Matches(text);
            if (matches.Count == 0)
            {
                AppendEmojiAwareInlines(inlines, text, glyphSize);
                return;
            }
            int cursor = 0;
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                if (m.Index > cursor)
                    AppendEmojiAwareInlines(inlines, text.Substring(cursor, m.Index - cursor), glyphSize);
                var raw = m.Value;
                // Sentence punctuation stapled to the end of a URL ("check
                // discord.gg/x!") would 404, strip it from both display and
                // target.
                int end = raw.Length;
                while (end > 0 && ",.;:!?)\"]".IndexOf(raw[end - 1]) >= 0) end--;
                if (end <= 0)
                {
                    inlines.Add(new Run(raw));
                }
                else
                {
                    var url = raw.Substring(0, end);
                    var trailing = raw.Substring(end);
                    inlines.Add(BuildLinkInline(url));
                    if (trailing.Length > 0) inlines.Add(new Run(trailing));
                }
                // The cursor jumps past the full match, including any stripped punctuation, so
                // that punctuation is not emitted twice.
                cursor = m.Index + m.Length;
            }
            if (cursor < text.Length)
                AppendEmojiAwareInlines(inlines, text.Substring(cursor), glyphSize);
        }

        private static Avalonia.Controls.Documents.Inline BuildLinkInline(string url)
        {
            // The link is a TextBlock hosted in an InlineUIContainer so it can carry a hand cursor
            // and its own pointer handler. Only a left-button release opens it.
            var label = new TextBlock
            {
                Text = url,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#8CCFFF")),
                FontSize = 13.5,
                TextDecorations = Avalonia.Media.TextDecorations.Underline,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            };
            label.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
                    TryOpenUrl(url);
            };
            return new InlineUIContainer(label) { BaselineAlignment = Avalonia.Media.BaselineAlignment.Center };
        }

        private static void TryOpenUrl(string url)
        {
            try
            {
                string target = url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + url : url;
                if (!Uri.TryCreate(target, UriKind.Absolute, out Uri uri)
                    && !Uri.TryCreate("https://" + target, UriKind.Absolute, out uri))
                    return;
                // Only http and https targets are launched. Anything else, such as a parsed custom
                // scheme, is dropped, and any launch exception is swallowed.
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    return;
                // UseShellExecute hands the URI to the operating system's default handler rather
                // than starting it as a program.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
                {
                    UseShellExecute = true,
                });
            }
            catch { }
        }

        // Splits the text into Run segments (regular glyphs) and inline Twemoji
        // glyphs for sequences found in the emoji catalog. Characters outside
        // the catalog go through TryGetEmojiRun and get the emoji font fallback.
        private static void AppendEmojiAwareInlines(InlineCollection inlines, string text, double glyphSize)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Catalog matching and fallback runs both go through this method. Characters that
            // match no catalog entry are buffered in pending and flushed as text or fallback-font
            // runs whenever a glyph is inserted or the input ends.
            var emojiSet = ElteVo.UI.Controls.EmojiPicker.BubbleEmojiSet;
            int maxLen = ElteVo.UI.Controls.EmojiPicker.BubbleEmojiMaxLen;
            var pending = new System.Text.StringBuilder();
            // Splits the buffered text into alternating runs by TryGetEmojiRun. Emoji-like runs
            // get EmojiFontFallback, and the rest get the bubble's normal font.
            void FlushText()
            {
                if (pending.Length == 0) return;
                string s = pending.ToString();
                pending.Clear();
                int i = 0;
                while (i < s.Length)
                {
                    bool emoji = TryGetEmojiRun(s, i, out int runLen);
                    string seg = s.Substring(i, runLen);
                    if (emoji)
                        inlines.Add(new Run(seg) { FontFamily = EmojiFontFallback });
                    else
                        inlines.Add(new Run(seg));
                    i += runLen;
                }
            }
            int idx = 0;
            while (idx < text.Length)
            {
                char c = text[idx];
                // Below U+2000: never an emoji lead.
                if (c < 0x2000) { pending.Append(c); idx++; continue; }
                // Catalog match, longest sequence first so a ZWJ family wins over each part.
                bool inline = false;
                // Tries every length from maxLen (or the remaining length) down to 1 and stops at
                // the first catalog hit.
                int maxCodeChars = System.Math.Min(maxLen, text.Length - idx);
                for (int chars = maxCodeChars; chars >= 1; chars--)
                {
                    var seq = text.Substring(idx, chars);
                    if (emojiSet.Contains(seq))
                    {
                        FlushText();
                        inlines.Add(new InlineUIContainer(ElteVo.UI.Controls.EmojiPicker.BuildTwemojiGlyph(seq, glyphSize))
                        {
                            BaselineAlignment = Avalonia.Media.BaselineAlignment.Center,
                        });
                        idx += chars;
                        inline = true;
                        break;
                    }
                }
                if (!inline)
                {
                    // Not in the catalog, let the FontFamily chain draw it.
                    pending.Append(c);
                    idx++;
                }
            }
            // Emits whatever text remains after the last glyph.
            FlushText();
        }

        // Length of the run starting at start whose characters all share the
        // lead character's emoji-ness; returns whether that run is emoji.
        private static bool TryGetEmojiRun(string s, int start, out int runLen)
        {
            // A start at or past the end yields length 0 and false.
            runLen = 0;
            if (start >= s.Length) return false;
            // The lead codepoint decides whether this whole run is glyph or emoji.
            bool startsAsEmoji = IsEmojiAt(s, start, out int leadLen);
            // Extends while each following unit has the same classification as the lead. For
            // example, "ab☀️c" from index 0 gives a 2-char non-emoji run, and from the sun gives a
            // 2-char emoji run of the sun plus FE0F.
            int i = start + leadLen;
            while (i < s.Length)
            {
                bool cont = IsEmojiAt(s, i, out int len);
                if (cont != startsAsEmoji) break;
                i += len;
            }
            runLen = i - start;
            return startsAsEmoji;
        }

        private static bool IsEmojiAt(string s, int i, out int charLen)
        {
            // charLen is 2 only for a valid surrogate pair. A lone surrogate counts as one
            // non-emoji unit.
            charLen = 1;
            if (i >= s.Length) return false;
            char c = s[i];
            // Surrogate pair: high surrogate followed by a low one.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                charLen = 2;
                int cp = char.ConvertToUtf32(c, s[i + 1]);
                // Astral code points count as emoji only within U+1F000–U+1FAFF.
                return cp is >= 0x1F000 and <= 0x1FAFF;
            }
            // VS16 (FE0F) and ZWJ (200D) join emoji sequences.
            if (c == '\uFE0F' || c == '\u200D') return true;
            // The BMP ranges checked are U+2600–U+27BF, U+2300–U+23FF and U+2B00–U+2BFF.
            if (c is >= '☀' and <= '➿') return true;
            if (c is >= '⌀' and <= '⏿') return true;
            if (c is >= '⬀' and <= '⯿') return true;
            return false;
        }
        private static (string owner, string fileName, string display) ParseFileRef(string reference)
        {
            try
            {
                var uri = new Uri(reference);
                string ownerName = Uri.UnescapeDataString(uri.Host);
                string fileName = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
                string display = "file";
                foreach (var kv in uri.Query.TrimStart('?').Split('&'))
                {
                    var p = kv.Split('=', 2);
                    if (p.Length == 2 && p[0] == "name") display = Uri.UnescapeDataString(p[1]);
                }
                return (ownerName, fileName, display);
            }
            catch { return ("", "", "file"); }
        }

        private static bool IsImageRef(string reference)
        {
            // The decision uses the display name's extension, lowercased, not the stored file
            // name.
            string ext = Path.GetExtension(ParseFileRef(reference).display).ToLowerInvariant();
            return Array.IndexOf(ImageExts, ext) >= 0;
        }

        private Control BuildFileContent(string reference)
        {
            var (peerName, fileName, display) = ParseFileRef(reference);
            string ext = Path.GetExtension(display).ToLowerInvariant();

            // Images get a placeholder tile whose image, sizing callback and reveal action are
            // filled in later by a loader.
            if (Array.IndexOf(ImageExts, ext) >= 0)
            {
                var (tile, img, sizeTo, reveal) = BuildShimmerImageTile();
                if (ext == ".gif")
                {
                    // The GIF URI is rebuilt from the parsed owner and file name, each escaped
                    // again, so the display-name query is not part of the key passed to GifPlayer.
                    string gifUrl = "flc-chatfile://" + Uri.EscapeDataString(peerName) + "/" + Uri.EscapeDataString(fileName);
                    bool animate = !ElteVo.UI.Controls.GifPlayer.IsDecoded(gifUrl);
                    ElteVo.UI.Controls.GifPlayer.Attach(img, gifUrl, reveal, 0);
                    return tile;
                }
                // Non-GIF images load asynchronously into the tile that is returned immediately.
                LoadImageAsync(peerName, fileName, display, img, sizeTo, reveal);
                return tile;
            }
            // Audio extensions get an audio card, and every other extension falls through to a
            // generic file card.
            if (Array.IndexOf(AudioExts, ext) >= 0)
                return BuildAudioCard(peerName, fileName, display);
            return BuildFileCard(peerName, fileName, display);
        }
    }
}
