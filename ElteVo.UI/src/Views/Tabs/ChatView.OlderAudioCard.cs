#nullable disable
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using static ElteVo.Program;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static ElteVo.Program.DurationFormatter;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElteVo.UI.Views.Tabs;

// ── File-message card: Apple Messages style ──
// Single row, left→right: 34px play button · name + timeline + clock · download
// control at the far right. The play glyph morphs ▶ → ❚❚; the yellow progress
// segment follows the playhead.
public partial class ChatView
{
    Control BuildAudioCard(string owner, string fileId, string name)
    {
        // This value is shared through closures with the drag-out code, so a file downloaded by
        // either path is reused by the other.
        string cachedPath = null;        // full local file path once downloaded
        bool busy = false;               // reentrancy guard for button clicks
        // Play glyph: a round-joined triangle ▶.
        var playGlyphPlay = new Path {
            Data                = Geometry.Parse("M0,0 L0,20 L17,10 Z"),
            Fill                = PlayGrayBr,
            Stroke              = PlayGrayBr,         // round-joined — soft chamfer
            StrokeThickness     = 4.0,
            StrokeJoin          = PenLineJoin.Round,
            StrokeLineCap       = PenLineCap.Round,
            Stretch             = Stretch.Uniform,
            Width               = 13, Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            Margin              = new Thickness(2, 0, 0, 0),
        };
        // Pause = two rounded bars 4px apart; starts hidden and shrunk so it can
        // pop in over the play triangle.
        var playGlyphPause = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            Opacity = 0,
            RenderTransform = TransformOperations.Parse("scale(0.6)"),
            Children = {
                new Border { Width = 3.8, Height = 15, CornerRadius = new CornerRadius(1.9), Background = PlayGrayBr },
                new Border { Width = 3.8, Height = 15, CornerRadius = new CornerRadius(1.9), Background = PlayGrayBr },
            },
        };
        // Both glyphs use the same 170ms duration so the fade-out of one and the pop-in of the
        // other stay in step.
        playGlyphPlay.Transitions  = MorphTransitions(170);
        playGlyphPause.Transitions = MorphTransitions(170);
        // Transparent hit area holding ONE Grid with both glyphs stacked in the
        // same cell, so the play↔pause morph never reflows the row.
        var playBtn = new Border {
            Width = 34, Height = 34,
            Background          = Brushes.Transparent,
            Cursor              = new Cursor(StandardCursorType.Hand),
            VerticalAlignment   = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            Child = new Grid { Children = { playGlyphPlay, playGlyphPause } },
            Transitions = new Transitions {
                new TransformOperationsTransition {
                    // Any change to the button's RenderTransform animates over 120ms with a cubic
                    // ease-out.
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(120),
                    Easing = new CubicEaseOut(),
                },
            },
        };
        playBtn.PointerEntered += (s, e) => SetPointerInside(playBtn, true);
        playBtn.PointerExited  += (s, e) => SetPointerInside(playBtn, false);

