/*
 * Holds the per-element state behind chat message cards: each object keeps references to the
 * controls it drives and exposes handlers that the view wires to pointer and visual-tree events.
 * Invite cards accept a collaboration through the SignalR service, and GIF hearts toggle an entry
 * in GifFavorites. File-name links, audio players, download buttons and drag sources each track a
 * local copy of an attachment through OnFileReady, Get/SetCachedPath or
 * onReady/getCached/setCached delegates. The audio player plays a cached copy or streams into a
 * preview file, and follows ChatAudioPlayback through a ticker and its Changed event. Attach
 * handlers subscribe to static events and detach handlers unsubscribe, so both must be wired.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;

namespace ElteVo.UI.Views.Tabs;

public partial class ChatView : UserControl
{
    /// <summary>
    /// State behind one invite card in the chat. Its Accept handler matches the card's
    /// session id and inviter back to a live invite when one is cached, accepts the
    /// invite through the service's 2-arg overload and rebuilds the messages panel.
    /// </summary>
    private sealed partial class InviteCardState
    {
        /// <summary>
        /// Only a left-button release acts, and the event is marked handled first. Exceptions from
        /// the lookup, the service call or the rebuild are caught and logged below, which matters
        /// because nothing awaits an async void handler.
        /// </summary>
        internal async void OnAcceptReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left) return;
            e.Handled = true; // don't let the click also select/copy the bubble text

            try
            {
                // The first id is passed to the service as the invite id. The second is the
                // session key, which also becomes the view's joined session on success.
                string? effectiveSessionId;
                string? sessionKeyForService;

                // Prefer the ids of a live invite whose session/inviter identifiers match the card.
                if (TryResolveLiveInvite(sessionId, inviterUsername, out var live) && live != null)
                {
                    // Each live value falls back to the card's own sessionId when it is empty. For
                    // example, live.Id "" with live.SessionId "s2" on a card holding "s1" gives
                    // the invite id "s1" and the key "s2".
                    effectiveSessionId = string.IsNullOrEmpty(live.Id) ? sessionId : live.Id;
                    var collabId = string.IsNullOrEmpty(live.SessionId) ? sessionId : live.SessionId;
                    sessionKeyForService = collabId;
                }
                else
                {
                    // With no matching live invite, both ids come from the card, and a null id
                    // becomes "" so the check below catches it.
                    effectiveSessionId = sessionId ?? "";
                    sessionKeyForService = sessionId ?? "";
                }

                // An empty key means neither the live invite nor the card carries a session id.
                // The user is then told to ask for a fresh invite, and no service call is made.
                if (string.IsNullOrEmpty(sessionKeyForService))
                {
                    UiLog.Add($"Invite expired - ask {inviterUsername} for a fresh one.");
                    return;
                }

                var accepted = await SignalRService.Instance.AcceptCollaborationInviteAsync(
                    effectiveSessionId, sessionKeyForService);

                if (accepted)
                {
                    // This is set on the owning view before RebuildMessagesPanel runs, so the
                    // rebuild sees the new joined session.
                    view._joinedSessionId = sessionKeyForService;

                    // Remove the corresponding live invite.
                    if (live != null) _liveInvitesByKey.TryRemove(MakeInviteKey(live.SessionId, live.FromUsername), out _);

                    view.RebuildMessagesPanel();
                }
                else
                {
                    // A false result leaves the cached live invite and the joined session
                    // unchanged, so the card can be tried again.
                    UiLog.Add($"Invite accept returned false (session='{sessionKeyForService}').");
                }
            }
            catch (Exception ex)
            {
                UiLog.Add($"Invite accept failed: {ex.Message}");
            }
        }
    }

    /// <summary>Heart overlay that toggles a GIF in the favourites list.</summary>
    private sealed class GifHeartButton
    {
        /// <summary>
        /// This is the key passed to GifFavorites for both lookup and toggling.
        /// </summary>
        public string url = null!;
        public Avalonia.Controls.Shapes.Path heartPath = null!;
        public SolidColorBrush redBrush = null!;
        public Border hit = null!;
        public ScaleTransform scale = null!;

        /// <summary>
        /// A favourite shows a solid red heart with no outline; any other GIF shows a transparent
        /// heart outlined in white.
        /// </summary>
        internal void Refresh()
        {
            var favorite = GifFavorites.IsFavorite(url);
            heartPath.Fill = favorite ? redBrush : Brushes.Transparent;
            heartPath.Stroke = favorite ? null : Brushes.White;
        }

        internal void OnPointerEntered(object? sender, PointerEventArgs e)
        {
            // While hovered the hit area is fully opaque; at rest it drops back to 0.55 opacity.
            hit.Opacity = 1d;
        }

        internal void OnPointerExited(object? sender, PointerEventArgs e)
        {
            hit.Opacity = 0.55;
        }

        /// <summary>
        /// Refresh is not called here. The fill therefore follows GifFavorites.Changed, or the next
        /// attach, while the plop animation on scale plays once the toggle has completed.
        /// </summary>
        internal async void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left) return;
            e.Handled = true;
            await GifFavorites.ToggleAsync(url);
            PlayHeartPlop(scale);
        }

        internal void OnFavoritesChanged()
        {
            // Posting puts Refresh on the UI thread, whichever thread raised Changed.
            Dispatcher.UIThread.Post(Refresh);
        }

        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // The handler subscribes before Refresh reads the current state, so a change after
            // that read still reaches the button. EnsureLoadedAsync is not awaited, and its
            // completion only shows up here if it raises Changed.
            GifFavorites.Changed += OnFavoritesChanged;
            Refresh();
            GifFavorites.EnsureLoadedAsync(false);
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Removing the handler stops the static event from keeping this button and its
            // controls referenced after they leave the tree.
            GifFavorites.Changed -= OnFavoritesChanged;
        }
    }

    /// <summary>File name label of an attachment: underlines on hover and remembers the cached copy.</summary>
    private sealed class FileNameLink
    {
        public TextBlock nameTb = null!;
        /// <summary>
        /// Holds the last path given to OnFileReady or SetCachedPath, stored without checking that
        /// the file exists. It is null until one of them is called.
        /// </summary>
        public string? cachedPath;

        internal void OnPointerEntered(object? sender, PointerEventArgs e)
        {
            nameTb.TextDecorations = TextDecorations.Underline;
        }

        internal void OnPointerExited(object? sender, PointerEventArgs e)
        {
            nameTb.TextDecorations = null;
        }

        internal void OnFileReady(string p)
        {
            cachedPath = p;
        }

        internal string? GetCachedPath()
        {
            return cachedPath;
        }

        internal void SetCachedPath(string p)
        {
            cachedPath = p;
        }
    }

    /// <summary>
    /// Inline audio player of an attachment: play/pause glyphs, progress and buffered
    /// bars, scrubbing, and a streaming preview that starts playing once enough is buffered.
    /// </summary>
    private sealed class AudioPlayerState
    {
        public Border playBtn = null!;
        /// <summary>
        /// Fraction of the file available locally, from 0 to 1. It is 1 for a cached copy and rises
        /// while a preview streams, and it is kept so that progress redraws can resize the buffered
        /// bar again.
        /// </summary>
        public double bufferedFrac;
        public Grid trackHost = null!;
        public Border buffered = null!;
        public string? cachedPath;
        /// <summary>
        /// The file handed to ChatAudioPlayback, either the cached copy or the preview file. It
        /// stays null until playback starts or a file is reported ready.
        /// </summary>
        public string? playPath;
        public Control dlControl = null!;
        /// <summary>
        /// True from a track press until its release. UpdateProgress skips its work meanwhile, so
        /// ticks do not overwrite the drag preview.
        /// </summary>
        public bool scrubbing;
        /// <summary>
        /// Best known length in milliseconds, where 0 means unknown. Probes and seeks set it,
        /// OnTick only ever raises it, and a new preview stream resets it.
        /// </summary>
        public int totalMs;
        public Border fill = null!;
        public TextBlock timeTb = null!;
        public Avalonia.Controls.Shapes.Path playGlyphPlay = null!;
        public StackPanel playGlyphPause = null!;
        public DispatcherTimer ticker = null!;
        public string fileId = null!;
        public string name = null!;
        public string? previewPath;
        /// <summary>
        /// Ensures the preview is toggled into playback once per stream, either at the buffer
        /// threshold or when the stream completes.
        /// </summary>
        public bool previewStarted;
        /// <summary>
        /// Cancelling this token makes every UI callback still queued from an earlier stream return
        /// without touching the controls.
        /// </summary>
        public CancellationTokenSource? previewCts;
        public string owner = null!;
        public bool busy;

        internal void OnPlayButtonEntered(object? sender, PointerEventArgs e)
        {
            playBtn.RenderTransform = TransformOperations.Parse("scale(1.12)");
        }

        internal void OnPlayButtonExited(object? sender, PointerEventArgs e)
        {
            playBtn.RenderTransform = TransformOperations.Parse("scale(1)");
        }

        internal void SetBuffered(double f)
        {
            // The fraction is clamped to 0..1 and then scaled by the track width. Before layout
            // the width is 0 and the bar stays empty, but the stored fraction is reapplied by
            // UpdateProgress. For example, f 1.3 on a 200-wide track gives a full 200.
            bufferedFrac = Math.Clamp(f, 0d, 1d);
            var width = trackHost.Bounds.Width;
            buffered.Width = width > 0d ? width * bufferedFrac : 0d;
        }

        internal void OnFileReady(string p)
        {
            cachedPath = p;
            // An existing playPath, such as a preview that is playing, is not replaced by the
            // newly reported file.
            if (playPath == null)
                playPath = p;
            UpdateDownloadVisibility();
            // The length probe runs in the background, and its task is deliberately not awaited.
            _ = ProbeLengthAsync(p);
        }

        internal string? GetCachedPath()
        {
            return cachedPath;
        }

        internal void SetCachedPath(string p)
        {
            cachedPath = p;
        }

        internal void UpdateDownloadVisibility()
        {
            // The disk is checked on every call, so a cached copy deleted later brings the
            // download control back.
            var cached = cachedPath != null && File.Exists(cachedPath);
            dlControl.IsVisible = !cached;
        }

        internal void UpdateProgress(int pos, int len)
        {
            if (scrubbing) return;
            // A length of 0 or less falls back to totalMs, and unknown length shows placeholder
            // text with an empty fill. For example, pos 30000 of len 120000 on a 200-wide track
            // gives frac 0.25, a fill of 50 and the text "0:30 / 2:00" if FormatDuration uses
            // m:ss.
            if (len <= 0) len = totalMs;
            var width = trackHost.Bounds.Width;
            var frac = len > 0 ? Math.Clamp((double)pos / len, 0d, 1d) : 0d;
            fill.Width = width > 0d ? width * frac : 0d;
            buffered.Width = width > 0d ? width * bufferedFrac : 0d;
            timeTb.Text = len > 0 ? FormatDuration(pos) + " / " + FormatDuration(len) : "-:-- / -:--";
        }

        internal void UpdatePlayState()
        {
            var p = playPath;
            // A file counts as current when it is the track ChatAudioPlayback holds, and as
            // playing only while it actually plays. The glyphs cross-fade between play and pause
            // according to that state.
            var current = p != null && ChatAudioPlayback.IsCurrent(p);
            var playing = p != null && ChatAudioPlayback.IsPlaying(p);
            playGlyphPlay.Opacity = playing ? 0 : 1;
            playGlyphPlay.RenderTransform = TransformOperations.Parse(playing ? "scale(0.6)" : "scale(1)");
            playGlyphPause.Opacity = playing ? 1 : 0;
            playGlyphPause.RenderTransform = TransformOperations.Parse(playing ? "scale(1)" : "scale(0.6)");
            UpdateDownloadVisibility();
            // The ticker runs only while this file plays. When it stops, the bar shows the
            // player's position if this file is current, and otherwise 0 with the length taken
            // from totalMs.
            if (playing)
            {
                if (!ticker.IsEnabled)
                    ticker.Start();
            }
            else
            {
                ticker.Stop();
                var pos = current ? ChatAudioPlayback.PositionMs(p!) : 0;
                var len = current ? ChatAudioPlayback.LengthMs(p!) : 0;
                UpdateProgress(pos, len);
            }
        }

        internal void OnTick(object? sender, EventArgs e)
        {
            var p = playPath;
            // With no file there is nothing to track, so the ticker stops itself.
            if (p == null)
            {
                ticker.Stop();
                return;
            }
            var pos = ChatAudioPlayback.PositionMs(p);
            var len = ChatAudioPlayback.LengthMs(p);
            if (len > totalMs) totalMs = len;
            UpdateProgress(pos, len);
            // Playback state is re-read near the end only once the file is fully buffered. For
            // example, len 60000 with pos 59800 meets the 59750 mark.
            if (len > 0 && pos >= len - 250 && bufferedFrac >= 0.999)
                UpdatePlayState();
        }

        internal async Task ProbeLengthAsync(string p)
        {
            // A known length skips the probe. Otherwise the probe runs on the thread pool, and its
            // result is applied on the UI thread only when it is positive.
            if (totalMs > 0) return;
            var len = await Task.Run(() => ChatAudioPlayback.ProbeLengthMs(p));
            Dispatcher.UIThread.Post(() =>
            {
                if (len > 0)
                {
                    totalMs = len;
                    UpdatePlayState();
                }
            });
        }

        /// <summary>
        /// There are three paths: toggle a file already chosen, play a non-empty cached copy at
        /// full buffer, or stream a preview. A zero-length cache file counts as not cached.
        /// </summary>
        internal void StartPlayback()
        {
            if (playPath != null)
            {
                ChatAudioPlayback.Toggle(playPath);
                _ = ProbeLengthAsync(playPath);
                UpdatePlayState();
                return;
            }

            var dest = CacheDestPath(fileId, name);
            if (File.Exists(dest) && new FileInfo(dest).Length > 0L)
            {
                if (cachedPath == null)
                    cachedPath = dest;
                playPath = dest;
                SetBuffered(1d);
                ChatAudioPlayback.Toggle(playPath);
                _ = ProbeLengthAsync(playPath);
                UpdatePlayState();
                return;
            }

            // Not cached yet: stream into a preview file and start playing once enough is buffered.
            previewPath = PreviewDestPath(fileId, name);
            playPath = previewPath;
            previewStarted = false;
            totalMs = 0;
            SetBuffered(0d);
            timeTb.Text = "0:00 / -:--";
            // Cancelling the previous stream before creating a new token keeps two streams from
            // both driving this player's bars and playback.
            previewCts?.Cancel();
            previewCts = new CancellationTokenSource();
            var ct = previewCts.Token;
            // The stream task is not awaited. Progress and completion callbacks are posted to the
            // UI thread and check the token there.
            Task.Run(async () =>
            {
                var ok = await ElteVo.Program.ChatFiles.StreamToFileAsync(owner, fileId, previewPath, frac =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        SetBuffered(frac);
                        // Playback starts once 12% of the file has streamed. A report of 0.10 only
                        // grows the bar, while 0.12 toggles the preview on.
                        if (!previewStarted && frac >= 0.12)
                        {
                            previewStarted = true;
                            ChatAudioPlayback.Toggle(previewPath);
                            UpdatePlayState();
                        }
                    });
                }, ct);

                // After the stream ends, a failure shows "err". On success the preview starts if
                // the threshold was never reported, or is reopened if already current, passing
                // whether it was playing.
                Dispatcher.UIThread.Post(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    if (!ok)
                    {
                        timeTb.Text = "err";
                        return;
                    }
                    SetBuffered(1d);
                    if (!previewStarted)
                    {
                        previewStarted = true;
                        ChatAudioPlayback.Toggle(previewPath);
                    }
                    else if (ChatAudioPlayback.IsCurrent(previewPath))
                    {
                        ChatAudioPlayback.ReopenAt(previewPath, ChatAudioPlayback.IsPlaying(previewPath));
                    }
                    _ = ProbeLengthAsync(previewPath);
                    UpdatePlayState();
                });
            });
        }

        internal void TogglePlayback()
        {
            // When this file is current, its playback is toggled in place. Otherwise StartPlayback
            // picks or fetches a file to play.
            if (busy) return;
            if (playPath != null && ChatAudioPlayback.IsCurrent(playPath))
            {
                ChatAudioPlayback.Toggle(playPath);
                UpdatePlayState();
                return;
            }
            StartPlayback();
        }

        internal void OnPlayReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
                TogglePlayback();
        }

        internal double FractionAt(PointerEventArgs e)
        {
            var width = trackHost.Bounds.Width;
            // The negated comparison also returns 0 when the width is NaN. For example, x 150 on a
            // 200-wide track gives 0.75.
            if (!(width > 0d)) return 0d;
            return Math.Clamp(e.GetPosition(trackHost).X / width, 0d, 1d);
        }

        /// <summary>
        /// Moves the fill and time text only, without seeking. The time text is left unchanged
        /// while the length is still unknown.
        /// </summary>
        internal void PreviewSeek(double frac)
        {
            var len = totalMs;
            if (len <= 0 && playPath != null && ChatAudioPlayback.IsCurrent(playPath))
                len = ChatAudioPlayback.LengthMs(playPath);
            var width = trackHost.Bounds.Width;
            fill.Width = width > 0d ? width * frac : 0d;
            if (len > 0)
                timeTb.Text = FormatDuration((int)(frac * len)) + " / " + FormatDuration(len);
        }

        internal void OnTrackPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(trackHost).Properties.IsLeftButtonPressed) return;
            scrubbing = true;
            // Capturing the pointer keeps moves and the release arriving even when the pointer
            // leaves the track.
            e.Pointer.Capture(trackHost);
            PreviewSeek(FractionAt(e));
        }

        internal void OnTrackMoved(object? sender, PointerEventArgs e)
        {
            if (scrubbing)
                PreviewSeek(FractionAt(e));
        }

        internal async void OnTrackReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!scrubbing) return;
            scrubbing = false;
            e.Pointer.Capture(null);
            var frac = FractionAt(e);
            var p = playPath;
            // With no playable file on disk yet, the release starts playback instead of seeking.
            if (p == null || !File.Exists(p))
            {
                StartPlayback();
                return;
            }
            // Never seek past what has been buffered so far.
            if (bufferedFrac < 0.999)
                frac = Math.Min(frac, bufferedFrac * 0.95);
            // If the file is partly buffered, the target is capped at 95% of the buffered
            // fraction. For example, with 0.4 buffered, a drop at 0.8 seeks to 0.38. When the
            // length cannot be found, no seek happens.
            var len = totalMs;
            if (len <= 0)
                len = await Task.Run(() => ChatAudioPlayback.ProbeLengthMs(p));
            if (len <= 0)
            {
                UpdatePlayState();
                return;
            }
            totalMs = len;
            var wasPlaying = ChatAudioPlayback.IsPlaying(p);
            // The seek keeps the file playing or paused as it was before.
            ChatAudioPlayback.SeekTo(p, (int)(frac * len), wasPlaying);
            UpdatePlayState();
        }

        internal void OnPlaybackChanged()
        {
            // Playback changes are applied on the UI thread, since Changed may be raised from
            // another thread.
            Dispatcher.UIThread.Post(UpdatePlayState);
        }

        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            ChatAudioPlayback.Changed += OnPlaybackChanged;
            // A non-empty cached copy is adopted as cachedPath but not as playPath, so
            // StartPlayback still decides what plays.
            var dest = CacheDestPath(fileId, name);
            if (File.Exists(dest) && new FileInfo(dest).Length > 0L)
            {
                if (cachedPath == null)
                    cachedPath = dest;
                _ = ProbeLengthAsync(dest);
            }
            UpdatePlayState();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            ChatAudioPlayback.Changed -= OnPlaybackChanged;
            // Stopping the ticker ends polling for an element that is no longer shown.
            ticker.Stop();
        }
    }

    /// <summary>Download glyph of an attachment that turns into a progress ring while the file downloads.</summary>
    private sealed class DownloadButtonState
    {
        public Grid ring = null!;
        public Avalonia.Controls.Shapes.Path glyph = null!;
        public bool busy;
        public Arc ringArc = null!;
        public string fileId = null!;
        public string name = null!;
        public string owner = null!;
        /// <summary>
        /// Called with the local path after a successful or already-cached download.
        /// </summary>
        public Action<string>? onReady;

        internal void OnPointerEntered(object? sender, PointerEventArgs e)
        {
            // The hover highlight applies only while the progress ring is hidden.
            if (!ring.IsVisible)
                glyph.Stroke = IconStrokeHi;
        }

        internal void OnPointerExited(object? sender, PointerEventArgs e)
        {
            glyph.Stroke = IconStroke;
        }

        internal async void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // The busy flag blocks a second download while one runs or the ring is still animating
            // away.
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left || busy) return;
            busy = true;
            glyph.Opacity = 0d;
            glyph.RenderTransform = TransformOperations.Parse("scale(0.6)");
            ring.IsVisible = true;
            ring.Opacity = 1d;
            ring.RenderTransform = TransformOperations.Parse("scale(1)");
            ringArc.SweepAngle = 0d;

            string? path = null;
            try
            {
                var dest = CacheDestPath(fileId, name);
                // A non-empty copy already on disk completes the ring at once, without
                // downloading.
                if (File.Exists(dest) && new FileInfo(dest).Length > 0L)
                {
                    ringArc.SweepAngle = 360d;
                    path = dest;
                }
                else
                {
                    // Progress is clamped to 0..1 and shown as 0 to 360 degrees of arc. The
                    // default token means the download cannot be cancelled from here.
                    var ok = await ElteVo.Program.ChatFiles.DownloadAsync(owner, fileId, dest, p =>
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            ringArc.SweepAngle = Math.Clamp(p, 0d, 1d) * 360d;
                        });
                    }, default);
                    if (ok && File.Exists(dest))
                    {
                        ringArc.SweepAngle = 360d;
                        path = dest;
                    }
                }
            }
            catch
            {
            }

            if (path != null)
                onReady?.Invoke(path);

            // The finished ring shows for 300 ms, and busy clears only after the further 180 ms
            // fade.
            await Task.Delay(300);
            ring.Opacity = 0d;
            ring.RenderTransform = TransformOperations.Parse("scale(0.6)");
            glyph.Opacity = 1d;
            glyph.RenderTransform = TransformOperations.Parse("scale(1)");
            await Task.Delay(180);
            ring.IsVisible = false;
            busy = false;
        }
    }

    /// <summary>Lets a cached attachment be dragged out of the chat; fetches it on press when it isn't cached yet.</summary>
    private sealed class FileDragSource
    {
        public Border root = null!;
        /// <summary>
        /// Presses that start inside any of these controls do not begin a drag.
        /// </summary>
        public Control[] exclude = null!;
        public PointerPressedEventArgs? dragPress;
        public Point dragStart;
        public Func<string?> getCached = null!;
        public string owner = null!;
        public string fileId = null!;
        public string name = null!;
        public Action<string> setCached = null!;
        public ChatView view = null!;

        internal void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed) return;
            foreach (var control in exclude)
            {
                if (IsWithinControl(e.Source, control)) return;
            }
            // The original press is kept because StartAudioFileDragAsync needs it.
            dragPress = e;
            dragStart = e.GetPosition(root);
            // An uncached file is fetched in the background so a later drag need not wait. Here
            // setCached runs on a thread-pool thread.
            if (getCached() == null)
            {
                _ = Task.Run(async () =>
                {
                    var path = await EnsureCachedFileAsync(owner, fileId, name);
                    if (path != null)
                        setCached(path);
                });
            }
        }

        internal async void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (dragPress == null) return;
            if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed)
            {
                dragPress = null;
                return;
            }
            var pos = e.GetPosition(root);
            // A drag starts once the pointer moves 5 or more units along either axis. For example,
            // dx 3 and dy 6 starts one.
            if (Math.Abs(pos.X - dragStart.X) < 5d && Math.Abs(pos.Y - dragStart.Y) < 5d) return;

            var press = dragPress;
            // The press is cleared before any await, so further moves cannot start a second drag.
            dragPress = null;
            var path = getCached();
            if (path == null)
                path = await EnsureCachedFileAsync(owner, fileId, name);
            // If the fetch fails, the drag is silently abandoned.
            if (path == null) return;
            setCached(path);
            await view.StartAudioFileDragAsync(press, path);
        }

        internal void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Releasing without enough movement cancels the pending drag.
            dragPress = null;
        }
    }

    private sealed partial class PeerColorMenu
    {
        public ChatView view = null!;
        public bool isPro;
        public Flyout flyout = null!;
        public string peer = null!;
    }
}
