using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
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
using ElteVo.Models;
using ElteVo.UI.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElteVo.UI.Views.Tabs;

// Attachment cards of ChatView built from the state classes in ChatView.CardStates.cs (AudioPlayerState,
// DownloadButtonState, FileDragSource, FileNameLink), and the helpers they share.
// ChatView.OlderFileCard.cs and ChatView.OlderAudioCard.cs hold the older lambda versions of these cards and stay out of
// the build; the members below marked "carried over" are their pieces that the rest still calls.
public partial class ChatView : UserControl
{
    /// <summary>Download glyph that turns into a progress ring; onReady gets the cached path.</summary>
    private static Control BuildDownloadButton(string owner, string fileId, string name, Action<string>? onReady)
    {
        var glyph = new Path
        {
            Data = Geometry.Parse("M 8,1 L 8,10 M 4,6.5 L 8,10.5 L 12,6.5 M 3,14 L 13,14"),
            Stroke = IconStroke,
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 15, Height = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            Transitions = MorphTransitions(170),
        };
        var ringArc = new Arc
        {
            Width = 18, Height = 18,
            Stroke = TimelineYellowBr, StrokeThickness = 2,
            StartAngle = -90, SweepAngle = 0,
            StrokeLineCap = PenLineCap.Round,
        };
        var ring = new Grid
        {
            Width = 20, Height = 20,
            IsVisible = false,
            Opacity = 0,
            RenderTransformOrigin = RelativePoint.Center,
            RenderTransform = TransformOperations.Parse("scale(0.6)"),
            Transitions = MorphTransitions(170),
            Children = { new Ellipse { Width = 18, Height = 18, Stroke = TrackBrush, StrokeThickness = 2 }, ringArc },
        };
        var btn = new Border
        {
            Width = 30, Height = 30,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { glyph, ring },
            },
        };
        ToolTip.SetTip(btn, "Download");
        var state = new DownloadButtonState { ring = ring, glyph = glyph, ringArc = ringArc, owner = owner, fileId = fileId, name = name, onReady = onReady };
        btn.PointerEntered += state.OnPointerEntered;
        btn.PointerExited += state.OnPointerExited;
        btn.PointerReleased += state.OnPointerReleased;
        return btn;
    }

    /// <summary>Lets the card be dragged out as a file (to the DAW or the file manager).</summary>
    private void AttachDragSource(Border root, string owner, string fileId, string name,
                                  Func<string?> getCached, Action<string> setCached, params Control[] exclude)
    {
        var src = new FileDragSource
        {
            root = root, exclude = exclude, owner = owner, fileId = fileId, name = name,
            getCached = getCached, setCached = setCached, view = this,
        };
        // Tunnel, so the card sees the press before its buttons do (they are excluded by hit test).
        root.AddHandler(InputElement.PointerPressedEvent, src.OnPointerPressed, RoutingStrategies.Tunnel);
        root.AddHandler(InputElement.PointerMovedEvent, src.OnPointerMoved, RoutingStrategies.Tunnel);
        root.AddHandler(InputElement.PointerReleasedEvent, src.OnPointerReleased, RoutingStrategies.Tunnel);
    }

    /// <summary>Compact card of a non-media attachment: type tile, name link and size, download button.</summary>
    private Control BuildFileCard(string owner, string fileId, string name)
    {
        string ext = System.IO.Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
        if (ext.Length > 4) ext = ext.Substring(0, 4);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*,Auto"),
            MinWidth = 260,
            MaxWidth = ImageLinkMaxH,
            Margin = new Thickness(2, 0, 2, 0),
        };
        var iconContent = new Grid
        {
            Children =
            {
                new Path
                {
                    Data = Geometry.Parse("M 5,3 L 14,3 L 19,8 L 19,21 L 5,21 Z M 14,3 L 14,8 L 19,8"),
                    Stroke = IconStroke, StrokeThickness = 1.6, StrokeJoin = PenLineJoin.Round,
                    Stretch = Stretch.Uniform, Width = 18, Height = 22,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        if (!string.IsNullOrEmpty(ext))
            iconContent.Children.Add(new TextBlock
            {
                Text = ext, Foreground = IconStroke, FontWeight = FontWeight.Bold, FontSize = 7.5,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            });
        var icon = new Border
        {
            Width = 34, Height = 36, CornerRadius = new CornerRadius(4),
            Background = IconWellBrush, VerticalAlignment = VerticalAlignment.Center, Child = iconContent,
        };
        grid.Children.Add(icon);

        var text = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(BubbleSpacingBetweenRun, 0, 6, 0) };
        var nameTb = new TextBlock
        {
            Text = name, Foreground = FileLinkBrush, FontSize = 14, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, Cursor = new Cursor(StandardCursorType.Hand),
        };
        var link = new FileNameLink { nameTb = nameTb };
        nameTb.PointerEntered += link.OnPointerEntered;
        nameTb.PointerExited += link.OnPointerExited;
        var sizeTb = new TextBlock { Text = "", Foreground = FileDimBrush, FontSize = 11, Margin = new Thickness(0, 1, 0, 0) };
        text.Children.Add(nameTb);
        text.Children.Add(sizeTb);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The download opens the file in its default app; the drag-out reuses the same cached copy.
        var dlBtn = BuildDownloadButton(owner, fileId, name, p =>
        {
            link.OnFileReady(p);
            OpenWithShell(p);
        });
        Grid.SetColumn(dlBtn, 2);
        grid.Children.Add(dlBtn);
        _ = FillFileSizeAsync(owner, fileId, name, sizeTb);

        var card = new Border { Background = Brushes.Transparent, Child = grid, HorizontalAlignment = HorizontalAlignment.Left };
        ToolTip.SetTip(card, "Drag out to save, or use the download button");
        AttachDragSource(card, owner, fileId, name, link.GetCachedPath, link.SetCachedPath, dlBtn);
        return card;
    }

    private static void OpenWithShell(string path)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Audio attachment: play/pause, timeline with buffered part and scrubbing, clock, download.</summary>
    private Control BuildAudioCard(string owner, string fileId, string name)
    {
        var playGlyphPlay = new Path
        {
            Data = Geometry.Parse("M0,0 L0,20 L17,10 Z"),
            Fill = PlayGrayBr, Stroke = PlayGrayBr, StrokeThickness = 4.0,
            StrokeJoin = PenLineJoin.Round, StrokeLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform, Width = 13, Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center, Margin = new Thickness(2, 0, 0, 0),
            Transitions = MorphTransitions(170),
        };
        var playGlyphPause = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center, Opacity = 0,
            RenderTransform = TransformOperations.Parse("scale(0.6)"),
            Transitions = MorphTransitions(170),
            Children =
            {
                new Border { Width = 3.8, Height = 15, CornerRadius = new CornerRadius(1.9), Background = PlayGrayBr },
                new Border { Width = 3.8, Height = 15, CornerRadius = new CornerRadius(1.9), Background = PlayGrayBr },
            },
        };
        var playBtn = new Border
        {
            Width = 34, Height = 34, Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            Child = new Grid { Children = { playGlyphPlay, playGlyphPause } },
            Transitions = new Transitions
            {
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(120), Easing = new CubicEaseOut() },
            },
        };
        var nameTb = new TextBlock
        {
            Text = name, Foreground = new SolidColorBrush(Color.FromRgb(224, 224, 216)),
            FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var timeTb = new TextBlock
        {
            Text = "-:-- / -:--", Foreground = new SolidColorBrush(Color.FromRgb(122, 122, 114)),
            FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center,
        };
        var buffered = new Border
        {
            Background = BufferedBrush, CornerRadius = new CornerRadius(2), Height = 4, Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        var fill = new Border
        {
            Background = TimelineYellowBr, CornerRadius = new CornerRadius(2), Height = 4, Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        var track = new Grid
        {
            Height = 14, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 8, 0), Cursor = new Cursor(StandardCursorType.Hand),
            Children =
            {
                new Border { Background = TrackBrush, CornerRadius = new CornerRadius(2), Height = 4, VerticalAlignment = VerticalAlignment.Center },
                buffered,
                fill,
            },
        };
        var trackRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 5, 0, 0) };
        trackRow.Children.Add(track);
        Grid.SetColumn(timeTb, 1);
        trackRow.Children.Add(timeTb);
        var metaCol = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) };
        metaCol.Children.Add(nameTb);
        metaCol.Children.Add(trackRow);

        var player = new AudioPlayerState
        {
            playBtn = playBtn, trackHost = track, buffered = buffered, fill = fill, timeTb = timeTb,
            playGlyphPlay = playGlyphPlay, playGlyphPause = playGlyphPause,
            ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) },
            owner = owner, fileId = fileId, name = name,
        };
        player.dlControl = BuildDownloadButton(owner, fileId, name, player.OnFileReady);
        player.ticker.Tick += player.OnTick;
        playBtn.PointerEntered += player.OnPlayButtonEntered;
        playBtn.PointerExited += player.OnPlayButtonExited;
        playBtn.PointerReleased += player.OnPlayReleased;
        track.PointerPressed += player.OnTrackPressed;
        track.PointerMoved += player.OnTrackMoved;
        track.PointerReleased += player.OnTrackReleased;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*,Auto") };
        grid.Children.Add(playBtn);
        Grid.SetColumn(metaCol, 1); grid.Children.Add(metaCol);
        Grid.SetColumn(player.dlControl, 2); grid.Children.Add(player.dlControl);

        var root = new Border
        {
            MinWidth = 250, MaxWidth = 300, Background = Brushes.Transparent,
            Padding = new Thickness(0, 2, 0, 2), Child = grid,
        };
        root.AttachedToVisualTree += player.OnAttached;
        root.DetachedFromVisualTree += player.OnDetached;
        ToolTip.SetTip(root, "Drag into your DAW to drop the sound on a track");
        AttachDragSource(root, owner, fileId, name, player.GetCachedPath, player.SetCachedPath, playBtn, player.dlControl, track);
        return root;
    }

    // ── carried over from ChatView.OlderFileCard.cs ───────────────────────────────

    /// <summary>
    /// Quick pop animation on the heart when it ticks red: scale 1.0 → 1.35
    /// → 1.0 over ~140 ms. Reuses the heart's existing ScaleTransform so we
    /// don't need a new transform tree.
    /// </summary>
    private static async void PlayHeartPlop(ScaleTransform scale)
    {
        try
        {
            scale.Transitions ??= new Transitions
            {
                new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = TimeSpan.FromMilliseconds(130), Easing = new CubicEaseOut() },
                new DoubleTransition { Property = ScaleTransform.ScaleYProperty, Duration = TimeSpan.FromMilliseconds(130), Easing = new CubicEaseOut() },
            };
            scale.ScaleX = 1.35;
            scale.ScaleY = 1.35;
            await Task.Delay(140);
            scale.ScaleX = 1.0;
            scale.ScaleY = 1.0;
        }
        catch { /* transition not available — no-op */ }
    }

    /// <summary>
    /// "Joined" banner row of a live invite card: green pill, up to four overlapping faces of the
    /// session's members and an "N in session" label.
    /// </summary>
    private Control BuildSessionJoinedActionRow(IReadOnlyList<SessionParticipant> members)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        row.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x44, 0xB7, 0x7F)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(18, 6, 18, 6),
            Child = new TextBlock
            {
                Text = "Joined",
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.5,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        });
        var faces = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        int shown = 0;
        foreach (var m in members)
        {
            if (m == null || string.IsNullOrEmpty(m.Username)) continue;
            if (shown >= 4) break;
            var (initials, paletteHex, avatarPng) =
                Avatars.Resolve(m.Username, () => RepaintOpenChat());
            faces.Children.Add(BuildAvatarDot(
                initials, paletteHex, avatarPng,
                tooltipUsername: m.IsCurrentUser ? null : m.Username,
                leftMargin: shown == 0 ? 0 : -8));
            shown++;
        }
        row.Children.Add(faces);
        row.Children.Add(new TextBlock
        {
            Text = $"{Math.Max(shown, members.Count)} in session",
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xB5, 0xBA, 0xC1)),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    /// <summary>Shared opacity + render-transform transitions of the glyph morphs.</summary>
    private static Transitions MorphTransitions(int ms = 170)
    {
        return new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(ms), Easing = new CubicEaseOut() },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(ms), Easing = new CubicEaseOut() },
        };
    }

    /// <summary>Writes the file's size into the card's size label, fetching it into the cache to learn it (blank when that fails).</summary>
    private static async Task FillFileSizeAsync(string owner, string fileId, string name, TextBlock sizeTb)
    {
        try
        {
            var path = await EnsureCachedFileAsync(owner, fileId, name);
            if (path == null) return;
            string s = FormatBytes(new FileInfo(path).Length);
            Dispatcher.UIThread.Post(() =>
            {
                if (string.IsNullOrEmpty(sizeTb.Text)) sizeTb.Text = s;
            });
        }
        catch { }
    }

    // ── carried over from ChatView.OlderAudioCard.cs ───────────────────────────────

    /// <summary>Five-bar waveform glyph of audio chips.</summary>
    internal static Control BuildAppleWaveform(Color color, double barSize = 22, double spacing = 2.2, double barW = 2.4)
    {
        var heights = new[] { 0.4, 0.72, 1.0, 0.72, 0.4 };
        var canvas = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var barBrush = new SolidColorBrush(color, 1);
        foreach (var h in heights)
        {
            canvas.Children.Add(new Border
            {
                Width = barW,
                Height = Math.Max(barW, Math.Round(h * barSize)),
                CornerRadius = new CornerRadius(barW / 2.0),
                Background = barBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return canvas;
    }

    /// <summary>A source that is not a Visual never counts as inside the container.</summary>
    private static bool IsWithinControl(object? source, Control container)
    {
        if (source is not Visual visual) return false;
        if (visual == container) return true;
        foreach (var ancestor in visual.GetVisualAncestors())
            if (ancestor == container) return true;
        return false;
    }

    private async Task StartAudioFileDragAsync(PointerPressedEventArgs press, string fullPath)
    {
        try
        {
            var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null) return;
            var file = await storage.TryGetFileFromPathAsync(new Uri(fullPath));
            if (file == null) return;
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(file));
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
        }
        catch
        {
            // drag-out is best effort
        }
    }

    private static string CacheDestPath(string fileId, string name) => TempDestPath("flc-chatcache", fileId, name);

    private static string PreviewDestPath(string fileId, string name) => TempDestPath("flc-chatpreview", fileId, name);

    private static string TempDestPath(string folder, string fileId, string name)
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), folder);
        Directory.CreateDirectory(dir);
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return System.IO.Path.Combine(dir, fileId + "_" + name);
    }

    private static async Task<string?> EnsureCachedFileAsync(string owner, string fileId, string name)
    {
        try
        {
            var dest = CacheDestPath(fileId, name);
            if (File.Exists(dest) && new FileInfo(dest).Length > 0)
                return dest;
            return await ElteVo.Program.ChatFiles.DownloadAsync(owner, fileId, dest, null, CancellationToken.None) && File.Exists(dest) ? dest : null;
        }
        catch
        {
            return null;
        }
    }
}
