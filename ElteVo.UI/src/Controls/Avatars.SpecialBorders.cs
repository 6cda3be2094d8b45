/*
 * Builds decorative overlays for an avatar, with one method per design. Each method takes the
 * avatar's Grid and its pixel size, creates shapes that ignore hit testing, places them by
 * fractions of that size and adds them to the grid. Most designs pass keyframes to the class's
 * RunForever or AnimFor helpers so they loop. The banana design instead uses a Stopwatch and a
 * DispatcherTimer, which start and stop as the grid is attached to and detached from the visual
 * tree. Children are added in paint order, so a later child draws over an earlier one.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Brushes = Avalonia.Media.Brushes;
using Path = Avalonia.Controls.Shapes.Path;
using Point = Avalonia.Point;

namespace ElteVo.UI.Controls;

/// <summary>
/// Special avatar borders, translated from the webapp's SVG/CSS designs to Avalonia.
/// </summary>
public static partial class Avatars
{
    /// <summary>
    /// Draws three roses over three leaves near the top-left corner. They sit inside one size×size
    /// harness, so the whole cluster can be scaled as a unit.
    /// </summary>
    static void AddRoses(Grid grid, double size)
    {
        // Builds one rose s wide: a ring of five large petals, three smaller petals and a dark
        // centre. With s=100 the outer petal is 52 across and petal 0 gets margin (44,24), so its
        // centre is at (70,50), which is 20 from the rose centre (50,50).
        static Control MakeRose(double s)
        {
            var rose = new Grid { Width = s, Height = s, IsHitTestVisible = false };
            var red = Color.FromRgb(142, 26, 46);
            var dark = Color.FromRgb(94, 14, 30);
            for (int i = 0; i < 5; i++)
            {
                // Spaces the five outer petals 72° apart around the centre.
                double a = i * Math.PI * 2 / 5;
                rose.Children.Add(new Ellipse
                {
                    Width = s * 0.52, Height = s * 0.52, Fill = new SolidColorBrush(red),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(s * 0.24 + Math.Cos(a) * s * 0.20, s * 0.24 + Math.Sin(a) * s * 0.20, 0, 0),
                });
            }
            // The inner petals are 0.34s across with a 0.33s base margin, so their centres also
            // lie on the rose centre, at radius 0.09s. The +0.5 rad offset turns them away from
            // the outer petal at angle zero.
            for (int i = 0; i < 3; i++)
            {
                double a = i * Math.PI * 2 / 3 + 0.5;
                rose.Children.Add(new Ellipse
                {
                    Width = s * 0.34, Height = s * 0.34, Fill = new SolidColorBrush(dark),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(s * 0.33 + Math.Cos(a) * s * 0.09, s * 0.33 + Math.Sin(a) * s * 0.09, 0, 0),
                });
            }
            // The centre disc is placed by alignment rather than by margin, and it is added last
            // so it covers the petals.
            rose.Children.Add(new Ellipse
            {
                Width = s * 0.18, Height = s * 0.18, Fill = new SolidColorBrush(Color.FromRgb(53, 6, 16)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            return rose;
        }

        // Draws a leaf as an ellipse s wide and 0.45s tall, rotated by angle degrees about its own
        // centre.
        static Control MakeLeaf(double s, double angle)
        {
            var leaf = new Ellipse
            {
                Width = s, Height = s * 0.45, Fill = new SolidColorBrush(Color.FromRgb(20, 58, 34)),
                IsHitTestVisible = false,
                RenderTransformOrigin = RelativePoint.Center,
                RenderTransform = new RotateTransform(angle),
            };
            return leaf;
        }

        // ClipToBounds is false so the rose at y = -0.02 can reach above the top edge.
        var harness = new Grid { Width = size, Height = size, IsHitTestVisible = false, ClipToBounds = false };

        (double x, double y, double s)[] roseSpots =
        [
            (0.02, 0.30, 0.30), (0.10, 0.10, 0.36), (0.32, -0.02, 0.28),
        ];
        (double x, double y, double s, double a)[] leafSpots =
        [
            (0.00, 0.16, 0.20, -40), (0.24, 0.02, 0.18, 25), (0.44, 0.00, 0.16, 60),
        ];
        // Leaves are added before the roses so the roses paint over them.
        foreach (var (x, y, s, a) in leafSpots)
        {
            var leaf = MakeLeaf(size * s, a);
            leaf.HorizontalAlignment = HorizontalAlignment.Left;
            leaf.VerticalAlignment = VerticalAlignment.Top;
            // With left/top alignment the margin is the position. For size 200, the leaf (0.24,
            // 0.02, 0.18, 25) is 36 wide and sits at (48, 4), rotated 25°.
            leaf.Margin = new Thickness(size * x, size * y, 0, 0);
            harness.Children.Add(leaf);
        }
        foreach (var (x, y, s) in roseSpots)
        {
            var rose = MakeRose(size * s);
            rose.HorizontalAlignment = HorizontalAlignment.Left;
            rose.VerticalAlignment = VerticalAlignment.Top;
            rose.Margin = new Thickness(size * x, size * y, 0, 0);
            harness.Children.Add(rose);
        }

        // Scaling about 20%,20% keeps the corner cluster roughly in place while it grows and
        // shrinks between 0.985 and 1.015.
        harness.RenderTransformOrigin = new RelativePoint(0.2, 0.2, RelativeUnit.Relative);
        grid.Children.Add(harness);

        // The whole cluster gently breathes.
        RunForever(harness, TimeSpan.FromMilliseconds(3200), new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.Zero,
            Frame(0.0, new Setter(Visual.RenderTransformProperty, Ops($"scale(0.985)"))),
            Frame(1.0, new Setter(Visual.RenderTransformProperty, Ops($"scale(1.015)"))));
    }

    /// <summary>
    /// Adds two translucent teardrops at the lower right, each with a white aura. Both slide right
    /// and fade in and out on a shared cycle.
    /// </summary>
    static void AddSweatDrops(Grid grid, double size)
    {
        // Two drops gliding out along the cheek (1.5s glide, 110ms shrink,
        // 700ms head-start on the second drop). An aura catches the drop for a
        // brief moment as it emerges.
        void AddDrop(double topFrac, double delayMs, double scale)
        {
            // The drop box is 0.18·size·scale wide and 0.32·size·scale tall. For size 100 and
            // scale 0.72 that gives 12.96 × 23.04.
            double w = 0.09 * 2 * size * scale, h = 0.16 * 2 * size * scale;
            // Each drop glides exactly its own width.
            double from = 0, to = w;
            var teardrop = new Path() { Data = Geometry.Parse("M3,0 C3,.55 99,.55 99,0 C98,6 95,10 92,13 C87,17 79,19 74,25 C68,33 68,46 73,58 C78,69 88,75 97,81 C100,83.5 97.5,88 94.5,86 C83,79 76,68 74,57 C68,32 58,14 38,5 C33,3 28,1 18,0 Z") };
            teardrop.Width = w; teardrop.Height = h;
            // The vertical gradient fades from alpha 76 at the top to fully transparent at the
            // bottom.
            teardrop.Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
                GradientStops = [
                    new GradientStop(Color.FromArgb(76, 210, 234, 255), 0),
                    new GradientStop(Color.FromArgb(43, 182, 214, 245), 0.48),
                    new GradientStop(Color.FromArgb(0, 160, 196, 236), 1),
                ],
            };
            teardrop.IsHitTestVisible = false;
            teardrop.HorizontalAlignment = HorizontalAlignment.Left;
            teardrop.VerticalAlignment = VerticalAlignment.Top;
            // Both drops share the left edge 0.56·size and differ only by topFrac.
            teardrop.Margin = new Thickness(size * 0.56, size * topFrac, 0, 0);
            teardrop.Opacity = 0;
            grid.Children.Add(teardrop);

            var aura = new Ellipse
            {
                Width = w, Height = w * 0.6,
                Fill = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(size * 0.56 + w * 0.38, size * topFrac + h * 0.18, 0, 0),
                Opacity = 0,
            };
            grid.Children.Add(aura);

            // The cycle is 1.61s. The keyframe cues divide seconds by 1.61 to get a fraction of
            // the cycle, so 0.25s becomes about 0.155 and 1.50s about 0.932.
            TimeSpan period = TimeSpan.FromSeconds(1.5) + TimeSpan.FromMilliseconds(110);
            TimeSpan d = TimeSpan.FromMilliseconds(delayMs);
            var glideDef = AnimFor(teardrop, grid, period, delay: d);
            // Backward fill holds the first keyframe during the delay, keeping the second drop
            // hidden at its start offset for its 700ms head start.
            glideDef.FillMode = FillMode.Backward;
            glideDef.Children.Add(Frame(0.00, new Setter(Visual.RenderTransformProperty, Ops($"translateX({from}px)")), new Setter(Visual.OpacityProperty, 0.0)));
            glideDef.Children.Add(Frame(0.25 / 1.61, new Setter(Visual.OpacityProperty, 0.95))); // fade in by 250ms
            glideDef.Children.Add(Frame(1.50 / 1.61, new Setter(Visual.OpacityProperty, 0.95)));
            glideDef.Children.Add(Frame(1.00, new Setter(Visual.RenderTransformProperty, Ops($"translateX({to}px)")), new Setter(Visual.OpacityProperty, 0.0)));
            // The local values match the first keyframe, so nothing flashes before the animation
            // applies.
            teardrop.RenderTransform = new TranslateTransform(from, 0);
            teardrop.Opacity = 0;

            var auraDef = AnimFor(aura, grid, period, delay: d);
            auraDef.FillMode = FillMode.Backward;
            // Aura fades in by 30%, holds till 50% and is gone by 75% of the cycle.
            auraDef.Children.Add(Frame(0.00, new Setter(Visual.OpacityProperty, 0.0), new Setter(Visual.RenderTransformProperty, Ops($"scale(0.2, 0.12)"))));
            auraDef.Children.Add(Frame(0.30, new Setter(Visual.OpacityProperty, 0.45), new Setter(Visual.RenderTransformProperty, Ops($"scale(0.31, 0.19)"))));
            auraDef.Children.Add(Frame(0.50, new Setter(Visual.OpacityProperty, 0.45), new Setter(Visual.RenderTransformProperty, Ops($"scale(0.35, 0.21)"))));
            auraDef.Children.Add(Frame(0.75, new Setter(Visual.OpacityProperty, 0.00), new Setter(Visual.RenderTransformProperty, Ops($"scale(0.2, 0.12)"))));
            auraDef.Children.Add(Frame(1.00, new Setter(Visual.OpacityProperty, 0.0)));
            aura.Opacity = 0;
        }
        // The second drop sits lower, is 72% of the first drop's size and starts 700ms later.
        AddDrop(0.74, 0, 1.0);
        AddDrop(0.88, 700, 0.72);
    }

    /// <summary>
    /// Sends four streaks left to right across the avatar, each on its own period, so they drift
    /// out of phase.
    /// </summary>
    static void AddWindSwooshes(Grid grid, double size)
    {
        // Gusts of wind sweeping across the face, clipped to the avatar circle.
        static Control MakeStreak(double len, double thickness, byte alpha, bool curl)
        {
            // Strip height is 30% of the streak length.
            double w = len * 0.3;
            // Builds an open stroke, not a fill. It runs from the left edge at 62% of the strip
            // height to 94% of the length. With len 100 the strip is 30 tall, the stroke starts at
            // (0, 18.6) and ends at (94, 12). A curl hooks back to (78, 1.2), and its control
            // point overshoots above the strip.
            var g = new StreamGeometry();
            using (var gc = g.Open())
            {
                gc.BeginFigure(new Point(0, w * 0.62), false);
                gc.CubicBezierTo(new Point(len * 0.34, w * 0.06), new Point(len * 0.62, w * 0.98), new Point(len * 0.94, w * 0.40));
                if (curl) gc.CubicBezierTo(new Point(len * 1.06, w * 0.16), new Point(len * 0.94, w * -0.16), new Point(len * 0.78, w * 0.04));
                gc.EndFigure(false);
            }
            var path = new Path { Data = g };
            path.Stroke = new SolidColorBrush(Color.FromArgb(alpha, 232, 243, 255));
            path.StrokeThickness = thickness;
            path.StrokeLineCap = PenLineCap.Round;
            path.StrokeJoin = PenLineJoin.Round;
            path.IsHitTestVisible = false;
            path.HorizontalAlignment = HorizontalAlignment.Left;
            path.VerticalAlignment = VerticalAlignment.Top;
            return path;
        }
        // The travel runs from -0.85·size to 1.85·size. The longest streak (0.62·size, reaching
        // about 0.66·size with its curl) therefore starts fully left of the box and ends fully
        // past its right edge.
        double from = -size * 0.85, to = size * 1.85;

        // The clip keeps the gusts inside the avatar; the streaks themselves
        // ride inside the clipped box.
        var clip = new Border { Width = size, Height = size, IsHitTestVisible = false, Background = Brushes.Transparent,
            Clip = new Avalonia.Media.EllipseGeometry(new global::Avalonia.Rect(0, 0, size, size)) };
        // The streaks live in this inner grid, and the border's elliptical clip hides any part
        // outside the avatar circle.
        var inner = new Grid { Width = size, Height = size, IsHitTestVisible = false };
        void Gust(double lenFrac, double topFrac, byte alpha, double periodS, double delayS, bool curl)
        {
            // Stroke thickness is 2.8% of size with a 1.3px floor. For size 40, 1.12 is raised to
            // 1.3; for size 100 it is 2.8.
            var p = MakeStreak(size * lenFrac, Math.Max(1.3, size * 0.028), alpha, curl);
            p.Margin = new Thickness(0, size * topFrac, 0, 0);
            p.Opacity = 0;
            inner.Children.Add(p);
            RunForever(p, clip, TimeSpan.FromSeconds(periodS), null, PlaybackDirection.Normal, TimeSpan.FromSeconds(delayS),
                Frame(0.00, new Setter(Visual.RenderTransformProperty, Ops($"translateX({from}px)")), new Setter(Visual.OpacityProperty, 0.0)),
                Frame(0.18, new Setter(Visual.OpacityProperty, 1.0)),
                Frame(0.80, new Setter(Visual.OpacityProperty, 1.0)),
                Frame(1.00, new Setter(Visual.RenderTransformProperty, Ops($"translateX({to}px)")), new Setter(Visual.OpacityProperty, 0.0)));
        }
        // Both the clip and the inner grid are attached before any gust is added.
        clip.Child = inner;
        grid.Children.Add(clip);
        // The periods are 2.1, 2.8, 1.7 and 3.2s, with staggered delays, so the gusts rarely line
        // up.
        Gust(0.62, 0.16, 210, 2.1, 0.0, true);
        Gust(0.44, 0.40, 160, 2.8, 0.7, false);
        Gust(0.52, 0.62, 180, 1.7, 1.3, true);
        Gust(0.34, 0.80, 120, 3.2, 0.35, false);
    }

    /// <summary>
    /// Adds a glowing crescent moon at the top right and five twinkling stars around the avatar.
    /// </summary>
    static void AddStarryNight(Grid grid, double size)
    {
        // A crescent moon with a soft halo, gently pulsing beside the robot.
        {
            // The moon box is 0.3·size square.
            double m = size * 0.3;
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                // Both curves join the tips (0.62m, 0.02m) and (0.62m, 0.98m). The outer curve
                // bulges toward 0.05m and the inner one toward 0.30m, and the filled area between
                // them is the crescent.
                gc.BeginFigure(new Point(m * 0.62, m * 0.02), true);
                gc.CubicBezierTo(new Point(m * 0.05, m * 0.18), new Point(m * 0.05, m * 0.82), new Point(m * 0.62, m * 0.98));
                gc.CubicBezierTo(new Point(m * 0.30, m * 0.78), new Point(m * 0.30, m * 0.22), new Point(m * 0.62, m * 0.02));
                gc.EndFigure(true);
            }
            var moon = new Path { Data = geo };
            moon.Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(255, 246, 216), 0),
                    new GradientStop(Color.FromRgb(216, 226, 255), 1),
                },
            };
            moon.Width = m; moon.Height = m;
            moon.IsHitTestVisible = false;
            moon.HorizontalAlignment = HorizontalAlignment.Right;
            moon.VerticalAlignment = VerticalAlignment.Top;
            // Lifts the moon 4% of size above the top edge and sets it 2% in from the right, then
            // tilts it 24° about its centre.
            moon.Margin = new Thickness(0, -size * 0.04, size * 0.02, 0);
            moon.RenderTransformOrigin = RelativePoint.Center;
            moon.RenderTransform = new RotateTransform(24);
            moon.Effect = new DropShadowEffect { Color = Color.FromRgb(191, 212, 255), BlurRadius = size * 0.10, OffsetX = 0, OffsetY = 0, Opacity = 0.7 };
            grid.Children.Add(moon);
            // Pulses the moon's opacity between 0.85 and 1.0, eased, reversing every 2.8s.
            RunForever(moon, TimeSpan.FromMilliseconds(2800), new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.Zero,
                Frame(0.0, new Setter(Visual.OpacityProperty, 0.85)),
                Frame(1.0, new Setter(Visual.OpacityProperty, 1.0)));
        }
        // Pinprick stars twinkling on a staggered 900ms cycle.
        (double x, double y)[] stars = [(0.10, 0.14), (0.30, -0.02), (0.02, 0.52), (0.86, 0.62), (0.64, 0.92)];
        // Each star's start delay is 380ms later than the previous one, which staggers them across
        // the 900ms cycle.
        int[] offsets = [0, 380, 760, 1140, 1520];
        for (int i = 0; i < stars.Length; i++)
        {
            // Stars at even indexes are 0.10·size across; stars at odd indexes are 0.07·size.
            double s = size * (i % 2 == 0 ? 0.10 : 0.07);
            var star = MakeStar(s, new SolidColorBrush(Color.FromRgb(234, 242, 255)));
            star.HorizontalAlignment = HorizontalAlignment.Left;
            star.VerticalAlignment = VerticalAlignment.Top;
            // Subtracting s/2 centres each star on its point. For size 100, star 1 at (0.30,
            // -0.02) with s = 7 gets margin (26.5, -5.5).
            star.Margin = new Thickness(stars[i].x * size - s / 2, stars[i].y * size - s / 2, 0, 0);
            star.Opacity = 0;
            star.Effect = new DropShadowEffect { Color = Color.FromRgb(191, 212, 255), BlurRadius = s * 0.9, OffsetX = 0, OffsetY = 0, Opacity = 0.9 };
            grid.Children.Add(star);
            // Fades each star between 0.05 and 1.0 opacity and back.
            RunForever(star, TimeSpan.FromMilliseconds(900), new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.FromMilliseconds(offsets[i]),
                Frame(0.0, new Setter(Visual.OpacityProperty, 0.05)),
                Frame(1.0, new Setter(Visual.OpacityProperty, 1.0)));
        }
    }

    /// <summary>
    /// Draws a 10×10 pixel-art banana at the bottom right and animates it from a timer instead of
    /// keyframes.
    /// </summary>
    static void AddPixelBanana(Grid grid, double size)
    {
        // Each character in the sprite is one cell, and the letters select colours in the switch
        // below.
        string[] sprite =
        {
            "....DB....", "....DYB...", ".....DYD..", "......DYD.",
            "......DYYD", "......DYYD", ".....DYYD.", "..DDDYYD..",
            ".BYYYYD...", "..DDDD....",
        };
        // The sprite spans 0.4·size, and each cell is a tenth of that.
        double s = size * 0.4, px = s / 10;
        var canvas = new Canvas { Width = s, Height = s, IsHitTestVisible = false };
        for (int r = 0; r < sprite.Length; r++)
        for (int c = 0; c < sprite[r].Length; c++)
        {
            Color color = sprite[r][c] switch
            {
                'Y' => Color.FromRgb(255, 225, 53),
                'H' => Color.FromRgb(255, 242, 158),
                'D' => Color.FromRgb(122, 90, 16),
                'B' => Color.FromRgb(107, 68, 28),
                _ => default,
            };
            // Cells marked '.' get no rectangle.
            if (sprite[r][c] == '.') continue;
            // Each block is 0.5px larger than the cell pitch, so it overlaps its right and bottom
            // neighbours.
            var block = new Rectangle { Width = px + 0.5, Height = px + 0.5, Fill = new SolidColorBrush(color) };
            Canvas.SetLeft(block, c * px);
            Canvas.SetTop(block, r * px);
            canvas.Children.Add(block);
        }
        // Scaling goes on the canvas and rotation on the holder, so the two transforms combine
        // without replacing each other.
        var spin = new ScaleTransform(1, 1);
        canvas.RenderTransform = spin;
        canvas.RenderTransformOrigin = RelativePoint.Center;
        // One 6.5s double-tick tap cycle, driven per frame from the wall clock.
        // The wrapper nudges the sprite into the bottom-right corner.
        var holder = new Grid
        {
            Width = s, Height = s, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -s * 0.18, -s * 0.14),
            RenderTransformOrigin = RelativePoint.Center,
        };
        holder.Children.Add(canvas);
        grid.Children.Add(holder);
        // The Stopwatch supplies cycle time. The timer only samples it, about 30 times a second.
        var sw = new System.Diagnostics.Stopwatch();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += (_, _) =>
        {
            // Gives the position in the 6.5s cycle, in seconds. An elapsed time of 13,550ms
            // becomes t = 0.55.
            double t = (sw.Elapsed.TotalMilliseconds % 6500) / 1000; // seconds
            double sx, sy, rot;
            // The cycle has four phases. The first tick runs until 0.49s and the second until
            // 0.95s, with stepped horizontal scales in each. A squash with a ±4° wobble runs until
            // 0.995s, and the banana then rests until 6.5s. At t = 0.55, p ≈ 0.13, which selects
            // sx = 0.78. In the third phase, p = 0.8 gives sx = sy ≈ 0.866 and no rotation.
            if (t < 0.49) { double p = t / 0.49; sx = p < 0.09 ? 1.32 : p < 0.20 ? 0.78 : p < 0.30 ? 1.24 : p < 0.96 ? 1 : p < 0.98 ? 1.32 : 1; sy = 1; rot = 0; }
            else if (t < 0.95) { double p = (t - 0.49) / 0.46; sx = p < 0.09 ? 1.32 : p < 0.20 ? 0.78 : p < 0.30 ? 1.24 : p < 0.76 ? 1 : p < 0.85 ? 1.32 : 1; sy = 1; rot = 0; }
            else if (t < 0.995) { double p = (t - 0.95) / 0.045; sx = p < 0.22 ? 1.30 : p < 0.67 ? 0.66 : (1 - (p - 0.67) / 0.33 * 0.34); sy = p < 0.22 ? 1.30 : p < 0.67 ? 0.66 : (1 - (p - 0.67) / 0.33 * 0.34); rot = p < 0.40 ? 4 : p < 0.80 ? -4 : 0; }
            else { sx = 1; sy = 1; rot = 0; }
            // Each tick replaces the holder's rotation with a new transform.
            spin.ScaleX = sx; spin.ScaleY = sy; holder.RenderTransform = new RotateTransform(rot);
        };
        // The IsEnabled guard stops repeated attaches from restarting the timer. Stopwatch.Start
        // resumes without resetting, so after a detach the cycle continues where it paused.
        void Ensure() { if (timer.IsEnabled) return; sw.Start(); timer.Start(); }
        // Stops both the clock and the timer and puts the sprite back to rest, unscaled and
        // unrotated.
        void Idle() { sw.Stop(); timer.Stop(); spin.ScaleX = spin.ScaleY = 1; holder.RenderTransform = null; }
        grid.AttachedToVisualTree += (_, _) => Ensure();
        grid.DetachedFromVisualTree += (_, _) => Idle();
        // If the grid is already in a visual tree, no attach event will follow, so the timer
        // starts at once.
        if (grid.IsLoaded || TopLevel.GetTopLevel(grid) != null) Ensure();
    }
}
