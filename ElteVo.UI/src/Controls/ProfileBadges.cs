/*
 * Turns badge names into small vector icons shown beside a name. TryBuildMany walks a sequence of
 * names and skips blank entries, repeats and unrecognised names, then lays up to max of the rest
 * in a horizontal row. TryBuild maps one name to a seal or vinyl design drawn at 40 units and
 * wraps it in a Viewbox of the requested size. The seal outline, glyph geometries and seal brushes
 * are built once in static fields and reused by every badge. Both entry points return null rather
 * than an empty control when nothing matches.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElteVo.UI.Controls
{
    // badges beside names: verified, beta and pro seals, and the vinyl-record tiers (gold,
    // platinum). drawn as vectors so they stay clean at any size.
    [ArmDot.Client.HideStringsAttribute]
    [ArmDot.Client.ObfuscateControlFlowAttribute]
    public static class ProfileBadges
    {
        /// <summary>
        /// 11 lobes at 40 units gives a 22-point outline, built once and shared by every seal
        /// whatever its colour.
        /// </summary>
        static readonly Geometry SealGeo = BuildSealGeometry(40, 11);
        static readonly Geometry CheckGeo = Geometry.Parse("M6,12.25 L10.5,16.75 L18,7.25");
        static readonly Geometry FlaskGeo = Geometry.Parse("M19.8 18.4L14 10.67V6.5l1.35-1.69c.26-.33.03-.81-.39-.81H9.04c-.42 0-.65.48-.39.81L10 6.5v4.17L4.2 18.4c-.49.66-.02 1.6.8 1.6h14c.82 0 1.29-.94.8-1.6z");
        static readonly Geometry CrownGeo = Geometry.Parse("M3,17.25 L3,14.75 L4.5,7.75 L8.5,11.75 L12,5.75 L15.5,11.75 L19.5,7.75 L21,14.75 L21,17.25 Z");
        /// <summary>
        /// each brush is a single instance reused by every seal of that kind; vinyl badges build
        /// their own gradient per call instead.
        /// </summary>
        static readonly IBrush VerifiedBrush = VGradient(Color.FromRgb(0x6F, 0xC8, 0xFF), Color.FromRgb(0x32, 0x9D, 0xE8));
        static readonly IBrush BetaBrush = VGradient(Color.FromRgb(0x35, 0xD0, 0xC5), Color.FromRgb(0x12, 0x9E, 0x9A));
        static readonly IBrush ProGoldBrush = VGradient(Color.FromRgb(0xFF, 0xDD, 0x87), Color.FromRgb(0xE3, 0xA4, 0x2C));

        public static Control TryBuildMany(IEnumerable<string> badges, double size = 16, double gap = 5, int max = 3)
        {
            // a null sequence yields null, the same result as a sequence with no usable names.
            if (badges == null) return null;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // keys are trimmed and case-insensitive, matching TryBuild's trim and lowercase, so
            // "Pro" and " pro " count once.
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (var b in badges)
            {
                // only badges actually added count toward max. With max 3 and
                // ["x","pro","PRO","gold","beta","verified"], x is unknown, PRO is a repeat, pro,
                // gold and beta fill the row and the loop stops before verified. A max of 0 or
                // less always gives null.
                if (n >= max) break;
                if (string.IsNullOrWhiteSpace(b)) continue;
                // the name is recorded before TryBuild runs, so an unknown name is also remembered
                // and its repeats are skipped.
                if (!seen.Add(b.Trim())) continue;
                var c = TryBuild(b, size);
                if (c == null) continue;
                // the gap is a left margin on every badge but the first, so the row has no leading
                // space.
                if (n > 0) c.Margin = new Avalonia.Thickness(gap, 0, 0, 0);
                row.Children.Add(c);
                n++;
            }
            return n > 0 ? row : null;
        }

        public static Control TryBuild(string badge, double size = 16)
        {
            if (string.IsNullOrWhiteSpace(badge)) return null;
            Control inner;
            // trimming and lowercasing let any casing or padding match the cases below. Any other
            // name falls to default and yields null.
            switch (badge.Trim().ToLowerInvariant())
            {
                // blue verified seal, teal flask (beta), gold crown (pro)
                case "verified": inner = BuildSeal(40, VerifiedBrush, "check", "Verified"); break;
                case "beta": inner = BuildSeal(40, BetaBrush, "flask", "Beta tester"); break;
                case "pro": inner = BuildSeal(40, ProGoldBrush, "crown", "Pro member"); break;
                // the record tiers: gold / platinum on one shared disc geometry
                case "gold": inner = BuildVinyl(40, Color.FromRgb(0xFF, 0xE3, 0x8C), Color.FromRgb(0xC9, 0x92, 0x1F), Color.FromRgb(0xE8, 0xB8, 0x4B), Color.FromRgb(0x6E, 0x52, 0x12), "Gold record"); break;
                case "platinum": inner = BuildVinyl(40, Color.FromRgb(0xF4, 0xF6, 0xFA), Color.FromRgb(0xB7, 0xC0, 0xCE), Color.FromRgb(0xDD, 0xE3, 0xEC), Color.FromRgb(0x7C, 0x86, 0x96), "Platinum record"); break;
                default: return null;
            }
            if (inner == null) return null;
            // every badge is the same 40-unit design, scaled uniformly into a box of the requested size
            return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = inner };
        }

        // the seal medallion: rosette body + a white glyph centred on it
        static Control BuildSeal(double size, IBrush fill, string glyph, string tip)
        {
            // children share the grid's single cell, so each later child draws over the one
            // before. The tooltip sits on the grid inside the outer Viewbox.
            var grid = new Grid { Width = size, Height = size };
            ToolTip.SetTip(grid, tip);
            grid.Children.Add(new Avalonia.Controls.Shapes.Path { Data = SealGeo, Fill = fill, Stretch = Stretch.Uniform, Width = size, Height = size });
            // glyph is compared exactly. Any other value leaves a bare seal with no glyph.
            if (glyph == "check")
                grid.Children.Add(CenteredGlyphBox(size * 0.6, new Avalonia.Controls.Shapes.Path
                {
                    Data = CheckGeo, Stroke = Brushes.White, StrokeThickness = 3.4, StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round
                }));
            else if (glyph == "crown")
                grid.Children.Add(CenteredGlyphBox(size * 0.80, new Avalonia.Controls.Shapes.Path { Data = CrownGeo, Fill = Brushes.White, Stroke = Brushes.White, StrokeThickness = 1.6, StrokeJoin = PenLineJoin.Round, StrokeLineCap = PenLineCap.Round }));
            else if (glyph == "flask")
                grid.Children.Add(new Avalonia.Controls.Shapes.Path { Data = FlaskGeo, Fill = Brushes.White, Stretch = Stretch.Uniform, Width = size * 0.56, Height = size * 0.56, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            return grid;
        }

        // fits a glyph drawn in 24x24 units into a centred box of the target size
        static Viewbox CenteredGlyphBox(double target, Control glyph)
        {
            var grid = new Grid { Width = 24, Height = 24 };
            // keep the viewbox sized to the full 24x24 box even with transparent art
            grid.Children.Add(new Rectangle { Width = 24, Height = 24, Fill = Brushes.Transparent });
            // the glyph's size is forced to the 24-unit frame. The unstretched path then draws at
            // its raw coordinates inside it.
            glyph.Width = 24;
            glyph.Height = 24;
            grid.Children.Add(glyph);
            // scales the 24-unit frame to target. A check at 0.6 × 40 = 24 stays 1:1 inside the
            // seal, and a crown at 32 grows by 4/3. The outer Viewbox then scales the whole seal
            // again.
            return new Viewbox
            {
                Width = target, Height = target,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform, Child = grid
            };
        }

        // gradient disc, a groove ring, a label and a pin hole; colors passed per tier
        static Control BuildVinyl(double size, Color discTop, Color discBottom, Color label, Color hole, string tip)
        {
            var grid = new Grid { Width = size, Height = size };
            ToolTip.SetTip(grid, tip);
            // at 40 units the layers are disc 40, groove ring 29.6, label 16.8 and hole 4.4, all
            // centred.
            grid.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = size, Height = size, Fill = VGradient(discTop, discBottom) });
            // the groove is black at alpha 0x33, about 20% opacity. Its stroke is 0.03 × size with
            // a 0.6 floor that only applies below size 20, so here it is 1.2.
            grid.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = size * 0.74, Height = size * 0.74, Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0, 0, 0)), StrokeThickness = System.Math.Max(0.6, size * 0.03), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            grid.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = size * 0.42, Height = size * 0.42, Fill = new SolidColorBrush(label), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            grid.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = size * 0.11, Height = size * 0.11, Fill = new SolidColorBrush(hole), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            return grid;
        }

        // rosette/gear outline: alternates a long-out and a shorter-in ring of points
        static Geometry BuildSealGeometry(double size, int lobes)
        {
            double cx = size / 2, cy = size / 2;
            double R = size / 2, r = R * 0.84;
            int n = lobes * 2;
            var fig = new PathFigure { IsClosed = true, Segments = new PathSegments() };
            for (int i = 0; i < n; i++)
            {
                // subtracting π/2 puts point 0 straight above the centre. For 22 points each step
                // is 2π/22, about 16.4°.
                double a = 2 * System.Math.PI * i / n - System.Math.PI / 2;
                // even points sit on the outer radius R = 20 and odd points on r = 16.8, so
                // straight segments between them form pointed lobes.
                double rr = (i % 2 == 0) ? R : r;
                var p = new Avalonia.Point(cx + rr * System.Math.Cos(a), cy + rr * System.Math.Sin(a));
                // the first point only opens the figure. IsClosed draws the last edge back to it.
                if (i == 0) fig.StartPoint = p;
                else fig.Segments.Add(new LineSegment { Point = p });
            }
            var g = new PathGeometry();
            g.Figures = new PathFigures { fig };
            return g;
        }

        /// <summary>
        /// relative points make the gradient run top to bottom over whatever bounds the brush
        /// paints, whether a 40-unit disc or the seal path.
        /// </summary>
        static IBrush VGradient(Color top, Color bottom) => new LinearGradientBrush
        {
            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
            EndPoint = new Avalonia.RelativePoint(0, 1, Avalonia.RelativeUnit.Relative),
            GradientStops = { new GradientStop(top, 0), new GradientStop(bottom, 1) }
        };
    }
}
