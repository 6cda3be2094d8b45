using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElteVo.Services.Cosmetics;

namespace ElteVo.UI.Controls
{
    public static partial class Avatars
    {
        /// <summary>Preset gradients offered in the Cosmetics store, keyed by name.</summary>
        public static LinearGradientBrush? GradientByName(string name) => (name ?? "").ToLowerInvariant() switch
        {
            "rainbow" => LinearBrush((0, 0, 1, 0),
                (237, 74, 74, 0.0), (255, 200, 55, 0.33), (68, 183, 127, 0.66), (59, 130, 246, 1.0)),
            "fire"    => LinearBrush((0, 1, 0, 0),
                (237, 74, 26, 0.0), (255, 200, 55, 0.55), (255, 245, 200, 1.0)),
            "ocean"   => LinearBrush((0, 0, 1, 1),
                (6, 182, 212, 0.0), (59, 130, 246, 0.5), (30, 58, 138, 1.0)),
            "sunset"  => LinearBrush((0, 0, 1, 1),
                (249, 115, 22, 0.0), (236, 72, 153, 0.5), (124, 58, 237, 1.0)),
            "galaxy"  => LinearBrush((0, 0, 1, 1),
                (30, 58, 138, 0.0), (124, 58, 237, 0.55), (236, 72, 153, 1.0)),
            "aurora"  => LinearBrush((0, 0, 1, 1),
                (34, 197, 94, 0.0), (6, 182, 212, 0.5), (168, 85, 247, 1.0)),
            _ => null,
        };

        /// <summary>
        /// A cosmetic's brush from its meta: "color" when present (null when it does not parse,
        /// the gradient is then not tried), otherwise the preset named by "gradient".
        /// </summary>
        public static IBrush? MetaBrush(CosmeticItem item)
        {
            if (item.Meta.TryGetValue("color", out var color))
            {
                try { return new SolidColorBrush(Color.Parse(color)); } catch { return null; }
            }
            return item.Meta.TryGetValue("gradient", out var gradient) ? GradientByName(gradient) : null;
        }

