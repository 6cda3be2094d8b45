/*
 * Builds decorative avatar layers and adds each one as a child of the given Grid: drifting sprite
 * fields, a rain cloud with falling drops, twitching cat ears and flapping wings. The drift field
 * and the raindrops are placed by a 33 ms DispatcherTimer that reads a Stopwatch, so positions
 * follow elapsed time rather than tick count. Both clocks start and stop with the grid's
 * attachment to the visual tree. The cloud and the wings use endless keyframe animations with
 * alternating playback. The glyph factories return fixed-size, hit-test-invisible shapes that the
 * effects place on a canvas.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElteVo.UI.Controls;

public static partial class Avatars
{
    // ---- color picks ----

    private static Color PickPink() => System.Random.Shared.Next(3) switch
    {
        0 => Color.FromRgb(0xFF, 0x5C, 0x8A),
        1 => Color.FromRgb(0xFF, 0x2D, 0x6B),
        _ => Color.FromRgb(0xFF, 0x8F, 0xB3),
    };

    /// <summary>
    /// Each call draws one of three shades from the shared Random, so sprites built one after
    /// another can differ in colour.
    /// </summary>
    private static Color PickEmber() => System.Random.Shared.Next(3) switch
    {
        0 => Color.FromRgb(0xFF, 0xC2, 0x3D),
        1 => Color.FromRgb(0xFF, 0x7A, 0x1F),
        _ => Color.FromRgb(0xFF, 0x4D, 0x2D),
    };

    // ---- drift field: sprites wandering across a clipped canvas ----

    /// <summary>
    /// Sprites drift along their own lanes across one clipped canvas, entering and leaving
    /// beyond the margin so the clip hides every entry/exit; optionally they sway,
    /// spin, or fade in and out. A timer moves them once per tick.
    /// </summary>
    private static void AddDriftField(Grid grid, double size, int count, int direction,
        double periodMs, bool spin, bool sway, bool fadeInOut,
        Func<double, Control> makeSprite)
    {
        // A transparent Border clipped to an ellipse of the full size acts as a round window, so
        // sprites outside the circle are hidden.
        var clip = new Border
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Clip = new EllipseGeometry(new Rect(0, 0, size, size)),
        };
        var canvas = new Canvas
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
        };
        clip.Child = canvas;
        grid.Children.Add(clip);

        // Sprites travel from -margin to size+margin, so they wrap off-screen. With size 100,
        // margin is 28 and span is 156.
        var margin = size * 0.28;
        var span = size + margin * 2;
        // The seed comes only from count, direction and size, so the same arguments rebuild the
        // same layout. For example, count 6, direction 1 and size 100 give 4398+197+100 = 4695.
        var rng = new Random(count * 733 + direction * 197 + (int)size);
        var sprites = new DriftSprite[count];
        for (var i = 0; i < count; i++)
        {
            // sizeFactor lies in 0.6–1.2, so each sprite's extent is between 0.096 and 0.192 of
            // size.
            var sizeFactor = 0.6 + rng.NextDouble() * 0.6;
            var extent = size * 0.16 * sizeFactor;
            var visual = makeSprite(extent);
            visual.RenderTransformOrigin = RelativePoint.Center;
            // A random starting angle; it stays fixed when spin is off, because only the spin
            // branch rewrites Angle.
            var rot = new RotateTransform(rng.NextDouble() * 360);
            visual.RenderTransform = rot;
            canvas.Children.Add(visual);
            var spinFrom = rng.NextDouble() * 360;
            // Phase puts sprite i at a jittered point in its own slot [i/count, (i+1)/count),
            // which spaces sprites along the path. Lane is the cross position, 0.08–0.92 of size.
            // SpinRange picks the turn direction.
            sprites[i] = new DriftSprite
            {
                Visual = visual,
                Rot = rot,
                Phase = (i + rng.NextDouble()) / count,
                Lane = 0.08 + rng.NextDouble() * 0.84,
                Extent = extent,
                SwayPhase = rng.NextDouble() * Math.PI * 2,
                SpinFrom = spinFrom,
                SpinRange = rng.NextDouble() < 0.5 ? 360 : -360,
            };
        }

        var sw = new Stopwatch();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += (_, _) =>
        {
            var elapsedMs = sw.Elapsed.TotalMilliseconds;
            // One unit of t equals one full crossing, so every sprite crosses once per periodMs.
            var t = elapsedMs / periodMs;
            foreach (var a in sprites)
            {
                // C# % keeps the dividend's sign, so reverse motion gives negatives that the next
                // line wraps. For example, Phase 0.2 with t 0.5 in reverse gives -0.3, which
                // becomes 0.7.
                var pos = (a.Phase + (direction == 1 ? t : -t)) % 1.0;
                if (pos < 0) pos += 1.0;
                var travel = -margin + pos * span;
                // Sway shifts the lane by up to ±0.14 of size, with one sine cycle per period and
                // a per-sprite phase offset.
                var perp = size * (a.Lane + (sway ? Math.Sin(elapsedMs / periodMs * Math.PI * 2 + a.SwayPhase) * 0.14 : 0));
                // Any direction other than 1 mirrors the path, so sprites move right to left.
                var left = direction == 1 ? travel : size - travel;
                // Subtracting half the extent centres the sprite on its computed point.
                Canvas.SetLeft(a.Visual, left - a.Extent / 2);
                Canvas.SetTop(a.Visual, perp - a.Extent / 2);
                if (spin)
                    a.Rot.Angle = a.SpinFrom + a.SpinRange * pos;
                // sin(pos·π) is 0 at both off-screen ends and 1 mid-path, so sprites fade in, then
                // out.
                var fade = fadeInOut ? Math.Sin(pos * Math.PI) : 1;
                a.Visual.Opacity = Math.Max(0, Math.Min(1, fade));
            }
        };
        // The handlers stay subscribed, so the animation pauses and resumes each time the grid
        // leaves and re-enters the tree.
        grid.AttachedToVisualTree += (_, _) => { sw.Start(); timer.Start(); };
        grid.DetachedFromVisualTree += (_, _) => { sw.Stop(); timer.Stop(); };
        // If the grid is already in a tree, the attach event has passed, so the clocks start here.
        if (grid.IsLoaded || TopLevel.GetTopLevel(grid) != null) { sw.Start(); timer.Start(); }
    }

    // ---- glyph factories (all in canvas space) ----

    private static Control MakeHeart(double s, IBrush fill)
    {
        // P scales unit-square coordinates by s, so the heart fills an s×s box.
        Point P(double x, double y) => new(x * s, y * s);
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            // The outline starts at the bottom tip, sweeps up each lobe and meets at the notch at
            // (0.5, 0.28).
            c.BeginFigure(P(0.5, 0.92), true);
            c.CubicBezierTo(P(0.5, 0.85), P(0.06, 0.62), P(0.06, 0.32), true);
            c.CubicBezierTo(P(0.06, 0.12), P(0.3, 0.06), P(0.5, 0.28), true);
            c.CubicBezierTo(P(0.7, 0.06), P(0.94, 0.12), P(0.94, 0.32), true);
            c.CubicBezierTo(P(0.94, 0.62), P(0.5, 0.85), P(0.5, 0.92), true);
            c.EndFigure(true);
        }
        return new Path
        {
            Data = geo,
            Fill = fill,
            Width = s,
            Height = s,
            IsHitTestVisible = false,
        };
    }

    private static Control MakeStar(double s, IBrush fill)
    {
        // Ten vertices alternate between the outer radius s/2 and the inner radius 0.21·s.
        const int n = 5;
        var cx = s / 2;
        var cy = s / 2;
        var outer = s / 2;
        var inner = s * 0.21;
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            for (var i = 0; i < n * 2; i++)
            {
                // The first vertex points straight up (-π/2), and each step adds 36°. For example,
                // i = 1 sits at -54° on the inner radius.
                var angle = -Math.PI / 2 + i * Math.PI / n;
                var r = i % 2 == 0 ? outer : inner;
                var p = new Point(cx + Math.Cos(angle) * r, cy + Math.Sin(angle) * r);
                if (i == 0) c.BeginFigure(p, true);
                else c.LineTo(p, true);
            }
            c.EndFigure(true);
        }
        return new Path
        {
            Data = geo,
            Fill = fill,
            Width = s,
            Height = s,
            IsHitTestVisible = false,
        };
    }

    private static Control MakeBubble(double s)
    {
        // A Grid stacks a faint, outlined body with a small bright highlight pushed toward the
        // upper left.
        var holder = new Grid
        {
            Width = s,
            Height = s,
            IsHitTestVisible = false,
        };
        holder.Children.Add(new Ellipse
        {
            Width = s,
            Height = s,
            Fill = new SolidColorBrush(Color.FromArgb(0x30, 0xBF, 0xEA, 0xFF)),
            Stroke = new SolidColorBrush(Color.FromArgb(0x90, 0xE6, 0xF7, 0xFF)),
            StrokeThickness = 1,
        });
        holder.Children.Add(new Ellipse
        {
            Width = s * 0.24,
            Height = s * 0.24,
            Fill = new SolidColorBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(s * 0.22, s * 0.20, 0, 0),
        });
        return holder;
    }

    private static Control MakeDrop(double s, IBrush fill)
    {
        // The drop is 1.45 times taller than wide, with its point at top centre. For example, s =
        // 10 gives a height of 14.5.
        var h = s * 1.45;
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            c.BeginFigure(new Point(s * 0.5, 0), true);
            c.CubicBezierTo(new Point(s * 0.78, h * 0.42), new Point(s, h * 0.58), new Point(s, h * 0.7), true);
            c.CubicBezierTo(new Point(s, h * 0.9), new Point(s * 0.76, h), new Point(s * 0.5, h), true);
            c.CubicBezierTo(new Point(s * 0.24, h), new Point(0, h * 0.9), new Point(0, h * 0.7), true);
            c.CubicBezierTo(new Point(0, h * 0.58), new Point(s * 0.22, h * 0.42), new Point(s * 0.5, 0), true);
            c.EndFigure(true);
        }
        return new Path
        {
            Data = geo,
            Fill = fill,
            Width = s,
            Height = h,
            IsHitTestVisible = false,
        };
    }

    // ---- rain cloud: gliding cloud, falling drops ----

    private static void AddRainCloudEffect(Grid grid, double size)
    {
        var clip = new Border
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Clip = new EllipseGeometry(new Rect(0, 0, size, size)),
        };
        var canvas = new Canvas
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
        };
        clip.Child = canvas;
        grid.Children.Add(clip);

        // Drops fall from under the cloud through the belt down to the floor, where they squash.
        var cloudW = size * 0.52;
        // Drops fall between a belt at 20% of size and a floor at 78% of size.
        var beltY = size * 0.20;
        var floorY = size * 0.78;
        // The seed depends only on size, so the drop layout repeats for a given size.
        var rng = new Random((int)size * 883 + 17);
        var drops = new (Control Visual, double Phase, double Lane, double DropW)[6];
        for (var i = 0; i < 6; i++)
        {
            // Each drop's width is 5.5–9% of size.
            var widthFactor = 0.055 + rng.NextDouble() * 0.035;
            var dropW = size * widthFactor;
            // A vertical gradient runs from lighter and more transparent at the top to deeper blue
            // at the bottom.
            var dropFill = new LinearGradientBrush { StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative) };
            dropFill.GradientStops.Add(new GradientStop(Color.FromArgb(0x80, 0x9E, 0xD8, 0xFF), 0));
            dropFill.GradientStops.Add(new GradientStop(Color.FromArgb(0xE0, 0x4F, 0xA8, 0xF7), 1));
            var drop = MakeDrop(dropW, dropFill);
            drop.RenderTransformOrigin = RelativePoint.Center;
            // The tick casts RenderTransform to ScaleTransform, so replacing this transform
            // elsewhere would throw.
            drop.RenderTransform = new ScaleTransform(1, 1);
            canvas.Children.Add(drop);
            // Phase gives each of the six drops its own jittered slot. Lane places it between 12%
            // and 88% of the cloud width.
            drops[i] = (drop, (i + rng.NextDouble()) / 6, 0.12 + rng.NextDouble() * 0.76, dropW);
        }

        var cloud = MakeCloud(cloudW);
        cloud.HorizontalAlignment = HorizontalAlignment.Center;
        cloud.VerticalAlignment = VerticalAlignment.Top;
        // The negative top margin lifts the cloud slightly above the grid's top edge.
        cloud.Margin = new Thickness(0, -size * 0.06, 0, 0);
        cloud.RenderTransformOrigin = RelativePoint.Center;
        grid.Children.Add(cloud);
        // The cloud glides ±3% of size, taking 2.6 s each way.
        RunForever(cloud,
            TimeSpan.FromMilliseconds(2600),
            new SineEaseInOut(),
            PlaybackDirection.Alternate,
            TimeSpan.Zero,
            Frame(0, new Avalonia.Styling.Setter(Visual.RenderTransformProperty, Ops($"translate({-size * 0.03}px)"))),
            Frame(1, new Avalonia.Styling.Setter(Visual.RenderTransformProperty, Ops($"translate({size * 0.03}px)"))));

        // This is the cloud's left edge when centred in a size-wide area. With size 100, cloudW is
        // 52 and cloudLeft is 24. Drops use this fixed value and do not follow the glide.
        var cloudLeft = (size - cloudW) / 2;

        var dropClock = new Stopwatch();
        var dropTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        dropTimer.Tick += (_, _) =>
        {
            // Each drop completes one cycle every 14 s.
            var t = dropClock.Elapsed.TotalMilliseconds / 14000.0;
            foreach (var d in drops)
            {
                // 0 at top above the cloud -> 1 at floor, falling down and slightly forward.
                var p = (d.Phase + t) % 1.0;
                // As p grows, the drop drifts forward by up to 3% of size.
                Canvas.SetLeft(d.Visual, cloudLeft + cloudW * d.Lane - d.DropW / 2 + p * size * 0.03);
                // For the first 12% of the cycle the drop is hidden above the canvas with its
                // scale reset, which leaves a gap before it reappears.
                if (p < 0.12)
                {
                    Canvas.SetTop(d.Visual, -d.DropW * 1.3);
                    d.Visual.Opacity = 0;
                    ((ScaleTransform)d.Visual.RenderTransform).ScaleX = 1;
                    ((ScaleTransform)d.Visual.RenderTransform).ScaleY = 1;
                    continue;
                }
                // Maps p from 0.12–1 onto 0–1. For example, p = 0.56 gives fall 0.5, halfway
                // between belt and floor.
                var fall = (p - 0.12) / 0.88;
                Canvas.SetTop(d.Visual, beltY + (floorY - beltY) * fall - d.DropW / 2);
                // The drop fades in over the first 10% of the fall, stays opaque until 70%, then
                // fades out over the last 30%.
                var opacity = fall < 0.1 ? fall * 10 : fall < 0.7 ? 1 : (1 - fall) / 0.3;
                d.Visual.Opacity = Math.Max(0, Math.Min(1, opacity));
                // The splash starts at fall 0.72. At fall 0.86, gd is 0.5, giving ScaleX 1.725 and
                // ScaleY of about 0.72. At the floor it reaches 3.9 and 0.26.
                var gd = Math.Max(0, (fall - 0.72) / 0.28);
                var widen = gd * gd;
                var squash = Math.Pow(gd, 1.4);
                ((ScaleTransform)d.Visual.RenderTransform).ScaleX = 1 + widen * 2.9;
                ((ScaleTransform)d.Visual.RenderTransform).ScaleY = 1 - squash * 0.74;
            }
        };
        // Start and stop follow the same attach and detach pattern as the drift field.
        grid.AttachedToVisualTree += (_, _) => { dropClock.Start(); dropTimer.Start(); };
        grid.DetachedFromVisualTree += (_, _) => { dropClock.Stop(); dropTimer.Stop(); };
        if (grid.IsLoaded || TopLevel.GetTopLevel(grid) != null) { dropClock.Start(); dropTimer.Start(); }
    }

    // ---- cat ears: twitch ----

    // Each ear twitches on its own; the right one runs offset from the left.
    private static void AddCatEars(Grid grid, double size)
    {
        // Both calls receive the same scope by reference, so any change one call makes to it is
        // seen by the next. In each call, MakeCatEar runs before AddEar.
        var scope = new CatEarScope { size = size, grid = grid };
        AddEar(MakeCatEar(true, ref scope), true, 0, ref scope);
        AddEar(MakeCatEar(false, ref scope), false, 1400, ref scope);
    }

    // ---- wings: flapping ----

    private static void AddWing(Grid grid, double size, bool left, bool dark)
    {
        // The wing box is 42% of the avatar size.
        var w = size * 0.42;
        // Dark wings get a charcoal gradient and a violet glow; light wings get white-to-pale-blue
        // with a white glow.
        IBrush fill = dark
            ? new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(0x2A, 0x2A, 0x30), 0),
                    new GradientStop(Color.FromRgb(0x0C, 0x0C, 0x10), 1),
                },
            }
            : new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(0xFF, 0xFF, 0xFF), 0),
                    new GradientStop(Color.FromRgb(0xD8, 0xDE, 0xEE), 1),
                },
            };

        // Wing points away (-x); mirror horizontally for the right wing so both have
        // front tip up and rear tip down.
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            // Coordinates are in units of w. Some control points fall outside the unit box, for
            // example y = -0.06, so the curve can bulge slightly past it.
            c.BeginFigure(new Point(w * 0.95, w * 0.18), true);
            c.CubicBezierTo(new Point(w * 0.55, w * -0.06), new Point(w * 0.10, w * 0.10), new Point(w * 0.04, w * 0.38), true);
            c.CubicBezierTo(new Point(w * 0.20, w * 0.36), new Point(w * 0.30, w * 0.38), new Point(w * 0.34, w * 0.44), true);
            c.CubicBezierTo(new Point(w * 0.16, w * 0.50), new Point(w * 0.12, w * 0.58), new Point(w * 0.16, w * 0.66), true);
            c.CubicBezierTo(new Point(w * 0.30, w * 0.62), new Point(w * 0.40, w * 0.62), new Point(w * 0.46, w * 0.66), true);
            c.CubicBezierTo(new Point(w * 0.36, w * 0.76), new Point(w * 0.36, w * 0.86), new Point(w * 0.44, w * 0.94), true);
            c.CubicBezierTo(new Point(w * 0.66, w * 0.78), new Point(w * 0.88, w * 0.50), new Point(w * 0.95, w * 0.18), true);
            c.EndFigure(true);
        }
        var wing = new Path
        {
            Data = geo,
            Fill = fill,
            Width = w,
            Height = w,
            IsHitTestVisible = false,
            Effect = dark
            ? new DropShadowEffect { Color = Color.FromRgb(0x66, 0x33, 0xAA), BlurRadius = 8, OffsetX = 0, OffsetY = 0, Opacity = 0.5 }
            : new DropShadowEffect { Color = Color.FromRgb(0xFF, 0xFF, 0xFF), BlurRadius = 8, OffsetX = 0, OffsetY = 0, Opacity = 0.55 },
        };

        // The sign flips the rotation on the right side, so both wings swing in mirrored sync.
        var mirror = left ? 1 : -1;
        // The holder hangs 55% of its width beyond the grid's edge. It pivots at its inner edge,
        // 20% down, so the wing rotates from the shoulder.
        var holder = new Grid
        {
            Width = w,
            Height = w,
            IsHitTestVisible = false,
            HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = left ? new Thickness(-w * 0.55, 0, 0, 0) : new Thickness(0, 0, -w * 0.55, 0),
            RenderTransformOrigin = new RelativePoint(left ? 1 : 0, 0.2, RelativeUnit.Relative),
        };
        // Dark wings flap less and more slowly: 7° over 2.6 s, against 12° over 1.5 s.
        var flapAngle = dark ? 7 : 12;
        var flapMs = dark ? 2600.0 : 1500.0;
        if (!left)
        {
            // The flip goes on the inner path because the animation overwrites the holder's
            // RenderTransform, which would discard a scale placed there.
            wing.RenderTransform = new ScaleTransform(-1, 1);
        }
        holder.Children.Add(wing);
        grid.Children.Add(holder);
        // The holder swings between -flapAngle and +flapAngle (sign mirrored on the right), easing
        // in and out at each end.
        RunForever(holder,
            TimeSpan.FromMilliseconds(flapMs),
            new SineEaseInOut(),
            PlaybackDirection.Alternate,
            TimeSpan.Zero,
            Frame(0, new Avalonia.Styling.Setter(Visual.RenderTransformProperty, Ops($"rotate({-flapAngle * mirror}deg)"))),
            Frame(1, new Avalonia.Styling.Setter(Visual.RenderTransformProperty, Ops($"rotate({flapAngle * mirror}deg)"))));
    }
}
