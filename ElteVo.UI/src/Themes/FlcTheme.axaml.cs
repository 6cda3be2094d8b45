/*
 * Builds an Avalonia Styles collection entirely in code. The constructor first fills Resources,
 * mostly with deferred brushes, a font and control themes, and then adds styles chosen by control
 * type, style class, pseudo-class and named template part. Resource reads keys from that
 * dictionary right away, so each setter holds the object that was resolved. ParentButton makes
 * bindings that let template parts and nested TextBlocks follow the enclosing Button's Foreground
 * or Background. Order matters in two ways: resources must exist before any style is built, and
 * when several styles match, the one added later wins, so state and variant rules follow the
 * general rules they refine.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using ElteVo.UI.Controls;

namespace ElteVo.UI.Themes
{
#pragma warning disable CA2007

    partial class FlcTheme : Avalonia.Styling.Styles
    {
        /// <summary>
        /// Everything is built in the constructor. Each key a style asks for must already be
        /// registered in CreateResources, or construction throws KeyNotFoundException.
        /// </summary>
        public FlcTheme()
        {
            InitializeTheme();
        }

        /// <summary>
        /// Avalonia styles have no selector specificity. When two matching styles set the same
        /// property at the same priority, the one added later wins. Each state or variant rule
        /// therefore sits after the general rule it refines, and moving one above its base rule can
        /// undo it without any error.
        /// </summary>
        private void InitializeTheme()
        {
            // This must come first. Resource reads this dictionary, and every Setter below
            // computes its value immediately as the style list is built, so the first lookup would
            // fail if Resources were not set yet.
            Resources = CreateResources();

            // This is the baseline for every TextBlock. Its Foreground is set by a style on the
            // TextBlock itself, so it outranks a Foreground inherited from a parent control. That
            // is why text inside buttons needs the next rule.
            Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TextBlock.ForegroundProperty, Resource("LabelFg")),
                }
            });
            // Descendant matches a TextBlock at any depth under a Button, and the binding climbs
            // to the nearest Button ancestor. A label nested inside panels within a button still
            // takes that button's Foreground. Because this rule is added after the general
            // TextBlock style, it replaces LabelFg. The hover and disabled Foreground rules for
            // the classed buttons further down reach their labels through this rule.
            Add(new Style(x => x.OfType<Button>().Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, ParentButton("Foreground")) }
            });
            // This rule is added after the button-descendant rule. A settingsDesc TextBlock placed
            // inside a button therefore keeps DimFg instead of the button's Foreground. The 3px
            // top margin separates it from the text above it.
            Add(new Style(x => x.OfType<TextBlock>().Class("settingsDesc"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Resource("DimFg")),
                    new Setter(TextBlock.FontSizeProperty, 10.5),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 3, 0, 0)),
                }
            });

            // Rail buttons are fixed 35x35 squares with no padding and centered content. Their
            // hover, active and pressed looks change only the template's ContentPresenter, so the
            // Button's own Background property stays RailBg in every state.
            Add(new Style(x => x.OfType<Button>().Class("rail"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("RailBg")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("LabelFg")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.WidthProperty, 35d),
                    new Setter(Layoutable.HeightProperty, 35d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // Template() reaches into the Button's control template, and the presenter's
            // Background is what gets painted. Hover, active and pressed all use HoverBg, so the
            // three states look the same.
            Add(new Style(x => x.OfType<Button>().Class("rail").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("HoverBg")) }
            });
            // "active" is a plain class, not a pseudo-class. The highlight stays for as long as
            // the class is present, even with no pointer over the button.
            Add(new Style(x => x.OfType<Button>().Class("rail").Class("active").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("HoverBg")) }
            });
            // Pressed repeats HoverBg, so clicking a rail button keeps the hover fill instead of
            // changing color.
            Add(new Style(x => x.OfType<Button>().Class("rail").Class(":pressed").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("HoverBg")) }
            });
            // A pressed panel tab keeps CardBg, which matches its resting background. The later
            // pressed rule for flat tabs overrides this one because it is added afterwards.
            Add(new Style(x => x.OfType<Button>().Class("paneltab").Class(":pressed").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("CardBg")) }
            });
            // This applies to every Button, with or without a class. While the pointer is over the
            // button, the presenter named PART_ContentPresenter binds its Foreground to the
            // Button's Foreground. A hover Foreground set on the Button itself, as the close,
            // paneltab and danger rules do, is then the color the presenter shows.
            Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.ForegroundProperty, ParentButton("Foreground")) }
            });
            // This is the same binding for the pressed state, so pressing never shows a text color
            // different from the one the Button holds.
            Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.ForegroundProperty, ParentButton("Foreground")) }
            });

            // Icon buttons use the same 35x35 box as rail buttons but with IconBg. This rule sets
            // no Foreground, so content keeps whatever Foreground the button gets from other
            // rules.
            Add(new Style(x => x.OfType<Button>().Class("icon"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("IconBg")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.WidthProperty, 35d),
                    new Setter(Layoutable.HeightProperty, 35d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // Only the presenter's fill changes on hover. The Button's Background stays IconBg.
            Add(new Style(x => x.OfType<Button>().Class("icon").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("IconHoverBg")) }
            });

            // Action buttons have a 1px Divider border, padding of 14 horizontally and 6
            // vertically, and a minimum width of 74. The right margin of 8 spaces a row of them
            // apart without any spacing from their container.
            Add(new Style(x => x.OfType<Button>().Class("action"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("IconBg")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TitleFg")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("Divider")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 6, 14, 6)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0)),
                    new Setter(Layoutable.MinWidthProperty, 74d),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TemplatedControl.FontSizeProperty, 11.5),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                }
            });
            // Hover replaces both the presenter's fill and its border with fixed brushes instead
            // of resource keys. Editing IconBg or Divider does not change how a hovered action
            // button looks.
            Add(new Style(x => x.OfType<Button>().Class("action").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF202020)),
                    new Setter(ContentPresenter.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF313131)),
                }
            });

            // Close buttons are 22x22 with a transparent background and a fixed resting Foreground
            // brush. The glyph is drawn at size 14 with SemiBold weight.
            Add(new Style(x => x.OfType<Button>().Class("close"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF8F8F85)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.WidthProperty, 22d),
                    new Setter(Layoutable.HeightProperty, 22d),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // On hover the close button gets an IconBg fill behind its glyph. The text color
            // change comes from the Button-level rule that follows.
            Add(new Style(x => x.OfType<Button>().Class("close").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("IconBg")) }
            });
            // The hover foreground is set on the Button itself rather than the presenter. The
            // presenter's hover binding to the Button's Foreground then passes this TitleFg down to the content.
            Add(new Style(x => x.OfType<Button>().Class("close").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Resource("TitleFg")) }
            });

            // This is the TextBox baseline: InputBg fill, a 1px InputBorder border, a radius of 4
            // and an Accent caret. The selection brush is a fixed ARGB literal.
            Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("InputBg")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("LabelFg")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("InputBorder")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TextBox.CaretBrushProperty, Resource("Accent")),
                    new Setter(TextBox.SelectionBrushProperty, new ImmutableSolidColorBrush(0x33FFE765)),
                }
            });
            // The background is drawn by the template's PART_BorderElement, not the TextBox. On
            // focus this part gets a fixed border brush and keeps InputBg, so focusing changes
            // only the border color.
            Add(new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF3A3A3A)),
                    new Setter(Border.BackgroundProperty, Resource("InputBg")),
                }
            });
            // Hovering keeps InputBg on the border element, so the fill does not change under the
            // pointer. This rule sets no border brush.
            Add(new Style(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("InputBg")) }
            });
            // An "inner" TextBox drops its own fill and border thickness.
            Add(new Style(x => x.OfType<TextBox>().Class("inner"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                }
            });
            // Clearing the TextBox's own Background and BorderThickness is not enough, because
            // PART_BorderElement paints independently. This rule clears that part's brushes as
            // well.
            Add(new Style(x => x.OfType<TextBox>().Class("inner").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                }
            });
            // The general focus rule above also matches an inner TextBox and would paint InputBg
            // and a visible border. This rule is added later, so the transparent brushes win.
            Add(new Style(x => x.OfType<TextBox>().Class("inner").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                }
            });
            // This does the same for hover, overriding the general pointerover rule that would
            // otherwise paint InputBg behind an inner TextBox.
            Add(new Style(x => x.OfType<TextBox>().Class("inner").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                }
            });

            // ComboBoxes are at least 34 high, and the drop-down is capped at 320. The
            // FuncTemplate calls BuildComboBoxItemsPanel each time a panel is needed, so every
            // ComboBox gets its own panel instance. A single Panel could not serve as the visual
            // child of several drop-downs at once.
            Add(new Style(x => x.OfType<ComboBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(Layoutable.MinHeightProperty, 34d),
                    new Setter(ComboBox.MaxDropDownHeightProperty, 320d),
                    new Setter(ItemsControl.ItemsPanelProperty, new FuncTemplate<Panel?>(BuildComboBoxItemsPanel)),
                }
            });
            // Each item has a vertical margin of 2, so neighboring items end up 4px apart (2 + 2).
            // They are also inset 4px from the drop-down's sides.
            Add(new Style(x => x.OfType<ComboBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                    new Setter(Layoutable.MarginProperty, new Thickness(4, 2, 4, 2)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7, 10, 7)),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("LabelFg")),
                }
            });
            // The origin is the top center, (0.5, 0) relative. A ScaleY below 1 in the opening
            // animation therefore shrinks the popup toward its top edge, and the popup grows
            // downward from there. The 6px vertical margin leaves a gap between the popup and the
            // box.
            Add(new Style(x => x.OfType<ComboBox>().Template().OfType<Border>().Name("PopupBorder"))
            {
                Setters =
                {
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0, RelativeUnit.Relative)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 6, 0, 6)),
                }
            });
            // This animation starts when the ComboBox gains the :dropdownopen pseudo-class. It
            // targets the same PopupBorder whose origin the previous rule set.
            Add(new Style(x => x.OfType<ComboBox>().Class(":dropdownopen").Template().OfType<Border>().Name("PopupBorder"))
            {
                Animations =
                {
                    new Animation
                    {
                        // FillMode.Forward holds the last keyframe's values after 140 ms. Halfway
                        // through, at 70 ms, CubicEaseOut maps progress 0.5 to 1 - 0.5^3 = 0.875.
                        // Opacity is then 0.875, ScaleY is 0.92 + 0.08 * 0.875 = 0.99, and Y is -6
                        // + 6 * 0.875 = -0.75.
                        Duration = TimeSpan.FromMilliseconds(140),
                        FillMode = FillMode.Forward,
                        Easing = new CubicEaseOut(),
                        Children =
                        {
                            new KeyFrame
                            {
                                // The start state is invisible, 92% of full height and 6px higher.
                                // For a popup 200 high, it begins 184 high, pinned at its top
                                // edge, and slides down into place.
                                Cue = new Cue(0d),
                                Setters =
                                {
                                    new Setter(Visual.OpacityProperty, 0d),
                                    new Setter(ScaleTransform.ScaleYProperty, 0.92),
                                    new Setter(TranslateTransform.YProperty, -6d),
                                }
                            },
                            new KeyFrame
                            {
                                Cue = new Cue(1d),
                                Setters =
                                {
                                    new Setter(Visual.OpacityProperty, 1d),
                                    new Setter(ScaleTransform.ScaleYProperty, 1d),
                                    new Setter(TranslateTransform.YProperty, 0d),
                                }
                            },
                        }
                    }
                }
            });

            // A card has a CardBg fill, a 1px Divider border and a radius of 6.
            Add(new Style(x => x.OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("CardBg")),
                    new Setter(Border.BorderBrushProperty, Resource("Divider")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                }
            });
            // panelCard is the same as card except for the smaller corner radius of 4.
            Add(new Style(x => x.OfType<Border>().Class("panelCard"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("CardBg")),
                    new Setter(Border.BorderBrushProperty, Resource("Divider")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                }
            });

            // Primary buttons use Accent as their fill with a fixed foreground brush. They are 34
            // high, the same height as the secondary, danger and go buttons.
            Add(new Style(x => x.OfType<Button>().Class("primary"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Accent")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF111111)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.HeightProperty, 34d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // The hover fill is a fixed brush, not derived from Accent, so changing the Accent
            // resource leaves the hover color unchanged.
            Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFD84D)) }
            });
            // The disabled fill is painted on the presenter. The disabled text color is set by the
            // Button-level rule that follows.
            Add(new Style(x => x.OfType<Button>().Class("primary").Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF4A4A3A)) }
            });
            // This Foreground is set on the Button and reaches TextBlock content through the rule
            // that binds a button's nested TextBlocks to its Foreground.
            Add(new Style(x => x.OfType<Button>().Class("primary").Class(":disabled"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF888880)) }
            });

            // Panel tabs have square corners and a CardBg fill, and their resting text uses a
            // fixed brush.
            Add(new Style(x => x.OfType<Button>().Class("paneltab"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("CardBg")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFA0A0A0)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // The brighter text is set on the Button. The presenter's hover binding carries it into the
            // presenter while the pointer is over the tab.
            Add(new Style(x => x.OfType<Button>().Class("paneltab").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Brushes.White) }
            });
            // Hover keeps CardBg on the presenter, so only the text brightens.
            Add(new Style(x => x.OfType<Button>().Class("paneltab").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("CardBg")) }
            });
            // A tab with the "active" class shows white text without hover, which matches the
            // hover look.
            Add(new Style(x => x.OfType<Button>().Class("paneltab").Class("active"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Brushes.White) }
            });
            // A flat tab drops the Button's CardBg fill.
            Add(new Style(x => x.OfType<Button>().Class("paneltab").Class("flat"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) }
            });
            // The presenter also paints nothing at rest. Otherwise the Button's Background would
            // not be the only thing deciding the fill.
            Add(new Style(x => x.OfType<Button>().Class("paneltab").Class("flat").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });
            // Overrides the CardBg set for pressed and hover paneltab above, which would
            // otherwise paint a flat tab's background during interaction.
            Add(new Style(x => x.OfType<Button>().Class("paneltab").Class("flat").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });
            // This is added after the earlier pressed paneltab rule that sets CardBg, so a flat
            // tab stays transparent while pressed.
            Add(new Style(x => x.OfType<Button>().Class("paneltab").Class("flat").Class(":pressed").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });

            // smallIcon buttons are 24x24 squares with a fixed dark fill and no padding.
            Add(new Style(x => x.OfType<Button>().Class("smallIcon"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF161616)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.WidthProperty, 24d),
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // The presenter's fill is bound to the Button's own Background at rest, on hover, when
            // pressed and when disabled. A Background set directly on one smallIcon button
            // therefore shows in every state instead of changing on interaction.
            Add(new Style(x => x.OfType<Button>().Class("smallIcon").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, ParentButton("Background")) }
            });
            // This repeats the binding for hover so that no hover fill from other rules replaces
            // the Button's Background.
            Add(new Style(x => x.OfType<Button>().Class("smallIcon").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, ParentButton("Background")) }
            });
            // This repeats the binding for pressed for the same reason.
            Add(new Style(x => x.OfType<Button>().Class("smallIcon").Class(":pressed").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, ParentButton("Background")) }
            });
            // Opacity applies to the whole button, content included. A disabled small icon is
            // drawn at 40% without any change of color.
            Add(new Style(x => x.OfType<Button>().Class("smallIcon").Class(":disabled"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.4) }
            });
            // The disabled presenter still shows the Button's Background, now dimmed by the 0.4
            // opacity above.
            Add(new Style(x => x.OfType<Button>().Class("smallIcon").Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, ParentButton("Background")) }
            });

            // Secondary buttons have the same size and font as primary buttons, with a fixed dark
            // fill and LabelFg text.
            Add(new Style(x => x.OfType<Button>().Class("secondary"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF1E1E1E)),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("LabelFg")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.HeightProperty, 34d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // The hover fill is a fixed brush on the presenter. The Button's Background stays
            // unchanged.
            Add(new Style(x => x.OfType<Button>().Class("secondary").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2A2A2A)) }
            });
            // The disabled fill is painted on the presenter. The text color is handled by the
            // Button-level rule that follows.
            Add(new Style(x => x.OfType<Button>().Class("secondary").Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF181818)) }
            });
            // The disabled foreground is set on the Button. The rule binding a button's TextBlocks to
            // its Foreground then carries it to the label.
            Add(new Style(x => x.OfType<Button>().Class("secondary").Class(":disabled"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF5A5A55)) }
            });

            // Danger buttons have a fixed reddish fill, text and 1px border, and are 34 high like
            // the other command buttons.
            Add(new Style(x => x.OfType<Button>().Class("danger"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2A1313)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFF6D6D)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF4A1D1D)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.HeightProperty, 34d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // Hover changes the presenter's fill and border together. Both are fixed brushes.
            Add(new Style(x => x.OfType<Button>().Class("danger").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF3A1818)),
                    new Setter(ContentPresenter.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF6E2626)),
                }
            });
            // The hover text color is set on the Button. The hover presenter binding and the
            // nested TextBlock binding both carry it into the content.
            Add(new Style(x => x.OfType<Button>().Class("danger").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFF8A8A)) }
            });
            // Pressed changes only the presenter's fill. The text keeps the hover Foreground while
            // the pointer is still over the button.
            Add(new Style(x => x.OfType<Button>().Class("danger").Class(":pressed").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF501E1E)) }
            });
            // The disabled fill is painted on the presenter. The disabled text color comes from
            // the Button-level rule that follows.
            Add(new Style(x => x.OfType<Button>().Class("danger").Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF1E1212)) }
            });
            // This disabled Foreground on the Button reaches the labels through the descendant
            // TextBlock binding.
            Add(new Style(x => x.OfType<Button>().Class("danger").Class(":disabled"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF6A4040)) }
            });

            // Section headers use a fixed brush at size 11 in bold. They are added after the
            // general TextBlock rule, so they replace LabelFg.
            Add(new Style(x => x.OfType<TextBlock>().Class("sectionHeader"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF7E7E76)),
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                }
            });
            // Row titles keep LabelFg but are size 12 and bold.
            Add(new Style(x => x.OfType<TextBlock>().Class("rowTitle"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Resource("LabelFg")),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                }
            });

            // The render transform origin is set to the center, so scaling grows the icon evenly
            // around its middle. The resting value of scale(1) gives the transition a defined
            // starting point. A render transform does not change layout, so neighboring controls
            // never move.
            Add(new Style(x => x.OfType<Button>().Class("transparentIcon"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.WidthProperty, 35d),
                    new Setter(Layoutable.HeightProperty, 35d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new TransformOperationsTransition
                        {
                            // The transition watches RenderTransform and interpolates whenever a
                            // style swaps its value. At full hover scale a 35x35 button is drawn
                            // 43.75 px square (35 * 1.25) but still takes 35 in layout.
                            Property = Visual.RenderTransformProperty,
                            Duration = TimeSpan.FromMilliseconds(140),
                        }
                    }),
                }
            });
            // Leaving hover restores scale(1), and the same 140 ms transition animates the icon
            // back down.
            Add(new Style(x => x.OfType<Button>().Class("transparentIcon").Class(":pointerover"))
            {
                Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.25)")) }
            });
            // A soft button also matches the previous rule. This one is added later, so the
            // smaller scale wins, and the icon is drawn at 39.2 px (35 * 1.12).
            Add(new Style(x => x.OfType<Button>().Class("transparentIcon").Class("soft").Class(":pointerover"))
            {
                Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.12)")) }
            });
            // The presenter stays transparent in every state, so hovering shows only the scale
            // change and no fill.
            Add(new Style(x => x.OfType<Button>().Class("transparentIcon").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });

            // The rotation is applied to the TintedIcon inside the button, not to the button, so
            // only the glyph turns. As with the transparentIcon button's scale(1), the rest value of rotate(0deg) gives the transition
            // a start point.
            Add(new Style(x => x.OfType<Button>().Class("gear").Descendant().OfType<TintedIcon>())
            {
                Setters =
                {
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(0deg)")),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new TransformOperationsTransition
                        {
                            // The rotation runs over 220 ms with a quadratic ease-out. When the
                            // pointer leaves, the value returns to rotate(0deg) and this
                            // transition animates it back.
                            Property = Visual.RenderTransformProperty,
                            Duration = TimeSpan.FromMilliseconds(220),
                            Easing = new QuadraticEaseOut(),
                        }
                    }),
                }
            });
            // On hover the glyph turns 25 degrees clockwise around its center.
            Add(new Style(x => x.OfType<Button>().Class("gear").Class(":pointerover").Descendant().OfType<TintedIcon>())
            {
                Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(25deg)")) }
            });

            // Go buttons have a fixed green fill, white text and a height of 34. Their corner
            // radius of 4 is smaller than that of the other command buttons.
            Add(new Style(x => x.OfType<Button>().Class("go"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF44B77F)),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.FontFamilyProperty, Resource("FlcFont")),
                    new Setter(TemplatedControl.FontSizeProperty, 12.5),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.HeightProperty, 34d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // Hover darkens the fill on the presenter only.
            Add(new Style(x => x.OfType<Button>().Class("go").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF389F6E)) }
            });
            // The disabled fill is painted on the presenter, and the text color is set by the next
            // rule.
            Add(new Style(x => x.OfType<Button>().Class("go").Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2C3A33)) }
            });
            // This Foreground reaches the labels through the descendant TextBlock binding.
            Add(new Style(x => x.OfType<Button>().Class("go").Class(":disabled"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF7E8A83)) }
            });

            // List rows are Borders with a padding of 10 and an 8px bottom margin that spaces rows
            // apart in a stack.
            Add(new Style(x => x.OfType<Border>().Class("listRow"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("IconBg")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(Decorator.PaddingProperty, new Thickness(10)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
                }
            });
            // A Border gets the :pointerover pseudo-class like any input element, so the row's
            // fill switches to the Divider brush under the pointer.
            Add(new Style(x => x.OfType<Border>().Class("listRow").Class(":pointerover"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("Divider")) }
            });

            // These styles match FlyoutPresenters carrying the profilecard class. The presenter
            // becomes invisible chrome with zero padding, so the flyout content draws its own
            // card. MinWidth 0 removes any minimum width, and the size is capped at 340x530.
            Add(new Style(x => x.OfType<FlyoutPresenter>().Class("profilecard"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(Layoutable.MaxWidthProperty, 340d),
                    new Setter(Layoutable.MaxHeightProperty, 530d),
                }
            });
            // The emoji picker flyout uses the same invisible chrome, capped at 400x480. Setting
            // the attached ScrollViewer visibility properties on the presenter turns off its
            // scroll bars in both directions.
            Add(new Style(x => x.OfType<FlyoutPresenter>().Class("emojipicker"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(Layoutable.MaxWidthProperty, 400d),
                    new Setter(Layoutable.MaxHeightProperty, 480d),
                    new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
                    new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
                }
            });
        }

        /// <summary>
        /// This is static and does not depend on the instance, so it can run before any style
        /// exists.
        /// </summary>
        private static ResourceDictionary CreateResources()
        {
            // Insertion order does not matter here because lookups go by key. The only order that
            // matters is that this dictionary is assigned before styles read from it.
            var resources = new ResourceDictionary();
            // AddDeferred stores the factory, not a value. A builder runs the first time its key
            // is looked up, and the result is kept for later lookups. Each Resource("CardBg") call
            // therefore returns the same brush instance.
            resources.AddDeferred("MenuBg", BuildMenuBg);
            resources.AddDeferred("RailBg", BuildRailBg);
            resources.AddDeferred("TopStripBg", BuildTopStripBg);
            resources.AddDeferred("Divider", BuildDivider);
            resources.AddDeferred("CardBg", BuildCardBg);
            resources.AddDeferred("Accent", BuildAccent);
            resources.AddDeferred("TitleFg", BuildTitleFg);
            resources.AddDeferred("LabelFg", BuildLabelFg);
            resources.AddDeferred("MutedFg", BuildMutedFg);
            resources.AddDeferred("DimFg", BuildDimFg);
            resources.AddDeferred("InputBg", BuildInputBg);
            resources.AddDeferred("InputBorder", BuildInputBorder);
            resources.AddDeferred("HoverBg", BuildHoverBg);
            resources.AddDeferred("IconBg", BuildIconBg);
            resources.AddDeferred("IconHoverBg", BuildIconHoverBg);
            resources.AddDeferred("FlcFont", BuildFlcFont);
            // The styles in this file never read these keys through Resource. They are built only
            // when some other lookup by that exact name reaches this dictionary.
            resources.AddDeferred("ComboBoxBackground", BuildComboBoxBackground);
            resources.AddDeferred("ComboBoxBackgroundPointerOver", BuildComboBoxBackgroundPointerOver);
            resources.AddDeferred("ComboBoxBackgroundPressed", BuildComboBoxBackgroundPressed);
            resources.AddDeferred("ComboBoxBorderBrush", BuildComboBoxBorderBrush);
            resources.AddDeferred("ComboBoxBorderBrushPointerOver", BuildComboBoxBorderBrushPointerOver);
            resources.AddDeferred("ComboBoxBorderBrushPressed", BuildComboBoxBorderBrushPressed);
            resources.AddDeferred("ComboBoxDropDownBackground", BuildComboBoxDropDownBackground);
            resources.AddDeferred("ComboBoxDropDownBorderBrush", BuildComboBoxDropDownBorderBrush);
            resources.AddDeferred("ComboBoxItemBackgroundPointerOver", BuildComboBoxItemBackgroundPointerOver);
            resources.AddDeferred("ComboBoxItemBackgroundSelected", BuildComboBoxItemBackgroundSelected);
            resources.AddDeferred("ComboBoxItemBackgroundSelectedPointerOver", BuildComboBoxItemBackgroundSelectedPointerOver);
            // These two are plain values added eagerly, so they exist without any factory call.
            resources.Add("OverlayCornerRadius", new CornerRadius(8));
            resources.Add("ComboBoxDropdownContentMargin", new Thickness(4));
            // When a key is a type, Avalonia looks it up as the default theme for that control.
            // Whatever these builders return applies to every Slider, ScrollBar, RadioButton and
            // CheckBox in scope that has no explicit Theme.
            resources.AddDeferred(typeof(Slider), BuildSliderTheme);
            resources.AddDeferred(typeof(ScrollBar), BuildScrollBarTheme);
            resources.AddDeferred(typeof(RadioButton), BuildRadioButtonTheme);
            resources.AddDeferred(typeof(CheckBox), BuildCheckBoxTheme);
            // This has a string key, unlike the type-keyed entries, so it applies only to controls
            // that ask for "PillToggle" by name.
            resources.AddDeferred("PillToggle", BuildPillToggleTheme);
            return resources;
        }

        /// <summary>
        /// Resolves a key at style-build time and returns the resolved object. Setters therefore
        /// hold that object, not a live resource reference, and replacing a dictionary entry
        /// afterwards does not restyle controls that were already matched.
        /// </summary>
        private object? Resource(string key)
        {
            // Passing null as the theme variant means no light or dark variant is requested. A
            // deferred entry is built here on its first use.
            if (Resources.TryGetResource(key, null, out var value))
                return value;
            // A missing key fails the whole constructor instead of leaving a setter with a null
            // value.
            throw new KeyNotFoundException($"Static resource '{key}' not found.");
        }

        /// <summary>
        /// Each call creates a new binding, so no two Setters share one instance. The property is
        /// resolved by name through reflection at runtime, so a misspelled name is not caught at
        /// compile time. FindAncestor with AncestorType Button stops at the nearest enclosing
        /// Button, so a template part or nested TextBlock binds to its own button, not an outer
        /// one.
        /// </summary>
        private static ReflectionBinding ParentButton(string property) =>
            new ReflectionBinding(property)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            };
    }

#pragma warning restore CA2007
}
