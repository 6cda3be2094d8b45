using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace ElteVo.UI.Views.Tabs;

/// <summary>
/// The small drop-down list shown under a chip (for example the window-routing "Block" chip).
/// The owner opens a popup for the anchor and registers it with <see cref="Host"/>; the builder
/// then calls <see cref="Put"/> and fills the returned panel with its rows.
/// </summary>
internal static class PickerList
{
    private static readonly ConditionalWeakTable<Control, Popup> Popups = new();

    /// <summary>Makes <paramref name="popup"/> the one that <see cref="Put"/> fills for this anchor.</summary>
    internal static void Host(Control anchor, Popup popup) => Popups.AddOrUpdate(anchor, popup);

    internal static void Release(Control anchor) => Popups.Remove(anchor);

    /// <summary>
    /// Puts an empty list card (background <paramref name="bgHex"/>) into the anchor's popup and
    /// returns the panel that takes the rows. A pick list (<paramref name="pick"/>) closes as soon
    /// as a row is chosen, unless several rows may be chosen (<paramref name="multi"/>); otherwise
    /// the rows close the popup themselves.
    /// </summary>
    public static Panel Put(Control anchor, string bgHex, bool pick, bool multi)
    {
        var rows = new StackPanel { Spacing = 2 };
        var card = new Border
        {
            Background = new SolidColorBrush(Color.Parse(bgHex)),
            BorderBrush = new SolidColorBrush(Color.Parse("#2E2E2E")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4),
            MinWidth = Math.Max(180, anchor.Bounds.Width),
            Child = rows,
        };

        if (Popups.TryGetValue(anchor, out var popup))
        {
            popup.Child = card;
            if (pick && !multi)
            {
                // Released after the row's own press handler ran, so the choice is made first.
                rows.AddHandler(InputElement.PointerReleasedEvent, (_, _) => popup.IsOpen = false,
                    RoutingStrategies.Bubble, handledEventsToo: true);
            }
        }
        return rows;
    }
}
