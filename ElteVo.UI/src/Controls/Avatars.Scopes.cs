using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;

namespace ElteVo.UI.Controls;

/// <summary>
/// The state holders the effect builders share with their helpers (scope structs passed by ref,
/// the graffiti effect's animation state) and the keyframe-animation runner of the sweat drops.
/// </summary>
public static partial class Avatars
{
    /// <summary>Avatar size and host grid shared by the cat-ear helpers.</summary>
    private struct CatEarScope
    {
        public double size;
        public Grid grid;
    }

    /// <summary>Avatar size and host grid shared by the drop helper.</summary>
    private struct DropScope
    {
        public double size;
        public Grid grid;
    }

    /// <summary>The clipped band the tail streaks slide across, from <c>from</c> to <c>to</c> px.</summary>
    private struct TailScope
    {
        public double size;
        public Panel inner;
        public Control clip;
        public double from;
        public double to;
    }

    /// <summary>Scale factor for <see cref="ScalePoint"/>.</summary>
    private struct PointScaleScope
    {
        public double scale;
    }

    /// <summary>
    /// A keyframe animation of <paramref name="target"/> repeating every <paramref name="period"/>
    /// after <paramref name="delay"/>. The caller adds the key frames to the returned animation;
    /// they are played by <see cref="RunForever(Control, Control, TimeSpan, Avalonia.Animation.Easings.Easing, PlaybackDirection, TimeSpan, KeyFrame[])"/>
    /// while <paramref name="anchor"/> is on the visual tree (Avalonia's own animator has no
    /// interpolation for RenderTransform values).
    /// </summary>
    private static Animation AnimFor(Control target, Control anchor, TimeSpan period, TimeSpan delay)
    {
        var anim = new Animation { Duration = period, Delay = delay, IterationCount = IterationCount.Infinite };
        // Posted so the caller has added its key frames first.
        Dispatcher.UIThread.Post(() =>
            RunForever(target, anchor, period, anim.Easing, PlaybackDirection.Normal, delay, anim.Children.ToArray()));
        return anim;
    }

    /// <summary>
    /// Graffiti effect state: the marker stroke draws itself along the path, the drips grow once
    /// the stroke has passed their anchor, the mark holds, fades out and the cycle starts again.
    /// </summary>
    private sealed class GraffitiAnimState
    {
        private const double CycleMs = 4200;
        private const double DrawMs = 900;
        private const double DripMs = 700;
        private const double FadeFromMs = 3400;
        private const double FadeToMs = 4000;

        public Canvas inner = null!;
        public Path stroke = null!;
        public Path bleed = null!;
        public Point[] pts = Array.Empty<Point>();
        public double totalLen;
        public double[] segLen = Array.Empty<double>();
        public double dashUnits;
        public double bleedUnits;
        /// <summary>Per drip: position along the path (0..1) and full height as a fraction of the size.</summary>
        public (double t, double h)[] drips = Array.Empty<(double, double)>();
        public ScaleTransform[] dripScales = Array.Empty<ScaleTransform>();
        public Stopwatch sw = null!;
        public DispatcherTimer timer = null!;

        /// <summary>The point at fraction <paramref name="t"/> of the path's length.</summary>
        public Point PointAt(double t)
        {
            if (pts.Length == 0) return default;
            double target = Math.Clamp(t, 0, 1) * totalLen;
            for (int i = 0; i < segLen.Length; i++)
            {
                if (target <= segLen[i] || i == segLen.Length - 1)
                {
                    double u = segLen[i] <= 0 ? 0 : Math.Clamp(target / segLen[i], 0, 1);
                    var a = pts[i];
                    var b = pts[i + 1];
                    return new Point(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
                }
                target -= segLen[i];
            }
            return pts[^1];
        }

        /// <summary>Timer tick: advances the draw-in, the drips and the fade.</summary>
        public void OnTick(object? sender, EventArgs e)
        {
            double t = sw.Elapsed.TotalMilliseconds % CycleMs;
            double draw = OutQuad(Math.Clamp(t / DrawMs, 0, 1));
            stroke.StrokeDashOffset = dashUnits * (1 - draw);
            bleed.StrokeDashOffset = bleedUnits * (1 - draw);
            for (int i = 0; i < drips.Length && i < dripScales.Length; i++)
            {
                // A drip starts growing once the stroke has reached its anchor.
                double start = drips[i].t * DrawMs;
                double g = Math.Clamp((t - start) / DripMs, 0, 1);
                dripScales[i].ScaleY = OutQuad(g);
            }
            inner.Opacity = t < FadeFromMs ? 1
                : t < FadeToMs ? 1 - (t - FadeFromMs) / (FadeToMs - FadeFromMs)
                : 0;
        }

        /// <summary>Attached: resume the clock and the timer.</summary>
        public void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            sw.Start();
            timer.Start();
        }

        /// <summary>Detached: pause both so a hidden avatar costs nothing.</summary>
        public void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            timer.Stop();
            sw.Stop();
        }
    }
}
