/*
 * Builds a dimmed drag-and-drop overlay with an icon, title and hint, then fades it in and out.
 * The overlay from Build must be placed in the visual tree before Show and Hide are called on it.
 * Show and Hide share a per-control generation counter: every call bumps it, and the delayed steps
 * of Hide run only while the counter still matches the value they captured. This lets a later Show
 * or Hide cancel an earlier pending hide.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElteVo.UI.Controls
{
    [ArmDot.Client.HideStrings]
    internal static class DropScrim
    {
        /// <summary>
        /// Weak keys let a discarded scrim be collected. The StrongBox lets the counter change in
        /// place.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, StrongBox<int>> _gen = new();

        public static Border Build(string title = "Drag and drop", string hint = "Drop files here")
        {
            // Starts invisible at opacity 0 and ignores hit testing, so it never takes pointer or
            // drag input from the content beneath it. A ZIndex of 999 keeps it above its siblings.
            var scrim = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#EC141416")),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(6),
                IsHitTestVisible = false,
                Opacity = 0,
                IsVisible = false,
                ZIndex = 999,
                Child = new StackPanel
                {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new Viewbox
                    {
                        // Scales the 24x24 canvas drawing up to 48x48.
                        Width = 48, Height = 48,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new Avalonia.Controls.Canvas
                        {
                            Width = 24, Height = 24,
                            Children =
                            {
                                new Path
                                {
                                    Stroke = new SolidColorBrush(Color.Parse("#E9EAEC")),
                                    StrokeThickness = 1.6,
                                    StrokeLineCap = PenLineCap.Round,
                                    StrokeJoin = PenLineJoin.Round,
                                    Data = Geometry.Parse("M12 4 L12 14 M8 10.5 L12 14.6 L16 10.5 M5 18.6 L19 18.6"),
                                },
                            },
                        },
                    },
                    new TextBlock
                    {
                        Text = title,
                        Foreground = new SolidColorBrush(Color.Parse("#F2F3F5")),
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 12, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = hint,
                        Foreground = new SolidColorBrush(Color.Parse("#9A9AA0")),
                        FontSize = 11.5,
                        Margin = new Thickness(0, 5, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            },
            };
            // Animates every Opacity change over 150 ms. Both fades depend on this.
            scrim.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(150) },
            };
            return scrim;
        }

        private static int Bump(Control c)
        {
            // Creates the counter at 0 on first use, so the first Bump returns 1.
            var box = _gen.GetValue(c, _ => new StrongBox<int>(0));
            box.Value = box.Value + 1;
            return box.Value;
        }

        /// <summary>
        /// A control that was never bumped reads 0, the same as a fresh counter.
        /// </summary>
        private static int Current(Control c) => _gen.TryGetValue(c, out var b) ? b.Value : 0;

        public static void Show(Control scrim)
        {
            // Bumps even when already visible, which cancels a pending Hide: if Hide captured 3,
            // this makes 4, and the timer sees 4 != 3 and returns.
            Bump(scrim);
            if (scrim.IsVisible) return;
            scrim.IsVisible = true;
            // Sets opacity in a later dispatcher pass rather than with the visibility change, so
            // the fade starts from 0.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => scrim.Opacity = 1, Avalonia.Threading.DispatcherPriority.Background);
        }

        public static void Hide(Control scrim)
        {
            if (!scrim.IsVisible) return;
            // Captures this call's generation. During the 120 ms wait, a Show cancels the hide.
            var gen = Bump(scrim);
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                if (Current(scrim) != gen) return;
                scrim.Opacity = 0;
                // The 170 ms wait is longer than the 150 ms fade, so the overlay is collapsed only
                // after it has faded.
                Avalonia.Threading.DispatcherTimer.RunOnce(() =>
                {
                    // Checks both values again, because a Show during the fade raises the opacity
                    // and bumps the generation.
                    if (scrim.Opacity == 0 && Current(scrim) == gen)
                        scrim.IsVisible = false;
                }, TimeSpan.FromMilliseconds(170));
            }, TimeSpan.FromMilliseconds(120));
        }
    }
}