        var nameTb = new TextBlock {
            Text = name, Foreground = new SolidColorBrush(Color.FromRgb(224, 224, 216)),
            FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var timeTb = new TextBlock {
            Text = "-:-- / -:--", Foreground = new SolidColorBrush(Color.FromRgb(122, 122, 114)),
            FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center,
        };

        // ── Timeline track (FLEX part): fills everything left of the clock ──
        // Inset Borders only — NO Rectangle anywhere: the dark track, the buffered
        // segment over it and the yellow played segment on top.
        Border buffered, fill;
        var track = new Grid {
            Children = {
                new Border {                              // track background
                    Background = TrackBrush,
                    CornerRadius = new CornerRadius(2), Height = 4,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
            Height = 14, VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent, Margin = new Thickness(0, 0, 8, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        track.Children.Add(buffered = new Border {
            Background = BufferedBrush, CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Height = 4, Width = 0,
        });
        track.Children.Add(fill = new Border {
            Background = TimelineYellowBr, CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Height = 4, Width = 0,
        });

        // The track takes all the remaining width, and the clock keeps its natural width to its
        // right.
        var trackRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 5, 0, 0) };  // 5px below the name
        Grid.SetColumn(track, 0); trackRow.Children.Add(track);
        Grid.SetColumn(timeTb, 1); trackRow.Children.Add(timeTb);

        var metaCol = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) };
        metaCol.Children.Add(nameTb);
        metaCol.Children.Add(trackRow);

        // Drives the timeline, clock and play glyph every 200ms.
        var ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        int totalMs = 0;
        bool scrubbing = false;
        string playPath = null;   // full file path currently loaded into the preview player

        // ── Preview / full-file playback state ──
        string previewPath = null;        // temp file holding the preview
        double bufferedFrac = 0;          // 0..1 how much of the file is buffered ahead of the playhead
        bool previewStarted = false;      // a preview download has been kicked off
        CancellationTokenSource previewCts = null;
        // Download control at the far right; it hands the downloaded file to the
        // preview once it lands.
        Control dlControl = null;
        // The returned task is discarded on purpose: the preview starts in the background once the
        // download hands over its path.
        dlControl = BuildDownloadControl(owner, fileId, name, path => _ = StartPreviewAsync(path));

        // ── Card row ──
        // Columns: 34px play · flex metadata · Auto download control at the far right.
        // The timeline track lives inside metaCol.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*,Auto") };
        Grid.SetColumn(playBtn, 0); grid.Children.Add(playBtn);
        Grid.SetColumn(metaCol, 1); grid.Children.Add(metaCol);
        Grid.SetColumn(dlControl, 2); grid.Children.Add(dlControl);

        // The whole card can be dragged OUT of the chat and dropped on a DAW track.
        // Attached to the OUTER border (not the Grid) so drags can start anywhere on
        // the card; the play button, download control and timeline track are excluded so
        // they keep their own click / scrub behaviour.
        var root = new Border {
            MinWidth = 250, MaxWidth = 300, Background = Brushes.Transparent,
            Padding = new Thickness(0, 2, 0, 2),
            Child = grid,
        };
        ToolTip.SetTip(root, "Drag into your DAW to drop the sound on a track");
        // The play button, download control and track are passed as exclusions, so presses on them
        // never begin a card drag.
        AttachFileDragOut(root, owner, fileId, name, () => cachedPath, p => cachedPath = p, playBtn, dlControl, track);

        ticker.Tick += (s, e) => {
            if (!scrubbing && totalMs > 0 && ToTrackW(track) > 0) {
                // The player position can run past totalMs near the end, so the fraction is
                // clamped to 1 to keep the yellow segment inside the track.
                double playFrac = Math.Min(1.0, (double)Interop.RivalPosMs() / totalMs);
                // Timeline position (yellow segment) follows playback.
                fill.Width = playFrac * ToTrackW(track);
                // Buffered-ahead segment reveals over ~5s of audio, measured in MILLISECONDS
                // rather than a percentage of the song, and never exceeds how much of the
                // file is actually buffered.
                const int revealMs = 5000;
                // Worked example: with totalMs = 200000 the reveal adds 5000/200000 = 0.025. At
                // playFrac 0.5 that gives 0.525, but a bufferedFrac of 0.51 caps it at 0.51. A
                // bufferedFrac of 0 counts as unknown, so the cap becomes the same sum and only
                // the 5s reveal applies.
                double progressFrac = Math.Min(playFrac + revealMs / (double)totalMs,
                                               bufferedFrac > 0 ? bufferedFrac : playFrac + revealMs / (double)totalMs);
                buffered.Width = progressFrac * ToTrackW(track);
            }
            // The clock clamps the position to totalMs for the same reason, and shows the
            // placeholder while scrubbing or before a length is known.
            timeTb.Text = totalMs > 0 && !scrubbing
                ? FormatMsAsMinSec(Math.Min(Interop.RivalPosMs(), totalMs))
                      + " / " + FormatMsAsMinSec(totalMs)
                : "-:-- / -:--";
            // ▶ ↔ ❚❚ follows whether this card's preview is the one playing.
            bool playing = Rival.IsCurrentlyPlaying(previewPath);
            setPlayDrawing(playGlyphPlay, playGlyphPause, playing);
            setDlAudioPlaying(dlControl, false);
            if (playing && !ticker.IsEnabled)
                ticker.Start();
            else if (!playing && ticker.IsEnabled && !scrubbing)
                ticker.Stop();
        };

        // Click ▶ to play, ❚❚ to pause.
        playBtn.PointerReleased += (s, e) => {
            // Only left-button releases count, and clicks are ignored while busy is set.
            if (e.InitialPressMouseButton != MouseButton.Left || busy)
                return;

            e.Handled = true;

            // When this card's preview is playing, a click pauses it and stops the ticker.
            // Otherwise the click starts the card's primary action.
            if (TryPausePreview(previewPath)) {
                CancelPreviewPrep();
                ticker.Stop();
                return;
            }
            StartPrimaryAction();
        };

        // Click/drag the timeline to scrub (mouse grabs across the whole track).
        track.PointerPressed += (s, e) => {
            if (!e.GetCurrentPoint(track).Properties.IsLeftButtonPressed)
                return;

            e.Handled = true;
            // While scrubbing is set, the tick handler leaves the fill and clock alone, so the
            // segment follows the pointer instead of the playhead.
            scrubbing = true;
            Scrub(e.GetPosition(track).X, track, fill, buffered);
        };
        track.PointerMoved += (s, e) => {
            if (scrubbing)
                Scrub(e.GetPosition(track).X, track, fill, buffered);
        };
        track.PointerReleased += (s, e) => {
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;

            e.Handled = true;
            scrubbing = false;
            if (totalMs > 0 && ToTrackW(track) > 0) {
                // The pointer X is mapped linearly onto the song. For example, X = 60 on a 240px
                // track of a 180000ms song seeks to 45000ms.
                int posMs = (int)(e.GetPosition(track).X / ToTrackW(track) * totalMs);
                // Seeking is only done when this card's preview is the song that is open, so
                // scrubbing one card never moves another song's playback.
                if (HasCurrentSong(previewPath, true))  // seek the preview ONLY if it's the open song
                    SongPlayback.SeekMs(posMs);
            }
        };

        // Stop the ticker when the card leaves the visual tree (chat-list recycle).
        root.AttachedToVisualTree += (s, e) => {
            ticker.Tick += (s2, e2) => {
                if (!scrubbing && IsScrollTabActiveAndIdle() && !IsOwnCardNearMouse())
                    scrubbing = false;
            };
        };
        root.DetachedFromVisualTree += (sender, args) => {
            // The timer is stopped when the card leaves the visual tree, so a recycled card stops
            // updating its timeline.
            ticker.Stop();
        };

        return root;
    }

