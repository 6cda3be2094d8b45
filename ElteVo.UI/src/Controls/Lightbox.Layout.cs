using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElteVo.UI.Controls
{
    public sealed partial class Lightbox
    {
        /// <summary>
        /// A borderless transparent window: the dimming scrim fills it, the image sits centred on
        /// top at <see cref="StartScale"/> and opacity 0, ready for <c>PlayOpen</c>.
        /// </summary>
        private Lightbox(IImage source)
        {
            WindowDecorations = WindowDecorations.None;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Background = Brushes.Transparent;
            CanResize = false;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Title = "Image";

            _scrim = new Border
            {
                Background = Brushes.Black,
                Opacity = 0,
                Transitions = new Transitions
                {
                    new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(OpenMs) },
                },
            };

            _scale = new ScaleTransform(StartScale, StartScale);
            _image = new Image
            {
                Source = source,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = RelativePoint.Center,
                RenderTransform = _scale,
                Opacity = 0,
                Transitions = new Transitions
                {
                    new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(OpenMs) },
                },
            };

            var root = new Grid();
            root.Children.Add(_scrim);
            root.Children.Add(_image);
            Content = root;

            PointerPressed += OnPointerPressed;
            KeyDown += OnKeyDown;
            Deactivated += OnDeactivated;
        }
    }
}
