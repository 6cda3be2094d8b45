using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace ElteVo.UI.Views.Tabs;

public partial class SessionView
{
    // The one open chip picker of the window-routing list, and the chip it hangs from.
    private Popup? _picker;
    private Control? _pickerAnchor;

    /// <summary>
    /// Opens a picker under <paramref name="anchor"/>, or closes it when it is already open there.
    /// <paramref name="build"/> fills it through <see cref="PickerList.Put"/>; it gets a callback
    /// that closes the picker and then runs the chosen action. A build that puts no list opens
    /// nothing.
    /// </summary>
    private async Task TogglePicker(Control anchor, Func<Func<Action, Task>, Task> build)
    {
        bool wasOpenHere = _picker != null && ReferenceEquals(_pickerAnchor, anchor);
        ClosePicker();
        if (wasOpenHere) return;
        // The popup lives in this view's root panel so it takes the view's styles; it has no size
        // of its own there.
        if (Content is not Panel root) return;

        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            VerticalOffset = 4,
            IsLightDismissEnabled = true,
        };
        popup.Closed += (_, _) =>
        {
            if (ReferenceEquals(_picker, popup)) ClosePicker();
        };
        root.Children.Add(popup);
        PickerList.Host(anchor, popup);
        _picker = popup;
        _pickerAnchor = anchor;

        try
        {
            await build(action =>
            {
                ClosePicker();
                action();
                return Task.CompletedTask;
            });
        }
        catch (Exception ex)
        {
            FendeNor.Engine.Diagnostics.AppLogger.Trace("[SessionView] picker failed: " + ex.Message);
        }

        if (!ReferenceEquals(_picker, popup)) return;
        if (popup.Child == null)
        {
            ClosePicker();
            return;
        }
        popup.IsOpen = true;
    }

    private void ClosePicker()
    {
        var popup = _picker;
        var anchor = _pickerAnchor;
        _picker = null;
        _pickerAnchor = null;
        if (popup == null) return;
        popup.IsOpen = false;
        if (anchor != null) PickerList.Release(anchor);
        (popup.Parent as Panel)?.Children.Remove(popup);
    }
}
