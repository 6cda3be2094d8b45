using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace ElteVo.UI.Themes
{
    /// <summary>
    /// The deferred builders registered by CreateResources: the palette, the font and the control
    /// themes. Avalonia calls each factory with no service provider, so the builders are static and
    /// the control themes take their colours from the palette builders below.
    /// </summary>
    partial class FlcTheme
    {
        // ── palette ───────────────────────────────────────────────────────────────────────────
        private static object BuildMenuBg(IServiceProvider? _) => Solid(0xFF111111);
        private static object BuildRailBg(IServiceProvider? _) => Solid(0xFF0C0C0C);
        private static object BuildTopStripBg(IServiceProvider? _) => Solid(0xFF0E0E0E);
        private static object BuildDivider(IServiceProvider? _) => Solid(0xFF212121);
        private static object BuildCardBg(IServiceProvider? _) => Solid(0xFF141414);
        private static object BuildAccent(IServiceProvider? _) => Solid(0xFFFFE765);
        private static object BuildTitleFg(IServiceProvider? _) => Solid(0xFFDCDCD2);
        private static object BuildLabelFg(IServiceProvider? _) => Solid(0xFFD2D2C8);
        private static object BuildMutedFg(IServiceProvider? _) => Solid(0xFF85857B);
        private static object BuildDimFg(IServiceProvider? _) => Solid(0xFF6E6E64);
        private static object BuildInputBg(IServiceProvider? _) => Solid(0xFF161616);
        private static object BuildInputBorder(IServiceProvider? _) => Solid(0xFF262626);
        private static object BuildHoverBg(IServiceProvider? _) => Solid(0xFF1E1E1E);
        private static object BuildIconBg(IServiceProvider? _) => Solid(0xFF181818);
        private static object BuildIconHoverBg(IServiceProvider? _) => Solid(0xFF222222);

        /// <summary>Segoe UI where it exists (Windows), else the bundled Inter, else the platform default.</summary>
        private static object BuildFlcFont(IServiceProvider? _) => new FontFamily("Segoe UI, fonts:Inter#Inter");

        // ── Fluent ComboBox keys, overridden by name ─────────────────────────────────────────
        private static object BuildComboBoxBackground(IServiceProvider? _) => Solid(0xFF161616);
        private static object BuildComboBoxBackgroundPointerOver(IServiceProvider? _) => Solid(0xFF1C1C1C);
        private static object BuildComboBoxBackgroundPressed(IServiceProvider? _) => Solid(0xFF1A1A1A);
        private static object BuildComboBoxBorderBrush(IServiceProvider? _) => Solid(0xFF262626);
        private static object BuildComboBoxBorderBrushPointerOver(IServiceProvider? _) => Solid(0xFF333333);
        private static object BuildComboBoxBorderBrushPressed(IServiceProvider? _) => Solid(0xFF3A3A3A);
        private static object BuildComboBoxDropDownBackground(IServiceProvider? _) => Solid(0xFF141414);
        private static object BuildComboBoxDropDownBorderBrush(IServiceProvider? _) => Solid(0xFF262626);
        private static object BuildComboBoxItemBackgroundPointerOver(IServiceProvider? _) => Solid(0xFF222222);
        private static object BuildComboBoxItemBackgroundSelected(IServiceProvider? _) => Solid(0xFF262626);
        private static object BuildComboBoxItemBackgroundSelectedPointerOver(IServiceProvider? _) => Solid(0xFF2C2C2C);

        private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

        private static Panel? BuildComboBoxItemsPanel() => new StackPanel();

        /// <summary>
        /// The theme's resources are merged at application level (App.axaml), so the application's
        /// styles are the owner through which ControlStyles finds "Accent".
        /// </summary>
        private static Styles ThemeOwner() => Application.Current?.Styles ?? new Styles();

        // ── control themes ───────────────────────────────────────────────────────────────────
        private static object BuildSliderTheme(IServiceProvider? _)
        {
            var owner = ThemeOwner();
            var theme = new ControlTheme(typeof(Slider));
            theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
                new FuncControlTemplate<Slider>((_, scope) => ControlStyles.BuildSliderTemplate(owner, scope))));
            return theme;
        }

        private static object BuildScrollBarTheme(IServiceProvider? _) => ControlStyles.BuildScrollBarTheme(ThemeOwner());

        /// <summary>The radio button theme lives in Theme.xaml.cs; it resolves its brushes at application level.</summary>
        private static object BuildRadioButtonTheme(IServiceProvider? _) => new Theme().BuildRadioButtonTheme();

        /// <summary>
        /// An 18 px rounded box that fills with Accent and shows a dark tick when checked, with the
        /// label 10 px to its right.
        /// </summary>
        private static object BuildCheckBoxTheme(IServiceProvider? _)
        {
            var theme = new ControlTheme(typeof(CheckBox));
            theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, BuildTitleFg(null)));
            theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, BuildFlcFont(null)));
            theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
            theme.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
            theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<CheckBox>(BuildCheckBoxContent)));

            var hoverBox = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("box"));
            hoverBox.Setters.Add(new Setter(Border.BorderBrushProperty, Solid(0xFF4A4A42)));
            theme.Children.Add(hoverBox);

            var checkedBox = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("box"));
            checkedBox.Setters.Add(new Setter(Border.BackgroundProperty, BuildAccent(null)));
            checkedBox.Setters.Add(new Setter(Border.BorderBrushProperty, BuildAccent(null)));
            theme.Children.Add(checkedBox);

            var checkedMark = new Style(x => x.Nesting().Class(":checked").Template().OfType<Path>().Name("check"));
            checkedMark.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
            checkedMark.Setters.Add(new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")));
            theme.Children.Add(checkedMark);

            var disabled = new Style(x => x.Nesting().Class(":disabled"));
            disabled.Setters.Add(new Setter(Visual.OpacityProperty, 0.6));
            theme.Children.Add(disabled);
            return theme;
        }

        private static Control BuildCheckBoxContent(CheckBox _, INameScope scope)
        {
            var root = new Border();
            // Transparent rather than none, so the gap between box and label takes clicks too.
            AtTemplate(root, Border.BackgroundProperty, Solid(0x00FFFFFF));
            var panel = new StackPanel();
            root.Child = panel;
            AtTemplate(panel, StackPanel.OrientationProperty, Orientation.Horizontal);

            var box = new Border { Name = "box" }.RegisterInNameScope(scope);
            panel.Children.Add(box);
            AtTemplate(box, Layoutable.WidthProperty, 18d);
            AtTemplate(box, Layoutable.HeightProperty, 18d);
            AtTemplate(box, Border.CornerRadiusProperty, new CornerRadius(4));
            AtTemplate(box, Border.BorderThicknessProperty, new Thickness(1));
            AtTemplate(box, Border.BackgroundProperty, Solid(0xFF161616));
            AtTemplate(box, Border.BorderBrushProperty, Solid(0xFF2A2A26));
            AtTemplate(box, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            AtTemplate(box, Animatable.TransitionsProperty, new Transitions
            {
                new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(180) },
                new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(180) },
            });

            var check = new Path { Name = "check" }.RegisterInNameScope(scope);
            box.Child = check;
            AtTemplate(check, Path.DataProperty, Geometry.Parse("M 4.5 9 L 7.5 12 L 13.5 6"));
            AtTemplate(check, Shape.StrokeProperty, Solid(0xFF101010));
            AtTemplate(check, Shape.StrokeThicknessProperty, 1.7);
            AtTemplate(check, Shape.StrokeLineCapProperty, PenLineCap.Round);
            AtTemplate(check, Shape.StrokeJoinProperty, PenLineJoin.Round);
            AtTemplate(check, Visual.OpacityProperty, 0d);
            AtTemplate(check, Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative));
            AtTemplate<ITransform?>(check, Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.4)"));
            AtTemplate(check, Animatable.TransitionsProperty, new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(160) },
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(220),
                    Easing = new BackEaseOut(),
                },
            });

            panel.Children.Add(BuildContentPresenter(scope, new Thickness(10, 0, 0, 0)));
            return root;
        }

        /// <summary>
        /// The on/off pill, keyed "PillToggle": a 40×22 track that turns Accent when checked and an
        /// 18 px knob that slides 18 px to the right.
        /// </summary>
        private static object BuildPillToggleTheme(IServiceProvider? _)
        {
            var theme = new ControlTheme(typeof(CheckBox));
            theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<CheckBox>(BuildPillToggleContent)));

            var checkedTrack = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("track"));
            checkedTrack.Setters.Add(new Setter(Border.BackgroundProperty, BuildAccent(null)));
            theme.Children.Add(checkedTrack);

            var checkedThumb = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("thumb"));
            checkedThumb.Setters.Add(new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateX(18px)")));
            theme.Children.Add(checkedThumb);

            var disabled = new Style(x => x.Nesting().Class(":disabled"));
            disabled.Setters.Add(new Setter(Visual.OpacityProperty, 0.55));
            theme.Children.Add(disabled);
            return theme;
        }

        private static Control BuildPillToggleContent(CheckBox _, INameScope scope)
        {
            var panel = new StackPanel();
            AtTemplate(panel, StackPanel.OrientationProperty, Orientation.Horizontal);
            AtTemplate(panel, Panel.BackgroundProperty, Solid(0x00FFFFFF));

            var track = new Border { Name = "track" }.RegisterInNameScope(scope);
            panel.Children.Add(track);
            AtTemplate(track, Layoutable.WidthProperty, 40d);
            AtTemplate(track, Layoutable.HeightProperty, 22d);
            AtTemplate(track, Border.CornerRadiusProperty, new CornerRadius(11));
            AtTemplate(track, Border.BackgroundProperty, Solid(0xFF2A2A2A));
            AtTemplate(track, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            AtTemplate(track, Animatable.TransitionsProperty, new Transitions
            {
                new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(180) },
            });

            var thumb = new Border { Name = "thumb" }.RegisterInNameScope(scope);
            track.Child = thumb;
            AtTemplate(thumb, Layoutable.WidthProperty, 18d);
            AtTemplate(thumb, Layoutable.HeightProperty, 18d);
            AtTemplate(thumb, Border.CornerRadiusProperty, new CornerRadius(9));
            AtTemplate(thumb, Border.BackgroundProperty, Solid(0xFFFFFFFF));
            AtTemplate(thumb, Layoutable.MarginProperty, new Thickness(2, 0, 0, 0));
            AtTemplate(thumb, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            AtTemplate(thumb, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            AtTemplate<ITransform?>(thumb, Visual.RenderTransformProperty, TransformOperations.Parse("translateX(0px)"));
            AtTemplate(thumb, Animatable.TransitionsProperty, new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(180),
                    Easing = new CubicEaseOut(),
                },
            });

            panel.Children.Add(BuildContentPresenter(scope, new Thickness(10, 0, 0, 0)));
            return panel;
        }

        private static ContentPresenter BuildContentPresenter(INameScope scope, Thickness margin)
        {
            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" }.RegisterInNameScope(scope);
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            AtTemplate(presenter, Layoutable.MarginProperty, margin);
            AtTemplate(presenter, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            return presenter;
        }

        /// <summary>
        /// Template priority, as compiled XAML templates use: the :checked and :pointerover rules of
        /// the theme above must be able to override these resting values.
        /// </summary>
        private static void AtTemplate<T>(AvaloniaObject target, StyledProperty<T> property, T value) =>
            target.SetValue(property, value, BindingPriority.Template);
    }
}
