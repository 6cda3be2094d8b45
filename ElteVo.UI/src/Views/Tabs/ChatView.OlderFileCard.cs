using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElteVo.Models;
using ElteVo.Core.Services.Overlay;
using ElteVo.Core.Utils;
using ElteVo.UI.Controls;
using ElteVo.UI.Services;
using ElteVo.UI.Theming;
using ElteVo.UI.Views.Overlay;

namespace ElteVo.UI.Views.Tabs;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Hover-only favorite control pinned to the bubble's top-right corner.
    /// <paramref name="hoverHost"/> reveals it (and fades it in); clicking
    /// toggles the GIF in/out of the persistent favorites. Heart-shaped path
    /// so it reads as a "like" affordance, outlined in white and flipped
    /// to red once the GIF is favorited.
    ///
    /// Built on a transparent hit-target Border (28x28) so the click radius
    /// is larger than the visible glyph — easier to hit without obscuring
    /// the thumbnail under it.
    /// </summary>
    private Control BuildGifBubbleFavoriteHeart(Border hoverHost, string url)
    {
        const double W = 20.0, H = 18.0;
        var redBrush = new SolidColorBrush(Color.FromRgb(0xED, 0x4A, 0x4A));

        // Uniform stretch keeps the 16x16 path in proportion inside the 20x18 box, so it
        // letterboxes instead of distorting.
        var heartPath = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(
                // Heart outline centered on a 16x16 canvas, scaled to 20x18
                // so it sits comfortably in the 28x28 hit area.
                "M8,14 C8,14 1,9.5 1,5.2 C1,2.8 2.8,1 5,1 " +
                "C6.4,1 7.6,1.9 8,3 C8.4,1.9 9.6,1 11,1 " +
                "C13.2,1 15,2.8 15,5.2 C15,9.5 8,14 8,14 Z"),
            Stretch = Stretch.Uniform,
            Width = W, Height = H,
            StrokeThickness = 1.6,
            StrokeJoin = PenLineJoin.Round,
            RenderTransformOrigin = RelativePoint.Center,
        };
        // This one ScaleTransform is shared with PlayHeartPlop, which animates it in place.
        var scale = new ScaleTransform(1, 1);
        heartPath.RenderTransform = scale;

        // Apply is the single place that sets the heart's look. It is called at build time, on
        // hover-in, after a click, and from the store's Changed event.
        void Apply()
        {
            bool fav = ElteVo.Services.Media.GifFavoritesStore.Contains(url);
            if (fav)
            {
                heartPath.Fill = redBrush;
                heartPath.Stroke = redBrush;
            }
            else
            {
                heartPath.Fill = null;
                heartPath.Stroke = Brushes.White;
            }
        }
        Apply();

        var hit = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0),
            Child = heartPath,
            // Fade only on opacity (plus Apply() on hover-in catches favorite
            // notifications). Don't fade the host Border's Background or hover
            // will fight between image and flat grey.
            Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) },
            },
        };

        // Reveal on hover, 0.55 → 1.0 to make the click target visible on the bubble.
        hit.Opacity = 0.55;
        // Re-reading the store on every hover-in lets the heart pick up favorites changed
        // elsewhere, even while it is not subscribed to Changed.
        hoverHost.PointerEntered += (_, _) => { Apply(); hit.Opacity = 1.0; };
        hoverHost.PointerExited  += (_, _) => { hit.Opacity = 0.55; };

        // Stop the click from bubbling into the parent card and triggering
        // a "view in preview" click — the heart is a sibling concern, not a
        // preview gesture. Both the press and release events need Handled set.
        hit.PointerPressed += (_, e) => e.Handled = true;
        hit.PointerReleased += async (_, e) =>
        {
            // Handled is set before any await, so the parent card sees the release as consumed
            // even while the APNG work is still pending.
            e.Handled = true;

            // Favoriting was saving OS clipboard GIFs before APNG recognition
            // existed — those rows persist as IsReal=false and now break the
            // gallery render in ImageEmbedWindow. Self-heal on every favorite
            // action so stale ones get re-encoded without a settings visit.
            _ = ElteVo.Services.Media.GifFavoritesStore.HealAsync();

            // Removal is checked first, so clicking a heart that is already red always
            // unfavorites, whatever kind of URL it is. The APNG and HTTP branches only run for
            // URLs that are not yet stored.
            if (ElteVo.Services.Media.GifFavoritesStore.Contains(url))
            {
                ElteVo.Services.Media.GifFavoritesStore.RemoveByUrl(url);
                Toast.Show(TopLevel.GetTopLevel(this), "Removed from GIF Favorites");
            }
            else if (url.Length > 0 && url[0] == '\x1'
                     && AttachmentTokens.TryParse(url, out var fileId, out var fileName))
            {
                // Favoriting an APNG file (from the chat files panel or a GIF
                // bubble) — reject outright if the file's already saved with
                // a mismatched extension. The whole point of re-saving is to
                // rename so the download button's auto-open can pick the OS
                // default handler; importing the .png wouldn't help. User
                // instead uses Settings > Data to favorite the renamed .apng.
                //
                // Otherwise: get the real-GIF mirror (transcoding it on disk
                // via disposition='APNG' if we haven't yet) and save it as
                // a regular real-GIF favorite. Grey card preview doesn't know
                // a GIF favorite is backed by APNG on disk — it shows as a
                // normal image and clicking plays it as one.
                try
                {
                    // The owner comes from the token URL itself, so the decoy check and the
                    // transcode both look up the same sender's file.
                    var owner = ChatMessage.OwnerOfTokenUrl(url);
                    // The decoy check runs before EnsureRealGifAsync, so a rejected file is never
                    // transcoded or written to disk.
                    if (await ApngChatCache.IsDecoyRenameAsync(owner, fileId, fileName,
                            ElteVo.Services.Crypto.StegoNotesManager.ActiveSessionKey))
                    {
                        Toast.Show(TopLevel.GetTopLevel(this),
                            "This APNG was renamed — favorite it from Settings > Data instead.");
                        return;
                    }
                    var realGifPath = await ApngChatCache.EnsureRealGifAsync(
                        owner, fileId, fileName,
                        ElteVo.Services.Crypto.StegoNotesManager.ActiveSessionKey);
                    // Null from EnsureRealGifAsync means no GIF path exists to import. The method
                    // stops here without touching the favorites store.
                    if (realGifPath == null)
                    {
                        Toast.Show(TopLevel.GetTopLevel(this), "Couldn't render APNG as a GIF", ToastKind.Error);
                        return;
                    }
                    // AddFromFilePath returns null when the save fails. That null picks the
                    // failure toast below, but it does not end the method early.
                    var thumb = ElteVo.Services.Media.GifFavoritesStore.AddFromFilePath(
                        realGifPath, fileName: fileName);
                    Toast.Show(TopLevel.GetTopLevel(this), thumb != null
                        ? "Added APNG (as GIF) to GIF Favorites"
                        : "Couldn't save APNG");
                }
                catch
                {
                    Toast.Show(TopLevel.GetTopLevel(this), "Couldn't read APNG", ToastKind.Error);
                }
            }
            else if (ElteVo.Services.Media.GifFavoritesStore.AddFromUrl(url) != null)
            {
                Toast.Show(TopLevel.GetTopLevel(this), "Added to GIF Favorites");
            }
            else
            {
                // Anything past AddFromUrl's HTTP fetch is by definition a
                // failure — the helper deliberately doesn't toast non-favorited
                // 'x00' GIF messages, so that path used to fall through silent.
                Toast.Show(TopLevel.GetTopLevel(this), "Couldn't save GIF", ToastKind.Error);
            }
            // Apply and the pop run after every branch except the early returns, so the heart's
            // colour always matches the store after a click. The pop plays on a failed save too.
            Apply();
            PlayHeartPlop(scale);
        };

        // Keep the visual in sync with the favorite set even if the user
        // toggles it from another surface (e.g. GIFs tab settings).
        hit.AttachedToVisualTree += (_, _) => ElteVo.Services.Media.GifFavoritesStore.Changed += Apply;
        // Changed is a static event, so the handler must be removed on detach. Otherwise the store
        // keeps this closure and its heart alive after the bubble is gone.
        hit.DetachedFromVisualTree += (_, _) => ElteVo.Services.Media.GifFavoritesStore.Changed -= Apply;

        return hit;
    }

    /// <summary>
    /// Quick pop animation on the heart when it ticks red: scale 1.0 → 1.35
    /// → 1.0 over ~140 ms. Reuses the heart's existing ScaleTransform so we
    /// don't need a new transform tree.
    /// </summary>
    private static async void PlayHeartPlop(ScaleTransform scale)
    {
        // PlayHeartPlop is async void, so any exception here would go unobserved. The catch keeps
        // a failed pop from escaping.
        try
        {
            // Stash the transitions so the scale snaps back to 1.0 with a tiny ease,
            // reading as a "pop" rather than a default linear slide.
            scale.Transitions ??= new Transitions
            {
                new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = TimeSpan.FromMilliseconds(130), Easing = new CubicEaseOut() },
                new DoubleTransition { Property = ScaleTransform.ScaleYProperty, Duration = TimeSpan.FromMilliseconds(130), Easing = new CubicEaseOut() },
            };
            // Setting both axes keeps the heart's proportions during the pop.
            scale.ScaleX = 1.35;
            scale.ScaleY = 1.35;
            // The 140 ms wait is slightly longer than the 130 ms transition, so the grow to 1.35
            // finishes before the shrink back to 1.0 starts.
            await Task.Delay(140);
            scale.ScaleX = 1.0;
            scale.ScaleY = 1.0;
        }
        catch { /* transition not available — no-op */ }
    }

    /// <summary>
    /// Banner shown in place of the chat input row once
    /// the active session has been joined successfully. Mirrors the V1
    /// `displaySessionJoinedMessage` card: rounded green "Joined" pill on
    /// the left, optional face avatars of participants in the middle, and
    /// a "N in session" plural label on the right. Lives in the same slot
    /// as the regular input so the panel doesn't shift visually when the
    /// state flips.
    /// </summary>
    private Control BuildSessionJoinedActionRow(IReadOnlyList<SessionParticipant> members)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        // Pill — solid green, rounded, white bold text. Mirrors V1's
        // bg-emerald-500-style pill but in FL84's AccentGreen tint.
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

        // Face cluster — up to 4 round-mini avatars, overlapping by ~8 px
        // and drawn from leftmost-back. The local user gets no tooltip,
        // and any participant we don't have a username for is skipped.
        var faces = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The shown counter only goes up for faces that were actually added. Null or nameless
        // members are skipped and don't use up one of the four slots.
        int shown = 0;
        foreach (var m in members)
        {
            if (m == null || string.IsNullOrEmpty(m.Username)) continue;
            // The cap is checked after the skip test. With six named members, four faces are drawn
            // and the rest are left out.
            if (shown >= 4) break;
            var (initials, paletteHex, avatarPng) =
                Avatars.Resolve(m.Username, () => RepaintOpenChat());
            faces.Children.Add(BuildAvatarDot(
                initials, paletteHex, avatarPng,
                tooltipUsername: m.IsCurrentUser ? null : m.Username,
                leftMargin: shown == 0 ? 0 : -8));
            // Only the first face has no negative margin. Each later face is pulled 8 px left so
            // it overlaps the one before it.
            shown++;
        }
        // The count label below uses Math.Max(shown, members.Count). The count includes skipped
        // entries, so six members with four faces still read "6 in session".
        row.Children.Add(faces);

        // Right-side count label.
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

    /// <summary>
    /// Shared transition set for the image / app-preview pill morph — opacity
    /// and render-transform (the grow/shrink scale) cross-fade 170ms. ChatView
    /// keeps its own copy so the class is self-contained.
    /// </summary>
    private static Transitions MorphTransitions(int ms = 170)
    {
        // A new Transitions collection is built on each call, so no two controls ever share one
        // instance.
        return new Transitions
        {
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(ms),
                Easing = new CubicEaseOut(),
            },
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(ms),
                Easing = new CubicEaseOut(),
            },
        };
    }

    /// <summary>
    /// Compact file card for ATTACHMENT messages. Document icon with
    /// extension label on the left, file name + size on the
    /// right, download button on the far right (DL / ✓). Wrapped in a
    /// PointerPressed handler so click-and-drag passes the cached en-clair
    /// file as an OS-level file to WindowsDataObject — the destination app
    /// (Explorer, Outlook attachment drop, etc.) makes its own copy.
    /// </summary>
    private Control BuildFileCard(string owner, string fileId, string name)
    {
        // Extension badge inside the file icon — the previous version had
        // it dangling below the box as a separate caption, which read as a
        // second row of label text rather than "the type of this file".
        string ext = System.IO.Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
        // Long extensions are cut to four letters to fit the 34 px tile. For example,
        // "notes.markdown" shows "MARK".
        if (ext.Length > 4) ext = ext.Substring(0, 4);

        // cachedPath is shared by the download button and the drag-out handler. Whichever one
        // caches the file first sets the path for both.
        string cachedPath = null;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*,Auto"),

            // MaxWidth matches the image cap so the two kinds
            // of embed read as parts of the same family.
            MinWidth = 260,
            MaxWidth = ImageLinkMaxH,
            Margin = new Thickness(2, 0, 2, 0),
        };

        // Plain file document — folded-corner page outline with
        // extension badge.
        var iconContent = new Grid
        {
            Children =
            {
                new Avalonia.Controls.Shapes.Path
                {
                    // Document outline with folded top-right corner.
                    Data = Geometry.Parse("M 5,3 L 14,3 L 19,8 L 19,21 L 5,21 Z M 14,3 L 14,8 L 19,8"),
                    Stroke = IconStroke,
                    StrokeThickness = 1.6,
                    StrokeJoin = PenLineJoin.Round,
                    Stretch = Stretch.Uniform,
                    Width = 18,
                    Height = 22,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        // A name with no extension gives an empty string. In that case the badge is skipped and
        // only the page outline is drawn.
        if (!string.IsNullOrEmpty(ext))
        {
            iconContent.Children.Add(new TextBlock
            {
                Text = ext,
                Foreground = IconStroke,
                FontWeight = FontWeight.Bold,
                FontSize = 7.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            });
        }
        var icon = new Border
        {
            Width = 34,
            Height = 36,
            CornerRadius = new CornerRadius(4),
            // Tile underlay; the outline + extension letter sit on top.
            Background = IconWellBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Child = iconContent,
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        // Chat filenames should read at "document heading" weight,
        // not "file list" weight.
        var text = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(BubbleSpacingBetweenRun, 0, 6, 0),
        };
        // Filename link — underlines on hover so it reads like a link the
        // way image bubbles do. The whole embed stays drag-out + click-download.
        var nameTb = new TextBlock
        {
            Text = name,
            Foreground = FileLinkBrush,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        nameTb.PointerEntered += (_, _) => nameTb.TextDecorations = TextDecorations.Underline;
        nameTb.PointerExited += (_, _) => nameTb.TextDecorations = null;
        var sizeTb = new TextBlock
        {
            Text = "",
            Foreground = FileDimBrush,
            FontSize = 11,
            Margin = new Thickness(0, 1, 0, 0),
        };
        text.Children.Add(nameTb);
        text.Children.Add(sizeTb);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Download / Open button — replaces the old 28×28 icon plate. Auto-
        // downloads on click and Process.Start(useShell:true)'s the result
        // in the OS default app. When the file is already cached the button
        // itself reads "Open", so the user sees what the click will do.
        var dlBtn = BuildDownloadControl(owner, fileId, name, p => cachedPath = p);
        // Column 2 is Auto, so the button keeps its natural width. The name column shrinks and
        // ellipsizes instead.
        Grid.SetColumn(dlBtn, 2);
        grid.Children.Add(dlBtn);

        // Real on-disk size shown once the file's in cache. Filled async so
        // the card lays out immediately and the size pops in a frame later.
        _ = FillFileSizeAsync(owner, fileId, name, sizeTb);

        // The transparent background makes the whole card hit-testable. A null background would
        // let presses in the gaps fall through.
        var card = new Border
        {
            // Hit-testable across the whole card so PointerPressed fires even
            // when the cursor is over the text or the padding.
            Background = Brushes.Transparent,
            Child = grid,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        Avalonia.Controls.ToolTip.SetTip(card, "Drag out to save, or use the download button");
        // Drag-out gets both a getter and a setter for cachedPath. It can reuse a file the button
        // already fetched, or record a path it fetched itself.
        AttachFileDragOut(card, owner, fileId, name, () => cachedPath, p => cachedPath = p,
            dlBtn);
        return card;
    }

    /// <summary>
    /// Best-effort first read of the on-disk size for a file card — reads the
    /// cached/downloaded file's length and writes it into the size label on
    /// the UI thread. No-op when the file isn't cached; the user always has
    /// the download button as the source of truth.
    /// </summary>
    private static async Task FillFileSizeAsync(string owner, string fileId, string name, TextBlock sizeTb)
    {
        try
        {
            // This may fetch the file just to learn its size. A null path means it isn't
            // available, and the label stays blank.
            var path = await EnsureCachedFileAsync(owner, fileId, name);
            if (path == null) return;
            long len = new System.IO.FileInfo(path).Length;
            // The limits are binary. For example, 500 gives "500 B", 1536 gives "1.5 KB", and
            // 3670016 gives "3.5 MB". MB keeps up to two decimals and KB keeps one.
            string s = len >= 1024 * 1024 ? $"{len / (1024.0 * 1024.0):0.##} MB"
                     : len >= 1024        ? $"{len / 1024.0:0.#} KB"
                                          : $"{len} B";
            // After the await this code may not be on the UI thread, so the label write is posted
            // to the dispatcher. The write only happens if the label is still empty, so text set
            // by something else is never replaced.
            Dispatcher.UIThread.Post(() =>
            {
                // Don't overwrite text that was already filled in.
                if (string.IsNullOrEmpty(sizeTb.Text)) sizeTb.Text = s;
            });
        }
        catch { /* cache miss or IO hiccup — size just stays blank */ }
    }
}