        /// <summary>
        /// Formats with the invariant culture so decimals are written with a dot and the transform
        /// string parses under any locale.
        /// </summary>
        static Avalonia.Media.Transformation.TransformOperations Ops(FormattableString s)
            => Avalonia.Media.Transformation.TransformOperations.Parse(s.ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>Animate a Transform on <paramref name="target"/> forwards / alternating
        /// / reversed / alternate-reverse, over <paramref name="frames"/> (Animation-style).</summary>
        static void RunForever(Control target, TimeSpan dur, Avalonia.Animation.Easings.Easing easing,
            Avalonia.Animation.PlaybackDirection direction, TimeSpan delay, params Avalonia.Animation.KeyFrame[] frames)
            => RunForever(target, target, dur, easing, direction, delay, frames);

        /// <summary>Like the shorter overload, but the dispatcher timer follows
        /// <paramref name="attachAnchor"/>'s visibility instead — the
        /// values are set on <paramref name="target"/>.</summary>
        static void RunForever(Control target, Control attachAnchor, TimeSpan dur, Avalonia.Animation.Easings.Easing easing,
            Avalonia.Animation.PlaybackDirection direction, TimeSpan delay, params Avalonia.Animation.KeyFrame[] frames)
        {
            double durMs = dur.TotalMilliseconds;
            // A zero or negative duration would divide by zero in the tick, so no timer is
            // created.
            if (durMs <= 0 || frames.Length == 0) return;

            // track[property] -> [(progress 0..1, value)], sorted by progress.
            var tracks = new Dictionary<AvaloniaProperty, List<(double p, object v)>>();
            foreach (var kf in frames)
            {
                double p = kf.Cue.CueValue;
                foreach (var s in kf.Setters)
                {
                    if (s is Avalonia.Styling.Setter setter && setter.Property != null)
                    {
                        if (!tracks.TryGetValue(setter.Property, out var list)) tracks[setter.Property] = list = new List<(double, object)>();
                        list.Add((p, setter.Value));
                    }
                }
            }
            // SampleTrack relies on each track being sorted by progress.
            foreach (var list in tracks.Values) list.Sort((a, b) => a.p.CompareTo(b.p));
            // Frames with no property setters leave nothing to animate, so no timer is started.
            if (tracks.Count == 0) return;

            bool alternate = direction == Avalonia.Animation.PlaybackDirection.Alternate
                          || direction == Avalonia.Animation.PlaybackDirection.AlternateReverse;
            bool reversed = direction == Avalonia.Animation.PlaybackDirection.Reverse
                         || direction == Avalonia.Animation.PlaybackDirection.AlternateReverse;
            double delayMs = delay.TotalMilliseconds;
            var sw = new System.Diagnostics.Stopwatch();
            bool delayDone = false;
            // Ticks about every 33 ms, roughly 30 frames a second.
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            timer.Tick += (_, _) =>
            {
                // Until the delay has passed nothing is animated; the stopwatch is then restarted
                // so the cycle begins at zero.
                if (!delayDone)
                {
                    if (sw.Elapsed.TotalMilliseconds < delayMs) return;
                    delayDone = true;
                    sw.Restart();
                }
                // Elapsed is measured from the end of the delay; e.g. with dur 2000 ms and t 4500
                // ms, phase 2 and local 0.25.
                double t = sw.Elapsed.TotalMilliseconds;
                double cycle = durMs;
                var phase = (long)Math.Floor(t / cycle);
                double local = (t - phase * cycle) / cycle;             // 0..1 within a cycle
                // In alternating modes every odd cycle runs backwards, so the value swings back
                // without jumping to the start.
                double p = (alternate && (phase % 2 == 1)) ? 1.0 - local : local;
                // Reverse is applied after alternation, so AlternateReverse starts from the end
                // and swings back.
                if (reversed) p = 1.0 - p;
                // Clamped so the easing and track sampling only ever see 0..1.
                p = Math.Max(0.0, Math.Min(1.0, p));
                // A null easing runs the frames linearly.
                double eased = easing?.Ease(p) ?? p;

                foreach (var kvp in tracks)
                {
                    var v = SampleTrack(kvp.Value, eased);
                    // A value the property rejects is skipped so one bad setter cannot stop the
                    // other tracks or the timer.
                    try { target.SetValue(kvp.Key, v); } catch { }
                }
            };

            // The timer runs only while the anchor is on screen; detaching stops it and the
            // stopwatch, and re-attaching restarts the cycle from zero.
            attachAnchor.AttachedToVisualTree += (_, _) => { delayDone = false; timer.Start(); sw.Restart(); };
            attachAnchor.DetachedFromVisualTree += (_, _) => { timer.Stop(); sw.Stop(); };
            // A control that is already on the tree does not raise AttachedToVisualTree again, so
            // it is started here.
            if (attachAnchor.IsLoaded || TopLevel.GetTopLevel(attachAnchor) != null)
            {
                timer.Start(); sw.Restart();
            }
        }

        static object SampleTrack(List<(double p, object v)> keys, double p)
        {
            // Before the first key or with one key, the first value is held; after the last key,
            // the last value is held.
            if (keys.Count == 1 || p <= keys[0].p) return keys[0].v;
            if (p >= keys[^1].p) return keys[^1].v;
            // Finds the first key at or after p; keys i-1 and i bracket p.
            int i = 1;
            while (i < keys.Count - 1 && keys[i].p < p) i++;
            var (p0, a) = keys[i - 1];
            var (p1, b) = keys[i];
            double span = p1 - p0;
            // Two keys at the same progress give a zero span, so the later value is taken.
            double u = span <= 0 ? 1 : (p - p0) / span;
            switch (a)
            {
                case double da when b is double db:
                    return da + (db - da) * u;
                case Avalonia.Media.Transformation.TransformOperations ta when b is Avalonia.Media.Transformation.TransformOperations tb:
                    return Avalonia.Media.Transformation.TransformOperations.Interpolate(ta, tb, u);
                default:
                    // Values that cannot be interpolated switch over halfway between the two keys.
                    return u < 0.5 ? a : b;
            }
        }

        static Avalonia.Animation.KeyFrame Frame(double cue, params Avalonia.Styling.Setter[] setters)
    
        {
            var kf = new Avalonia.Animation.KeyFrame { Cue = new Avalonia.Animation.Cue(cue) };
            foreach (var s in setters) kf.Setters.Add(s);
            return kf;
        }

        /// <summary>Build an effect demo on <paramref name="host"/> for
        /// preview (same factories the real overlay uses).</summary>
        internal static void AddPfpEffectPreview(Grid host, string type, double size)
            => AddPfpEffect(host, type, size);


        /// <summary>Put the effect layers (animated PFP, PFP effect) into
        /// <paramref name="host"/>, replacing any effect layers added before.
        /// The static avatar layer is left as it is.</summary>
        public static void ApplyEffectOverlay(Grid host, string peerUsername, double size, Action? onResolved = null)
        {
            // Any failure leaves the host with whatever layers it already had.
            try
            {
                // Strip the owned effect layers only — the static avatar
                // layer sits at Children[0] and is never touched here.
                for (int i = host.Children.Count - 1; i >= 0; i--)
                    if (host.Children[i] is { Tag: string t } && t == EffectLayerTag)
                        host.Children.RemoveAt(i);

                // onResolved is passed along to SelectionFor, and a null selection leaves only the
                // static avatar.
                var sel = SelectionFor(peerUsername, onResolved);
                if (sel == null) return;

                // Animated profile picture (GIF) sits at Children[1]: right
                // above the static avatar (Children[0]), below every effect
                // layer.
                if (!string.IsNullOrEmpty(sel.AnimatedPfpUrl))
                {
                    try
                    {
                        var gif = GifPlayer.BuildCircular(sel.AnimatedPfpUrl!, size);
                        gif.Tag = EffectLayerTag;
                        // Index 1 puts the GIF right above the static avatar, and Math.Min keeps
                        // the insert in range on an empty host.
                        host.Children.Insert(Math.Min(1, host.Children.Count), gif);
                    }
                    catch { /* bad/unreadable GIF — keep the static avatar */ }
                }

                // PFP effects sit ON TOP of the avatar too. Built
                // from the catalogue item's `type` meta.
                int baseIdx = host.Children.Count;
                if (!string.IsNullOrEmpty(sel.PfpEffect))
                {
                    // An effect name with no catalogue item, or an item with no "type" meta, adds
                    // nothing.
                    var item = CosmeticsManager.FindItem(sel.PfpEffect!);
                    if (item != null && item.Meta.TryGetValue("type", out var type))
                        AddPfpEffect(host, type, size);
                }
                // Tag EVERY effect child (an effect may add several).
                for (int i = baseIdx; i < host.Children.Count; i++)
                    if (host.Children[i] is { } extra) extra.Tag = EffectLayerTag;
            }
            catch { /* effect overlay is cosmetic — never break the surrounding UI */ }
        }
    }
}
