/*
 * Builds the decorative overlay for a circular profile picture by matching an effect name and
 * adding shapes, text or nested hosts to the avatar's grid. Most cases set up their elements here
 * and start endless keyframe animations through RunForever, with Frame and Ops building the
 * keyframes and transform values. Drift-style cases pass a count, a signed number, a duration and
 * a sprite factory to AddDriftField, and the larger effects are handed to their own Add methods.
 * The grid must already exist and be sized to the avatar, since every offset and size here is a
 * fraction of that size.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Platform;

namespace ElteVo.UI.Controls;

/// <summary>Animated avatar rendering for a player's PFP plus optional FX.</summary>
public static partial class Avatars
{
    /// <summary>
    /// Adds the overlay named by fxType to grid, scaling every element from size, the avatar's
    /// diameter in pixels. Matching ignores case, so "Pulse" and "pulse" give the same effect. A
    /// null or unknown name matches no case, and the grid is left unchanged. Each call only adds
    /// children or animations and removes nothing. Calling it twice on the same grid stacks two
    /// overlays, and "angel" relies on this to add its halo.
    /// </summary>
    private static void AddPfpEffect(Grid grid, string? fxType, double size)
    {
        // Any exception thrown while building an effect is caught by the empty catch at the end,
        // so a failing effect never reaches the caller. Elements added before the failure stay in
        // the grid, so the avatar can be left with part of an effect and no error reported.
        try
        {
            // The ?. operator turns a null fxType into a null switch value, which no case label
            // matches, so null falls through without an exception.
            switch (fxType?.ToLowerInvariant())
            {
                // ── Simple fixed-colour overlays ──
                case "pulse":
                    {
                        // The ring is as wide as the avatar, and its origin is set to the centre
                        // so the scale animation below grows it evenly outward instead of from the
                        // top-left corner.
                        var ring = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size,
                            Height = size,
                            Stroke = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255), 1.0),
                            StrokeThickness = 1.5,
                            IsHitTestVisible = false,
                            RenderTransformOrigin = RelativePoint.Center
                        };
                        grid.Children.Add(ring);
                        // Over 1.6 s the ring goes from scale 1 at opacity 0.9 to scale 1.25 at
                        // opacity 0, so it expands while fading out. For a 64 px avatar the ring
                        // ends about 80 px across. The null easing argument is passed through as
                        // given.
                        RunForever(ring,
                            TimeSpan.FromMilliseconds(1600),
                            null, PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0,   new Setter(Visual.RenderTransformProperty, Ops($"scale(1)")),
                                        new Setter(Visual.OpacityProperty, 0.9)),
                            Frame(1,   new Setter(Visual.RenderTransformProperty, Ops($"scale(1.25)")),
                                        new Setter(Visual.OpacityProperty, 0.0)));
                    }
                    break;
                case "glow":
                    // This case adds a static ring with no animation. The drop shadow has zero
                    // offsets, so its blur spreads evenly around the stroke as a steady yellow
                    // glow.
                    grid.Children.Add(new Avalonia.Controls.Shapes.Ellipse
                    {
                        Width = size,
                        Height = size,
                        Fill = Brushes.Transparent,
                        Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 231, 101), 1.0),
                        StrokeThickness = 1.5,
                        IsHitTestVisible = false,
                        Effect = new DropShadowEffect
                        {
                            Color = Color.FromRgb(255, 231, 101),
                            BlurRadius = 14,
                            OffsetX = 0, OffsetY = 0,
                            Opacity = 0.85
                        }
                    });
                    break;
                case "rotate":
                    {
                        // The ring is 4 px larger than the avatar, and the -2 margin on each side
                        // keeps it centred while it extends 2 px past the grid's edge. The centre
                        // origin makes the rotation below spin in place.
                        var dashed = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size + 4,
                            Height = size + 4,
                            Stroke = new SolidColorBrush(Color.FromArgb(192, 255, 255, 255), 1.0),
                            StrokeThickness = 1.2,
                            StrokeDashArray = new AvaloniaList<double> { 3, 3 },
                            IsHitTestVisible = false,
                            Margin = new Thickness(-2),
                            RenderTransformOrigin = RelativePoint.Center
                        };
                        grid.Children.Add(dashed);
                        // One full turn every 6 s with no easing. Only the dash pattern shows the
                        // rotation, because a plain circle rotated about its centre looks the same
                        // at every angle.
                        RunForever(dashed,
                            TimeSpan.FromSeconds(6),
                            null, PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"rotate(360deg)"))));
                    }
                    break;

                // ── Shimmer band ──
                case "shimmer":
                    {
                        // The band is 1.4 times the avatar's width, so a 40 px avatar gets a 56 px
                        // band.
                        double bandW = size * 1.4;
                        // The border is as large as the avatar and carries an ellipse clip, so the
                        // sweeping band only shows inside the circular picture and never over the
                        // square corners of the grid.
                        var clip = new Border
                        {
                            Width = size,
                            Height = size,
                            IsHitTestVisible = false,
                            Background = Brushes.Transparent,
                            Clip = new EllipseGeometry(new Rect(0, 0, size, size))
                        };
                        // The band is 7.5 times the avatar's height, so it still covers the full
                        // circle when tilted 20 degrees. Its gradient is transparent except for a
                        // soft white peak at the middle stop, with alpha 128 at 0.5. Left
                        // alignment fixes its untransformed position at the clip's left edge,
                        // which the translate values below start from.
                        var band = new Avalonia.Controls.Shapes.Rectangle
                        {
                            Width = bandW,
                            Height = size * 7.5,
                            Fill = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                                GradientStops =
                                {
                                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.30),
                                    new GradientStop(Color.FromArgb(128, 255, 255, 255), 0.5),
                                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.7),
                                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0),
                                }
                            },
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Center,
                            RenderTransformOrigin = RelativePoint.Center
                        };
                        clip.Child = band;
                        grid.Children.Add(clip);
                        // Each 2.2 s pass moves the tilted band from -size to 1.5*size along X
                        // with cubic ease-in-out. For a 40 px avatar that is -40 px to 60 px, so
                        // the bright stripe enters from off the left edge and leaves past the
                        // right edge. The clip is passed together with the band.
                        RunForever(band, clip,
                            TimeSpan.FromMilliseconds(2200),
                            new CubicEaseInOut(), PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"translateX({-size}px) rotate(20deg)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"translateX({size * 1.5}px) rotate(20deg)"))));
                    }
                    break;
                case "sparkle":
                    {
                        // The four sparkle centres are fractions of the avatar size, set near the
                        // corners. For a 100 px avatar the first sits at (10, 20).
                        var positions = new Point[] {
                            new(size * 0.10, size * 0.20),
                            new(size * 0.85, size * 0.15),
                            new(size * 0.75, size * 0.80),
                            new(size * 0.20, size * 0.75)
                        };
                        // The start delays in milliseconds stagger the four sparkles 320 ms apart,
                        // so they twinkle one after another instead of together.
                        var delays = new[] { 0, 320, 640, 960 };
                        var colors = new Color[] {
                            Color.FromArgb(255, 255, 231, 101),
                            Color.FromArgb(255, 255, 255, 255),
                            Color.FromArgb(255, 255, 231, 101),
                            Color.FromArgb(255, 255, 255, 255)
                        };
                        // The bound of 4 must match the lengths of positions, delays and colors.
                        // All three are read by index i, and a shorter array would throw inside
                        // the loop.
                        for (int i = 0; i < 4; i++)
                        {
                            // Each sparkle is 13% of the avatar size, so it is 13 px across on a
                            // 100 px avatar.
                            double bs = size * 0.13;
                            // The sparkle starts at opacity 0, so it stays hidden during its start
                            // delay. Top-left alignment plus a margin of the position minus half
                            // the diameter places the dot's centre on its point. For size 100, bs
                            // is 13 and the first margin is (3.5, 13.5), centring the dot on (10,
                            // 20).
                            var star = new Avalonia.Controls.Shapes.Ellipse
                            {
                                Width = bs,
                                Height = bs,
                                Fill = new SolidColorBrush(colors[i], 1.0),
                                IsHitTestVisible = false,
                                Opacity = 0,
                                Effect = new DropShadowEffect
                                {
                                    Color = colors[i],
                                    BlurRadius = bs * 0.9,
                                    OffsetX = 0, OffsetY = 0, Opacity = 0.9
                                },
                                HorizontalAlignment = HorizontalAlignment.Left,
                                VerticalAlignment = VerticalAlignment.Top,
                                Margin = new Thickness(positions[i].X - bs / 2, positions[i].Y - bs / 2, 0, 0)
                            };
                            grid.Children.Add(star);
                            // With Alternate direction, each 700 ms run fades the sparkle from 0
                            // to 1 and the next fades it back, with sine easing for a soft
                            // twinkle. The delay comes from delays[i].
                            RunForever(star,
                                TimeSpan.FromMilliseconds(700),
                                new SineEaseInOut(), PlaybackDirection.Alternate,
                                TimeSpan.FromMilliseconds(delays[i]),
                                Frame(0, new Setter(Visual.OpacityProperty, 0.0)),
                                Frame(1, new Setter(Visual.OpacityProperty, 1.0)));
                        }
                    }
                    break;
                case "prism":
                    {
                        // The ring is 6 px larger than the avatar, and the -3 margin keeps it
                        // centred. Its stroke gradient runs diagonally from red through yellow,
                        // green and blue to purple. The purple shadow with zero offset gives it a
                        // soft, even glow.
                        var prism = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size + 6,
                            Height = size + 6,
                            Stroke = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                                GradientStops =
                                {
                                    new GradientStop(Color.FromArgb(224, 237, 74, 74), 0.0),
                                    new GradientStop(Color.FromArgb(224, 255, 200, 55), 0.25),
                                    new GradientStop(Color.FromArgb(224, 68, 183, 127), 0.50),
                                    new GradientStop(Color.FromArgb(224, 59, 130, 246), 0.75),
                                    new GradientStop(Color.FromArgb(224, 156, 39, 176), 1.0),
                                }
                            },
                            StrokeThickness = 2.0,
                            IsHitTestVisible = false,
                            Margin = new Thickness(-3),
                            RenderTransformOrigin = RelativePoint.Center,
                            Effect = new DropShadowEffect
                            {
                                Color = Color.FromRgb(138, 92, 255),
                                BlurRadius = 10, OffsetX = 0, OffsetY = 0, Opacity = 0.55
                            }
                        };
                        grid.Children.Add(prism);
                        // A slow 8 s full turn with no easing. Because the gradient is fixed to
                        // the shape, rotating the ring carries the colours around the circle.
                        RunForever(prism,
                            TimeSpan.FromSeconds(8),
                            null, PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"rotate(360deg)"))));
                    }
                    break;
                case "electric":
                    {
                        // This semi-transparent blue is used only for the stroke. The shadow uses
                        // the same RGB values at full alpha and sets its strength through its own
                        // Opacity.
                        var restColor = Color.FromArgb(208, 79, 195, 247);
                        var electric = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size,
                            Height = size,
                            Stroke = new SolidColorBrush(restColor, 1.0),
                            StrokeThickness = 1.8,
                            IsHitTestVisible = false,
                            RenderTransformOrigin = RelativePoint.Center,
                            Effect = new DropShadowEffect
                            {
                                Color = Color.FromRgb(79, 195, 247),
                                BlurRadius = 12, OffsetX = 0, OffsetY = 0, Opacity = 0.9
                            }
                        };
                        grid.Children.Add(electric);
                        // The first of two 900 ms animations on the same ellipse scales it from 1
                        // to 1.35 with quadratic ease-out, so it bursts outward fast and then
                        // slows.
                        RunForever(electric,
                            TimeSpan.FromMilliseconds(900),
                            new QuadraticEaseOut(), PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"scale(1)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"scale(1.35)"))));
                        // The second animation drives opacity instead of the transform, so both
                        // can run on one element without writing the same property. With equal
                        // durations and zero delays, the fade from 1 to 0 matches the scale-up,
                        // and the ring vanishes as it reaches full size.
                        RunForever(electric,
                            TimeSpan.FromMilliseconds(900),
                            null, PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.OpacityProperty, 1.0)),
                            Frame(1, new Setter(Visual.OpacityProperty, 0.0)));
                    }
                    break;

                // ── Moving gradient band reveal ──
                case "rgbshimmer":
                    {
                        // The band is three times the avatar's width, much wider than the plain
                        // shimmer, so the colour stops cover more of the circle on each pass.
                        double bandW = size * 3.0;
                        var rclip = new Border
                        {
                            Width = size,
                            Height = size,
                            IsHitTestVisible = false,
                            Background = Brushes.Transparent,
                            Clip = new EllipseGeometry(new Rect(0, 0, size, size))
                        };
                        // At 11 times the avatar's height, the band still spans the circle when
                        // tilted 14 degrees. Its gradient is clear outside 0.30–0.70 and passes
                        // through pink, blue, lime, gold and back to pink inside that range. The
                        // starting opacity of 0.7 lies inside the range that the pulse below
                        // animates.
                        var rgbBand = new Avalonia.Controls.Shapes.Rectangle
                        {
                            Width = bandW,
                            Height = size * 11,
                            Opacity = 0.7,
                            Fill = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                                GradientStops =
                                {
                                    new GradientStop(Color.FromArgb(0, 255, 77, 201), 0.0),
                                    new GradientStop(Color.FromArgb(0, 255, 77, 201), 0.30),
                                    new GradientStop(Color.FromArgb(112, 255, 77, 201), 0.38),
                                    new GradientStop(Color.FromArgb(192, 77, 201, 255), 0.45),
                                    new GradientStop(Color.FromArgb(224, 192, 255, 77), 0.50),
                                    new GradientStop(Color.FromArgb(192, 255, 200, 55), 0.55),
                                    new GradientStop(Color.FromArgb(112, 255, 77, 155), 0.62),
                                    new GradientStop(Color.FromArgb(0, 255, 77, 155), 0.70),
                                    new GradientStop(Color.FromArgb(0, 255, 77, 155), 1.0),
                                }
                            },
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            RenderTransformOrigin = RelativePoint.Center
                        };
                        rclip.Child = rgbBand;
                        grid.Children.Add(rclip);
                        // The sweep moves the tilted band from -1.3*size to +1.3*size over 2.8 s
                        // with sine easing. Because the band is centred, these offsets are
                        // symmetric around the middle of the avatar.
                        RunForever(rgbBand, rclip,
                            TimeSpan.FromMilliseconds(2800),
                            new SineEaseInOut(), PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"translateX({-size * 1.3}px) rotate(14deg)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"translateX({size * 1.3}px) rotate(14deg)"))));
                        // A separate 1.6 s opacity pulse between 0.55 and 0.85 on the same band.
                        // Its period differs from the 2.8 s sweep, so the two drift in and out of
                        // phase and the brightness of each pass varies.
                        RunForever(rgbBand, rclip,
                            TimeSpan.FromMilliseconds(1600),
                            new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.OpacityProperty, 0.55)),
                            Frame(1, new Setter(Visual.OpacityProperty, 0.85)));
                    }
                    break;

                // ── New simple PFP overlays ─────────────────────────────────

                case "holo":
                    {
                        // This case only delegates. All of its elements and animations come from
                        // AddInteractiveHoloEffect.
                        AddInteractiveHoloEffect(grid, size);
                    }
                    break;
                case "graffiti":
                    {
                        AddGraffitiEffect(grid, size);
                    }
                    break;
                case "breathe":
                    {
                        // Unlike the other cases, "breathe" adds no child and animates the avatar
                        // grid itself. Setting the grid's origin to its centre makes the scale
                        // grow evenly, and this change stays on the caller's grid.
                        grid.RenderTransformOrigin = RelativePoint.Center;
                        // The grid's RenderTransform alternates between scale 0.96 and 1.04 every
                        // 1.8 s with sine easing. The picture and any overlays already in the grid
                        // pulse with it.
                        RunForever(grid,
                            TimeSpan.FromMilliseconds(1800),
                            new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"scale(0.96)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"scale(1.04)"))));
                    }
                    break;
                case "confetti":
                    // Confetti, snow and petals pass +1 as the signed argument, while hearts,
                    // bubbles, embers and zzz pass -1. The positional count and duration, here 14
                    // and 2600, are passed through unchanged. The lambda builds one sprite from
                    // the size value bs that AddDriftField gives it.
                    AddDriftField(grid, size, 14, +1, 2600, spin: true, sway: true, fadeInOut: false, makeSprite: bs =>
                    {
                        // Each sprite is a rounded strip half as tall as it is wide. Its colour is
                        // drawn from ConfettiPalette through Random.Shared on every call, so
                        // sprites in one field can differ in colour. Next(Length) returns an index
                        // from 0 to Length - 1.
                        var r = new Avalonia.Controls.Shapes.Rectangle
                        {
                            Width = bs,
                            Height = bs * 0.5,
                            Fill = new SolidColorBrush(ConfettiPalette[Random.Shared.Next(ConfettiPalette.Length)]),
                            RadiusX = bs * 0.12,
                            RadiusY = bs * 0.12,
                            IsHitTestVisible = false
                        };
                        return r;
                    });
                    break;
                case "hearts":
                    AddDriftField(grid, size, 10, -1, 3200, spin: false, sway: true, fadeInOut: true, makeSprite: bs =>
                    {
                        // PickPink is called once per sprite, so each heart can get its own colour
                        // before MakeHeart builds the shape.
                        var col = PickPink();
                        return MakeHeart(bs, new SolidColorBrush(col));
                    });
                    break;
                case "bubbles":
                    AddDriftField(grid, size, 11, -1, 3400, spin: false, sway: true, fadeInOut: true, makeSprite: bs =>
                    {
                        return MakeBubble(bs);
                    });
                    break;
                case "snow":
                    // Snowflakes are plain near-white dots at 55% of the sprite size. This field
                    // uses the largest count of the drift cases, 15, and a 3.8 s duration.
                    AddDriftField(grid, size, 15, +1, 3800, spin: false, sway: true, fadeInOut: false, makeSprite: bs =>
                    {
                        var r = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = bs * 0.55,
                            Height = bs * 0.55,
                            Fill = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                            IsHitTestVisible = false
                        };
                        return r;
                    });
                    break;
                case "embers":
                    AddDriftField(grid, size, 12, -1, 2400, spin: false, sway: true, fadeInOut: true, makeSprite: bs =>
                    {
                        var col = PickEmber();
                        var ball = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = bs * 0.5,
                            Height = bs * 0.5,
                            Fill = new SolidColorBrush(col),
                            IsHitTestVisible = false
                        };
                        // The glow is rebuilt from only the R, G and B of the picked colour, so
                        // any alpha in that colour is dropped. The shadow's own Opacity of 0.9
                        // then sets its strength.
                        ball.Effect = new Avalonia.Media.DropShadowEffect
                        {
                            Color = Color.FromRgb(col.R, col.G, col.B),
                            BlurRadius = bs * 0.9,
                            OffsetX = 0, OffsetY = 0, Opacity = 0.9
                        };
                        return ball;
                    });
                    break;
                case "neon":
                    {
                        // The ring's stroke is the brush GradientByName returns for "rainbow",
                        // with a cyan glow and zero offsets. Its centre origin lets the rotation
                        // below spin it in place.
                        var ring = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size,
                            Height = size,
                            Stroke = GradientByName("rainbow"),
                            StrokeThickness = 3.0,
                            IsHitTestVisible = false,
                            RenderTransformOrigin = RelativePoint.Center,
                            Effect = new DropShadowEffect
                            {
                                Color = Color.FromRgb(0, 229, 255),
                                BlurRadius = 18, OffsetX = 0, OffsetY = 0, Opacity = 0.9
                            }
                        };
                        grid.Children.Add(ring);
                        // A steady 4 s full turn carries the gradient's colours around the ring.
                        RunForever(ring,
                            TimeSpan.FromSeconds(4),
                            null, PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"rotate(360deg)"))));
                        // A 1.3 s opacity pulse between 0.55 and 1 runs alongside the rotation. It
                        // writes a different property, so the two animations on this ring do not
                        // conflict.
                        RunForever(ring,
                            TimeSpan.FromMilliseconds(1300),
                            new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.OpacityProperty, 0.55)),
                            Frame(1, new Setter(Visual.OpacityProperty, 1.0)));
                    }
                    break;
                case "orbit":
                    {
                        // The three satellite colours are read by index in the loop below, so its
                        // bound of 3 must match this array's length.
                        var sats = new[] {
                            Color.FromRgb(255, 215, 55),
                            Color.FromRgb(79, 195, 247),
                            Color.FromRgb(255, 107, 213)
                        };
                        for (int i = 0; i < 3; i++)
                        {
                            // Each satellite is 15% of the avatar size, so it is 15 px on a 100 px
                            // avatar.
                            double dotSize = size * 0.15;
                            // Each satellite gets its own full-size, centred pivot grid. Rotating
                            // the pivot about its centre moves the dot, pinned at the pivot's top
                            // edge, around the avatar on a circle.
                            var orbitPivot = new Grid
                            {
                                Width = size,
                                Height = size,
                                IsHitTestVisible = false,
                                RenderTransformOrigin = RelativePoint.Center
                            };
                            var dot = MakeStar(dotSize, new SolidColorBrush(sats[i]));
                            dot.HorizontalAlignment = HorizontalAlignment.Center;
                            dot.VerticalAlignment = VerticalAlignment.Top;
                            // The negative top margin lifts the star by 40% of its size above the
                            // pivot's edge, so it sits across the avatar's border. For size 100 it
                            // rises 6 px.
                            dot.Margin = new Thickness(0, -dotSize * 0.4, 0, 0);
                            dot.Effect = new DropShadowEffect
                            {
                                Color = sats[i],
                                BlurRadius = dotSize * 0.8,
                                OffsetX = 0, OffsetY = 0, Opacity = 0.9
                            };
                            orbitPivot.Children.Add(dot);
                            grid.Children.Add(orbitPivot);

                            // The start angles 0, 120 and 240 space the three satellites evenly.
                            // Each one animates from its own start angle to that angle plus 360
                            // over the same 5 s, so the spacing holds through every turn.
                            double startAngle = i * 120;
                            RunForever(orbitPivot,
                                TimeSpan.FromSeconds(5),
                                null, PlaybackDirection.Normal, TimeSpan.Zero,
                                Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"rotate({startAngle}deg)"))),
                                Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"rotate({startAngle + 360}deg)"))));
                        }
                    }
                    break;
                case "duckpond":
                    {
                        AddDuckPondEffect(grid, size);
                    }
                    break;
                case "raincloud":
                    {
                        AddRainCloudEffect(grid, size);
                    }
                    break;

                case "zzz":
                    // The sprite is a bold "Z" whose font size is 1.1 times the sprite size. With
                    // a count of 7, this is the sparsest drift field.
                    AddDriftField(grid, size, 7, -1, 3600, spin: false, sway: true, fadeInOut: true, makeSprite: bs =>
                    {
                        var tb = new Avalonia.Controls.TextBlock
                        {
                            Text = "Z",
                            FontSize = bs * 1.1,
                            FontWeight = Avalonia.Media.FontWeight.ExtraBold,
                            Foreground = new SolidColorBrush(Color.FromArgb(220, 191, 200, 255)),
                            IsHitTestVisible = false
                        };
                        return tb;
                    });
                    break;
                case "halo":
                    {
                        // The halo is a flat ellipse, 46% by 15% of the avatar, pinned at the top.
                        // Its stroke width is never less than 2 px: a 40 px avatar gives 1.4,
                        // raised to 2, and a 100 px avatar gives 3.5. The small negative margin
                        // nudges it just above the grid's top edge.
                        var halo = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size * 0.46,
                            Height = size * 0.15,
                            Stroke = new SolidColorBrush(Color.FromRgb(255, 215, 0)),
                            StrokeThickness = Math.Max(2.0, size * 0.035),
                            IsHitTestVisible = false,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, -size * 0.02, 0, 0),
                            RenderTransformOrigin = RelativePoint.Center,
                            Effect = new DropShadowEffect
                            {
                                Color = Color.FromRgb(255, 215, 0),
                                BlurRadius = size * 0.12,
                                OffsetX = 0, OffsetY = 0, Opacity = 0.8
                            }
                        };
                        grid.Children.Add(halo);
                        // Every 1.9 s, alternating with sine easing, the halo bobs up by 3.5% of
                        // the avatar size and brightens from 0.85 to 1 opacity. For size 100 that
                        // rise is 3.5 px.
                        RunForever(halo,
                            TimeSpan.FromMilliseconds(1900),
                            new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"translate(0px, 0px)")),
                                        new Setter(Visual.OpacityProperty, 0.85)),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"translate(0px, {-size * 0.035}px)")),
                                        new Setter(Visual.OpacityProperty, 1.0)));
                    }
                    break;
                case "ufo":
                    {
                        // The full-size host grid serves as a rotating pivot, like the orbit
                        // satellites. The saucer is placed at the host's top edge, so rotating the
                        // host carries the saucer around the avatar.
                        var host = new Grid
                        {
                            Width = size,
                            Height = size,
                            IsHitTestVisible = false,
                            RenderTransformOrigin = RelativePoint.Center
                        };
                        var saucer = MakeSaucer(size * 0.30);
                        saucer.HorizontalAlignment = HorizontalAlignment.Center;
                        saucer.VerticalAlignment = VerticalAlignment.Top;
                        // The negative margin lifts the saucer by 10% of the avatar size so it
                        // circles just outside the picture's top edge. The saucer turns with the
                        // host, so its orientation follows its position on the circle.
                        saucer.Margin = new Thickness(0, -size * 0.10, 0, 0);
                        host.Children.Add(saucer);
                        grid.Children.Add(host);
                        // One full turn of the host every 6 s with no easing moves the saucer at a
                        // steady speed.
                        RunForever(host,
                            TimeSpan.FromSeconds(6),
                            null, PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"rotate(360deg)"))));
                    }
                    break;
                case "googly":
                    // The two eyes sit 13% of the size left and right of centre. They get
                    // different periods of 3.1 s and 4.3 s, and only the right one is reversed, so
                    // their motion rarely lines up.
                    AddGooglyEye(grid, size, offsetX: -size * 0.13, seconds: 3.1, reverse: false);
                    AddGooglyEye(grid, size, offsetX: +size * 0.13, seconds: 4.3, reverse: true);
                    break;
                case "catears":
                    AddCatEars(grid, size);
                    break;
                case "angel":
                    // A recursive call reuses the "halo" case, then both light wings are added.
                    // The nested call has its own try, so a halo failure does not stop the wings
                    // from being added.
                    AddPfpEffect(grid, "halo", size);
                    AddWing(grid, size, left: true, dark: false);
                    AddWing(grid, size, left: false, dark: false);
                    break;
                case "darkwings":
                    // The dark wings use the same AddWing helper as "angel" but with dark set, and
                    // without the halo.
                    AddWing(grid, size, left: true, dark: true);
                    AddWing(grid, size, left: false, dark: true);
                    break;
                case "roses":
                    AddRoses(grid, size);
                    break;

                // ── Flame and gold rings ──
                case "flamering":
                    {
                        // The flame ring's stroke is the "fire" brush. It is 4 px larger than the
                        // avatar with a -2 margin so it stays centred outside the picture, and an
                        // orange glow with zero offset surrounds it.
                        var fire = GradientByName("fire");
                        var flameRing = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size + 4,
                            Height = size + 4,
                            Stroke = fire,
                            StrokeThickness = 2.6,
                            IsHitTestVisible = false,
                            Margin = new Thickness(-2),
                            RenderTransformOrigin = RelativePoint.Center,
                            Effect = new DropShadowEffect
                            {
                                Color = Color.FromRgb(255, 122, 31),
                                BlurRadius = 16, OffsetX = 0, OffsetY = 0, Opacity = 0.85
                            }
                        };
                        grid.Children.Add(flameRing);
                        // The flame ring gets a 3 s full turn plus a fast 420 ms opacity flicker
                        // between 0.7 and 1. These animate different properties, so both run at
                        // once.
                        RunForever(flameRing,
                            TimeSpan.FromSeconds(3),
                            null, PlaybackDirection.Normal, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"rotate(360deg)"))));
                        RunForever(flameRing,
                            TimeSpan.FromMilliseconds(420),
                            new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.OpacityProperty, 0.7)),
                            Frame(1, new Setter(Visual.OpacityProperty, 1.0)));
                        // An inner dashed gold ring at the avatar's exact size sits inside the
                        // larger flame ring.
                        var gold = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size,
                            Height = size,
                            Stroke = new SolidColorBrush(Color.FromArgb(176, 255, 200, 55), 1.0),
                            StrokeThickness = 1.4,
                            StrokeDashArray = new AvaloniaList<double> { 2.5, 3.5 },
                            IsHitTestVisible = false,
                            RenderTransformOrigin = RelativePoint.Center
                        };
                        grid.Children.Add(gold);
                        // PlaybackDirection.Reverse plays the 0 to 360 degree frames backwards, so
                        // the gold ring turns opposite to the flame ring and at its own 5 s
                        // period.
                        RunForever(gold,
                            TimeSpan.FromSeconds(5),
                            null, PlaybackDirection.Reverse, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)"))),
                            Frame(1, new Setter(Visual.RenderTransformProperty, Ops($"rotate(360deg)"))));
                    }
                    break;
                case "goldring":
                    {
                        // The gold ring is 2 px larger than the avatar with a -1 margin to stay
                        // centred. Its diagonal gradient goes from pale to deep gold, and it gets
                        // a gold glow with zero offset.
                        var ring = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = size + 2,
                            Height = size + 2,
                            Stroke = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                                GradientStops =
                                {
                                    new GradientStop(Color.FromRgb(255, 233, 160), 0.0),
                                    new GradientStop(Color.FromRgb(255, 200, 55), 0.5),
                                    new GradientStop(Color.FromRgb(200, 138, 26), 1.0),
                                }
                            },
                            StrokeThickness = 2.2,
                            IsHitTestVisible = false,
                            Margin = new Thickness(-1),
                            RenderTransformOrigin = RelativePoint.Center,
                            Effect = new DropShadowEffect
                            {
                                Color = Color.FromRgb(255, 215, 0),
                                BlurRadius = 18, OffsetX = 0, OffsetY = 0, Opacity = 0.75
                            }
                        };
                        grid.Children.Add(ring);
                        // The gold ring never rotates, so its gradient highlight stays fixed. Only
                        // its opacity breathes between 0.55 and 1 every 2.4 s.
                        RunForever(ring,
                            TimeSpan.FromMilliseconds(2400),
                            new SineEaseInOut(), PlaybackDirection.Alternate, TimeSpan.Zero,
                            Frame(0, new Setter(Visual.OpacityProperty, 0.55)),
                            Frame(1, new Setter(Visual.OpacityProperty, 1.0)));
                    }
                    break;
                case "sweat":
                    AddSweatDrops(grid, size);
                    break;
                case "wind":
                    AddWindSwooshes(grid, size);
                    break;

                // ── Drifting field children for the rest of the effect library ──
                case "petals":
                    // Petals use the same positive signed argument as confetti and snow and, like
                    // confetti, set spin. Each sprite is an oval 55% as tall as it is wide, filled
                    // with a diagonal gradient from light to deeper pink.
                    AddDriftField(grid, size, 12, +1, 3400, spin: true, sway: true, fadeInOut: false, makeSprite: bs =>
                    {
                        var pe = new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = bs,
                            Height = bs * 0.55,
                            Fill = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                                GradientStops =
                                {
                                    new GradientStop(Color.FromArgb(230, 255, 194, 214), 0.0),
                                    new GradientStop(Color.FromArgb(230, 255, 143, 184), 1.0),
                                }
                            },
                            IsHitTestVisible = false
                        };
                        return pe;
                    });
                    break;
                case "starrynight":
                    AddStarryNight(grid, size);
                    break;
                case "banana":
                    {
                        AddPixelBanana(grid, size);
                    }
                    break;
            }
        }
        catch { }
    }

}
