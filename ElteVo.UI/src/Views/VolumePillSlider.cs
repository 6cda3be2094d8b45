// Compact pill-shaped draggable volume slider. This control draws a thin
// translucent track with a gold fill from the left edge to the thumb, and a
// small round thumb that slides horizontally as the user drags, with no gap.
namespace ElteVo.UI.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

/// <summary>
/// Custom volume pill: a rounded-end track with a draggable thumb. Values map 0.0–1.0 → left–right.
/// </summary>
internal sealed class VolumePillSlider : Control
{
    /// <summary>Subscribes to slider value changes (0–1, same range as <see cref="Value"/>).</summary>
    public event Action<double>? ValueChanged;

    /// <summary>Logical value 0–1 (mapped directly to peer volume).</summary>
    public double Value
    {
        get => _value;
        set
        {
            var c = Math.Clamp(value, 0.0, 1.0);
            // Clamping comes before the comparison, so an out-of-range value that clamps to the
            // current one, or any change under 0.0001, causes no redraw and no event.
            if (Math.Abs(c - _value) < 0.0001) return;
            _value = c;
            InvalidateVisual();
            // This fires for code assignments as well as drags.
            ValueChanged?.Invoke(c);
        }
    }

    private double _value;
    private bool _dragging;

    /// <summary>Creates a slider at full value with a default minimum height.</summary>
    public VolumePillSlider()
    {
        // Assigned to the field, not the property, so construction raises no ValueChanged.
        _value = 1.0;
        MinHeight = 20;
        Cursor = new Cursor(StandardCursorType.Hand);
        // The shadow's radius is 8.5, so at either end it reaches 1.5 px past the control's edges;
        // clipping would cut it off.
        ClipToBounds = false;
    }

    private static readonly IBrush TrackBrush =
        new SolidColorBrush(Color.FromArgb(0x3D, 0xFF, 0xFF, 0xFF), 1);
    private static readonly IBrush FillBrush =
        new SolidColorBrush(Color.FromRgb(0xFF, 0xE7, 0x65), 1);
    private static readonly IBrush ThumbFill = Brushes.White;
    private static readonly IPen ThumbStroke = new Pen(
        new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0x00, 0x00), 1), 0.5);
    private static readonly IBrush ThumbShadow =
        new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0), 1);

    private void SetFromPointer(Point p)
    {
        const double r = 7.0; // thumb radius, same as in Render
        var w = Bounds.Width - r * 2;
        if (w <= 0) return;
        // Maps X across the thumb-centre range. With width 114, w is 100 and X 57 gives 0.5; X at
        // or below 7 gives 0.
        var n = Math.Clamp((p.X - r) / w, 0.0, 1.0);
        Value = n;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;
        _dragging = true;
        // Capture keeps move and release events coming while the pointer is outside the control.
        e.Pointer.Capture(this);
        SetFromPointer(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragging) return;
        SetFromPointer(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);

        var w = Bounds.Width;
        var h = Bounds.Height;
        if (w <= 0 || h <= 0) return;

        var midY = h / 2.0;
        // Must match r in SetFromPointer, or the drawn thumb drifts from the pointer.
        var r = 7.0;  // 14px thumb width
        var trackW = Math.Max(0, w - r * 2);
        var x = r + trackW * _value;

        // Background track.
        ctx.DrawRectangle(
            TrackBrush, null,
            new RoundedRect(new Rect(0, midY - 2, w, 4), 2));
        // Filled gold portion (left of thumb).
        if (x > 4)
        {
            ctx.DrawRectangle(
                FillBrush, null,
                new RoundedRect(new Rect(0, midY - 2, x, 4), 2));
        }
        // Drop shadow under thumb.
        ctx.DrawEllipse(ThumbShadow, null, new Point(x, midY + 0.5), r + 1.5, r + 1.5);
        // Thumb (white dot with hairline outline).
        ctx.DrawEllipse(ThumbFill, ThumbStroke, new Point(x, midY), r, r);
    }
}
