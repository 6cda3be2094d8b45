using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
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
using ElteVo.Services.SignalRService;

namespace ElteVo.UI.Views.Tabs
{
    public partial class ChatView : UserControl
    {
        /// <summary>
        /// Builds one staged-file card and stores its remove button, progress ring, arc and the
        /// card itself on pa, so that sending and removal can later reach these controls without
        /// searching the tree.
        /// </summary>
        private Border BuildPendingChip(PendingAttachment pa)
        {
            // Card layout, vertically centered:
            //   [thumb/glyph 34] [10px] [name + size column] [*]  [x 20 / progress] [8 pad]
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*,Auto"), VerticalAlignment = VerticalAlignment.Center };

            // Thumbnail / glyph host
            var thumbHost = new Border
            {
                Width = 34, Height = 34,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Background = new SolidColorBrush(Color.FromRgb(27, 29, 32)),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The extension is lowercased so the AudioExts lookup matches regardless of the file
            // name's casing.
            var ext = System.IO.Path.GetExtension(pa.FileName).ToLowerInvariant();
            var isAudio = Array.IndexOf(AudioExts, ext) >= 0;

            if (pa.IsImage)
            {
                // Async-load the thumbnail so the parent rebuild isn't
                // blocked on a full file decode for every attached PNG.
                var img = new Image { Stretch = Avalonia.Media.Stretch.UniformToFill };
                thumbHost.Child = img;
                // The load isn't awaited. A decode failure just leaves the thumbnail empty.
                _ = LoadPendingThumbAsync(pa.FilePath, img);
            }
            else if (isAudio)
            {
                // Apple-Music-style red waveform glyph for audio files.
                // Bar heights vary like a real audio waveform; static
                // (no animation loop — kept lightweight for chips that
                // may live for the entire compose session).
                thumbHost.Child = BuildAppleWaveform(AudioAccent, barSize: 20, spacing: 2.4, barW: 2.2);
            }
            else
            {
                // Generic file card: tinted icon block + extension label.
                var (color, label) = PendingFileTypeBadge(pa.FileName);
                var iconHost = new Border
                {
                    Background = new SolidColorBrush(color, 0.18),
                };
                var iconText = new TextBlock
                {
                    Text = label,
                    Foreground = new SolidColorBrush(color, 1),
                    FontSize = 8.5,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                iconHost.Child = iconText;
                thumbHost.Child = iconHost;
            }
            grid.Children.Add(thumbHost);

            // Name + size column
            var textStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 8, 0)
            };
            textStack.Children.Add(new TextBlock
            {
                Text = pa.FileName,
                Foreground = new SolidColorBrush(Color.FromRgb(224, 224, 216), 1),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            textStack.Children.Add(new TextBlock
            {
                Text = FormatBytes(pa.SizeBytes),
                Foreground = new SolidColorBrush(Color.FromRgb(122, 122, 114), 1),
                FontSize = 10.5,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // X remove glyph: subtle grey → white on hover. Drawn as a Path
            // stroked diagonal cross.
            var xIdle = new SolidColorBrush(Color.FromRgb(140, 140, 132), 1);
            var xGlyph = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M0,0 L9,9 M9,0 L0,9"),
                Stretch = Stretch.None,
                Width = 9, Height = 9,
                Stroke = xIdle,
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var removeBtn = new Border
            {
                Width = 20, Height = 20,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = xGlyph,
            };
            removeBtn.PointerEntered += (_, _) =>
                xGlyph.Stroke = new SolidColorBrush(Color.FromRgb(224, 224, 216), 1);
            removeBtn.PointerExited += (_, _) =>
                xGlyph.Stroke = xIdle;
            ToolTip.SetTip(removeBtn, "Remove");
            // Only a left-button release removes the file, so right or middle clicks on the X do
            // nothing.
            removeBtn.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == MouseButton.Left)
                    RemovePendingAttachment(pa);
            };
            pa.RemoveButton = removeBtn;

            // Progress ring — only attached on send (so the user sees the
            // upload is real). Background ring + animated arc.
            var progressTrack = new Ellipse
            {
                Width = 14, Height = 14,
                Stroke = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33), 1),
                StrokeThickness = 2,
            };
            var progressArc = new Arc
            {
                Width = 14, Height = 14,
                Stroke = new SolidColorBrush(Color.FromRgb(0x6F, 0xD5, 0x8A), 1),
                StrokeThickness = 2,
                StartAngle = -90,
                SweepAngle = 0,
                StrokeLineCap = PenLineCap.Round,
            };
            var progressRing = new Grid
            {
                Width = 20, Height = 20,
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
            };
            progressRing.Children.Add(progressTrack);
            progressRing.Children.Add(progressArc);
            pa.ProgressRing = progressRing;
            pa.ProgressArc = progressArc;

            // Both children sit in the same cell and overlap. Visibility decides which one shows.
            var rightStack = new Grid { VerticalAlignment = VerticalAlignment.Center };
            rightStack.Children.Add(removeBtn);
            rightStack.Children.Add(progressRing);
            Grid.SetColumn(rightStack, 2);
            grid.Children.Add(rightStack);

            var chip = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14), 1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21), 1),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 6, 7, 6),
                Margin = new Thickness(0, 0, 0, 4),
                Child = grid,
                RenderTransformOrigin = RelativePoint.Center,
            };
            pa.Chip = chip;
            return chip;
        }

        private static async Task LoadPendingThumbAsync(string path, Image target)
        {
            try
            {
                var bmp = await Task.Run(() =>
                {
                    using var fs = File.OpenRead(path);
                    // Decoding straight to a 72px width keeps a large image from being fully
                    // decoded in memory just for a 34px thumbnail.
                    return Avalonia.Media.Imaging.Bitmap.DecodeToWidth(fs, 72, BitmapInterpolationMode.HighQuality);
                });
                // Dispatcher post: target thumbnail Image lives on the UI
                // thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => target.Source = bmp);
            }
            catch { /* thumbnail will stay blank — chip still renders */ }
        }

        private static async Task AnimateChipOutAsync(PendingAttachment pa)
        {
            var chip = pa.Chip;
            if (chip is null) return;
            // The transitions must be in place before RenderTransform and Opacity change.
            // Otherwise the new values would apply instantly.
            chip.Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(180),
                    Easing = new Avalonia.Animation.Easings.CubicEaseIn()
                },
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(180),
                    Easing = new Avalonia.Animation.Easings.CubicEaseIn()
                },
            };
            chip.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(0.8)");
            chip.Opacity = 0;
            // The wait is slightly longer than the 180 ms transitions, so the animation finishes
            // before the caller removes the card.
            await Task.Delay(200);
        }

        private async Task SendPendingAttachmentAsync(PendingAttachment pa)
        {
            if (!CoreBootstrap.IsLoggedIn || _partnerName.Length == 0) return;
            pa.Sending = true;
            pa.Cts = new CancellationTokenSource();
            // The remove button and the progress ring share one grid cell, so exactly one of them
            // is shown at a time.
            if (pa.RemoveButton is not null) pa.RemoveButton.IsVisible = false;
            if (pa.ProgressRing is not null) pa.ProgressRing.IsVisible = true;
            var ok = false;
            try
            {
                var r = await ElteVo.Program.ChatFiles.UploadAsync(
                    pa.FilePath,
                    p => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Progress is clamped before scaling, so values outside 0–1 can't overdraw
                        // the arc. For example, 0.25 gives a 90° sweep.
                        if (pa.ProgressArc is not null)
                            pa.ProgressArc.SweepAngle = Math.Clamp(p, 0, 1) * 360;
                    }),
                    pa.Cts.Token);
                if (!string.IsNullOrEmpty(r.Error))
                {
                    AppendSystemLine("Upload failed: " + r.Error);
                    return;
                }
                await SendFileReferenceAsync(r.FileId, pa.FileName);
                ok = true;
            }
            catch (OperationCanceledException) { /* user cancel */ }
            catch (Exception ex) { AppendSystemLine("Upload error: " + ex.Message); }
            finally
            {
                pa.Sending = false;
                // The fade-out runs only after a successful send, and before removal, so the card
                // stays in the panel while it animates. A failed or cancelled upload is removed at
                // once, with no animation.
                if (ok) await AnimateChipOutAsync(pa);
                // Removal happens in finally, so a staged file is dropped whether the upload
                // succeeded, failed or was cancelled. The user must stage it again to retry.
                _pendingAttachments.Remove(pa);
                RenderPendingAttachments();
            }
        }
        /// <summary>
        /// Unlike the staged-card path, this has no progress feedback or cancellation. Status is
        /// reported only as system lines.
        /// </summary>
        private async Task UploadAndSendFileAsync(string path, string displayName)
        {
            if (!CoreBootstrap.IsLoggedIn || _partnerName.Length == 0) return;
            AppendSystemLine("Uploading " + displayName + "…");
            try
            {
                var r = await ElteVo.Program.ChatFiles.UploadAsync(path);
                if (!string.IsNullOrEmpty(r.Error))
                {
                    AppendSystemLine("Upload failed: " + r.Error);
                    return;
                }
                await SendFileReferenceAsync(r.FileId, displayName);
            }
            catch (Exception ex)
            {
                AppendSystemLine("Upload error: " + ex.Message);
            }
        }

        private async Task SendFileReferenceAsync(string fileId, string displayName)
        {
            var myId = SignalRService.Instance.CurrentUserId ?? "";
            // Every part is URI-escaped so that separators in the user id, file id or name can't
            // split the link. For example, the name "a b.txt" becomes "a%20b.txt".
            var urlText = $"flc-chatfile://{Uri.EscapeDataString(myId)}/{Uri.EscapeDataString(fileId)}?name={Uri.EscapeDataString(displayName)}";
            var id = Guid.NewGuid().ToString("N");
            // The id is recorded, and the plaintext cached, before encryption and sending. Only
            // the ciphertext goes over the wire.
            _sentIds.Add(id);
            SentMessageCache.Remember(id, urlText);
            // The message appears locally before the network send, so the link shows even while
            // encryption and sending are still pending.
            _messages.Add(new Msg { Id = id, Text = urlText, Mine = true, SentAt = DateTime.UtcNow });
            RebuildMessagesPanel();
            SmoothScroll.ScrollToEnd(MessagesScroll);
            var enc = await ChatCrypto.EncryptForUserAsync(_partnerName, urlText);
            await SignalRService.Instance.SendChatMessageAsync(_partnerName, enc, id);
        }

        // ── File drag-drop from OS ────────────────────────────────────────────

        private static bool DragHasFiles(DragEventArgs e)
        {
            return e.DataTransfer.Contains(DataFormat.File);
        }

        // Drop-scrim is shown only while the drag is hovering within the
        // chat region. Enter shows it, Leave hides it. Drop hides it before
        // the files are processed.
        private void ShowDropScrim() => DropScrim.Show(ChatDropOverlay);
        private void HideDropScrim() => DropScrim.Hide(ChatDropOverlay);

        private void Chat_DragEnter(object sender, DragEventArgs e)
        {
            if (!DragHasFiles(e) || _partnerName.Length == 0)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            e.DragEffects = DragDropEffects.Copy;
            ShowDropScrim();
        }
        private void Chat_DragOver(object sender, DragEventArgs e)
        {
            // Re-evaluated on every move, so the copy cursor also reflects a partner that became
            // unset mid-drag.
            e.DragEffects = (DragHasFiles(e) && _partnerName.Length > 0)
                ? DragDropEffects.Copy : DragDropEffects.None;
        }
        private void Chat_DragLeave(object sender, DragEventArgs e) => HideDropScrim();
        private void Chat_Drop(object sender, DragEventArgs e)
        {
            // The scrim is hidden first, so it disappears even when the drop is rejected or
            // processing throws.
            HideDropScrim();
            if (!DragHasFiles(e) || _partnerName.Length == 0) return;
            try
            {
                var items = e.DataTransfer.TryGetFiles();
                if (items is null) return;
                foreach (var item in items)
                {
                    var path = item.TryGetLocalPath();
                    // Items that don't resolve to an existing local file are skipped silently
                    // rather than failing the whole drop.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                    AddPendingAttachment(path);
                }
            }
            catch (Exception ex)
            {
                AppendSystemLine("Drop failed: " + ex.Message);
            }
        }

        // Subtle inline info text — tiny grey centered text inline in the
        // message stream.
        private void AppendSystemLine(string text)
        {
            var lbl = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.Parse("#7A7A80"), 1),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 4),
                TextWrapping = TextWrapping.Wrap,
            };
            MessagesPanel.Children.Add(lbl);
            // -1 never equals a message index, so the next AppendLastIncremental always takes the
            // rebuild path. That rebuild discards this line along with everything else.
            _panelMessageCount = -1; // out-of-band mutation — next append must rebuild
            SmoothScroll.ScrollToEnd(MessagesScroll);
        }

        private void SetReplyTarget(Msg msg)
        {
            _replyTarget = msg;
            ReplyPreviewHost.IsVisible = true;
            // With no partner name set, a reply to an incoming message is labelled "yourself".
            var fromLabel = msg.Mine ? "yourself" : (_partnerName.Length > 0 ? _partnerName : "yourself");
            ReplyPreviewTitle.Text = $"Replying to {fromLabel}";
            ReplyPreviewSnippet.Text = ReplySnippetOf(msg.Text);
            ComposerBox.Focus();
        }

        private void ClearReplyTarget()
        {
            _replyTarget = null;
            ReplyPreviewHost.IsVisible = false;
        }

        private void ReplyClose_Click(object? sender, RoutedEventArgs e) => ClearReplyTarget();

        private static string ReplySnippetOf(string text)
        {
            // Snippets longer than 90 characters are cut to 90 with an ellipsis. A 100-character
            // text shows its first 90 characters plus "…".
            if (text.Length <= 90) return text;
            return text.Substring(0, 90) + "…";
        }

        // Enter on the composer fires the same path as the Send button.
        // Shift-Enter still inserts a newline because the TextBox is
        // AcceptsReturn=True and we never mark the key event as handled
        // for shift+key combos.
        private void Composer_KeyDown(object? sender, KeyEventArgs e)
        {
            // Only an unmodified Enter sends. Any modifier falls through, so the key keeps its
            // default text behaviour.
            if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                SendCurrent();
                return;
            }
            // Ctrl-V: if the clipboard holds file/folder contents (no image
            // binary), attach those paths as pending chips instead of
            // letting the default paste take its course (which would either
            // paste no-op or paste the file path as text). A bitmap
            // clipboard yields no paths from GetClipboardFiles so regular
            // image paste still works.
            if (e.Key == Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control) && _partnerName.Length > 0)
            {
                var paths = Services.WindowsFileDrop.GetClipboardFiles();
                // Only a non-empty file list consumes the key. Otherwise the default paste still
                // runs.
                if (paths.Count > 0)
                {
                    e.Handled = true;
                    QueuePathsAsPending(paths);
                }
                // else: clipboard had no file set, let default text paste or image paste fire
            }
        }

        // Post-navigation hook from MainWindow — post a deferred Focus
        // on the UI thread so MessagesScroll + ComposerBox have finished
        // reattaching.
        public void FocusComposer() =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Focus can fail if the view is detached by the time this background-priority
                // callback runs, so the error is swallowed.
                try { ComposerBox.Focus(); } catch { }
            }, Avalonia.Threading.DispatcherPriority.Background);
        private void Send_Click(object? sender, RoutedEventArgs e) => SendCurrent();

        private async void SendCurrent()
        {
            var typed = ComposerBox.Text?.Trim() ?? "";

            // No chips, no typed text → nothing to do.
            if (_pendingAttachments.Count > 0)
            {
                // Snapshot the attachments that aren't already sending once,
                // then hand them off.
                var snapshot = _pendingAttachments.Where(pa => !pa.Sending).ToArray();
                foreach (var pa in snapshot) _ = SendPendingAttachmentAsync(pa);
                if (typed.Length == 0) { ClearPendingAttachments(); return; }
                ClearPendingAttachments();
            }

            if (typed.Length == 0) return;

            var id = Guid.NewGuid().ToString("N");
            var msg = new Msg { Id = id, Text = typed, Mine = true, SentAt = DateTime.UtcNow };
            if (_replyTarget is not null)
            {
                // The label is fixed when the reply is made, so a later change of partner doesn't
                // relabel old replies.
                msg.ReplyToFrom = _replyTarget.Mine ? "You" : _partnerName;
                msg.ReplySnippet = ReplySnippetOf(_replyTarget.Text);
                ClearReplyTarget();
            }
            _messages.Add(msg);
            AppendLastIncremental();
            ComposerBox.Text = string.Empty;
            SmoothScroll.ScrollToEnd(MessagesScroll);

            // The message is shown locally even when logged out or without a partner. It is just
            // never sent in that case.
            if (!CoreBootstrap.IsLoggedIn || _partnerName.Length == 0) return;

            _sentIds.Add(id);
            ElteVo.Services.SignalRService.SentMessageCache.Remember(id, typed);
            try
            {
                var enc = await ChatCrypto.EncryptForUserAsync(_partnerName, typed);
                var ok = await SignalRService.Instance.SendChatMessageAsync(_partnerName, enc, id);
                if (!ok) UiLog.Add("Chat send failed to " + _partnerName);
            }
            catch (Exception ex)
            {
                UiLog.Add("Chat send error: " + ex.Message);
            }
        }

        public void AppendMessage(string text, bool mine)
        {
            // Locally appended messages get "local:" ids. These can't collide with the dashless
            // Guid ids used for sent messages.
            _messages.Add(new Msg { Id = $"local:{_nextId++}", Text = text, Mine = mine, SentAt = DateTime.UtcNow });
            AppendLastIncremental();
        }

        // Build a single new incremental block when the most-recent message
        // was added. Triggers a full rebuild when grouping or divider rules
        // say the previous bubble's marker needs to change too.
        private void AppendLastIncremental()
        {
            var lastIdx = _messages.Count - 1;
            if (lastIdx < 0) return;
            var last = _messages[lastIdx];

            // Invite cards and a panel that is out of sync with the
            // message list need a full rebuild.
            if (TryExtractInviteCard(last.Text, out _, out _) || _panelMessageCount != lastIdx)
            {
                RebuildMessagesPanel();
                return;
            }

            // Two messages are one run when they come from the same side within 60 seconds of each
            // other. For example, messages at 12:00:00 and 12:00:45 group together. A message at
            // 12:01:46 after 12:00:45 starts a new run and gets its own header.
            var sameSenderRun = lastIdx > 0
                && _messages[lastIdx - 1].Mine == last.Mine
                && (last.SentAt - _messages[lastIdx - 1].SentAt) <= TimeSpan.FromSeconds(60);

            // The first message ever always gets a divider. After that, a divider appears only
            // once the gap since the last divider reaches TimestampGapThreshold, measured from
            // that divider rather than from the previous message.
            var gap = _lastDividerTime is null
                || (last.SentAt - _lastDividerTime.Value) >= TimestampGapThreshold;

            // Joining a run changes the previous bubble's isLast flag and its bottom margin, so it
            // is rebuilt in place. The panel's final child is that previous bubble here, before a
            // divider for this message goes in (a run under 60 s apart can cross the divider gap).
            if (sameSenderRun && MessagesPanel.Children.Count > 0)
            {
                var prev = _messages[lastIdx - 1];
                // Recomputes whether prev itself continued a run, so its margin stays 5 inside a
                // run. When prev was the first of its run, it keeps BubbleSpacingBetweenRun.
                var prevRunStart = lastIdx > 1
                    && _messages[lastIdx - 2].Mine == prev.Mine
                    && (prev.SentAt - _messages[lastIdx - 2].SentAt) <= TimeSpan.FromSeconds(60);
                var lastIdxPanel = MessagesPanel.Children.Count - 1;
                MessagesPanel.Children.RemoveAt(lastIdxPanel);
                MessagesPanel.Children.Insert(lastIdxPanel,
                    BuildBubble(prev, false,
                        prevRunStart ? 5 : BubbleSpacingBetweenRun));
            }
            if (gap)
            {
                MessagesPanel.Children.Add(BuildTimestampDivider(last.SentAt));
                _lastDividerTime = last.SentAt;
            }
            if (!sameSenderRun)
                MessagesPanel.Children.Add(BuildBubbleHeader(last));

            // The newest bubble is always marked last. It gets the tight 5 margin only when it
            // continues a run.
            MessagesPanel.Children.Add(BuildBubble(last, true,
                sameSenderRun ? 5 : BubbleSpacingBetweenRun));
            // Records how many messages the panel now reflects. The next call only appends a block
            // when this equals the new message's index. Any other value forces a full rebuild.
            _panelMessageCount = _messages.Count;
        }
    }
}
