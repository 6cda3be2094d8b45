/*
 * Builds, in code, the template for a horizontal slider and a control theme for ScrollBar, for the
 * Styles object that owns them. BuildSliderTemplate stacks a rail and a Track in one Grid; the
 * Track's two RepeatButtons and its Thumb each get a FuncControlTemplate that draws the filled
 * side, the empty side or the round knob. The helpers Set, ClearChrome and SetupTrackButton are
 * shared by every part, so all values are written at Template priority. The filled side reads the
 * "Accent" brush from the owner or the application at the time its template is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace ElteVo.UI.Themes;

internal static partial class ControlStyles
{
    private static readonly IBrush ClearBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
    private static readonly IBrush TrackBrush = new ImmutableSolidColorBrush(0x3DFFFFFFu);
    private static readonly IBrush ThumbBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu);
    private static readonly IBrush ThumbBorderBrush = new ImmutableSolidColorBrush(0x33000000u);

    /// <summary>
    /// Writes at Template priority rather than as a local value, so a local value set later on the
    /// same part still takes precedence over it.
    /// </summary>
    private static void Set<T>(AvaloniaObject target, StyledProperty<T> property, T value)
    {
        target.SetValue(property, value, BindingPriority.Template);
    }

    /// <summary>
    /// Binds to the same property on the templated parent; a TwoWay mode also writes changes back
    /// to that parent.
    /// </summary>
    private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source, BindingMode mode = BindingMode.Default)
    {
        target.Bind(property, new TemplateBinding(source) { Mode = mode });
    }

    /// <summary>
    /// Removes padding, border and minimum sizes so the control measures only by its template
    /// content, and gives it a non-null background so it still takes hit tests.
    /// </summary>
    private static void ClearChrome(TemplatedControl control)
    {
        Set(control, TemplatedControl.PaddingProperty, new Thickness(0));
        Set(control, TemplatedControl.BorderThicknessProperty, new Thickness(0));
        Set(control, Layoutable.MinWidthProperty, 0d);
        Set(control, Layoutable.MinHeightProperty, 0d);
        Set(control, TemplatedControl.BackgroundProperty, ClearBrush);
    }

    private static void SetupTrackButton(RepeatButton button, INameScope scope)
    {
        // Registering in the template's name scope is what lets the owning control find the button
        // by its PART_ name.
        button.RegisterInNameScope(scope);
        Set(button, InputElement.FocusableProperty, false);
        Set(button, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        Set(button, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        ClearChrome(button);
    }

    internal static Control BuildSliderTemplate(Styles owner, INameScope scope)
    {
        var root = new Grid();
        Set(root, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The 20 matches the height of the empty part, so the row is tall enough to click anywhere
        // along the track.
        Set(root, Layoutable.MinHeightProperty, 20d);
        Set(root, Panel.BackgroundProperty, ClearBrush);

        var rail = new Border();
        root.Children.Add(rail);
        Set(rail, Layoutable.HeightProperty, 4d);
        Set(rail, Border.CornerRadiusProperty, new CornerRadius(2));
        Set(rail, Border.BackgroundProperty, TrackBrush);
        Set(rail, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);

        // Registered under this name so the Slider can find its track; without it, the slider has
        // no track to drive.
        var track = new Track { Name = "PART_Track" };
        root.Children.Add(track);
        track.RegisterInNameScope(scope);
        BindToTemplate(track, Track.MinimumProperty, RangeBase.MinimumProperty);
        BindToTemplate(track, Track.MaximumProperty, RangeBase.MaximumProperty);
        // TwoWay is needed so that dragging the thumb or clicking a track button writes the new
        // value back to the slider's Value.
        BindToTemplate(track, Track.ValueProperty, RangeBase.ValueProperty, BindingMode.TwoWay);
        Set(track, Track.OrientationProperty, Orientation.Horizontal);

        var decreaseButton = new RepeatButton { Name = "PART_DecreaseButton" };
        Set(track, Track.DecreaseButtonProperty, decreaseButton);
        SetupTrackButton(decreaseButton, scope);
        Set<IControlTemplate?>(decreaseButton, TemplatedControl.TemplateProperty,
            new FuncControlTemplate<RepeatButton>((_, _) => BuildFilledPart(owner)));

        var increaseButton = new RepeatButton { Name = "PART_IncreaseButton" };
        Set(track, Track.IncreaseButtonProperty, increaseButton);
        SetupTrackButton(increaseButton, scope);
        Set<IControlTemplate?>(increaseButton, TemplatedControl.TemplateProperty,
            new FuncControlTemplate<RepeatButton>((_, _) => BuildEmptyPart()));

        var thumb = new Thumb();
        track.Thumb = thumb;
        Set(thumb, Layoutable.WidthProperty, 14d);
        Set(thumb, Layoutable.HeightProperty, 14d);
        Set(thumb, InputElement.CursorProperty, new Cursor(StandardCursorType.Hand));
        ClearChrome(thumb);
        Set<IControlTemplate?>(thumb, TemplatedControl.TemplateProperty,
            new FuncControlTemplate<Thumb>((_, _) => BuildThumbKnob()));

        return root;
    }

    private static Control BuildFilledPart(Styles owner)
    {
        var border = new Border();
        Set(border, Layoutable.HeightProperty, 4d);
        Set(border, Border.CornerRadiusProperty, new CornerRadius(2));

        object? accent = null;
        // Checks the owner's resources first and falls back to the application; if neither holds
        // an IBrush, the filled side keeps no background. The lookup runs once per template build,
        // so later changes to the resource are not picked up.
        if (!owner.TryGetResource("Accent", null, out accent))
            Application.Current?.TryGetResource("Accent", null, out accent);
        if (accent is IBrush brush)
            Set(border, Border.BackgroundProperty, brush);

        Set(border, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
        return border;
    }

    private static Control BuildEmptyPart()
    {
        var border = new Border();
        // Taller than the 4-high filled side so the empty side is easy to click across the whole
        // row.
        Set(border, Layoutable.HeightProperty, 20d);
        Set(border, Border.BackgroundProperty, ClearBrush);
        return border;
    }

    private static Control BuildThumbKnob()
    {
        var border = new Border();
        Set(border, Layoutable.WidthProperty, 14d);
        Set(border, Layoutable.HeightProperty, 14d);
        // A radius of half the 14 width and height turns the square into a circle.
        Set(border, Border.CornerRadiusProperty, new CornerRadius(7));
        Set(border, Border.BackgroundProperty, ThumbBrush);
        Set(border, Border.BorderBrushProperty, ThumbBorderBrush);
        Set(border, Border.BorderThicknessProperty, new Thickness(0.5));
        Set(border, Border.BoxShadowProperty, BoxShadows.Parse("0 0 6 0 #59000000"));
        return border;
    }

    internal static ControlTheme BuildScrollBarTheme(Styles owner)
    {
        var theme = new ControlTheme(typeof(ScrollBar));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, ClearBrush));
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, 8d));
        // Turning off auto-hide keeps the bar at its full 8 width at all times.
        theme.Setters.Add(new Setter(ScrollBar.AllowAutoHideProperty, false));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<ScrollBar>((bar, scope) => Theme.BuildScrollBarContent(bar, scope))));
        return theme;
    }
}
