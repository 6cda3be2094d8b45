using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ElteVo.Services.Cosmetics;
using ElteVo.Services.SignalRService;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using System.Linq;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Controls;

public static partial class Avatars
{
    private static void AddInteractiveHoloEffect(Grid grid, double size)
    {
        // Layer clipped to the avatar circle; faint at rest, brightened on hover.
        var clip = new Border
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Clip = new EllipseGeometry(new Rect(0, 0, size, size)),
            Opacity = 0.45,
        };

        // Foil colours shared by the cool and warm layers; each layer starts the
        // sequence at a different offset.
        var pairA = new[]
        {
            Color.FromRgb(0xff, 0x40, 0xd0), // hot pink / violet
            Color.FromRgb(0x40, 0xe0, 0xff), // cyan
            Color.FromRgb(0xc8, 0xff, 0x50), // lime
            Color.FromRgb(0x90, 0x60, 0xff), // deep violet
        };

        GradientStops Pattern(int shift)
        {
            var stops = new GradientStops();
            for (int i = 0; i < pairA.Length; i++)
            {
                // Shift rotates which colour opens the sequence, so Pattern(0) and Pattern(2)
                // never put the same hue in the same band.
                var p = pairA[(i + shift) % pairA.Length];
                // Stop offsets step by 1/4 per colour, so with four colours a band starts at 0,
                // 0.25, 0.5 and 0.75. Within a band the colour fades in from clear to alpha 0xc0
                // at 0.42 of the band, then back to clear at 0.84.
                double o = (double)i / pairA.Length;
                double q = 1.0 / pairA.Length;
                stops.Add(new GradientStop(Color.FromArgb(0x00, p.R, p.G, p.B), o));
                stops.Add(new GradientStop(Color.FromArgb(0xc0, p.R, p.G, p.B), o + q * 0.42));
                stops.Add(new GradientStop(Color.FromArgb(0x00, p.R, p.G, p.B), o + q * 0.84));
            }
            // Without this closing clear stop the gradient would end on the last band's fade; with
            // it the ramp to 1.0 stays transparent and the repeat seam at 1.0 meets the next
            // band's clear start.
            var last = pairA[shift % pairA.Length];
            stops.Add(new GradientStop(Color.FromArgb(0x00, last.R, last.G, last.B), 1.0));
            return stops;
        }

