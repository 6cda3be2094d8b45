using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace ElteVo.UI.Views
{
    // Compact floating timer shown at the top centre of the primary screen.
    // Visibility is controlled by SetTime: it is shown or hidden as requested.
    // Draggable by clicking and dragging with the left mouse button.
    [ArmDot.Client.HideStringsAttribute]
    internal sealed class RouletteFloatingTimer : Window
    {
        private readonly TextBlock _text;

        // Borderless, topmost, transparent and kept off the taskbar; the window takes the size of
        // its large bold time text, which is also the drag handle.
        public RouletteFloatingTimer()
        {
            WindowDecorations = WindowDecorations.None;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            CanResize = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            _text = new TextBlock
            {
                FontSize = 34,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(16, 4, 16, 6),
                Cursor = new Cursor(StandardCursorType.SizeAll),
            };
            _text.PointerPressed += OnTextPointerPressed;
            Content = _text;
        }

        public void SetTime(string text, bool red, bool show)
        {
            _text.Text       = text;
            _text.Foreground = new SolidColorBrush(Color.Parse(red ? "#E54B4B" : "#E8E8E0"));
            // Only toggles on a change, so repeated calls don't re-show or re-centre.
            if (show && !IsVisible) ShowAtTopCenter();
            else if (!show && IsVisible) Hide();
        }

        public void ShowAtTopCenter()
        {
            Show();
            // Falls back to the first listed screen when no primary is reported; with no screens
            // at all the window stays wherever Show placed it.
            var scr = Screens.Primary ?? (Screens.All.Count > 0 ? Screens.All[0] : null);
            if (scr != null)
            {
                var wa = scr.WorkingArea;
                // Before the first layout Bounds can be zero, so 120 is assumed. Bounds is in
                // device-independent units and WorkingArea in pixels, hence the Scaling factor:
                // width 120 at 1.5 scaling on a 1920-pixel area gives x = 960 - 90 = 870.
                double w = Bounds.Width > 0 ? Bounds.Width : 120;
                Position = new PixelPoint(
                    wa.X + (int)((wa.Width - w * scr.Scaling) / 2),
                    wa.Y + 10);
            }
        }

        private void OnTextPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }
    }
}
