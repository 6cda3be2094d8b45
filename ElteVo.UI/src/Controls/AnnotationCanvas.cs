using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using FendeNor.Engine.Network;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Controls;

/// <summary>
/// Transparent, non-interactive overlay that paints viewer annotations onto the
/// presenter's preview, in the same normalized space as the video. For each viewer Avalonia only <i>draws</i> — no OpenGL,
/// no capture, no encode — so a crowd of annotators is pure CPU.
///
/// Coordinate mapping — the whole correctness story of this overlay. Points
/// arrive normalized over the visible <i>content</i> (1280×720 sharing / the 1080p
/// camera), not over our element bounds: when aspect-preserving letterboxes, target a
/// single rect. <see cref="ContentRect"/> supplies it (in canvas pixels) and every
/// normalized point is mapped through it, so a viewer clicking at a spot sees the dot at
/// the same spot on screen.
///
/// Laser is ephemeral by design: stored as one tiny mutable stroke refreshed on every
/// move (never grows under rapid refresh), held ~1.0 s after release in
/// bright red, then faded over a further ~0.26 s. While any laser stroke is visible a
/// ~60 Hz timer drives that fade; once none are, the timer stops
/// and the canvas goes back to being free. Pen remains cheap too: O(its own small point
/// list) drawn as a Pen, not loops of ellipses.
///
/// Lifetime: the client's marks are cleared at teardown and the server is kept tidy.
/// <see cref="Clear"/> drops everything; <see cref="ClearOwner"/> drops one viewer's.
/// </summary>
[ArmDot.Client.HideStrings]
internal sealed class AnnotationCanvas : Control
{
    // Laser: solid for 1 s after release, then fades out over a further 260 ms.
    private const double LaserHoldMs = 1000;

    private const double LaserFadeMs = 260;
    private const double EraseRadiusPx = 14; // pixel erase radius, measured in content pixels

    // Hard memory cap as a backstop to the per-presenter 256 KB cap the server enforces
    // (and tears down on), so a misbehaving client or a missed clear can't grow a
    // canvas without bound. Oldest drops.
    private const int MaxStrokes = 400;

    // Mirrors the viewer's 9-colour palette order (0..255-tinted in their UI); here the
    // presenter is reading them, so these are the same hues at full bright.
    private static readonly Color LaserRed = Color.FromRgb(0xFF, 0x3B, 0x30);

    private static readonly Color LaserCore = Color.FromRgb(0xFF, 0xEC, 0xE9);

    private static readonly Color[] Palette =
    [
        Colors.White,
        Color.FromRgb(0xFF, 0x52, 0x52),
        Color.FromRgb(0x69, 0xF0, 0xAE),
        Color.FromRgb(0x52, 0xC4, 0xFF),
        Color.FromRgb(0xFF, 0xEA, 0x52),
        Color.FromRgb(0xEA, 0x80, 0xFC),
        Color.FromRgb(0x52, 0xFF, 0xD0),
        Color.FromRgb(0xFF, 0xAB, 0x52),
        Color.FromRgb(0xBB, 0x86, 0xFC),
    ];

    private readonly List<Stroke> _strokes = [];
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private DispatcherTimer? _timer;

    /// <summary>
    /// Supplies the visible content rect (x, y, w, h) in canvas pixels — the letterbox
    /// mapping target. While it is unset, has no area or throws, points are mapped
    /// across the whole control as a best effort.
    /// Assigned by the presenter well.
    /// </summary>
    public Func<(double X, double Y, double W, double H)>? ContentRect;

    public AnnotationCanvas()
    {
        // Hit testing is turned off so pointer input passes through to the preview underneath.
        IsHitTestVisible = false;
        // Clipping keeps marks inside the control, even when a mapped point lies outside the
        // content rect.
        ClipToBounds = true;

        // Stop the refresh timer the moment we leave the tree (well swapped/hidden, or
        // torn down with no Raise after) so a hidden canvas costs nothing.
        DetachedFromVisualTree += (_, _) => StopClock();
    }

    private (double X, double Y, double W, double H) ResolveContentRect()
    {
        try
        {
            var rect = ContentRect?.Invoke();
            if (rect is { W: > 0, H: > 0 } r)
            {
                return r;
            }
        }
        catch
        {
            // A rect probe must never break a paint; fall through to the whole control.
        }

        // This falls back to the full control area. If the bounds are zero, Render then draws
        // nothing.
        return (0, 0, Bounds.Width, Bounds.Height);
    }

    /// <summary>True when there is nothing to draw — lets the host skip redundant work.</summary>
    public bool IsEmpty
    {
        get { lock (_gate) { return _strokes.Count == 0; } }
    }

