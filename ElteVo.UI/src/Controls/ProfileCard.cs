using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Diagnostics;
using UserProfileData = ElteVo.Services.SignalRService.SignalRService.UserProfileData;

namespace ElteVo.UI.Controls;

/// <summary>
/// The profile card flyout opened from an avatar: picture with cosmetics, name and badges, rank,
/// level progress, bio, socials and Beat Roulette stats. It opens at once from the cached profile
/// (or the name and colour the caller knows) and fills in when the server answers.
/// </summary>
public static class ProfileCard
{
    private const double CardWidth = 280;
    private const double AvatarSize = 64;
    private static readonly IBrush CardBg = new SolidColorBrush(Color.Parse("#181818"));
    private static readonly IBrush CardEdge = new SolidColorBrush(Color.Parse("#2A2A2A"));
    private static readonly IBrush NameBrush = new SolidColorBrush(Color.Parse("#F0F0EB"));
    private static readonly IBrush MutedBrush = new SolidColorBrush(Color.Parse("#85857B"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#D2D2C8"));
    private static readonly IBrush TrackBrush = new SolidColorBrush(Color.Parse("#262626"));

    /// <summary>
    /// Opens the card on a left click of <paramref name="host"/>. The getter is read at click
    /// time, so a recycled control always shows its current user; a blank id opens nothing.
    /// </summary>
    public static void AttachUser(Control host, Func<(string Id, string Display, string ColorHex, bool IsOwn)> user)
    {
        if (host == null || user == null) return;
        host.Cursor = new Cursor(StandardCursorType.Hand);
        host.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            (string Id, string Display, string ColorHex, bool IsOwn) u;
            try { u = user(); } catch { return; }
            if (string.IsNullOrWhiteSpace(u.Id)) return;
            e.Handled = true;
            ShowUser(host, u.Id, u.Display, u.ColorHex, u.IsOwn);
        };
        // A Button takes its own pointer release as its Click, so a button host opens on Click.
        if (host is Button button)
            button.Click += (_, _) =>
            {
                try { var u = user(); if (!string.IsNullOrWhiteSpace(u.Id)) ShowUser(host, u.Id, u.Display, u.ColorHex, u.IsOwn); }
                catch { }
            };
    }

    /// <summary>Shows the card for <paramref name="id"/> (id or username) next to <paramref name="anchor"/>.</summary>
    public static void ShowUser(Control anchor, string id, string display, string colorHex, bool isOwn)
    {
        if (anchor == null || string.IsNullOrWhiteSpace(id)) return;
        var data = new ProfileCardData
        {
            Username = string.IsNullOrWhiteSpace(display) ? id : display,
            ColorHex = string.IsNullOrWhiteSpace(colorHex) ? "#7289DA" : colorHex,
            IsOwn = isOwn,
        };
        var svc = SignalRService.Instance;
        bool fresh = false;
        if (svc.TryGetCachedProfileStale(id, out var cached, out var stale) && cached != null)
        {
            Fill(data, cached);
            fresh = !stale;
        }

        string? peer = isOwn ? null : id;
        var host = new ContentControl { Content = Build(data, peer) };
        var flyout = new Flyout
        {
            Content = host,
            Placement = PlacementMode.RightEdgeAlignedTop,
            ShowMode = FlyoutShowMode.Standard,
        };
        try { flyout.ShowAt(anchor); }
        catch (Exception ex) { UiLog.Add("[profile card] " + ex.Message); return; }

        if (fresh) return;
        _ = Task.Run(async () =>
        {
            UserProfileData? p = null;
            try { p = await svc.GetUserProfileAsync(id).ConfigureAwait(false); } catch { }
            if (p == null) return;
            Dispatcher.UIThread.Post(() =>
            {
                Fill(data, p);
                host.Content = Build(data, peer);
            });
        });
    }

    /// <summary>Rank, elo and level progress of a profile, tinted with the user's colour.</summary>
    public static Control BuildProgressionFor(UserProfileData data, string user, string color)
    {
        var d = new ProfileCardData { Username = user ?? "", ColorHex = string.IsNullOrWhiteSpace(color) ? "#7289DA" : color };
        if (data != null) Fill(d, data);
        return BuildProgression(d);
    }

    private static void Fill(ProfileCardData d, UserProfileData p)
    {
        if (!string.IsNullOrWhiteSpace(p.Username)) d.Username = p.Username;
        if (!string.IsNullOrWhiteSpace(p.AvatarColor))
        {
            try { Color.Parse(p.AvatarColor); d.ColorHex = p.AvatarColor; } catch { }
        }
        d.PfpBase64 = string.IsNullOrEmpty(p.ProfilePic) ? d.PfpBase64 : p.ProfilePic;
        d.Rank = p.Rank ?? "";
        d.RankTier = p.RankTier ?? "";
        d.RankDivision = p.RankDivision;
        d.Elo = p.Elo;
        d.Level = p.Level;
        d.Xp = p.Xp;
        d.LevelXpFloor = p.LevelXpFloor;
        // The ceiling stays above the floor so the progress span is never zero.
        d.LevelXpCeil = Math.Max(p.LevelXpCeil, p.LevelXpFloor + 1);
        d.DisplayBadges = p.DisplayBadges ?? new();
        d.Badge = p.Badge ?? "";
        d.Bio = p.Bio;
        d.RouletteWins = p.RouletteWins;
        d.RoulettePlayed = p.RoulettePlayed;
        d.Socials = (p.Socials ?? new())
            .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Url))
            .Select(s => (s.Platform ?? "", s.Url))
            .ToList();
    }

    /// <summary>The card; <paramref name="peer"/> keys the cosmetics and name effect (null for one's own).</summary>
    private static Control Build(ProfileCardData d, string? peer)
    {
        var stack = new StackPanel { Spacing = 10, Width = CardWidth };

        // Header: avatar with cosmetics, name in its name effect, badges.
        var avatar = Avatars.BuildWithCosmetics(d.Username, d.ColorHex, d.PfpBase64, peer, AvatarSize);
        if (!string.IsNullOrEmpty(d.PfpBase64))
        {
            var pfp = d.PfpBase64;
            Lightbox.Attach(avatar, () => Avatars.DecodePfp(pfp));
        }
        var badges = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var badgeRow = ProfileBadges.TryBuildMany(d.DisplayBadges, 15, 5, 3);
        if (badgeRow != null) badges.Children.Add(badgeRow);
        var name = new TextBlock
        {
            Text = d.Username,
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = Avatars.ResolveNameBrush(peer, NameBrush),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = CardWidth - AvatarSize - 20,
        };
        var titleCol = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { name, badges } };
        if (d.IsOwn)
            titleCol.Children.Add(new TextBlock { Text = "This is you", FontSize = 10.5, Foreground = MutedBrush });
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { avatar, titleCol },
        });

        stack.Children.Add(BuildProgression(d));

        if (!string.IsNullOrWhiteSpace(d.Bio))
        {
            stack.Children.Add(new TextBlock
            {
                Text = d.Bio,
                FontSize = 11.5,
                Foreground = TextBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (d.RoulettePlayed > 0)
        {
            int rate = (int)Math.Round(100.0 * d.RouletteWins / d.RoulettePlayed);
            stack.Children.Add(new TextBlock
            {
                Text = $"Beat Roulette: {d.RouletteWins} wins of {d.RoulettePlayed} played ({rate}%)",
                FontSize = 11,
                Foreground = MutedBrush,
            });
        }

        if (d.Socials.Count > 0)
        {
            var socials = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var (platform, url) in d.Socials)
            {
                var link = new Button
                {
                    Content = string.IsNullOrWhiteSpace(platform) ? url : platform,
                    FontSize = 11,
                    Padding = new Thickness(8, 3),
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                ToolTip.SetTip(link, url);
                var target = url;
                link.Click += (_, _) => OpenUrl(target);
                socials.Children.Add(link);
            }
            stack.Children.Add(socials);
        }

        return new Border
        {
            Background = CardBg,
            BorderBrush = CardEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Child = stack,
        };
    }

    private static Control BuildProgression(ProfileCardData d)
    {
        IBrush tint;
        try { tint = new SolidColorBrush(Color.Parse(d.ColorHex)); }
        catch { tint = new SolidColorBrush(Color.Parse("#7289DA")); }

        string rank = string.IsNullOrWhiteSpace(d.Rank) ? "Unranked" : d.Rank;
        if (!string.IsNullOrWhiteSpace(d.Rank) && d.RankDivision > 0) rank += " " + d.RankDivision;
        var rankLine = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        rankLine.Children.Add(new TextBlock { Text = rank, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = NameBrush });
        var elo = new TextBlock { Text = $"{d.Elo} elo", FontSize = 11, Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(elo, 1);
        rankLine.Children.Add(elo);

        long span = Math.Max(1, d.LevelXpCeil - d.LevelXpFloor);
        double frac = Math.Clamp((d.Xp - d.LevelXpFloor) / (double)span, 0, 1);
        var fill = new Border { Background = tint, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
        var track = new Border { Height = 6, Background = TrackBrush, CornerRadius = new CornerRadius(3), Child = fill };
        // The fill follows the track's width, so the bar is right at any card width.
        track.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * frac;

        var levelLine = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        levelLine.Children.Add(new TextBlock { Text = $"Level {d.Level}", FontSize = 11, Foreground = TextBrush });
        var xp = new TextBlock
        {
            Text = $"{Math.Max(0, d.Xp - d.LevelXpFloor)} / {span} XP",
            FontSize = 10.5,
            Foreground = MutedBrush,
        };
        Grid.SetColumn(xp, 1);
        levelLine.Children.Add(xp);

        return new StackPanel { Spacing = 5, Children = { rankLine, levelLine, track } };
    }

    private static void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { UiLog.Add("[profile card] open link failed: " + ex.Message); }
    }
}
