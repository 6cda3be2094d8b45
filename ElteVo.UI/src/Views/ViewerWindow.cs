/*
 * Builds the layer of overlays that sit on top of the video: a loading spinner with status text,
 * an annotation canvas, a cursor canvas, full-cover privacy and "DAW not open" panels, the top and
 * volume bars, and a cooldown bar with a red "no input" marker. Every element goes into one Grid
 * in a fixed order, so that order sets which one draws above another. The elements other code must
 * change later, such as the spinner rotation, the texts, the overlays and the cooldown parts, are
 * kept in fields as they are created.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using ElteVo.UI.Controls;

namespace ElteVo.UI.Views
{
    internal sealed partial class ViewerWindow : Window
    {
        // ─── Overlay builders ─────────────────────────────────────────────────

        private Grid BuildOverlayLayer()
        {
            // A Grid with no rows or columns puts every child in one cell, so they overlap.
            // Children added later draw above earlier ones, which stacks them as loading,
            // annotations, cursor, privacy, DAW, top bar, volume bar, cooldown.
            var overlayLayer = new Grid();
            // Loading UI
            _spinnerRotation = new RotateTransform();
            // The canvas rotates through _spinnerRotation around its own centre because
            // RenderTransformOrigin is Center, so changing the angle spins it in place.
            var spinner = new Canvas
            {
                Width = 48, Height = 48,
                HorizontalAlignment = HorizontalAlignment.Center,
                RenderTransformOrigin = RelativePoint.Center,
                RenderTransform = _spinnerRotation
            };
            // The arc runs from (24,2) to (46,24) with radius 22, a quarter circle around the
            // canvas centre (24,24).
            spinner.Children.Add(new Path
            {
                Stroke = new SolidColorBrush(AccentYellow),
                StrokeThickness = 3,
                StrokeLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 24,2 A 22,22 0 0 1 46,24")
            });
            spinner.Children.Add(new Ellipse
            {
                Width = 44, Height = 44,
                Stroke = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
                StrokeThickness = 2
            });
            // Index 1 is the Ellipse. An offset of 2 centres the 44x44 ring in the 48x48 canvas,
            // since (48 - 44) / 2 = 2.
            Canvas.SetLeft(spinner.Children[1], 2);
            Canvas.SetTop(spinner.Children[1], 2);

            // Starting text. The field lets the status be rewritten without rebuilding the panel.
            _loadingText = new TextBlock
            {
                Text = "Connecting...",
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0)
            };

            var loadingPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            loadingPanel.Children.Add(spinner);
            loadingPanel.Children.Add(_loadingText);

            // With hit testing off, the loading overlay does not take pointer input meant for the
            // layers it covers.
            _loadingOverlay = new Grid { IsHitTestVisible = false };
            _loadingOverlay.Children.Add(loadingPanel);
            overlayLayer.Children.Add(_loadingOverlay);
            // Annotation canvas
            _annotations = new AnnotationCanvas
            {
                ContentRect = () => { var (x, y, w, h) = VideoContentRect(); var tl = FromVideoSpace(_annotations, new Point(x, y)); return (tl.X, tl.Y, w, h); }
            };
            // The ContentRect lambda reads _annotations only when it runs, after the field is set.
            // It takes the video rect from VideoContentRect, maps only its top-left corner through
            // FromVideoSpace for _annotations, and passes width and height through unchanged.
            overlayLayer.Children.Add(_annotations);
            // Cursor canvas
            _cursorCanvas = new Canvas
            {
                IsHitTestVisible = false,
                ClipToBounds = true
            };
            // ClipToBounds cuts off anything placed outside the canvas, and hit testing is off so
            // the cursor layer never takes pointer input.
            overlayLayer.Children.Add(_cursorCanvas);

            // Privacy overlay
            var shield = new Path
            {
                Fill = Brushes.White,
                Width = 64, Height = 64,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                Data = Geometry.Parse("M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1M12,3.18L19,6.3V11C19,15.52 16.02,19.69 12,20.93C7.98,19.69 5,15.52 5,11V6.3L12,3.18Z")
            };

            // The shield above uses Stretch.Uniform, so its path data scales to fit 64x64 and
            // keeps its aspect ratio.
            var title = new TextBlock
            {
                Text = "Privacy Mode",
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Default reason, kept in a field so it can be replaced. It wraps within 420 units and
            // stays centred.
            _privacyReasonText = new TextBlock
            {
                Text = "This window is being blocked for privacy reasons.",
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                Margin = new Thickness(8, 5, 8, 0)
            };

            var privacyPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            privacyPanel.Children.Add(shield);
            privacyPanel.Children.Add(title);
            privacyPanel.Children.Add(_privacyReasonText);

            // The panel starts both at Opacity 0 and hidden, so showing it needs IsVisible set to
            // true and Opacity raised above 0. Hit testing is off, so pointer input passes through
            // to the layers beneath even while it covers them.
            _privacyOverlay = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x0D, 0x0D, 0x0D)),
                Opacity = 0,
                IsVisible = false,
                IsHitTestVisible = false,
                Child = privacyPanel
            };
            overlayLayer.Children.Add(_privacyOverlay);

            // DAW unavailable overlay
            _dawUnavailableTitle = new TextBlock
            {
                Text = "The host's DAW is not open",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };

            // Alpha 0xCC makes this grey slightly see-through against the dark background.
            _dawUnavailableSubtext = new TextBlock
            {
                Text = "Waiting for the host to open it again.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xB0, 0xB0, 0xB4)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360,
                Margin = new Thickness(8, 4, 8, 0)
            };

            // The Children initializer adds both texts to the panel's existing collection, title
            // first.
            var dawPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { _dawUnavailableTitle, _dawUnavailableSubtext }
            };

            // Unlike the privacy overlay it keeps full opacity, so setting IsVisible alone shows
            // it.
            _dawUnavailableOverlay = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x0D, 0x0D, 0x0D)),
                IsVisible = false,
                IsHitTestVisible = false,
                Child = dawPanel
            };
            overlayLayer.Children.Add(_dawUnavailableOverlay);

            // The bars are added after both full-cover overlays, so they stay visible and usable
            // above them.
            overlayLayer.Children.Add(BuildTopBar());
            overlayLayer.Children.Add(BuildVolumeBar());

            // Cooldown progress pill
            _cooldownProgress = new Border
            {
                Width = 40,
                Height = 3,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(1.5),
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
            };

            // Dimmed track behind the progress pill
            _cooldownBar = new Grid { Width = 40, Height = 3 };
            // The dimmed 40x3 track holds the left-aligned progress pill as its child and clips
            // it. A narrower pill then fills the track from the left, and the rounded corners keep
            // both ends matched.
            _cooldownBar.Children.Add(new Border
            {
                Width = 40,
                Height = 3,
                CornerRadius = new CornerRadius(1.5),
                Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                ClipToBounds = true,
                Child = _cooldownProgress
            });

            // The canvas does not clip and takes no pointer input, so the bar and marker can sit
            // at any coordinates over the video.
            _cooldownCanvas = new Canvas
            {
                IsHitTestVisible = false,
                ClipToBounds = false
            };
            _cooldownCanvas.Children.Add(_cooldownBar);

            // Red X "no input" marker
            _noInputPip = new Border
            {
                Width = 12,
                Height = 12,
                Background = Brushes.Transparent,
                Child = new Path
                {
                    Data = Geometry.Parse("M0,0 L9,9 M9,0 L0,9"),
                    Stroke = new SolidColorBrush(Color.FromArgb(0xE0, 0xED, 0x42, 0x45)),
                    StrokeThickness = 2.5,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                    Width = 9,
                    Height = 9,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // The red X is two crossing diagonals in a 9x9 path, centred in a transparent 12x12
            // box.
            _cooldownCanvas.Children.Add(_noInputPip);
            overlayLayer.Children.Add(_cooldownCanvas);

            // Both elements start hidden at opacity 0 and half scale around their centre. Their
            // transitions animate later changes: opacity over 130 ms with cubic ease-out, and the
            // transform over 170 ms with back ease-out, which overshoots slightly before settling.
            foreach (var c in new Control[] { _cooldownBar, _noInputPip })
            {
                c.RenderTransformOrigin = RelativePoint.Center;
                c.Opacity = 0;
                c.RenderTransform = TransformOperations.Parse("scale(0.5)");
                c.Transitions = new Avalonia.Animation.Transitions
                {
                    new Avalonia.Animation.DoubleTransition
                    {
                        Property = OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(130),
                        Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                    },
                    new Avalonia.Animation.TransformOperationsTransition
                    {
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(170),
                        Easing = new Avalonia.Animation.Easings.BackEaseOut()
                    }
                };
            }
            // The caller gets the finished grid with every overlay field already assigned.
            return overlayLayer;
        }
    }
}
