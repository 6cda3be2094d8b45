/*
 * Builds Avalonia control templates and a control theme in code for these styles: a scroll bar
 * whose track mirrors the templated ScrollBar's range and orientation, and a radio button with a
 * ring and an animated dot. Each template builder receives the templated control and a name scope,
 * and registers named parts there so the control and style selectors can locate them.
 * BuildRadioButtonTheme resolves brushes and fonts through StaticResource, so those keys must
 * exist here or in the running application. Its nested styles target the parts named "ring" and
 * "dot" that BuildRadioButtonContent creates.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace ElteVo.UI;

partial class Theme : Styles
{
    /// <summary>
    /// Searches this Styles' own resources first, then the current application's. If neither has
    /// the key, it throws, so a missing key fails while the theme is built instead of producing a
    /// null setter value.
    /// </summary>
    private object? StaticResource(string key)
    {
        if (TryGetResource(key, null, out var value))
            return value;
        if (Application.Current is { } app && app.TryFindResource(key, out var appValue))
            return appValue;
        throw new KeyNotFoundException($"Static resource '{key}' not found.");
    }

    internal static Control BuildScrollBarContent(ScrollBar bar, INameScope scope)
    {
        // A fully transparent brush, unlike no background, makes the whole grid hit-testable, so
        // clicks in empty track space are received.
        var grid = new Grid
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };

        // The PART_ names are registered in the scope so the ScrollBar can find its track and page
        // buttons by name.
        var track = new Track
        {
            Name = "PART_Track"
        }.RegisterInNameScope(scope);
        grid.Children.Add(track);

        track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
        track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
        // TwoWay makes thumb drags and page clicks write the new position back to the ScrollBar's
        // Value.
        track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay });
        track.Bind(Track.ViewportSizeProperty, new TemplateBinding(ScrollBar.ViewportSizeProperty));
        track.Bind(Track.OrientationProperty, new TemplateBinding(ScrollBar.OrientationProperty));
        // The flag is derived from Orientation: Vertical gives true, Horizontal gives false.
        track.Bind(Track.IsDirectionReversedProperty, new TemplateBinding(ScrollBar.OrientationProperty)
        {
            Converter = new FuncValueConverter<Orientation, bool>(o => o == Orientation.Vertical)
        });

        // The page buttons are invisible (opacity 0) but still take clicks on the track on either
        // side of the thumb. They are not focusable, so they are skipped by keyboard focus.
        track.DecreaseButton = new RepeatButton
        {
            Name = "PART_PageUpButton",
            Focusable = false,
            Opacity = 0,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0)
        }.RegisterInNameScope(scope);

        track.IncreaseButton = new RepeatButton
        {
            Name = "PART_PageDownButton",
            Focusable = false,
            Opacity = 0,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0)
        }.RegisterInNameScope(scope);

        // The thumb stretches to the size the track assigns it, and its look comes from
        // BuildThumbContent.
        track.Thumb = new Thumb
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Template = new FuncControlTemplate<Thumb>(BuildThumbContent)
        };

        return grid;
    }

    /// <summary>
    /// Draws a dark rounded bar. The 2-pixel margin keeps it inset from the track edges on every
    /// side.
    /// </summary>
    private static Control BuildThumbContent(Thumb thumb, INameScope scope)
    {
        return new Border
        {
            Name = "bd",
            Background = new ImmutableSolidColorBrush(0xFF2E2E2E),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(2)
        }.RegisterInNameScope(scope);
    }

    /// <summary>
    /// Besides the base setters, nested styles react to the :checked and :disabled pseudo-classes.
    /// They can only override the ring and dot values because the template sets those at Template
    /// priority.
    /// </summary>
    internal ControlTheme BuildRadioButtonTheme()
    {
        var theme = new ControlTheme(typeof(RadioButton));

        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, StaticResource("LabelFg")));
        theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, StaticResource("FlcFont")));
        theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 11.0));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RadioButton>(BuildRadioButtonContent)));

        // When checked, the ring takes the Accent brush and a 4-pixel stroke, a thick band on the
        // 20-pixel circle.
        var checkedRing = new Style(x => x.Nesting().Class(":checked").Template().OfType<Ellipse>().Name("ring"));
        checkedRing.Setters.Add(new Setter(Shape.StrokeProperty, StaticResource("Accent")));
        checkedRing.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 4.0));
        theme.Children.Add(checkedRing);

        var checkedDot = new Style(x => x.Nesting().Class(":checked").Template().OfType<Ellipse>().Name("dot"));
        // Raising the dot from the template's scale(0) to scale(1) triggers the dot's 160 ms
        // transform transition, so it grows in on check and shrinks out on uncheck.
        checkedDot.Setters.Add(new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")));
        theme.Children.Add(checkedDot);

        // Returns the cursor to an arrow, replacing the theme's Hand cursor while the button is
        // disabled.
        var disabled = new Style(x => x.Nesting().Class(":disabled"));
        disabled.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow)));
        theme.Children.Add(disabled);

        // This style is added after checkedRing. For a checked button that is disabled, the gray
        // 1.5 stroke therefore wins, while the dot stays scaled to 1.
        var disabledRing = new Style(x => x.Nesting().Class(":disabled").Template().OfType<Ellipse>().Name("ring"));
        disabledRing.Setters.Add(new Setter(Shape.StrokeProperty, new ImmutableSolidColorBrush(0xFF666666)));
        disabledRing.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 1.5));
        theme.Children.Add(disabledRing);

        return theme;
    }

    private static Control BuildRadioButtonContent(RadioButton button, INameScope scope)
    {
        // The transparent background keeps the whole row clickable, including the 8-pixel gap
        // between the marker and the content.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };

        var marker = new Grid
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(marker);

        var ring = new Ellipse
        {
            Name = "ring",
            Width = 20,
            Height = 20,
            Fill = new ImmutableSolidColorBrush(0x00FFFFFF)
        }.RegisterInNameScope(scope);
        // Template priority, so the :checked and :disabled ring rules of the theme can override
        // these resting values (a local value would win over them).
        ring.SetValue(Shape.StrokeProperty, new ImmutableSolidColorBrush(0xFF4D4D4D), BindingPriority.Template);
        ring.SetValue(Shape.StrokeThicknessProperty, 1.5, BindingPriority.Template);
        marker.Children.Add(ring);

        // A 12-pixel dot inside the 20-pixel marker sits centered, leaving a 4-pixel border. The
        // relative 0.5 origin makes scaling grow from its center.
        var dot = new Ellipse
        {
            Name = "dot",
            Width = 12,
            Height = 12,
            Fill = new ImmutableSolidColorBrush(0xFFFFFFFF),
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(160)
                }
            }
        }.RegisterInNameScope(scope);
        // Starts hidden at Template priority, so the :checked style can replace it and the
        // transition can animate the change.
        dot.SetValue(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0)"), BindingPriority.Template);
        marker.Children.Add(dot);

        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter"
        }.RegisterInNameScope(scope);
        panel.Children.Add(presenter);

        // Content and its template come from the RadioButton itself; the presenter is centered
        // vertically against the marker.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.VerticalAlignment = VerticalAlignment.Center;
        presenter.Margin = new Thickness(8, 0, 0, 0);

        return panel;
    }
}