    /// <summary>
    /// Applies one incoming stroke packet; the repaint is posted to the UI thread.
    /// Apply+invalidate only — never a capture-side restart.
    /// </summary>
    public void Apply(AnnotationProtocol.Stroke? incoming)
    {
        if (incoming is null)
        {
            return;
        }

        try
        {
            bool needsClock = false;
            lock (_gate)
            {
                if (incoming.Tool == AnnotationProtocol.Tool.Eraser)
                {
                    EraseAt(incoming.Points);
                    // After an erase the list only shrinks, so the cap check here has no effect
                    // and simply mirrors the other branch.
                    TrimToCap();
                }
                else
                {
                    var stroke = FindOrCreate(incoming);

                    if (stroke.Tool == AnnotationProtocol.Tool.LaserDot)
                    {
                        // Ephemeral: a fresh refresh replaces the whole (single-point
                        // or tiny-trail) shape, so it never accumulates.
                        stroke.Points.Clear();
                    }

                    foreach (var pt in incoming.Points)
                    {
                        stroke.Points.Add(new Point(pt.X, pt.Y));
                    }

                    // Only the LaserDot tool is cut down to its newest point. LaserLine strokes also
                    // count as IsLaser but keep their whole trail, so they can be drawn as a line.
                    if (stroke.Tool == AnnotationProtocol.Tool.LaserDot && stroke.Points.Count > 1)
                    {
                        // Keep the laser bounded too: only the newest point survives.
                        stroke.Points.RemoveRange(0, stroke.Points.Count - 1);
                    }

                    if (incoming.Phase == AnnotationProtocol.Phase.End)
                    {
                        // The release time also starts the hold period for pen strokes, but only
                        // laser and pointer strokes read it.
                        stroke.ReleasedAtMs = _clock.Elapsed.TotalMilliseconds;

                        // An empty stroke on release: still draw at the final point.
                        if (stroke.Points.Count == 0 && incoming.Points.Length != 0)
                        {
                            stroke.Points.Add(new Point(
                                incoming.Points[^1].X,
                                incoming.Points[^1].Y));
                        }
                    }

                    // This covers both LaserDot and LaserLine, because IsLaser includes both. Any
                    // stroke that fades needs the tick, even one that is still live.
                    needsClock = stroke.IsLaser;
                    TrimToCap();
                }
            }

            // The post happens after the lock is released, so the UI thread never waits on _gate
            // while holding the dispatcher. StartClock also has to run here, because _timer is
            // only touched on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                if (needsClock)
                {
                    StartClock();
                }

                InvalidateVisual();
            }, DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so one bad packet cannot break the caller's receive
            // path.
            UiLog.Add($"[annotate] apply failed: {ex.Message}");
        }
    }

    /// <summary>Drops everything (frame resets, stop annotating, dispose).</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _strokes.Clear();
        }

        Dispatcher.UIThread.Post(InvalidateVisual, DispatcherPriority.Render);
    }

    /// <summary>Drops one viewer's marks (viewer left).</summary>
    public void ClearOwner(string viewerId)
    {
        if (string.IsNullOrEmpty(viewerId))
        {
            return;
        }

        lock (_gate)
        {
            // An ordinal comparison matches viewer ids exactly, the same way FindOrCreate does.
            _strokes.RemoveAll(s => string.Equals(s.OwnerId, viewerId, StringComparison.Ordinal));
        }

        Dispatcher.UIThread.Post(InvalidateVisual, DispatcherPriority.Render);
    }

    // --- Stroke bookkeeping --------------------------------------------------

    private Stroke FindOrCreate(AnnotationProtocol.Stroke incoming)
    {
        // The search runs from newest to oldest, because the most recent strokes are the likely
        // match. A stroke is identified by both its Id and its owner, so two viewers can use the
        // same Id without clashing.
        for (var i = _strokes.Count - 1; i >= 0; i--)
        {
            var s = _strokes[i];
            if (s.Id == incoming.StrokeId && string.Equals(s.OwnerId, incoming.ViewerId, StringComparison.Ordinal))
            {
                return s;
            }
        }

        var created = new Stroke
        {
            OwnerId = incoming.ViewerId,
            Id = incoming.StrokeId,
            Tool = incoming.Tool,
            ColorIndex = incoming.ColorIndex,
        };

        _strokes.Add(created);
        return created;
    }

    private void EraseAt(IReadOnlyList<(float X, float Y)> points)
    {
        if (points.Count == 0)
        {
            return;
        }

        // The radius is a stated pixel distance, measured in
        // content pixels so it matches what each viewer saw — normalized to w/h.
        var r = ResolveContentRect();
        // The pixel radius is turned into normalized units for each axis separately, so the erase
        // area is a circle on screen. For example, with W = 1280 the value is 14/1280 ≈ 0.011.
        var rx = EraseRadiusPx / Math.Max(1, r.W);
        var ry = EraseRadiusPx / Math.Max(1, r.H);

        // If any single point of a pen stroke falls in range, the whole stroke is dropped, not
        // just part of it.
        _strokes.RemoveAll(s =>
        {
            // Only Pen strokes can be erased. LaserDot and LaserLine marks disappear on their own fade.
            if (s.Tool != AnnotationProtocol.Tool.Pen)
            {
                return false;
            }

            foreach (var sp in s.Points)
            {
                foreach (var ep in points)
                {
                    // Dividing by rx and ry maps the erase ellipse onto a unit circle, so a
                    // distance of 1 or less means a hit.
                    var dx = (sp.X - ep.X) / rx;
                    var dy = (sp.Y - ep.Y) / ry;
                    if (dx * dx + dy * dy <= 1d)
                    {
                        return true;
                    }
                }
            }

            return false;
        });
    }

    private void TrimToCap()
    {
        var over = _strokes.Count - MaxStrokes;
        if (over > 0)
        {
            // New strokes are always appended at the end, so removing from the front drops the
            // oldest.
            _strokes.RemoveRange(0, over);
        }
    }

    // --- Laser fade-out clock -----------------------------------------------

    private void StartClock()
    {
        if (_timer is not null)
        {
            return;
        }

        // A 16 ms interval gives roughly 60 ticks per second, enough for a smooth fade.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => OnTick());
        _timer.Start();
    }

    private void StopClock()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void OnTick()
    {
        var now = _clock.Elapsed.TotalMilliseconds;
        var anyLaser = false;
        var removed = false;

        lock (_gate)
        {
            for (var i = _strokes.Count - 1; i >= 0; i--)
            {
                var s = _strokes[i];
                if (!s.IsLaser)
                {
                    continue;
                }

                // A ReleasedAtMs of 0 means the stroke is still held. The stopwatch starts when
                // the canvas is built, so a real release time is always greater than 0.
                if (s.ReleasedAtMs <= 0)
                {
                    anyLaser = true; // still live
                    continue;
                }

                // The stroke is removed once it is LaserHoldMs + LaserFadeMs old. For example,
                // 1000 + 260 = 1260 ms after release.
                if (now - s.ReleasedAtMs >= LaserHoldMs + LaserFadeMs)
                {
                    _strokes.RemoveAt(i);
                    removed = true;
                }
                else
                {
                    anyLaser = true;
                }
            }
        }

        // A redraw is also needed when strokes are removed, so the faded marks actually leave the
        // screen.
        if (anyLaser || removed)
        {
            InvalidateVisual();
        }

        // The timer only stops once no laser or pointer stroke is live or fading. A later Apply
        // starts it again.
        if (!anyLaser)
        {
            StopClock(); // nothing fading — the canvas is free again
        }
    }

    // --- Rendering -----------------------------------------------------------

    private static double LaserAlpha(Stroke s, double nowMs)
    {
        if (s.ReleasedAtMs <= 0)
        {
            return 1d;
        }

        var age = nowMs - s.ReleasedAtMs;
        if (age <= LaserHoldMs)
        {
            return 1d;
        }

        // The alpha falls in a straight line across the fade. For example, at age 1130 ms it is 1
        // - 130/260 = 0.5, and from 1260 ms on it is clamped to 0.
        return Math.Clamp(1d - (age - LaserHoldMs) / LaserFadeMs, 0d, 1d);
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);

        var rect = ResolveContentRect();
        // This case is reached when both the supplied rect and the bounds have no area, for
        // example before the first layout.
        if (rect.W <= 0 || rect.H <= 0)
        {
            return; // nothing maps into a zero-area rect
        }

        var now = _clock.Elapsed.TotalMilliseconds;

        // Snapshot under the lock so point-list mutation elsewhere can't race.
        List<(Stroke S, double Alpha, Point[] Pts)> snapshot;
        lock (_gate)
        {
            snapshot = new List<(Stroke, double, Point[])>(_strokes.Count);
            foreach (var s in _strokes)
            {
                var alpha = s.IsLaser ? LaserAlpha(s, now) : 1d;
                // Strokes that have fully faded and strokes with no points are skipped, so every
                // snapshot entry has at least one point.
                if (alpha <= 0 || s.Points.Count == 0)
                {
                    continue;
                }

                // The points are copied so drawing can happen outside the lock while Apply keeps
                // changing the live list.
                snapshot.Add((s, alpha, s.Points.ToArray()));
            }
        }

        foreach (var (s, alpha, pts) in snapshot)
        {
            switch (s.Tool)
            {
                case AnnotationProtocol.Tool.LaserDot:
                    // A laser stroke holds at most one point, so it is drawn as a dot at that
                    // point.
                    DrawLaserDot(ctx, Scale(pts[^1], rect), alpha);
                    break;

                case AnnotationProtocol.Tool.LaserLine:
                    DrawLaserLine(ctx, pts, rect, alpha);
                    break;

                case AnnotationProtocol.Tool.Pen:
                    DrawPen(ctx, pts, rect, s.ColorIndex);
                    break;
            }
        }
    }

    private static Point Scale(Point p, (double X, double Y, double W, double H) r) =>
        new(r.X + p.X * r.W, r.Y + p.Y * r.H);

    private static Geometry BuildPath(Point[] pts, (double X, double Y, double W, double H) r)
    {
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            // This assumes pts is not empty. Render only passes strokes that have at least one
            // point.
            gc.BeginFigure(Scale(pts[0], r), false);
            for (var i = 1; i < pts.Length; i++)
            {
                gc.LineTo(Scale(pts[i], r));
            }

            gc.EndFigure(false);
        }

        return geo;
    }

    private static void DrawLaserLine(
        DrawingContext ctx,
        Point[] pts,
        (double X, double Y, double W, double H) r,
        double alpha)
    {
        // A pointer stroke with a single point cannot form a path, so it is drawn as a laser dot
        // instead.
        if (pts.Length == 1)
        {
            DrawLaserDot(ctx, Scale(pts[0], r), alpha);
            return;
        }

        // Layered glow: a wide soft red underlay, a tighter red line, and a near-white
        // core — the same recipe the viewer's well uses, so "what you pointed at" reads
        // identically on both ends of the call.
        var geo = BuildPath(pts, r);

        ctx.DrawGeometry(null, GlowPen(18, 55, LaserRed, alpha), geo);
        ctx.DrawGeometry(null, GlowPen(10, 150, LaserRed, alpha), geo);
        ctx.DrawGeometry(null, GlowPen(2.4, 235, LaserCore, alpha), geo);
    }

    private static void DrawLaserDot(DrawingContext ctx, Point at, double alpha)
    {
        // The outer halo uses the same radius as the eraser, so the laser dot shows the same reach
        // on screen.
        const double Radius = EraseRadiusPx;

        // Layered: a low-alpha red halo, a mid-alpha red body, a bright red core and a
        // near-white centre — reads as a soft red dot with a glow.
        ctx.DrawEllipse(new SolidColorBrush(LaserRed, 0.22 * alpha), null, at, Radius, Radius);
        ctx.DrawEllipse(new SolidColorBrush(LaserRed, 0.62 * alpha), null, at, 8, 8);
        ctx.DrawEllipse(new SolidColorBrush(LaserRed, 0.95 * alpha), null, at, 4.2, 4.2);
        ctx.DrawEllipse(new SolidColorBrush(LaserCore, 0.95 * alpha), null, at, 2, 2);
    }

    private static void DrawPen(
        DrawingContext ctx,
        Point[] pts,
        (double X, double Y, double W, double H) r,
        byte colorIndex)
    {
        // A colour index past the palette clamps to the last entry instead of throwing.
        var color = Palette[Math.Min(colorIndex, Palette.Length - 1)];

        if (pts.Length == 1)
        {
            // A tap-without-drag still shows as a dot.
            var at = Scale(pts[0], r);
            ctx.DrawEllipse(new SolidColorBrush(Colors.Black, 90 / 255.0), null, at, 3.3, 3.3);
            ctx.DrawEllipse(new SolidColorBrush(color), null, at, 1.75, 1.75);
            return;
        }

        // Dark outline underlay then the colour on top — readable over both light and
        // dark slides, one Pen pass each, no ellipse loops.
        var geo = BuildPath(pts, r);
        ctx.DrawGeometry(null, GlowPen(6.5, 90, Colors.Black, 1), geo);
        ctx.DrawGeometry(null, GlowPen(3.5, 255, color, 1), geo);
    }

    /// <summary>
    /// The scale factor is clamped to the 0..1 range, so a fade alpha can only dim the pen and
    /// never make it brighter than its base alpha.
    /// </summary>
    private static IPen GlowPen(double thickness, byte alpha, Color color, double scale) =>
        new Pen(
            new SolidColorBrush(color, (alpha / 255.0) * Math.Clamp(scale, 0, 1)),
            thickness,
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Round);

    private sealed class Stroke
    {
        public string OwnerId = "";

        public uint Id;

        public AnnotationProtocol.Tool Tool;

        public byte ColorIndex;

        public readonly List<Point> Points = [];

        public double ReleasedAtMs; // 0 while live

        public bool IsLaser => Tool is AnnotationProtocol.Tool.LaserDot or AnnotationProtocol.Tool.LaserLine;
    }
}