    // Shared chat file-swatch look.
    internal static Control BuildAppleWaveform(Color color,
                                               double maxHeight = 22,
                                               double barWidth = 2.4,
                                               double gap = 2.2)
    {
        // The bar heights are symmetric fractions of maxHeight. For example, 0.4 × 22 = 8.8 rounds
        // to 9.
        var heights = new[] { 0.4, 0.72, 1.0, 0.72, 0.4 };
        var canvas = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = gap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // One brush is shared by all the bars.
        var very = new SolidColorBrush(color, 1);
        foreach (var h in heights) {
            canvas.Children.Add(new Border {
                Width = barWidth,
                Height = Math.Max(barWidth, Math.Round(h * maxHeight)),
                CornerRadius = new CornerRadius(barWidth / 2.0),
                Background = very,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return canvas;
    }

    // ── Download control ──
    // Built per audio card (see BuildAudioCard): a download arrow that swaps for a
    // ring while the file downloads; the finished path goes to onReady.
    Control BuildDownloadControl(string owner, string fileId, string name, Action<string> onReady)
    {
        var glyph = new Path {
            Data                = Geometry.Parse("M 8,1 L 8,10 M 4,6.5 L 8,10.5 L 12,6.5 M 3,14 L 13,14"),
            Stroke              = IconStroke,
            StrokeThickness     = 1.5,
            StrokeLineCap       = PenLineCap.Round,
            StrokeJoin          = PenLineJoin.Round,
            Stretch             = Stretch.Uniform,
            Width               = 15, Height = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            Transitions         = MorphTransitions(170),
        };
        var ringTrack = new Ellipse {
            Width = 18, Height = 18,
            Stroke = TrackBrush, StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var ringArc = new Arc {
            Width = 18, Height = 18,
            Stroke = TimelineYellowBr, StrokeThickness = 2,
            StartAngle = -90, SweepAngle = 0,
            StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The ring starts hidden and shrunk so it can pop in over the arrow.
        var ring = new Grid {
            Width = 20, Height = 20,
            IsVisible = false,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            RenderTransform = TransformOperations.Parse("scale(0.6)"),
            Transitions = MorphTransitions(170),
            Children = { ringTrack, ringArc },
        };

        var btn = new Border {
            Width = 30, Height = 30,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = new Grid {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { glyph, ring },
            },
        };
        ToolTip.SetTip(btn, "Download");
        btn.PointerEntered += (s, e) => glyph.Stroke = TimelineYellowBr;
        btn.PointerExited  += (s, e) => glyph.Stroke = IconStroke;

        bool busy = false;
        btn.PointerReleased += async (s, e) => {
            if (e.InitialPressMouseButton != MouseButton.Left || busy)
                return;

            e.Handled = true;
            // Busy blocks repeat clicks while the download is running. The arrow fades out and the
            // ring pops in until the await returns.
            busy = true;
            glyph.Opacity = 0;
            ring.IsVisible = true;
            ring.Opacity = 1;
            ring.RenderTransform = TransformOperations.Parse("scale(1)");

            var path = await EnsureCachedFileAsync(owner, fileId, name);

            ring.Opacity = 0;
            ring.RenderTransform = TransformOperations.Parse("scale(0.6)");
            // Setting IsVisible to false hides the ring at once, and the glyph fades back in. A
            // null path skips onReady, so the card gets nothing when the download fails.
            ring.IsVisible = false;
            glyph.Opacity = 1;
            busy = false;
            if (path != null)
                onReady?.Invoke(path);
        };
        return btn;
    }

    // Lets the card be dragged out of the chat as a file. Presses on any of the
    // excluded controls are ignored; the file is fetched into the local cache on
    // press so the drag can usually start at once.
    void AttachFileDragOut(Border root, string owner, string fileId, string name,
                           Func<string> getCached, Action<string> setCached, params Control[] exclude)
    {
        Point dragStart = default;
        PointerPressedEventArgs dragPress = null;

        // Tunnel routing lets the root see the press before the child controls do. Presses that
        // land inside an excluded control return here and keep their own handling.
        root.AddHandler(InputElement.PointerPressedEvent, (object sender, PointerPressedEventArgs e) => {
            if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed)
                return;
            foreach (var ctl in exclude) {
                if (IsWithinControl(e.Source, ctl))
                    return;
            }
            dragPress = e;
            dragStart = e.GetPosition(root);
            if (getCached() == null) {
                // The download is started on press so the file is usually cached by the time the
                // movement passes the drag threshold.
                _ = Task.Run(async () => {
                    var path = await EnsureCachedFileAsync(owner, fileId, name);
                    if (path != null)
                        setCached(path);
                });
            }
        }, RoutingStrategies.Tunnel);

        root.AddHandler(InputElement.PointerMovedEvent, async (object sender, PointerEventArgs e) => {
            if (dragPress == null)
                return;
            if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed) {
                dragPress = null;
                return;
            }
            var pos = e.GetPosition(root);
            // The pointer has to move at least 5px on either axis before a drag begins, so a plain
            // click on the card never turns into a drag.
            if (Math.Abs(pos.X - dragStart.X) < 5 && Math.Abs(pos.Y - dragStart.Y) < 5)
                return;

            // The pending press is cleared before the await. Further moves that arrive while the
            // file is still being fetched then return early instead of starting a second drag.
            var press = dragPress;
            dragPress = null;
            // If that download has not finished yet, the drag waits for its own fetch. With no
            // file, no drag starts.
            var path = getCached() ?? await EnsureCachedFileAsync(owner, fileId, name);
            if (path == null)
                return;
            // The path is stored so later presses skip both the download and the cache check.
            setCached(path);
            await StartAudioFileDragAsync(press, path);
        }, RoutingStrategies.Tunnel);

        root.AddHandler(InputElement.PointerReleasedEvent, (object sender, PointerReleasedEventArgs e) => {
            dragPress = null;
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// A source that is not a Visual, such as a plain object, never counts as inside the container.
    /// </summary>
    static bool IsWithinControl(object source, Control container)
    {
        if (source is not Visual visual)
            return false;
        if (visual == container)
            return true;
        foreach (var ancestor in visual.GetVisualAncestors()) {
            if (ancestor == container)
                return true;
        }
        return false;
    }

    async Task StartAudioFileDragAsync(PointerPressedEventArgs press, string fullPath)
    {
        try {
            var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null)
                return;
            // A file Uri needs an absolute path. The cache path is built under the temp folder, so
            // it is absolute.
            var file = await storage.TryGetFileFromPathAsync(new Uri(fullPath));
            if (file == null)
                return;
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(file));
            // Copy is offered so the drop target receives a copy of the file and the cache keeps
            // its own.
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
        } catch {
            // drag-out is best effort
        }
    }

    static string CacheDestPath(string fileId, string name)
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "flc-chatcache");
        Directory.CreateDirectory(dir);
        // Characters that are invalid in file names are replaced with '_'. The fileId prefix keeps
        // two files with the same name in separate cache entries.
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return System.IO.Path.Combine(dir, fileId + "_" + name);
    }

    static string PreviewDestPath(string fileId, string name)
    {
        // Previews go to their own folder, separate from the full-file cache, so one never
        // overwrites the other for the same fileId.
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "flc-chatpreview");
        Directory.CreateDirectory(dir);
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return System.IO.Path.Combine(dir, fileId + "_" + name);
    }

    static async Task<string> EnsureCachedFileAsync(string owner, string fileId, string name)
    {
        try {
            var dest = CacheDestPath(fileId, name);
            // A zero-length file counts as not cached and is downloaded again, so an empty
            // leftover file is never handed out as the sound.
            if (File.Exists(dest) && new FileInfo(dest).Length > 0)
                return dest;
            // Null is returned when the download reports failure or leaves no file. The catch
            // below also turns any exception into null, so callers only ever need to check for
            // null.
            return await ChatFiles.DownloadAsync(owner, fileId, dest, (Action<double>)null, CancellationToken.None) && File.Exists(dest)
                ? dest
                : null;
        } catch {
            return null;
        }
    }
}