        // Cool layer: 45° repeating gradient.
        var coolAxisPx = size * 0.45;
        var coolT = new TranslateTransform();
        var coolBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.45, 0.45, RelativeUnit.Relative),
            SpreadMethod = GradientSpreadMethod.Repeat,
            GradientStops = Pattern(0),
            Transform = coolT,
        };
        var coolLayer = new Rectangle { Width = size, Height = size, Fill = coolBrush, Opacity = 0.85 };

        // Warm layer: 135° repeating gradient, crossing the cool layer.
        var warmAxisPx = size * 0.72;
        var warmT = new TranslateTransform();
        var warmBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.72, 0.28, RelativeUnit.Relative),
            SpreadMethod = GradientSpreadMethod.Repeat,
            GradientStops = Pattern(2),
            Transform = warmT,
        };
        var warmLayer = new Rectangle { Width = size, Height = size, Fill = warmBrush, Opacity = 0.38 };

        // Hover-only specular highlight: white radial spot that tracks the cursor.
        var specBrush = new RadialGradientBrush
        {
            GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.32, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(0.32, RelativeUnit.Relative),
        };
        specBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xb0, 0xff, 0xff, 0xff), 0.0));
        specBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x60, 0xff, 0xff, 0xff), 0.45));
        specBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xff, 0xff, 0xff), 1.0));
        var specLayer = new Rectangle { Width = size, Height = size, Fill = specBrush, Opacity = 0 };

        var inner = new Grid { Width = size, Height = size, IsHitTestVisible = false };
        inner.Children.Add(coolLayer);
        inner.Children.Add(warmLayer);
        inner.Children.Add(specLayer);
        clip.Child = inner;
        grid.Children.Add(clip);

        // ── Idle motion: both layers drift along their own axes with different periods.
        var idleClock = Stopwatch.StartNew();
        bool hovering = false;
        var idle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        idle.Tick += (_, _) =>
        {
            long t0 = TickProfiler.Begin();
            double idleMs = idleClock.Elapsed.TotalMilliseconds;
            // Cool drifts along its own 45° axis.
            double coolPhase = (idleMs / 3600.0) % 1.0;
            // Moving X and Y by the same amount slides the brush along its own 45° axis. One full
            // phase moves it by coolAxisPx, which matches the brush's repeat span of 0.45 × size,
            // so the pattern loops without a jump.
            coolT.X = coolPhase * coolAxisPx;
            coolT.Y = coolPhase * coolAxisPx;
            // Warm drifts up-right along its 135° axis on a longer period.
            double warmPhase = (idleMs / 5400.0) % 1.0;
            // The X shift is positive and the Y shift is negative, which matches the warm brush's
            // axis from (0,1) to (0.72,0.28). One phase equals its 0.72 × size repeat, so the wrap
            // is seamless.
            warmT.X = warmPhase * warmAxisPx;
            warmT.Y = -(warmPhase * warmAxisPx);
            TickProfiler.End("Avatars.holo", t0);
        };

        // Only the idle timer is paused while the grid is detached. If the grid is re-attached
        // while the pointer is over it, the timer stays off so the pointer-driven offsets are not
        // overwritten.
        grid.AttachedToVisualTree += (_, _) => { if (!hovering) idle.Start(); };
        grid.DetachedFromVisualTree += (_, _) => idle.Stop();
        // Already loaded: start the idle motion right away.

        if (grid.IsLoaded && !hovering) idle.Start();

        // This border is added after the clip layer and is the only hit-testable piece of the
        // effect, so it receives the pointer events over the whole circle.
        var hover = new Border
        {
            Width = size,
            Height = size,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(size / 2),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        grid.Children.Add(hover);

        var hoverTransition = 180;
        var leaveTransition = 320;
        hover.PointerEntered += (_, _) =>
        {
            hovering = true;
            // The idle tick writes the same transforms as PointerMoved. It has to stop here, or
            // the two would fight over coolT and warmT.
            idle.Stop();
            // Light up: brighter foil, specular spot revealed.
            FadeTo(clip, 1.0, hoverTransition, new SineEaseOut());
            FadeTo(specLayer, 0.75, hoverTransition, new SineEaseOut());
        };
        hover.PointerExited += (_, _) =>
        {
            hovering = false;
            FadeTo(clip, 0.45, leaveTransition, new SineEaseIn());
            FadeTo(specLayer, 0, 260, new SineEaseIn());
            // Restarting the idle timer resumes drifting from the stopwatch's time, so the layers
            // jump away from the last pointer offsets.
            idle.Start();
        };
        hover.PointerMoved += (_, e) =>
        {
            var p = e.GetPosition(hover);
            // Normalised: -1 at left edge, 0 at centre, +1 at right edge (and same vertically).
            double nx = Math.Clamp((p.X - size / 2) / (size / 2), -1.0, 1.0);
            double ny = Math.Clamp((p.Y - size / 2) / (size / 2), -1.0, 1.0);
            // Cool follows the cursor, warm moves the opposite way, so the
            // interference pattern shifts with the pointer.
            coolT.X = nx * coolAxisPx * 1.6;
            coolT.Y = ny * coolAxisPx * 0.8;
            warmT.X = -nx * warmAxisPx * 1.3;
            warmT.Y = -ny * warmAxisPx * 0.65;
            // Horizontal position balances the layers: cool is stronger toward the
            // left edge, warm toward the right.
            double coolStrength = 0.65 + (1.0 - (nx + 1.0) * 0.5) * 0.35;
            double warmStrength = 0.45 + ((nx + 1.0) * 0.5) * 0.35;
            coolLayer.Opacity = coolStrength;
            warmLayer.Opacity = warmStrength;
            // Specular spot follows the cursor exactly. Radius tightens with distance from
            // centre so edge-hover produces a tighter glint.
            double dist = Math.Sqrt(nx * nx + ny * ny);
            // The radius goes from 0.32 at the centre down to 0.16. The floor is reached only when
            // dist ≥ 1.23, which can happen in the corners, where dist reaches √2.
            double r = 0.32 - Math.Min(0.16, dist * 0.13);
            // Brush points are relative to the layer, which has the same size as the hover border,
            // so dividing the local pointer position by size maps it straight onto the brush.
            var rp = new RelativePoint(p.X / size, p.Y / size, RelativeUnit.Relative);
            specBrush.Center = rp;
            specBrush.GradientOrigin = rp;
            specBrush.RadiusX = new RelativeScalar(r, RelativeUnit.Relative);
            specBrush.RadiusY = new RelativeScalar(r, RelativeUnit.Relative);
        };
    }
    // ─────────────────────────────────────────────────────────────────────────
    // Graffiti — animated marker stroke with drips, scaled to an avatar and
    // drawn in black so it reads on any accent colour. A wider, faint dark
    // backing stroke under the marker keeps it visible on light backgrounds.
    // ─────────────────────────────────────────────────────────────────────────
    private static void AddGraffitiEffect(Grid grid, double size)
    {
        var s = new GraffitiAnimState();

        var clip = new Border
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Clip = new EllipseGeometry(new Rect(0, 0, size, size)),
        };

        s.inner = new Canvas { Width = size, Height = size, IsHitTestVisible = false };
        clip.Child = s.inner;

        var black = new SolidColorBrush(Color.FromArgb(0xDE, 0x0A, 0x0A, 0x0A));

        // Slashed path scaled to the avatar. Each segment gets a sine bow so the
        // stroke reads like a hand-drawn mark.
        double stroke = size * 0.11;

        Point[] pts =
        {
            new(size * -0.08, size * 0.18), new(size * 1.06, size * 0.34),
            new(size * -0.06, size * 0.52), new(size * 1.08, size * 0.70),
        };

        var ptsList = new List<Point> { pts[0] };
        // Each segment adds 12 points after its start, so the three segments give 1 + 36 = 37
        // points.
        for (int i = 0; i < pts.Length - 1; i++)
        {
            Point a = pts[i], b = pts[i + 1];
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // (px, py) is the unit normal of the segment, so the wiggle offsets points sideways
            // without changing progress along the segment. A zero-length segment would divide by
            // zero here.
            double px = -dy / len, py = dx / len;
            const int steps = 12;
            for (int k = 1; k <= steps; k++)
            {
                double u = (double)k / steps;
                double env = Math.Sin(u * Math.PI);            // 0 at ends, 1 mid
                // The sine envelope is 0 at both ends of every segment, so the corner points stay
                // exactly on pts[] and adjacent segments join without a gap.
                double wig = Math.Sin(u * Math.PI * 3.2 + i * 2.1) * size * 0.022 * env;
                ptsList.Add(new Point(a.X + dx * u + px * wig, a.Y + dy * u + py * wig));
            }
        }
        s.pts = ptsList.ToArray();

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(s.pts[0], false);
            for (int i = 1; i < s.pts.Length; i++) ctx.LineTo(s.pts[i]);
            ctx.EndFigure(false);
        }

        // Segment lengths and total length of the wavy path.
        s.totalLen = 0;
        s.segLen = new double[s.pts.Length - 1];
        for (int i = 1; i < s.pts.Length; i++)
        {
            s.segLen[i - 1] = Math.Sqrt((s.pts[i].X - s.pts[i - 1].X) * (s.pts[i].X - s.pts[i - 1].X) +
                                        (s.pts[i].Y - s.pts[i - 1].Y) * (s.pts[i].Y - s.pts[i - 1].Y));
            s.totalLen += s.segLen[i - 1];
        }
        // The dash values are in units of stroke thickness, which is how Avalonia scales
        // StrokeDashArray. A dash and a gap of totalLen/stroke each cover the whole path. Setting
        // the offset to the same value starts with only the gap visible, so lowering the offset to
        // 0 draws the stroke in.
        s.dashUnits = s.totalLen / stroke;  // one dash and one gap, each the full path length

        // Backing bleed: same black at low alpha, wider, with a dash and gap that
        // each span the whole path; it starts fully hidden like the marker.
        double bleedStroke = stroke * 1.45;
        // The bleed is thicker, so its dash unit is larger. Using its own divisor keeps its dash
        // and gap equal to the same total path length.
        s.bleedUnits = s.totalLen / bleedStroke;
        s.bleed = new Path
        {
            Data = geo,
            Stroke = new SolidColorBrush(Color.FromArgb(0x3C, 0x0A, 0x0A, 0x0A)),
            StrokeThickness = bleedStroke,
            StrokeLineCap = PenLineCap.Flat,
            StrokeJoin = PenLineJoin.Round,
            StrokeDashArray = new() { s.bleedUnits, s.bleedUnits },
            StrokeDashOffset = s.bleedUnits,
            IsHitTestVisible = false,
        };
        s.inner.Children.Add(s.bleed);

        // Main marker stroke on top.
        s.stroke = new Path
        {
            Data = geo,
            Stroke = black,
            StrokeThickness = stroke,
            StrokeLineCap = PenLineCap.Flat,
            StrokeJoin = PenLineJoin.Round,
            StrokeDashArray = new() { s.dashUnits, s.dashUnits },
            StrokeDashOffset = s.dashUnits,
            IsHitTestVisible = false,
        };
        s.inner.Children.Add(s.stroke);

        // The rotation is about the centre, so the slash tilts without shifting out of the
        // circular clip.
        s.inner.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        s.inner.RenderTransform = new RotateTransform(-5.0);

        // Black drips hanging below the stroke; each starts collapsed (vertical scale 0).
        s.drips = new[] { (0.14, 0.32), (0.46, 0.24), (0.68, 0.30), (0.92, 0.38) };
        s.dripScales = new ScaleTransform[s.drips.Length];
        for (int i = 0; i < s.drips.Length; i++)
        {
            var (t, h) = s.drips[i];
            // Drips are anchored at a fraction t of the path length, and h is their full height as
            // a fraction of size.
            Point anchor = s.PointAt(t);
            double dripR = size * 0.05;
            var scale = new ScaleTransform(1, 0);
            s.dripScales[i] = scale;
            var drip = new Border
            {
                Width = dripR,
                Height = size * h,
                CornerRadius = new CornerRadius(dripR / 2),
                Background = black,
                IsHitTestVisible = false,
                RenderTransformOrigin = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                RenderTransform = scale,
            };
            Canvas.SetLeft(drip, anchor.X - dripR / 2);
            // The drips start 0.3 × stroke below the centreline, which is still inside the
            // marker's half-thickness of 0.5 × stroke, so each drip appears to leave the stroke
            // itself.
            Canvas.SetTop(drip, anchor.Y + stroke * 0.3);
            s.inner.Children.Add(drip);
        }

        s.sw = Stopwatch.StartNew();
        s.timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        s.timer.Tick += s.OnTick;

        grid.AttachedToVisualTree += s.OnAttached;
        grid.DetachedFromVisualTree += s.OnDetached;
        if (grid.IsLoaded) s.timer.Start();

        // The clip is added last, so the graffiti draws above whatever is already in the grid.
        grid.Children.Add(clip);
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Ellipse fill + frame overlay.
    // ─────────────────────────────────────────────────────────────────────────────

    public static bool FillEllipse(Ellipse ellipse, string colorHex, string pfpB64)
    {
        var bitmap = DecodePfp(pfpB64);
        if (bitmap != null)
        {
            ellipse.Fill = new ImageBrush(bitmap)
            {
                Stretch = Stretch.UniformToFill
            };
            return true;
        }
        // If the colour string cannot be parsed, the ellipse keeps its existing Fill. In both this
        // case and the plain-colour case the method returns false, so the result means only "a
        // picture was used".
        try { ellipse.Fill = new SolidColorBrush(Color.Parse(colorHex)); } catch { }
        return false;
    }

    public static void ApplyFrameOverlay(Panel host, string peerUsername, double size, Action? onResolved = null)
    {
        // The loop walks backwards so RemoveAt does not skip the element after each one it
        // removes. This also clears any frame from an earlier call before a new one is added.
        for (int i = host.Children.Count - 1; i >= 0; i--)
            if (host.Children[i] is Control c && c.Tag as string == "flc-frame")
                host.Children.RemoveAt(i);

        var sel = SelectionFor(peerUsername, onResolved);
        if (sel == null || string.IsNullOrEmpty(sel.PfpFrame)) return;
        var item = CosmeticsManager.FindItem(sel.PfpFrame);
        if (item == null) return;

        double thickness = 3;
        // Meta values are parsed with the invariant culture, so "2.5" reads the same in every
        // locale. A missing or unparsable value keeps the 3 px default.
        if (item.Meta.TryGetValue("thickness", out var tRaw) &&
            double.TryParse(tRaw, CultureInfo.InvariantCulture, out var t))
            thickness = t;

        // "color" takes precedence. When "color" is present but does not parse, "gradient" is not
        // tried and no ring is drawn.
        var brush = MetaBrush(item);
        if (brush == null) return;

        var overlay = new Ellipse
        {
            Width = size - thickness,
            Height = size - thickness,
            Stroke = brush,
            StrokeThickness = thickness,
            IsHitTestVisible = false,
            Tag = "flc-frame",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        // The ring goes at index 1, above the first child but below everything added after it. On
        // an empty host it goes at index 0.
        host.Children.Insert(Math.Min(1, host.Children.Count), overlay);
    }
    private static readonly ConcurrentDictionary<long, Bitmap> _bitmapCache = new();
    private static readonly ConcurrentDictionary<long, byte> _warmInFlight = new();

    /// <summary>
    /// Per-peer profile cache (avatar colour and profile picture),
    /// keyed case-insensitively by username.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string color, string pfpBase64)> _peerCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Peers with an in-flight GetProfile request so a browse grid rendering
    /// many rows doesn't fire one RPC per row — only one per uncached peer.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _peerFetchInFlight =
        new(StringComparer.OrdinalIgnoreCase);

    // ── GetProfile coalescer ────────────────────────────────────────────────
    // Collapses bursts of per-peer profile requests inside a short window
    // into fewer calls. Waiters are grouped by requested username and
    // guarded by _coalesceLock.
    private static readonly object _coalesceLock = new();
    private static Dictionary<string, List<TaskCompletionSource<ElteVo.Services.SignalRService.SignalRService.UserProfileData?>>> _coalesceWaiters =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Concurrency ceiling for in-flight GetProfile dispatches.
    /// </summary>
    private static readonly SemaphoreSlim _profileFetchGate = new(initialCount: 3, maxCount: 3);

    private static readonly Color[] ConfettiPalette =
    {
        Color.FromRgb(0xFF, 0x4D, 0x6D),
        Color.FromRgb(0xFF, 0xD1, 0x3D),
        Color.FromRgb(0x4D, 0xE1, 0x8A),
        Color.FromRgb(0x4D, 0xB8, 0xFF),
        Color.FromRgb(0xB6, 0x6D, 0xFF),
        Color.FromRgb(0xFF, 0x8A, 0x3D),
    };

    /// <summary>
    /// Builds a linear gradient from relative start/end points and RGB stops.
    /// </summary>
    internal static LinearGradientBrush LinearBrush(
        (double X1, double Y1, double X2, double Y2) pts,
        params (byte R, byte G, byte B, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(pts.X1, pts.Y1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(pts.X2, pts.Y2, RelativeUnit.Relative),
        };
        foreach (var stop in stops)
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(stop.R, stop.G, stop.B), stop.Offset));
        return brush;
    }

    private static Avalonia.Point ScalePoint(double x, double y, ref PointScaleScope space)
        => new(x * space.scale, y * space.scale);
}
