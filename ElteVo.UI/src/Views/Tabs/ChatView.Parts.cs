using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Controls;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElteVo.UI.Views.Tabs;

// Message parts and actions of ChatView: bubble tail and reply strip, image tiles and link
// previews, GIF sending, hearts, reply, copy and delete, the invite card banner, attachment
// queueing from drops and paste.
public partial class ChatView : UserControl
{
    // ── bubble chrome ─────────────────────────────────────────────────
    private static Control BuildBubbleTail(bool mine, IBrush? fill)
    {
        // A 7 px corner wedge at the bubble's squared bottom corner (the 7 px margin of tailless bubbles).
        return new Path
        {
            Data = Geometry.Parse(mine ? "M0,0 L7,8 L0,8 Z" : "M7,0 L7,8 L0,8 Z"),
            Fill = fill ?? BubbleBrush,
            Width = 7,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
    }

    private static Control BuildReplyQuoteStrip(Msg msg, bool mine)
    {
        var text = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(8, 3, 8, 3) };
        text.Children.Add(new TextBlock
        {
            Text = msg.ReplyToFrom ?? "",
            Foreground = BannerBrush,
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
        });
        text.Children.Add(new TextBlock
        {
            Text = msg.ReplySnippet ?? "",
            Foreground = TimestampBrush,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240,
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Border { Width = 2, CornerRadius = new CornerRadius(1), Background = DividerBrush });
        row.Children.Add(text);
        return new Border
        {
            Child = row,
            Opacity = 0.85,
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(mine ? 0 : 7, 0, mine ? 7 : 0, 3),
        };
    }

    private Control BuildSessionEndedLine(DateTime local)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = DividerBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        row.Children.Add(new TextBlock
        {
            Text = $"Session ended  {local:HH:mm}",
            Foreground = DividerBrush,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return new Border { Padding = new Thickness(6, 4, 6, 4), HorizontalAlignment = HorizontalAlignment.Center, Child = row };
    }

    // ── invite card ───────────────────────────────────────────────────
    private sealed partial class InviteCardState
    {
        public ChatView view = null!;
        public string sessionId = "";
        public string inviterUsername = "";
    }

    /// <summary>
    /// The live invite card: who invited whom, then for the invitee a Join button, and once the
    /// session is joined the "Joined" row with the session's members.
    /// </summary>
    private Control BuildInviteCardBannerStyle(string sessionId, string inviter, bool mine)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = "Collab session",
            Foreground = DividerBrush,
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
        });
        stack.Children.Add(new TextBlock
        {
            Text = mine ? $"You invited {_partnerName} to your session" : $"{inviter} invited you to their session",
            Foreground = BubbleTextBrush,
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        var members = ElteVo.Program.FriendsManager?.SessionParticipants;
        // A card posted right after its invite carries no session id (the invite push comes first):
        // then the joined session counts when its members, if known, include the inviter.
        bool joined = _joinedSessionId.Length > 0 &&
            (string.Equals(_joinedSessionId, sessionId, StringComparison.OrdinalIgnoreCase)
             || (string.IsNullOrEmpty(sessionId) && !mine
                 && (members == null || members.Any(p => string.Equals(p.Username, inviter, StringComparison.OrdinalIgnoreCase)))));
        bool partnerInSession = members != null && members.Any(p => string.Equals(p.Username, _partnerName, StringComparison.OrdinalIgnoreCase));
        if (joined || (mine && partnerInSession))
        {
            stack.Children.Add(BuildSessionJoinedActionRow(members ?? Array.Empty<ElteVo.Models.SessionParticipant>()));
        }
        else if (mine)
        {
            stack.Children.Add(new TextBlock { Text = "Waiting for them to join…", Foreground = TimestampBrush, FontSize = 11.5 });
        }
        else
        {
            var join = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x44, 0xB7, 0x7F)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(18, 6, 18, 6),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock { Text = "Join", FontWeight = FontWeight.SemiBold, FontSize = 12.5, Foreground = Brushes.White },
            };
            var state = new InviteCardState { view = this, sessionId = sessionId, inviterUsername = inviter };
            join.PointerReleased += state.OnAcceptReleased;
            stack.Children.Add(join);
        }

        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1E1E21")),
            BorderBrush = new SolidColorBrush(Color.Parse("#2A2A2D")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 12),
            MinWidth = 240,
            Child = stack,
        };
    }

    private Control BuildAvatarDot(string initials, string paletteHex, string? pfp, string? tooltipUsername, double leftMargin)
    {
        const double size = 22;
        Control face;
        Bitmap? bmp = string.IsNullOrEmpty(pfp) ? null : Avatars.DecodePfp(pfp);
        if (bmp != null)
        {
            face = new Ellipse { Width = size, Height = size, Fill = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill } };
        }
        else
        {
            var grid = new Grid { Width = size, Height = size };
            grid.Children.Add(new Ellipse
            {
                Width = size, Height = size,
                Fill = new SolidColorBrush(Color.TryParse(paletteHex, out var c) ? c : Color.Parse("#3A3A3D")),
            });
            grid.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(initials) ? "?" : initials.Substring(0, 1).ToUpperInvariant(),
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            face = grid;
        }
        // A ring in the chat background keeps overlapping faces apart.
        var dot = new Border
        {
            CornerRadius = new CornerRadius(size / 2 + 1.5),
            BorderBrush = DefaultChatBg,
            BorderThickness = new Thickness(1.5),
            Margin = new Thickness(leftMargin, 0, 0, 0),
            Child = face,
        };
        if (!string.IsNullOrEmpty(tooltipUsername)) ToolTip.SetTip(dot, tooltipUsername);
        return dot;
    }

    // ── images ────────────────────────────────────────────────────────
    /// <summary>
    /// A placeholder tile that pulses until its image is set. sizeTo fits the tile to an image
    /// size within ImageLinkMaxH; reveal(true) shows the image (sized from its source), reveal(false)
    /// leaves an "Image unavailable" note. Clicking a loaded image opens the lightbox.
    /// </summary>
    private (Control tile, Image img, Action<double, double> sizeTo, Action<bool> reveal) BuildShimmerImageTile()
    {
        var img = new Image { Stretch = Stretch.Uniform, Opacity = 0, Transitions = MorphTransitions(200) };
        var shimmer = new Border { Background = new SolidColorBrush(Color.Parse("#26262A")), CornerRadius = new CornerRadius(4) };
        var pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        shimmer.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(600), Easing = new SineEaseInOut() } };
        pulse.Tick += (_, _) => shimmer.Opacity = shimmer.Opacity > 0.7 ? 0.45 : 1.0;
        var grid = new Grid();
        grid.Children.Add(shimmer);
        grid.Children.Add(img);
        var tile = new Border
        {
            Width = 240,
            Height = 160,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = grid,
        };
        tile.AttachedToVisualTree += (_, _) => { if (img.Source == null && shimmer.IsVisible) pulse.Start(); };
        tile.DetachedFromVisualTree += (_, _) => pulse.Stop();
        Lightbox.Attach(tile, img);

        void SizeTo(double w, double h)
        {
            if (w <= 0 || h <= 0) return;
            double scale = Math.Min(1, Math.Min(ImageLinkMaxH / w, ImageLinkMaxH / h));
            tile.Width = Math.Max(40, w * scale);
            tile.Height = Math.Max(40, h * scale);
        }
        void Reveal(bool ok)
        {
            pulse.Stop();
            if (ok && img.Source != null)
            {
                SizeTo(img.Source.Size.Width, img.Source.Size.Height);
                shimmer.IsVisible = false;
                img.Opacity = 1;
                return;
            }
            shimmer.Opacity = 1;
            shimmer.Child = new TextBlock
            {
                Text = "Image unavailable",
                Foreground = TimestampBrush,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        return (tile, img, SizeTo, Reveal);
    }

    /// <summary>Downloads an image attachment into the chat cache, decodes it once per file and shows it.</summary>
    private async void LoadImageAsync(string owner, string fileId, string display, Image img, Action<double, double> sizeTo, Action<bool> reveal)
    {
        Bitmap? bmp = null;
        try
        {
            var path = await EnsureCachedFileAsync(owner, fileId, display);
            if (path != null && !_chatImageCache.TryGetValue(path, out bmp))
            {
                bmp = await Task.Run(() =>
                {
                    using var fs = File.OpenRead(path);
                    return DecodeCapped(fs);
                });
                _chatImageCache[path] = bmp;
            }
        }
        catch (Exception ex) { UiLog.Add("Chat image load failed: " + ex.Message); bmp = null; }
        Dispatcher.UIThread.Post(() =>
        {
            if (bmp != null) img.Source = bmp;
            reveal(bmp != null);
        });
    }

    /// <summary>Decodes an image, scaled down to 600 px wide when it is wider (never up).</summary>
    private static Bitmap DecodeCapped(Stream s)
    {
        var full = new Bitmap(s);
        if (full.PixelSize.Width <= 600 || !s.CanSeek) return full;
        full.Dispose();
        s.Position = 0;
        return Bitmap.DecodeToWidth(s, 600, BitmapInterpolationMode.HighQuality);
    }

    /// <summary>A message that is only an image link: true with the link.</summary>
    private static bool TryExtractSoleImageLink(string text, out string url)
    {
        url = "";
        var t = (text ?? "").Trim();
        if (t.Length == 0 || t.Any(char.IsWhiteSpace)) return false;
        if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri)) return false;
        if (!ImageUrlExts.Contains(System.IO.Path.GetExtension(uri.AbsolutePath))) return false;
        url = t;
        return true;
    }

    /// <summary>Inline preview of an image or GIF link (GIFs animate and carry the favourite heart).</summary>
    private Control BuildUrlImagePreview(string url)
    {
        var (tile, img, sizeTo, reveal) = BuildShimmerImageTile();
        bool isGif = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                     && string.Equals(System.IO.Path.GetExtension(uri.AbsolutePath), ".gif", StringComparison.OrdinalIgnoreCase);
        if (isGif)
        {
            GifPlayer.Attach(img, url, reveal, (int)ImageLinkMaxH);
            var host = new Grid();
            host.Children.Add(tile);
            host.Children.Add(BuildGifHeart(url, host));
            return host;
        }
        if (_urlImageCache.TryGetValue(url, out var cached))
        {
            img.Source = cached;
            Dispatcher.UIThread.Post(() => reveal(true));
            return tile;
        }
        _ = Task.Run(async () =>
        {
            Bitmap? bmp = null;
            try
            {
                var bytes = await _urlImageHttp.GetByteArrayAsync(url).ConfigureAwait(false);
                using var ms = new MemoryStream(bytes);
                bmp = DecodeCapped(ms);
                _urlImageCache[url] = bmp;
            }
            catch (Exception ex) { UiLog.Add("Chat link image failed: " + ex.Message); }
            Dispatcher.UIThread.Post(() =>
            {
                if (bmp != null) img.Source = bmp;
                reveal(bmp != null);
            });
        });
        return tile;
    }

    private static Control BuildGifHeart(string url, Control hoverHost)
    {
        var heartPath = new Path
        {
            Data = Geometry.Parse("M8,14 C8,14 1,9.5 1,5.2 C1,2.8 2.8,1 5,1 C6.4,1 7.6,1.9 8,3 C8.4,1.9 9.6,1 11,1 C13.2,1 15,2.8 15,5.2 C15,9.5 8,14 8,14 Z"),
            Stretch = Stretch.Uniform,
            Width = 20, Height = 18,
            StrokeThickness = 1.6,
            StrokeJoin = PenLineJoin.Round,
            RenderTransformOrigin = RelativePoint.Center,
        };
        var scale = new ScaleTransform(1, 1);
        heartPath.RenderTransform = scale;
        var hit = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0),
            Child = heartPath,
            Opacity = 0.55,
            Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) } },
        };
        ToolTip.SetTip(hit, "Favourite GIF");
        var state = new GifHeartButton { url = url, heartPath = heartPath, redBrush = new SolidColorBrush(Color.FromRgb(0xED, 0x4A, 0x4A)), hit = hit, scale = scale };
        hoverHost.PointerEntered += state.OnPointerEntered;
        hoverHost.PointerExited += state.OnPointerExited;
        hit.PointerPressed += (_, e) => e.Handled = true;
        hit.PointerReleased += state.OnPointerReleased;
        hit.AttachedToVisualTree += state.OnAttached;
        hit.DetachedFromVisualTree += state.OnDetached;
        state.Refresh();
        return hit;
    }

    // ── sending special bodies ────────────────────────────────────────
    /// <summary>Sends a GIF from the picker as the plaintext marker "flgif|url".</summary>
    private void SendGifByUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || _partnerName.Length == 0) return;
        var body = $"{GifBodyPrefix}|{url}";
        var id = Guid.NewGuid().ToString("N");
        _messages.Add(new Msg { Id = id, Text = body, Mine = true, SentAt = DateTime.UtcNow });
        AppendLastIncremental();
        SmoothScroll.ScrollToEnd(MessagesScroll);
        if (!CoreBootstrap.IsLoggedIn) return;
        _sentIds.Add(id);
        SentMessageCache.Remember(id, body);
        _ = SendLoggedAsync(_partnerName, body, id);
    }

    private static async Task SendLoggedAsync(string peer, string body, string id)
    {
        try
        {
            if (!await SignalRService.Instance.SendChatMessageAsync(peer, body, id))
                UiLog.Add("Chat send failed to " + peer);
        }
        catch (Exception ex) { UiLog.Add("Chat send error: " + ex.Message); }
    }

    // ── message actions ───────────────────────────────────────────────
    private void ToggleHeart(Msg msg) => _ = ToggleHeartAsync(msg);

    private async Task ToggleHeartAsync(Msg msg)
    {
        if (msg == null || _partnerName.Length == 0 || msg.Id.StartsWith("local:", StringComparison.Ordinal)) return;
        msg.Hearted = !msg.Hearted;
        if (!msg.Hearted) _animatedHeartIds.Remove(msg.Id);
        UpdateHeartVisual(msg);
        if (!CoreBootstrap.IsLoggedIn) return;
        try { await SignalRService.Instance.SetChatReactionAsync(_partnerName, msg.Id, "heart", msg.Hearted); }
        catch (Exception ex) { UiLog.Add("Chat reaction failed: " + ex.Message); }
    }

    /// <summary>Adds or removes the heart pill under the message's bubble in place.</summary>
    private void UpdateHeartVisual(Msg msg)
    {
        var outer = MessagesPanel.Children.OfType<StackPanel>().FirstOrDefault(c => Equals(c.Tag, "msg:" + msg.Id));
        if (outer == null) { RebuildMessagesPanel(); return; }
        var old = outer.Children.FirstOrDefault(c => Equals(c.Tag, "heart"));
        if (old != null) outer.Children.Remove(old);
        if (!msg.Hearted) return;
        var row = outer.Children.FirstOrDefault(c => Equals(c.Tag, "row"));
        int at = row != null ? outer.Children.IndexOf(row) + 1 : outer.Children.Count;
        outer.Children.Insert(at, BuildHeartReaction(msg, msg.Mine));
    }

    private async void CopyToClipboard(string text)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null) await clipboard.SetTextAsync(text ?? "");
        }
        catch (Exception ex) { UiLog.Add("Chat copy failed: " + ex.Message); }
    }

    // ── attachments from drops and paste ──────────────────────────────
    /// <summary>Drops the staged files that are not uploading.</summary>
    private void ClearPendingAttachments()
    {
        if (_pendingAttachments.RemoveAll(pa => !pa.Sending) > 0)
            RenderPendingAttachments();
    }

    private void QueuePathsAsPending(IReadOnlyList<string> paths)
    {
        if (paths == null || _partnerName.Length == 0) return;
        foreach (var p in paths)
            if (!string.IsNullOrEmpty(p) && File.Exists(p)) AddPendingAttachment(p);
    }

    /// <summary>OS file drop delivered outside Avalonia's drag-drop (the window-level drop hook).</summary>
    private void OnWindowsFilesDropped(IReadOnlyList<string> paths)
    {
        Dispatcher.UIThread.Post(() =>
        {
            HideDropScrim();
            if (!IsEffectivelyVisible) return;
            QueuePathsAsPending(paths);
        });
    }

    private void OnInboundDragHover(bool hovering)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (hovering && IsEffectivelyVisible && _partnerName.Length > 0) ShowDropScrim();
            else HideDropScrim();
        });
    }
}
