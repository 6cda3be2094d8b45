/*
 * Builds the end-of-round podium for this games tab and plays its entrance animation.
 * ComputeRanking orders the players by beat score. That ranking fills the second, first and third
 * columns and is also what SubmitRoundResultIfHost sends over SignalR as JSON, once per round. The
 * animation runs only on the first build, as tracked by _rrPodiumEntered. It is sequenced with
 * DispatcherTimer helpers: RrAfter runs one delayed action, and RrTween reports progress from 0 to
 * 1 every 16 ms to the easing-based steps for pedestal, avatar, crown and confetti.
 * OnRoundProgression separately merges server progression results into _rrProgression on the UI
 * thread.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElteVo.Services;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Controls;
using ElteVo.UI.Helpers;
using ElteVo.UI.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace ElteVo.UI.Views.Tabs;

public partial class GamesView
{
    private void BuildAnimatedPodium(Grid host)
    {
        var ranking = ComputeRanking();
        if (ranking.Count == 0)
        {
            host.Children.Add(RrMuted("No votes were cast."));
            return;
        }
        string? winner = ranking.Count > 0 ? ranking[0].Name : null;
        string? second = ranking.Count > 1 ? ranking[1].Name : null;
        string? third = ranking.Count > 2 ? ranking[2].Name : null;

        // Captured before _rrPodiumEntered is set below, so later rebuilds of the podium show the
        // final layout without replaying the entrance.
        bool first = !_rrPodiumEntered;

        host.Children.Clear();
        var podium = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        podium.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto");

        // Columns are laid out in visual order second, winner, third, with pedestal heights 100,
        // 134 and 74, so the winner stands tallest in the middle.
        var cell2 = BuildPodiumCell(second, 2, 100);
        var cell1 = BuildPodiumCell(winner, 1, 134);
        var cell3 = BuildPodiumCell(third, 3, 74);
        Grid.SetColumn(cell2.Root, 0);
        Grid.SetColumn(cell1.Root, 1);
        Grid.SetColumn(cell3.Root, 2);
        podium.Children.Add(cell2.Root);
        podium.Children.Add(cell1.Root);
        podium.Children.Add(cell3.Root);

        // The stored list is in rank order (winner, second, third), not in the visual column order
        // used above.
        _rrPodiumCells.Clear();
        _rrPodiumCells.AddRange(new[] { cell1, cell2, cell3 });

        // Called on every build; its own flag keeps the submission to one per round.
        SubmitRoundResultIfHost();

        // The effects canvas shares the grid cell with the podium and overlays it; with hit
        // testing off, clicks still reach the avatars underneath.
        var fx = new Canvas { IsHitTestVisible = false, ClipToBounds = false };
        var stack = new Grid();
        stack.Children.Add(podium);
        stack.Children.Add(fx);
        host.Children.Add(stack);

        _rrPodiumEntered = true;
        if (!first) return;

        // Puts each filled cell into the start pose that RrPlopTop and RrGrowPedestal animate
        // from: flat pedestal, transparent content, scale 0.7 and 14 px lower. Empty cells stay
        // fully drawn.
        foreach (var c in new[] { cell1, cell2, cell3 })
            if (!c.Empty)
            {
                if (c.PedScale != null) c.PedScale.ScaleY = 0;
                c.AnimTarget.Opacity = 0;
                c.Scale.ScaleX = c.Scale.ScaleY = 0.7;
                c.Rise.Y = 14;
            }

        foreach (var c in new[] { cell1, cell2, cell3 })
            if (c.Crown != null)
                c.Crown.Opacity = 0;

        // Stagger: second place starts at 350 ms, the winner at 1250 ms and third at 2450 ms. Each
        // pedestal grows for 430 ms before its top pops in. The winner's confetti fires about 1250
        // + 430 + 620 = 2300 ms after the build.
        RrAfter(350, () => RrGrowPedestal(cell2, () => RrPlopTop(cell2)));
        RrAfter(1250, () => RrGrowPedestal(cell1, () =>
        {
            RrPlopTop(cell1);
            RrTossCrown(cell1);
            RrAfter(620, () => RrCannonConfetti(fx));
        }));
        RrAfter(2450, () => RrGrowPedestal(cell3, () => RrPlopTop(cell3)));
    }

    /// <summary>
    /// Only the host sends results, and only with a lobby id and at least two ranked players. The
    /// flag is set before sending, so a failed send is not retried for this round.
    /// </summary>
    private void SubmitRoundResultIfHost()
    {
        if (_rrResultSubmitted) return;
        if (string.IsNullOrEmpty(_rrLobbyId) || !_rrIsHost) return;
        var ranking = ComputeRanking();
        if (ranking.Count < 2) return;
        _rrResultSubmitted = true;
        var standings = new List<object>();
        // Rank is the 1-based position in the sorted list, so tied scores still get distinct ranks
        // in player order. For example, beats 3, 3, 1 give ranks 1, 2, 3.
        for (int i = 0; i < ranking.Count; i++)
            standings.Add(new { username = ranking[i].Name, beats = ranking[i].Beats, rank = i + 1 });
        string json;
        // If serialization throws, an empty JSON array is sent instead.
        try { json = JsonSerializer.Serialize(standings); } catch { json = "[]"; }
        // Fire-and-forget: the returned task is discarded, so errors from the send are not
        // observed here.
        _ = SignalRService.Instance.SubmitRoundResultAsync(_rrLobbyId, _rrRoundId, json);
    }

    /// <summary>
    /// Null info or null Results is ignored. Entries are merged on the UI thread keyed by username,
    /// so a repeated username keeps its last entry and empty usernames are skipped.
    /// </summary>
    private void OnRoundProgression(ElteVo.Services.SignalRService.RoundProgressionInfo info)
    {
        if (info?.Results == null) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var e in info.Results)
                if (!string.IsNullOrEmpty(e.Username))
                    _rrProgression[e.Username] = e;
        });
    }
    private RrPodiumCell BuildPodiumCell(string? name, int rank, double pedestalHeight)
    {
        var tier = RrTier(rank);
        // A cell is empty when no player holds that rank. It then gets a dash placeholder and a
        // grey pedestal, and no avatar or crown.
        var cell = new RrPodiumCell { Rank = rank, Empty = string.IsNullOrEmpty(name) };

        var col = new StackPanel { Width = 108, Margin = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Bottom };

        // Scale is applied before Rise, around the centre, so the pop-in shrinks toward the middle
        // rather than a corner.
        var anim = new StackPanel();
        cell.Scale = new ScaleTransform(1, 1);
        cell.Rise = new TranslateTransform(0, 0);
        var tg = new TransformGroup();
        tg.Children.Add(cell.Scale);
        tg.Children.Add(cell.Rise);
        anim.RenderTransform = tg;
        anim.RenderTransformOrigin = RelativePoint.Center;
        cell.AnimTarget = anim;

        Border pedestal;
        if (!cell.Empty)
        {
            var (display, hex, pfp) = Avatars.Resolve(name!, null);
            // Winner avatars are 58 px and the others 46 px. The host is 24 px taller to leave
            // room for the crown above the avatar.
            var bigSize = rank == 1 ? 58 : 46;
            var avatarHost = new Grid
            {
                Width = bigSize, Height = bigSize + 24, ClipToBounds = false,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var avatar = Avatars.BuildWithCosmetics(display, hex, pfp, IsMe(name) ? null : name, bigSize);
            avatar.HorizontalAlignment = HorizontalAlignment.Center;
            avatar.VerticalAlignment = VerticalAlignment.Bottom;
            avatarHost.Children.Add(avatar);

            // Profile cards are attached only to other players' avatars.
            if (!IsMe(name))
                ElteVo.UI.Controls.ProfileCard.AttachUser(avatarHost, () => (name!, display, hex, false));

            // The crown's pose group already holds the lean offset and rotation. The toss
            // animation's scale, spin and rise transforms are appended after them. Non-winners get
            // a crown 4 px smaller.
            var crown = BuildHostCrown(bigSize, tier.Glow, 0, rank == 1 ? 0 : 4,
                longSkirt: true, nudge: 0, out var pose);
            // Shifts the crown down by the 24 px of spare height so it sits on the avatar's top.
            // ZIndex -1 then draws it behind the avatar.
            crown.Margin = new Thickness(crown.Margin.Left, crown.Margin.Top + 24, crown.Margin.Right, crown.Margin.Bottom);
            crown.ZIndex = -1;
            cell.CrownRise = new TranslateTransform(0, 0);
            cell.CrownSpin = new RotateTransform(0);
            cell.CrownScale = new ScaleTransform(1, 1);
            pose.Children.Add(cell.CrownScale);
            pose.Children.Add(cell.CrownSpin);
            pose.Children.Add(cell.CrownRise);
            avatarHost.Children.Add(crown);
            cell.AvatarHost = avatarHost;
            cell.Crown = crown;

            anim.Children.Add(avatarHost);

            anim.Children.Add(new TextBlock
            {
                Text = display,
                Foreground = Avatars.ResolveNameBrush(IsMe(name) ? null : name, RrBrush(236, 236, 228)),
                FontWeight = FontWeight.Bold,
                FontSize = 12.5,
                TextAlignment = TextAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 8),
                MaxWidth = 102
            });
            cell.Name = name;
        }
        else
        {
            // The placeholder has the same height as a filled avatar host, so empty columns keep
            // their pedestals aligned with the filled ones.
            anim.Children.Add(new Grid { Height = (rank == 1 ? 58 : 46) + 24 });
            anim.Children.Add(new TextBlock
            {
                Text = "-",
                Foreground = RrBrush(85, 85, 78),
                FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 8)
            });
        }
        col.Children.Add(anim);

        if (cell.Empty)
        {
            pedestal = new Border { Height = pedestalHeight, Background = RrBrush(24, 24, 24), CornerRadius = new CornerRadius(6, 6, 0, 0) };
            pedestal.Child = new TextBlock
            {
                Text = rank.ToString(),
                Foreground = RrBrush(85, 85, 78),
                FontWeight = FontWeight.Bold,
                FontSize = 26,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0)
            };
        }
        else
        {
            // Vertical gradient from the tier's top colour to its bottom colour.
            var grad = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
            };
            grad.GradientStops.Add(new GradientStop(tier.Top, 0));
            grad.GradientStops.Add(new GradientStop(tier.Bot, 1));
            pedestal = new Border { Height = pedestalHeight, Background = grad, CornerRadius = new CornerRadius(6, 6, 0, 0) };
            pedestal.Child = new TextBlock
            {
                Text = rank.ToString(),
                Foreground = new SolidColorBrush(tier.Num, 1),
                FontWeight = FontWeight.Bold,
                FontSize = 26,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0)
            };
        }
        // The origin is at the bottom centre, so animating ScaleY from 0 grows the pedestal upward
        // from its base.
        cell.PedScale = new ScaleTransform(1, 1);
        pedestal.RenderTransform = cell.PedScale;
        pedestal.RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative);
        col.Children.Add(pedestal);

        cell.Root = col;
        return cell;
    }

    /// <summary>
    /// Draws a crown path in a 24-unit-wide canvas and scales it with a Viewbox relative to the
    /// avatar size. The returned pose group lets callers add their own transforms.
    /// </summary>
    private Control BuildHostCrown(double avatarSize, Color? color, int lean, double shrinkPx,
        bool longSkirt, int? nudge, out TransformGroup pose)
    {
        var gold = new SolidColorBrush(color ?? Color.FromRgb(0xFF, 0xC2, 0x3D), 1);

        double H = longSkirt ? 17.5 : 15.0;
        var cv = new Canvas { Width = 24, Height = H };
        cv.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(
                longSkirt
                    ? "M3,15.5 L3,13 L4.5,6 L8.5,10 L12,4 L15.5,10 L19.5,6 L21,13 L21,15.5 Z"
                    : "M3,13 L4.5,6 L8.5,10 L12,4 L15.5,10 L19.5,6 L21,13 Z"),
            Fill = gold,
            Stroke = gold,
            StrokeThickness = 1.6,
            StrokeJoin = Avalonia.Media.PenLineJoin.Round,
            StrokeLineCap = Avalonia.Media.PenLineCap.Round,
        });

        // Size example: a 58 px avatar with no shrink gives s = round(33.64) = 34, w =
        // round(21.25) = 21 and, with a long skirt, slotH = round(34 × 17.5 / 24) = 25. A 46 px
        // avatar shrunk by 4 gives s = 23. The size never drops below 10.
        double s = Math.Max(10, Math.Round(avatarSize * 0.58) - shrinkPx);
        double w = Math.Round(s * (15.0 / 24.0));
        double slotH = longSkirt ? Math.Round(s * (H / 24.0)) : w;
        pose = new TransformGroup();
        // Horizontal offset is 0.16 × avatar size per unit of nudge, or of lean when nudge is
        // null. The rotation is 14 degrees per unit of lean.
        pose.Children.Add(new TranslateTransform(avatarSize * 0.16 * (nudge ?? lean), 0));
        pose.Children.Add(new RotateTransform(14 * lean));
        // The negative top margin lifts the crown by 82% of w over the avatar's top edge. The
        // short skirt sits 2 px lower.
        var box = new Viewbox
        {
            Width = s,
            Height = slotH,
            Child = cv,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, longSkirt ? (-w * 0.82) : (-w * 0.82 + 2), 0, 0),
            RenderTransformOrigin = new RelativePoint(0.5, 1.0, RelativeUnit.Relative),
            RenderTransform = pose,
        };
        return box;
    }

    /// <summary>
    /// Default overload: tier colour falls back to gold, lean is 1 with a short skirt, and the pose
    /// is discarded. For a 32 px avatar this gives a 19 px crown shifted 5.12 px and tilted 14
    /// degrees.
    /// </summary>
    private Control BuildHostCrown(double avatarSize = 32)
    {
        return BuildHostCrown(avatarSize, null, 1, 0, false, null, out _);
    }


    /// <summary>
    /// A non-positive delay runs the action immediately. Otherwise a one-shot timer stops itself on
    /// its first tick. Exceptions from the action are swallowed either way.
    /// </summary>
    private void RrAfter(int ms, Action a)
    {
        if (ms <= 0) { try { a(); } catch { } return; }
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); try { a(); } catch { } };
        t.Start();
    }

    /// <summary>
    /// Progress comes from wall-clock time, not tick count, so a slow tick jumps ahead rather than
    /// stretching the animation. It is clamped so the last frame always receives exactly 1 before
    /// onDone runs.
    /// </summary>
    private static void RrTween(int ms, Action<double> onFrame, Action? onDone = null)
    {
        var sw = Stopwatch.StartNew();
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        t.Tick += (_, _) =>
        {
            double p = Math.Min(1.0, sw.Elapsed.TotalMilliseconds / ms);
            try { onFrame(p); } catch { }
            if (p >= 1.0) { t.Stop(); try { onDone?.Invoke(); } catch { } }
        };
        t.Start();
    }

    /// <summary>
    /// Back-out easing maps 0 to 0 and 1 to 1, overshooting past 1 just before the end. With
    /// amplitude 0.35 at p = 0.8: p = −0.2, so 0.04 × (1.35 × −0.2 + 0.35) + 1 = 1.0032.
    /// </summary>
    private static double BackOut(double p, double amplitude)
    {
        p -= 1;
        return p * p * ((amplitude + 1) * p + amplitude) + 1;
    }
    /// <summary>
    /// CubicOut starts fast and decelerates; QuadIn starts slow and accelerates.
    /// </summary>
    private static double CubicOut(double p) { p -= 1; return p * p * p + 1; }
    private static double QuadIn(double p) { return p * p; }

    private void RrGrowPedestal(RrPodiumCell c, Action then)
    {
        // With no pedestal transform, the follow-up runs immediately instead of waiting 430 ms.
        if (c.PedScale == null) { then(); return; }
        RrTween(430, p =>
        {
            c.PedScale.ScaleY = BackOut(p, 0.35);
        }, then);
    }

    private void RrPlopTop(RrPodiumCell c)
    {
        // Two tweens run together: a 160 ms fade-in and a 340 ms pop. The pop takes scale from 0.7
        // to 1 and the 14 px offset to 0, overshooting slightly on the way.
        RrTween(160, p => { c.AnimTarget.Opacity = p; });
        RrTween(340, p =>
        {
            double e = BackOut(p, 0.9);
            double k = 0.7 + 0.3 * e;
            c.Scale.ScaleX = k;
            c.Scale.ScaleY = k;
            c.Rise.Y = 14.0 * (1 - e);
        });
    }

    /// <summary>
    /// Does nothing unless all crown transforms exist, which is only the case for filled cells. The
    /// crown starts startY pixels below its resting place. For the winner's 82 px host that is 0.55
    /// × 82 = 45.1 px.
    /// </summary>
    private void RrTossCrown(RrPodiumCell c)
    {
        if (c.Crown == null || c.CrownRise == null || c.CrownSpin == null || c.CrownScale == null) return;
        double startY = Math.Max(20, (c.AvatarHost?.Height ?? 70) * 0.55);
        // A quick 120 ms stretch of the crown's height runs alongside the toss.
        RrTween(120, p => c.CrownScale.ScaleY = BackOut(p, 0.8));
        // The crown accelerates upward to its resting place while spinning one full turn. It is
        // fully opaque after the first quarter of the 990 ms.
        RrTween(990, p =>
        {
            double e = QuadIn(p);
            c.CrownRise.Y = startY * (1 - e);
            c.CrownSpin.Angle = 360 * e;
            c.Crown.Opacity = Math.Min(1, p * 4);
        }, () =>
        {
            // After landing, the crown squashes to 0.65 of its height over 160 ms.
            RrTween(160, p => c.CrownScale.ScaleY = 1 - 0.35 * CubicOut(p));
        });
    }

    private void RrCannonConfetti(Canvas fx)
    {
        // Fallback dimensions of 340 × 220 are used when the canvas has not been measured yet,
        // meaning either side is under 60 px.
        var w = fx.Bounds.Width; if (w < 60) w = 340;
        var h = fx.Bounds.Height; if (h < 60) h = 220;
        var rnd = new Random();

        var colors = new[]
        {
            Color.FromRgb(0xFF, 0xCE, 0x54), Color.FromRgb(0xF2, 0x6D, 0x6D),
            Color.FromRgb(0x5B, 0xC8, 0xF2), Color.FromRgb(0x8F, 0xE0, 0x8A),
            Color.FromRgb(0xC8, 0x9B, 0xF0), Color.FromRgb(0xFF, 0xFF, 0xFF),
        };

        // Muzzle in cannon-local coordinates: 74 px along a barrel tilted 12 degrees from
        // vertical, pivoting at (17, 84). That gives about (17 + 15.4, 84 − 72.4) = (32.4, 11.6).
        const double cannonDeg = 12;
        double fromStraightUp = cannonDeg * Math.PI / 180.0;
        const double intoTheCrowd = 74;
        var muzzlePos = new Point(
            17 + intoTheCrowd * Math.Sin(fromStraightUp),
            84 - intoTheCrowd * Math.Cos(fromStraightUp));

        var (leftCannon, leftSlide) = RrMakeCannon(true);
        var (rightCannon, rightSlide) = RrMakeCannon(false);
        Canvas.SetLeft(leftCannon, 2); Canvas.SetTop(leftCannon, h - 56);
        Canvas.SetLeft(rightCannon, w - 48); Canvas.SetTop(rightCannon, h - 56);
        fx.Children.Add(leftCannon);
        fx.Children.Add(rightCannon);

        // Both cannons slide in from 60 px outside their resting spots over 380 ms, with a slight
        // overshoot.
        RrTween(380, p =>
        {
            double off = 60 * (1 - BackOut(p, 0.6));
            leftSlide.X = off;
            rightSlide.X = -off;
        });

        var leftMuzzle = new Point(2 + muzzlePos.X, h - 56 + muzzlePos.Y);
        // Mirrors the left muzzle's x across a 46 px wide cannon placed at w − 48.
        var rightMuzzle = new Point(w - 46 - 2 + (46 - muzzlePos.X), h - 56 + muzzlePos.Y);

        var pieces = new List<RrConfettiPiece>();

        // Fires 420 ms after the cannons start sliding, just after they settle. Each side launches
        // 46 pieces, with direction sign 1 for the left cannon and −1 for the right.
        RrAfter(420, () =>
        {
            for (int n = 0; n < 46; n++)
                RrFire(pieces, fx, leftMuzzle, 1, colors, rnd);
            for (int n = 0; n < 46; n++)
                RrFire(pieces, fx, rightMuzzle, -1, colors, rnd);
        });
    }

    /// <summary>
    /// Ranks only the players who submitted, keeping _rrPlayers order. If nobody submitted, every
    /// player is ranked. Ties on BeatScore keep the _rrPlayers order: with players A, B, C where B
    /// and C submitted and both scored 2, the result is B, then C.
    /// </summary>
    private List<(string Name, int Beats)> ComputeRanking()
    {
        var names = _rrPlayers
            .Where(p => _rrSubmittedPlayers.Contains(p))
            .ToList();
        if (names.Count == 0)
            names = _rrPlayers.ToList();

        var scored = new List<(string Name, int Beats)>();
        foreach (var p in names)
            scored.Add((p, BeatScore(p)));
        return scored.OrderByDescending(x => x.Beats)
                     .ThenBy(x => _rrPlayers.IndexOf(x.Name))
                     .ToList();
    }
}
