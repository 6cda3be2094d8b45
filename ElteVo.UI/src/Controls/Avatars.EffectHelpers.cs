/*
 * Builds decorative vector pieces for avatar effects (cat ears, a rosette, a tilted ellipse,
 * falling water drops and tail streaks), plus a confetti gradient palette, an opacity fade helper
 * and two quadratic easing curves. Every shape is sized as fractions of one size number, so an
 * effect scales with the avatar it decorates. The Make methods only build controls. The Add
 * methods take a scope passed by ref, read its size and container (grid, or inner with clip and
 * from/to), and insert the built control. Each Add method then starts an endless keyframe loop
 * through RunForever, with frames from Frame and transforms from Ops. The containers and shapes
 * they create turn hit testing off, so the decoration takes no pointer input.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Styling;

namespace ElteVo.UI.Controls;

public static partial class Avatars
{
    // ── Ear: cat ear = OUTER TRIANGLE (dark fill) + INNER PETAL (pink fill) ──
    private static Control MakeCatEar(bool leftSide, ref CatEarScope scope)
    {
        // Every ear coordinate below is a fraction of t, so the ear scales with the avatar; for
        // scope.size 100, t is 30 and the ear box is 30×30.
        var t = scope.size * 0.30;   // ear side (outer apex → chin corner)
        var outer = new Grid { Width = t, Height = t, IsHitTestVisible = false };
        var tri = new StreamGeometry();
        using (var c = tri.Open())
        {
            // With t = 30, the figure starts at the chin corner (2.4, 28.5), bulges left to the
            // apex near (13.8, 3), and sweeps down the right side to (27.6, 29.4).
            c.BeginFigure(new Point(t * 0.08, t * 0.95), true); // chin corner
            c.CubicBezierTo(new Point(t * 0.02, t * 0.35),
                            new Point(t * 0.22, t * 0.02),
                            new Point(t * 0.46, t * 0.10), true); // long left edge → apex
            c.CubicBezierTo(new Point(t * 0.75, t * 0.22),
                            new Point(t * 0.95, t * 0.62),
                            new Point(t * 0.92, t * 0.98), true); // long right edge → corner
            // Closing the figure draws the last edge straight back to the chin corner. The true
            // passed to BeginFigure makes the shape filled rather than only outlined.
            c.EndFigure(true);
        }
        // The dark triangle is added before the petal so that the petal, a later child in the same
        // Grid cell, paints on top of it.
        outer.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = tri, Fill = new SolidColorBrush(Color.FromRgb(24, 24, 28)),
            Width = t, Height = t
        });

        // Petal inside the same corner, offset toward the apex.
        var petal = new StreamGeometry();
        using (var c = petal.Open())
        {
            // The petal's points stay inside roughly 0.24–0.76 of t horizontally and 0.24–0.92
            // vertically. This keeps it within the dark outline with a visible dark rim.
            c.BeginFigure(new Point(t * 0.26, t * 0.88), true); // chin-ward corner
            c.CubicBezierTo(new Point(t * 0.24, t * 0.45),
                            new Point(t * 0.36, t * 0.24),
                            new Point(t * 0.48, t * 0.30), true); // inner edge → apex area
            c.CubicBezierTo(new Point(t * 0.65, t * 0.40),
                            new Point(t * 0.76, t * 0.66),
                            new Point(t * 0.74, t * 0.92), true); // outer edge → corner
            c.EndFigure(true);
        }
        outer.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = petal, Fill = new SolidColorBrush(Color.FromRgb(255, 168, 200)),
            Width = t, Height = t
        });

        // The geometry is drawn for the left ear only; a horizontal scale of −1 reuses it for the
        // right ear instead of a second set of points.
        if (!leftSide)
            outer.RenderTransform = new ScaleTransform(-1, 1); // mirror for the right ear
        return outer;
    }

    // Places the ear in a full-size cell and gives it a per-ear delayed twitch.
    private static void AddEar(Control ear, bool leftSide, double twitchDelayMs, ref CatEarScope scope)
    {
        // These first alignment and margin values are a staging place; a few lines down they are
        // copied to the wrapper and reset on the ear.
        ear.HorizontalAlignment = leftSide ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        ear.VerticalAlignment = VerticalAlignment.Top;
        // For size 100 the left ear sits 6 px in from the left and 10 px above the top edge. The
        // right ear gets the same 6 px inset from the right.
        ear.Margin = new Thickness(leftSide ? scope.size * 0.06 : 0, -scope.size * 0.10,
                                   leftSide ? 0 : scope.size * 0.06, 0);

        // The cell is the avatar's full size so that the ear's alignment and margins are measured
        // against the avatar's edges. ClipToBounds is off so the negative top margin can draw
        // above the cell.
        var baseCell = new Grid { Width = scope.size, Height = scope.size, IsHitTestVisible = false, ClipToBounds = false };
        // The wrapper pivots at its bottom centre, so the twitch rotation swings the ear tip while
        // the base stays near the head.
        var outer = new Grid { IsHitTestVisible = false, RenderTransformOrigin = new RelativePoint(0.5, 1.0, RelativeUnit.Relative) };
        outer.Children.Add(ear);
        outer.HorizontalAlignment = ear.HorizontalAlignment;
        outer.VerticalAlignment = ear.VerticalAlignment;
        outer.Margin = ear.Margin;
        // The position moves to the wrapper, and the ear is centred inside it. The rotation then
        // acts on wrapper and ear together around the ear's base.
        ear.Margin = default;        // position lives on the wrapper
        ear.HorizontalAlignment = HorizontalAlignment.Center;
        ear.VerticalAlignment = VerticalAlignment.Center;
        baseCell.Children.Add(outer);
        // Both ears share scope.grid; children added later draw over earlier ones.
        scope.grid.Children.Add(baseCell);

        // The right ear rotates the opposite way (negative degrees), so both ears flick outward
        // rather than in the same direction.
        var sign = leftSide ? 1d : -1d;
        // Over the 3600 ms loop the ear tilts 9° by 180 ms and returns by 360 ms. It tilts 6° by
        // 504 ms and is back at rest from 648 ms until the loop ends. twitchDelayMs goes to
        // RunForever as a separate TimeSpan, so two ears can be given different values.
        RunForever(outer, TimeSpan.FromMilliseconds(3600), null, PlaybackDirection.Normal,
            TimeSpan.FromMilliseconds(twitchDelayMs),
            Frame(0,    new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
            Frame(0.05, new Setter(Visual.RenderTransformProperty, Ops($"rotate({9d * sign}deg)"))),
            Frame(0.10, new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
            Frame(0.14, new Setter(Visual.RenderTransformProperty, Ops($"rotate({6d * sign}deg)"))),
            Frame(0.18, new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
            Frame(1,    new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))));
    }

    // ── Rosette, its tilted shadow ellipse and a falling drop ──
    internal static Control MakeRosette(double s) => new Grid
    {
        Width = s, Height = s, IsHitTestVisible = false,
        Children =
        {
            new Ellipse { Width = s * 0.52, Height = s * 0.52, Fill = new SolidColorBrush(Color.FromRgb(142, 26, 46)),
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                          Margin = new Thickness(s * 0.24 + Math.Cos(0 * Math.PI * 2 / 5) * s * 0.20,
                                                 s * 0.24 + Math.Sin(0 * Math.PI * 2 / 5) * s * 0.20, 0, 0) },
            new Ellipse { Width = s * 0.52, Height = s * 0.52, Fill = new SolidColorBrush(Color.FromRgb(142, 26, 46)),
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                          Margin = new Thickness(s * 0.24 + Math.Cos(1 * Math.PI * 2 / 5) * s * 0.20,
                                                 s * 0.24 + Math.Sin(1 * Math.PI * 2 / 5) * s * 0.20, 0, 0) },
            new Ellipse { Width = s * 0.52, Height = s * 0.52, Fill = new SolidColorBrush(Color.FromRgb(142, 26, 46)),
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                          Margin = new Thickness(s * 0.24 + Math.Cos(2 * Math.PI * 2 / 5) * s * 0.20,
                                                 s * 0.24 + Math.Sin(2 * Math.PI * 2 / 5) * s * 0.20, 0, 0) },
            new Ellipse { Width = s * 0.52, Height = s * 0.52, Fill = new SolidColorBrush(Color.FromRgb(142, 26, 46)),
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                          Margin = new Thickness(s * 0.24 + Math.Cos(3 * Math.PI * 2 / 5) * s * 0.20,
                                                 s * 0.24 + Math.Sin(3 * Math.PI * 2 / 5) * s * 0.20, 0, 0) },
            new Ellipse { Width = s * 0.52, Height = s * 0.52, Fill = new SolidColorBrush(Color.FromRgb(142, 26, 46)),
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                          Margin = new Thickness(s * 0.24 + Math.Cos(4 * Math.PI * 2 / 5) * s * 0.20,
                                                 s * 0.24 + Math.Sin(4 * Math.PI * 2 / 5) * s * 0.20, 0, 0) },
            new Ellipse { Width = s * 0.34, Height = s * 0.34, Fill = new SolidColorBrush(Color.FromRgb(94, 14, 30)),
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                          Margin = new Thickness(s * 0.33 + Math.Cos(0 * Math.PI * 2 / 3 + 0.5) * s * 0.09,
                                                 s * 0.33 + Math.Sin(0 * Math.PI * 2 / 3 + 0.5) * s * 0.09, 0, 0) },
            new Ellipse { Width = s * 0.34, Height = s * 0.34, Fill = new SolidColorBrush(Color.FromRgb(94, 14, 30)),
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                          Margin = new Thickness(s * 0.33 + Math.Cos(1 * Math.PI * 2 / 3 + 0.5) * s * 0.09,
                                                 s * 0.33 + Math.Sin(1 * Math.PI * 2 / 3 + 0.5) * s * 0.09, 0, 0) },
            new Ellipse { Width = s * 0.34, Height = s * 0.34, Fill = new SolidColorBrush(Color.FromRgb(94, 14, 30)),
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                          Margin = new Thickness(s * 0.33 + Math.Cos(2 * Math.PI * 2 / 3 + 0.5) * s * 0.09,
                                                 s * 0.33 + Math.Sin(2 * Math.PI * 2 / 3 + 0.5) * s * 0.09, 0, 0) },
            // centre
            new Ellipse { Width = s * 0.18, Height = s * 0.18, Fill = new SolidColorBrush(Color.FromRgb(53, 6, 16)),
                          HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        }
    };

    /// <summary>
    /// Draws an ellipse as wide as s and 0.45·s tall, rotated by angle degrees about its own
    /// centre; for s = 40 and angle 30 it is a 40×18 oval tilted 30°.
    /// </summary>
    internal static Control MakeTiltedEllipse(double s, double angle) => new Ellipse
    {
        Width = s, Height = s * 0.45,
        Fill = new SolidColorBrush(Color.FromRgb(20, 58, 34)),
        IsHitTestVisible = false,
        RenderTransformOrigin = RelativePoint.Center,
        RenderTransform = new RotateTransform(angle)
    };

    /// <summary>
    /// Adds one drop positioned by xFrac of the avatar width, sized by scale, and starts its
    /// repeating fall.
    /// </summary>
    private static void AddFallingDrop(double xFrac, double delayMs, double scale, ref DropScope scope)
    {
        // For scope.size 100 and scale 1 the drop is 16 px; scale 0.5 gives 8 px.
        var dropSize = scope.size * 0.16 * scale;
        var grad = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5, 0.0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5, 1.0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(142, 212, 247), 0.0),
                new GradientStop(Color.FromRgb(46, 134, 225), 1.0)
            }
        };
        // The gradient runs top to bottom, light blue to deeper blue. The drop goes into a Grid so
        // the highlight ellipse added next paints over it.
        var drop = MakeDrop(dropSize, grad);
        var holder = new Grid { IsHitTestVisible = false, Children = { drop } };
        // The small semi-transparent white oval sits in the drop's lower-left area, from 22%
        // across and 55% down, as a glint.
        holder.Children.Add(new Ellipse { Width = dropSize * 0.26, Height = dropSize * 0.34,
                                          Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)),
                                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                                          Margin = new Thickness(dropSize * 0.22, dropSize * 0.55, 0, 0) });
        holder.HorizontalAlignment = HorizontalAlignment.Left;
        holder.VerticalAlignment = VerticalAlignment.Top;
        // The holder starts 2% of the size below the top, with its left edge at xFrac of the size;
        // xFrac 0.4 on size 100 puts it 40 px from the left.
        holder.Margin = new Thickness(scope.size * xFrac, scope.size * 0.02, 0, 0);
        // The centre origin keeps any transform on the holder anchored to the drop's middle.
        holder.RenderTransformOrigin = RelativePoint.Center;
        scope.grid.Children.Add(holder);

        // Over 2200 ms the drop fades in by 220 ms and falls 0.22·size by 1210 ms. It falls a
        // further 0.08·size while fading out by 1650 ms, then stays invisible as it jumps back.
        // For size 100 the drop falls 22 px and then 30 px in total.
        RunForever(holder, TimeSpan.FromMilliseconds(2200), null, PlaybackDirection.Normal,
            TimeSpan.FromMilliseconds(delayMs),
            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"translateY(0px)")),
                     new Setter(Visual.OpacityProperty, 0.0)),
            Frame(0.10, new Setter(Visual.OpacityProperty, 1.0)),
            Frame(0.55, new Setter(Visual.RenderTransformProperty, Ops($"translateY({scope.size * 0.22}px)")),
                        new Setter(Visual.OpacityProperty, 1.0)),
            Frame(0.75, new Setter(Visual.RenderTransformProperty, Ops($"translateY({scope.size * 0.30}px)")),
                        new Setter(Visual.OpacityProperty, 0.0)),
            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"translateY(0px)")),
                     new Setter(Visual.OpacityProperty, 0.0)));
    }

    // ── Tail streak: a stroked curve that slides across a clipped band, fading in and out ──
    internal static Control MakeTail(double len, double thickness, byte alpha, bool curl)
    {
        // The streak's height is 30% of its length, so a 50 px tail spans about 15 px vertically
        // before any curl.
        var h = len * 0.30;
        var c = new StreamGeometry();
        using (var ctx = c.Open())
        {
            // false for isFilled leaves the figure as a pure stroke; a filled open curve would
            // paint a wedge between its ends.
            ctx.BeginFigure(new Point(0, h * 0.62), false);
            ctx.CubicBezierTo(new Point(len * 0.34, h * 0.06),
                              new Point(len * 0.62, h * 0.98),
                              new Point(len * 0.94, h * 0.40), true);
            // The curl segment overshoots to 1.06·len and rises to −0.16·h, above the figure's
            // top, then hooks back to (0.78·len, 0.04·h). That makes a small loop at the tail's
            // end.
            if (curl)
                ctx.CubicBezierTo(new Point(len * 1.06, h * 0.16),
                                  new Point(len * 0.94, h * -0.16),
                                  new Point(len * 0.78, h * 0.04), true);
            // Ending the figure open keeps the stroke from drawing a straight closing line back to
            // the start point.
            ctx.EndFigure(false);
        }
        // Only the alpha argument varies the brush's transparency, because the brush opacity is
        // fixed at 1. Round caps and joins soften the streak's ends and the bend into the curl.
        return new Avalonia.Controls.Shapes.Path
        {
            Data = c,
            Stroke = new SolidColorBrush(Color.FromArgb(alpha, 232, 243, 255), 1),
            StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
    }

    /// <summary>
    /// Adds one tail streak to scope.inner. Its length and vertical position are fractions of the
    /// size, its loop period and start delay are in seconds, and it slides from scope.from to
    /// scope.to.
    /// </summary>
    private static void AddTail(double lenFrac, double topFrac, byte alpha, double periodS, double delayS, bool curl, ref TailScope scope)
    {
        // The stroke scales with the avatar but never drops below 1.3 px; size 40 gives 1.12,
        // raised to 1.3, while size 100 gives 2.8.
        var tail = MakeTail(scope.size * lenFrac, Math.Max(1.3, scope.size * 0.028), alpha, curl);
        tail.Margin = new Thickness(0, scope.size * topFrac, 0, 0);
        // Starting at opacity 0 keeps the streak hidden until its animation begins, which matters
        // when delayS is non-zero.
        tail.Opacity = 0;
        scope.inner.Children.Add(tail);
        // scope.clip is passed to RunForever along with the tail. Within each period the streak
        // slides from scope.from to scope.to, fading in over the first 18% and out over the last
        // 20%.
        RunForever(tail, scope.clip,
            TimeSpan.FromSeconds(periodS), null, PlaybackDirection.Normal, TimeSpan.FromSeconds(delayS),
            Frame(0,    new Setter(Visual.RenderTransformProperty, Ops($"translateX({scope.from}px)")), new Setter(Visual.OpacityProperty, 0.0)),
            Frame(0.18, new Setter(Visual.OpacityProperty, 1.0)),
            Frame(0.80, new Setter(Visual.OpacityProperty, 1.0)),
            Frame(1,    new Setter(Visual.RenderTransformProperty, Ops($"translateX({scope.to}px)")), new Setter(Visual.OpacityProperty, 0.0)));
    }

    // ── Confetti palette: gradient stops where each colour fades in and out in turn ──
    internal static GradientStops ConfettiConic(int shift)
    {
        // There are four colours, so each one owns a quarter of the gradient's 0–1 range.
        var cols = new[]
        {
            Color.FromRgb(255, 64, 208), Color.FromRgb(64, 224, 255),
            Color.FromRgb(200, 255, 80), Color.FromRgb(144, 96, 255)
        };
        var stops = new GradientStops();
        for (var i = 0; i < cols.Length; i++)
        {
            // shift rotates which colour comes first: with shift 1 the order is cyan, lime,
            // violet, magenta. shift must be zero or more, because C#'s % keeps the sign and a
            // negative index throws.
            var c = cols[(i + shift) % cols.Length];
            // For i = 1, start is 0.25 and seg is 0.25. The stops land at 0.25 (transparent),
            // 0.355 (peak) and 0.46 (transparent), leaving 0.46–0.5 clear before the next colour.
            var start = (double)i / cols.Length;
            var seg = 1.0 / cols.Length;
            stops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), start));
            // 0xC0 is the peak alpha, so even the strongest point of each colour stays partly
            // see-through.
            stops.Add(new GradientStop(Color.FromArgb(0xC0, c.R, c.G, c.B), start + seg * 0.42));
            stops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), start + seg * 0.84));
        }
        // The closing stop at 1.0 uses the first colour in the rotated order, still transparent,
        // so the end of the range matches its start.
        stops.Add(new GradientStop(Color.FromArgb(0, cols[shift % cols.Length].R, cols[shift % cols.Length].G, cols[shift % cols.Length].B), 1.0));
        return stops;
    }

    /// <summary>Animates Opacity to the given value over the given number of milliseconds.</summary>
    internal static void FadeTo(Visual? v, double to, int ms, Easing? ease)
    {
        // A null argument, or a Visual that is not a Control, returns without changing anything.
        if (v is not Control c) return;
        // The whole Transitions collection is replaced, so any other transitions already on the
        // control are dropped. It must be set before Opacity changes, or the new value would apply
        // instantly.
        c.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(ms), Easing = ease ?? new LinearEasing() }
        };
        // Assigning the target value is what starts the transition from the current opacity; a
        // null ease was replaced with linear above.
        c.Opacity = to;
    }

    // ── Quadratic easing curves ──
    internal static double InOutQuad(double t) => t < 0.5 ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t);
    /// <summary>
    /// Both curves map 0→0 and 1→1 and do not clamp input outside that range. InOutQuad gives 0.125
    /// at 0.25, 0.5 at 0.5 and 0.875 at 0.75. OutQuad gives 0.75 at 0.5, starting fast and slowing
    /// near 1.
    /// </summary>
    internal static double OutQuad(double t) => 1 - (1 - t) * (1 - t);

    /// <summary>
    /// Holds one drifting sprite's state: its control, its rotation transform, and numbers for its
    /// phase, lane, extent, sway phase and spin.
    /// </summary>
    private sealed class DriftSprite
    {
        /// <summary>
        /// Visual and Rot start as null, hidden by the null-forgiving operator, so whoever creates
        /// a sprite must assign both before they are read.
        /// </summary>
        public Control Visual = null!;
        public RotateTransform Rot = null!;
        public double Phase;
        public double Lane;
        public double Extent;
        public double SwayPhase;
        public double SpinFrom, SpinRange;
    }

}
