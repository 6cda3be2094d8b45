using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Controls
{
    // An in-app viewer for avatars and portraits: a transparent window covering the screen, the
    // screen dimmed behind it, the image centred larger. The scrim fades and both open and close
    // play an eased scale animation.
    [global::ArmDot.Client.HideStrings]
    public sealed partial class Lightbox : Window
    {
        private const double OpenMs = 190;
        private const double CloseMs = 150;
        private const double StartScale = 0.88;
        private const double ScrimOpacity = 0.86;
        private const double FitFraction = 0.86;
        /// <summary>
        /// At most one lightbox is tracked. Opening another one starts closing the previous one
        /// first.
        /// </summary>
        private static Lightbox? _open;
        private readonly Border _scrim;
        private readonly Image _image;
        private readonly ScaleTransform _scale;

        public static void Show(IImage? source, Window? owner = null, string? animatedRef = null)
        {
            if (source == null) return;
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // The old box's close animation runs alongside the new box's open, and a
                    // failure there must not stop the new one from showing.
                    try { _open?.CloseAnimated(); } catch { }
                    var box = new Lightbox(source);
                    _open = box;
                    box.PositionOverScreen(owner);
                    box.Show();
                    box.PlayOpen();
                    // Animated GIFs (chat stickers) play on top of the still first frame the source
                    // carries. Falls back silently to the still image on any failure.
                    if (!string.IsNullOrEmpty(animatedRef)) GifPlayer.Attach(box._image, animatedRef);
                }
                catch (Exception ex) { UiLog.Add("[lightbox] " + ex.Message); }
            });
        }

        public static void ShowFrom(Image? img)
        {
            if (img?.Source == null) return;
            Show(img.Source, TopLevel.GetTopLevel(img) as Window, GifPlayer.RefOf(img));
        }

        // A left-button release on host opens the lightbox for image's current Source.
        public static void Attach(Control host, Image image)
        {
            host.PointerEntered += (_, _) => host.Cursor = image.Source != null
                ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
            host.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left || image.Source == null) return;
                e.Handled = true;
                Show(image.Source, TopLevel.GetTopLevel(host) as Window, GifPlayer.RefOf(image));
            };
        }

        public static void Attach(Control host, Func<IImage?> source, Func<string?>? animatedRef = null)
        {
            host.Cursor = new Cursor(StandardCursorType.Hand);
            host.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                e.Handled = true;
                Show(source(), TopLevel.GetTopLevel(host) as Window, animatedRef?.Invoke());
            };
        }

        // Cover the owner window's screen, else the primary one.
        private void PositionOverScreen(Window? owner)
        {
            try
            {
                // Screens belongs to this window and may be null before it is shown. Each step
                // falls back: the owner's screen, then the primary screen, then the first listed
                // one. With none found, the window keeps its default placement.
                var screen = owner != null ? Screens?.ScreenFromWindow(owner) : null;
                screen ??= Screens?.Primary ?? (Screens?.All.Count > 0 ? Screens.All[0] : null);
                if (screen == null) return;
                var b = screen.Bounds;
                var scale = screen.Scaling > 0 ? screen.Scaling : 1;
                Position = b.Position;
                // Screen bounds are in physical pixels while Width and Height are in DIPs. For
                // example, 3840 px at a scaling of 2 gives a width of 1920.
                Width = b.Width / scale;
                Height = b.Height / scale;
                var maxW = Width * FitFraction;
                var maxH = Height * FitFraction;
                _image.MaxWidth = maxW;
                _image.MaxHeight = maxH;
                // Small art opens at its own size, up to the fit bounds.
                if (_image.Source is Bitmap bm && bm.PixelSize.Width > 0 && bm.PixelSize.Height > 0)
                {
                    // Pixel size is divided by scaling so that a small bitmap is shown at its
                    // native physical size rather than being enlarged to fit.
                    _image.MaxWidth = Math.Min(maxW, bm.PixelSize.Width / scale);
                    _image.MaxHeight = Math.Min(maxH, bm.PixelSize.Height / scale);
                }
            }
            catch { }
        }

        // Post, not inline: animating the first frame of a window that hasn't rendered yet can be
        // dropped by the compositor.
        private void PlayOpen() => Dispatcher.UIThread.Post(() =>
        {
            _scrim.Opacity = ScrimOpacity;
            _image.Opacity = 1;
            AnimateScale(1, OpenMs, new CubicEaseOut());
        }, DispatcherPriority.Render);

        // Graceful close: fade and shrink, THEN close. A close already in flight is a no-op.
        private bool _closing;
        private void CloseAnimated()
        {
            if (_closing) return;
            _closing = true;
            // _open is cleared only if it still points at this box, so a newer lightbox opened
            // meanwhile stays tracked.
            if (ReferenceEquals(_open, this)) _open = null;
            // The fade transitions are shortened so the fade matches the close scale animation.
            foreach (var tr in _scrim.Transitions!) SetDuration(tr, CloseMs);
            foreach (var tr in _image.Transitions!) SetDuration(tr, CloseMs);
            _scrim.Opacity = 0;
            _image.Opacity = 0;
            AnimateScale(StartScale, CloseMs, new CubicEaseIn());
            // Close is delayed by OpenMs (190), which is longer than CloseMs (150), so the fade
            // and shrink finish before the window goes away.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(OpenMs) };
            t.Tick += (_, _) => { t.Stop(); try { Close(); } catch { } };
            t.Start();
        }

        private static void SetDuration(ITransition t, double ms)
        {
            if (t is DoubleTransition d) d.Duration = TimeSpan.FromMilliseconds(ms);
        }

        // Scale animation driven by a render-priority timer at about 60 fps, eased by the given curve.
        private void AnimateScale(double target, double ms, Easing easing)
        {
            var from = _scale.ScaleX;
            // When the scale is already at the target, no timer is started.
            if (Math.Abs(target - from) < 1e-4) return;
            var start = DateTime.UtcNow;
            var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += (_, _) =>
            {
                // Progress comes from wall-clock time rather than a tick count, so late ticks do
                // not stretch the animation. The final tick snaps exactly to the target.
                var p = (DateTime.UtcNow - start).TotalMilliseconds / ms;
                if (p >= 1) { timer.Stop(); _scale.ScaleX = _scale.ScaleY = target; return; }
                var v = from + (target - from) * easing.Ease(p);
                _scale.ScaleX = _scale.ScaleY = v;
            };
            timer.Start();
        }

        // Any click outside the image closes.
        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Clicks that land on the image itself do not close the box. Only the dimmed area
            // around it does.
            if (e.Source is Image) return;
            CloseAnimated();
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.Space) { e.Handled = true; CloseAnimated(); }
        }

        private void OnDeactivated(object? sender, EventArgs e)
        {
            // Switching to another window closes the box, so it never lingers over the screen
            // while it lacks focus.
            CloseAnimated();
        }
    }
}
