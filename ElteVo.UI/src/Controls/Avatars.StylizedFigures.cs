using System.Collections.Generic;
using Avalonia.Media;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Styling;
using AvControls = Avalonia.Controls.Controls;

namespace ElteVo.UI.Controls;

/// <summary>
/// Hand-built stylized avatars drawn with vector primitives:
///  <list type="number">
///    <item>Duck in pond — circular clip + gradient pond with a drifting, bobbing white duck.</item>
///    <item>Googly eye — white sclera with a heavy black pupil spinning around the eyeball.</item>
///    <item>Cloud — overlapping fluffy ellipses.</item>
///    <item>Flying saucer — dome over an elliptical hull with a row of colored lights.</item>
///  </list>
/// Pupils are vector shapes, not emoji glyphs, so eyeballs can animate smoothly.
/// </summary>
public static partial class Avatars
{
    // -------- Duck in pond --------
    private static void AddDuckPondEffect(Grid grid, double size)
    {
        // The circular clip on this transparent host trims the pond, the duck and the water front
        // to the avatar circle. Hit testing is off so the decoration never takes pointer input
        // from the control below.
        var mask = new Border
        {
            Width = size, Height = size,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Clip = new EllipseGeometry(new Rect(0, 0, size, size))
        };
        var content = new Grid { Width = size, Height = size, IsHitTestVisible = false };
        mask.Child = content;
        grid.Children.Add(mask);

        // The pond takes 92% of the width and 38% of the height. For size 100 that is 92 by 38,
        // resting 1 above the bottom edge.
        double potW = size * 0.92, potH = size * 0.38;

        // Pond body (drawn in clip circle)
        var body = new Ellipse
        {
            Width = potW, Height = potH,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, size * 0.01),
            Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(0x8E, 0xD4, 0xF7), 0.0),
                    new GradientStop(Color.FromRgb(0x2E, 0x86, 0xC1), 0.55),
                    new GradientStop(Color.FromRgb(0x1F, 0x63, 0x96), 1.0)
                }
            },
            Stroke = new SolidColorBrush(Color.FromArgb(0xB0, 0x17, 0x50, 0x7A)),
            StrokeThickness = 1.2,
            IsHitTestVisible = false
        };
        content.Children.Add(body);

        // Duck — sized to fit the pond and anchored above its bottom edge,
        // drifting and bobbing gently like a real duck on the water.
        double duckSize = size * 0.30;
        // This amplitude is used for the sideways drift, not the vertical bob. For size 100 the
        // duck swings from -6 to +6 px, while the bob below only lifts it 1.6 px.
        double bobAmp = size * 0.06;

        var duck = MakeDuck(duckSize);
        duck.RenderTransformOrigin = RelativePoint.Center;

        // The drift and the bob are on separate elements, the host and the duck. Each
        // RenderTransform is replaced by its own animation, so keeping them apart lets both
        // motions combine. The bottom margin of 0.185*size keeps the duck's lower part behind the
        // water front.
        var duckHost = new Border
        {
            Child = duck,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, size * 0.185),
            RenderTransformOrigin = RelativePoint.Center
        };
        content.Children.Add(duckHost);

        // Gentle side-to-side drift — small translation reads as a duck drifting
        // across the pond rather than a wiggling icon
        RunForever(duckHost, mask, TimeSpan.FromSeconds(2.6), new SineEaseInOut(),
            PlaybackDirection.Alternate, TimeSpan.Zero,
            new[]
            {
                Frame(0, new[] { new Setter(Visual.RenderTransformProperty, Ops($"translate({-bobAmp}px)")) }),
                Frame(1, new[] { new Setter(Visual.RenderTransformProperty, Ops($"translate({bobAmp}px)")) })
            });

        // Vertical bob (independent period for organic feel)
        RunForever(duck, mask, TimeSpan.FromMilliseconds(850), new SineEaseInOut(),
            PlaybackDirection.Alternate, TimeSpan.Zero,
            new[]
            {
                Frame(0, new[] { new Setter(Visual.RenderTransformProperty, Ops($"translate(0px, 0px)")) }),
                Frame(1, new[] { new Setter(Visual.RenderTransformProperty, Ops($"translate(0px, {-size * 0.016}px)")) })
            });

        // Translucent water front over the lower part of the pond, drawn above the duck
        var overlay = new Ellipse
        {
            Width = potW, Height = potH,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, size * 0.01),
            Fill = new SolidColorBrush(Color.FromArgb(0x9C, 0x2A, 0x7C, 0xB5)),
            IsHitTestVisible = false,
            Clip = new RectangleGeometry(new Rect(0, potH * 0.42, potW, potH * 0.58))
        };
        // The water front is added after the duck so it draws on top of it. Its clip keeps only
        // the lower 58% of the ellipse, starting at 0.42*potH, so the duck's lower body looks
        // submerged while the upper part stays clear.
        content.Children.Add(overlay);
    }

    /// <summary>Plastic duck — white body, head, orange beak, black dot eye, wing.</summary>
    private static Control MakeDuck(double s)
    {
        // Every part is placed as a fraction of s, so the duck scales as one shape. The canvas is
        // 0.9*s tall to fit the body, which reaches 0.84*s.
        var c = new Canvas { Width = s, Height = s * 0.9, IsHitTestVisible = false };

        var white = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
        var shadow = new SolidColorBrush(Color.FromRgb(0xDD, 0xE2, 0xE8));
        var outline = new SolidColorBrush(Color.FromArgb(0x40, 0x6A, 0x78, 0x86));

        // Body
        var body = new Ellipse { Width = s * 0.78, Height = s * 0.50, Fill = white, Stroke = outline, StrokeThickness = s * 0.02 };
        Canvas.SetLeft(body, s * 0.02);
        Canvas.SetTop(body, s * 0.34);
        c.Children.Add(body);

        // Head
        var head = new Ellipse { Width = s * 0.36, Height = s * 0.36, Fill = white, Stroke = outline, StrokeThickness = s * 0.02 };
        Canvas.SetLeft(head, s * 0.50);
        Canvas.SetTop(head, s * 0.05);
        c.Children.Add(head);

        // Beak (orange) on the side of the head
        var beak = new Avalonia.Controls.Shapes.Polygon
        {
            Points = new List<Point> { new Point(s * 0.84, s * 0.16), new Point(s * 1.00, s * 0.21), new Point(s * 0.84, s * 0.28) },
            Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x1A))
        };
        // The beak tip at x = s*1.00 touches the canvas's right edge. Moving it further would
        // reach past the canvas width.
        c.Children.Add(beak);

        // Eye pupil dot (black)
        var eye = new Ellipse
        {
            Width = s * 0.06, Height = s * 0.06,
            Fill = Brushes.Black
        };
        Canvas.SetLeft(eye, s * 0.66);
        Canvas.SetTop(eye, s * 0.14);
        c.Children.Add(eye);

        // Wing suggestion
        var wing = new Ellipse { Width = s * 0.30, Height = s * 0.20, Fill = shadow, Opacity = 0.9 };
        Canvas.SetLeft(wing, s * 0.16);
        Canvas.SetTop(wing, s * 0.44);
        c.Children.Add(wing);

        return c;
    }

    // -------- Cloud --------
    private static Control MakeCloud(double s)
    {
        // The three lobes overlap, and the middle lobe sits highest to form the crown. The right
        // lobe reaches 0.98*s, just inside the width, and the shared translucent fill looks darker
        // where the lobes overlap.
        var canvas = new Canvas { Width = s, Height = s * 0.55, IsHitTestVisible = false };
        var fill = new SolidColorBrush(Color.FromArgb(0xE8, 0x9A, 0xA4, 0xB2));

        var left = new Ellipse { Width = s * 0.48, Height = s * 0.36, Fill = fill };
        Canvas.SetLeft(left, 0);
        Canvas.SetTop(left, s * 0.16);

        var middle = new Ellipse { Width = s * 0.52, Height = s * 0.44, Fill = fill };
        Canvas.SetLeft(middle, s * 0.22);
        Canvas.SetTop(middle, 0);

        var right = new Ellipse { Width = s * 0.46, Height = s * 0.34, Fill = fill };
        Canvas.SetLeft(right, s * 0.52);
        Canvas.SetTop(right, s * 0.18);

        canvas.Children.Add(left);
        canvas.Children.Add(middle);
        canvas.Children.Add(right);
        return canvas;
    }

    private static Control MakeSaucer(double s)
    {
        // The dome is added before the hull, so the hull covers its lower part and only a cap
        // shows above 0.22*s. The hull ends at 0.56*s, inside the 0.62*s canvas height.
        var cv = new Canvas { Width = s, Height = s * 0.62, IsHitTestVisible = false };

        // Dome — rounded sliver on top
        var dome = new Ellipse
        {
            Width = s * 0.44, Height = s * 0.40,
            Fill = new SolidColorBrush(Color.FromArgb(0xA8, 0x8F, 0xE7, 0xFF))
        };
        Canvas.SetLeft(dome, s * 0.28);
        Canvas.SetTop(dome, 0);
        cv.Children.Add(dome);

        // Hull — wide ellipse below
        var hull = new Ellipse
        {
            Width = s, Height = s * 0.34,
            Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(0xC8, 0xD2, 0xDC), 0.0),
                    new GradientStop(Color.FromRgb(0x6E, 0x7B, 0x8A), 1.0)
                }
            }
        };
        Canvas.SetLeft(hull, 0);
        Canvas.SetTop(hull, s * 0.22);
        cv.Children.Add(hull);

        // Colored lights (small dot ellipses on the hull)
        var dotColors = new[]
        {
            Color.FromRgb(0xFF, 0xE7, 0x65), Color.FromRgb(0x6F, 0xFF, 0x8F), Color.FromRgb(0xFF, 0x6B, 0xD5)
        };
        for (int i = 0; i < dotColors.Length; i++)
        {
            var dot = new Ellipse { Width = s * 0.09, Height = s * 0.09, Fill = new SolidColorBrush(dotColors[i]) };
            // The lights are spaced 0.24*s apart, with their left edges at 0.22, 0.46 and 0.70 of
            // s. Adding more colours would push the lights toward the right end of the hull, and a
            // fourth light would sit at 0.94*s.
            Canvas.SetLeft(dot, s * (0.22 + i * 0.24));
            Canvas.SetTop(dot, s * 0.34);
            cv.Children.Add(dot);
        }

        return cv;
    }

    // -------- Googly eye (one of two) --------
    private static void AddGooglyEye(Grid grid, double size, double offsetX, double seconds, bool reverse)
    {
        // The eye diameter scales with the avatar, and the pupil dot and its top inset scale with
        // r. For size 100, r is 24, the dot is about 10 and it sits 2.4 below the eye's top edge.
        double r = size * 0.24;

        // Two-layer eye: static white sclera under a separately rotating pupil.
        var host = new Grid
        {
            Width = r, Height = r,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(offsetX * 2, size * 0.22, 0, 0)
        };

        // Sclera — full eyeball (white circle with a light grey outline)
        host.Children.Add(new Ellipse
        {
            Width = r, Height = r,
            Fill = Brushes.White,
            Stroke = new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0)),
            StrokeThickness = 1
        });

        // Pupil — heavy black dot, shifted toward the top of the eyeball so the
        // rotation reads as the pupil zipping around
        var pupil = new Grid
        {
            Width = r, Height = r,
            IsHitTestVisible = false,
            RenderTransformOrigin = RelativePoint.Center
        };
        pupil.Children.Add(new Ellipse
        {
            Width = r * 0.42, Height = r * 0.42,
            Fill = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, r * 0.1, 0, 0)
        });
        host.Children.Add(pupil);

        grid.Children.Add(host);

        // Rotation only. The pupil rotating around its own centre while kept
        // in top alignment sweeps the gaze wide.
        double end = reverse ? -360 : 360;
        // The pupil grid is the same size as the sclera and turns about its centre, so the
        // top-aligned dot circles the eyeball's middle. Negating the end angle reverses the spin,
        // and a null easing keeps the rate linear so each loop joins the next without a pause.
        RunForever(pupil, host, TimeSpan.FromSeconds(seconds), null, PlaybackDirection.Normal, TimeSpan.Zero,
            new[]
            {
                Frame(0, new[] { new Setter(Visual.RenderTransformProperty, Ops($"rotate(0deg)")) }),
                Frame(1, new[] { new Setter(Visual.RenderTransformProperty, Ops($"rotate({end}deg)")) })
            });
    }

}
