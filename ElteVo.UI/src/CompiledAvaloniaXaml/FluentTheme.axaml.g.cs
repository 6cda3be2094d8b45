namespace CompiledAvaloniaXaml {
    using System;
    using System.ComponentModel;
    
    
    public partial class aal {
        // Original type: Avalonia.Styling.Styles
        private partial class XamlClosure_1 {
            
            public static unsafe object Build_38(IServiceProvider prov) {
                XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(prov);
                global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
                context.PushParent(theme);
                theme.TargetType = typeof(global::Avalonia.Controls.CheckBox);
                
                global::Avalonia.Styling.Setter foregroundSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(foregroundSetter);
                foregroundSetter.Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension foregroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("TitleFg");
                context.ProvideTargetProperty = XamlIlHelpers.Deferred();
                object foreground = (object)(foregroundResource.ProvideValue(context));
                context.ProvideTargetProperty = null;
                foregroundSetter.Value = (object)(foreground);
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)(foregroundSetter));
                
                global::Avalonia.Styling.Setter fontFamilySetter = new global::Avalonia.Styling.Setter();
                context.PushParent(fontFamilySetter);
                fontFamilySetter.Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension fontFamilyResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("FlcFont");
                context.ProvideTargetProperty = XamlIlHelpers.Deferred();
                object fontFamily = (object)(fontFamilyResource.ProvideValue(context));
                context.ProvideTargetProperty = null;
                fontFamilySetter.Value = (object)(fontFamily);
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)(fontFamilySetter));
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter(){
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty,
                    Value = 12d
                }));
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter(){
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty,
                    Value = (global::Avalonia.Media.FontWeight)600
                }));
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter(){
                    Property = global::Avalonia.Input.InputElement.CursorProperty,
                    Value = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
                }));
                
                global::Avalonia.Styling.Setter templateSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(templateSetter);
                templateSetter.Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                global::Avalonia.Markup.Xaml.Templates.ControlTemplate template = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                context.PushParent(template);
                template.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<IServiceProvider, object>)(&Build_39), context);
                context.PopParent();
                templateSetter.Value = (object)(template);
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)(templateSetter));
                
                global::Avalonia.Styling.Style pointerOverBoxStyle = new global::Avalonia.Styling.Style(){
                    Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover")), typeof(global::Avalonia.Controls.Border)), "box")
                };
                ((global::Avalonia.Styling.StyleBase)pointerOverBoxStyle).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter(){
                    Property = global::Avalonia.Controls.Border.BorderBrushProperty,
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4283058754)
                }));
                ((global::Avalonia.Styling.StyleBase)theme).Add(pointerOverBoxStyle);
                
                global::Avalonia.Styling.Style checkedBoxStyle = new global::Avalonia.Styling.Style();
                context.PushParent(checkedBoxStyle);
                checkedBoxStyle.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":checked")), typeof(global::Avalonia.Controls.Border)), "box");
                
                global::Avalonia.Styling.Setter checkedBackgroundSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(checkedBackgroundSetter);
                checkedBackgroundSetter.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension checkedBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Accent");
                context.ProvideTargetProperty = XamlIlHelpers.Deferred();
                object checkedBackground = (object)(checkedBackgroundResource.ProvideValue(context));
                context.ProvideTargetProperty = null;
                checkedBackgroundSetter.Value = (object)(checkedBackground);
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)checkedBoxStyle).Add((global::Avalonia.Styling.SetterBase)(checkedBackgroundSetter));
                global::Avalonia.Styling.Setter checkedBorderSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(checkedBorderSetter);
                checkedBorderSetter.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension checkedBorderResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Accent");
                context.ProvideTargetProperty = XamlIlHelpers.Deferred();
                object checkedBorder = (object)(checkedBorderResource.ProvideValue(context));
                context.ProvideTargetProperty = null;
                checkedBorderSetter.Value = (object)(checkedBorder);
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)checkedBoxStyle).Add((global::Avalonia.Styling.SetterBase)(checkedBorderSetter));
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.IStyle)(checkedBoxStyle));
                
                global::Avalonia.Styling.Style checkedMarkStyle = new global::Avalonia.Styling.Style();
                context.PushParent(checkedMarkStyle);
                checkedMarkStyle.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":checked")), typeof(global::Avalonia.Controls.Shapes.Path)), "check");
                ((global::Avalonia.Styling.StyleBase)checkedMarkStyle).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter(){
                    Property = global::Avalonia.Visual.OpacityProperty,
                    Value = 1d
                }));
                global::Avalonia.Styling.Setter checkedTransformSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(checkedTransformSetter);
                checkedTransformSetter.Property = global::Avalonia.Visual.RenderTransformProperty;
                checkedTransformSetter.Value = (global::Avalonia.Media.ITransform)(new global::Avalonia.Media.TransformConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "scale(1)"));
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)checkedMarkStyle).Add((global::Avalonia.Styling.SetterBase)(checkedTransformSetter));
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.IStyle)(checkedMarkStyle));
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.IStyle)(new global::Avalonia.Styling.Style(){
                    Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":disabled"),
                    Setters = {
                        new global::Avalonia.Styling.Setter() {
                            Property = global::Avalonia.Visual.OpacityProperty,
                            Value = 0.6
                        }
                    }
                }));
                context.PopParent();
                return (object)(theme);
            }
            
            public static object Build_39(IServiceProvider prov) {
                XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(prov);
                context.IntermediateRoot = new global::Avalonia.Controls.Border();
                object root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                global::Avalonia.Controls.Border rootBorder = (global::Avalonia.Controls.Border)(root);
                context.PushParent(rootBorder);
                rootBorder.SetValue(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215), global::Avalonia.Data.BindingPriority.TemplatedParent);
                global::Avalonia.Controls.StackPanel panel = new global::Avalonia.Controls.StackPanel();
                ((ISupportInitialize)panel).BeginInit();
                ((global::Avalonia.Controls.Decorator)(rootBorder)).Child = (global::Avalonia.Controls.Control)(panel);
                context.PushParent(panel);
                panel.SetValue(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.TemplatedParent);
                global::Avalonia.Controls.Controls panelChildren = (global::Avalonia.Controls.Controls)(((global::Avalonia.Controls.Panel)(panel)).Children);
                global::Avalonia.Controls.Border box = new global::Avalonia.Controls.Border();
                ((ISupportInitialize)box).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(panelChildren)).Add((global::Avalonia.Controls.Control)(box));
                context.PushParent(box);
                ((global::Avalonia.StyledElement)(box)).Name = "box";
                object registered = (object)(box);
                context.AvaloniaNameScope.Register("box", registered);
                box.SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 18d, global::Avalonia.Data.BindingPriority.TemplatedParent);
                box.SetValue(global::Avalonia.Layout.Layoutable.HeightProperty, 18d, global::Avalonia.Data.BindingPriority.TemplatedParent);
                box.SetValue(global::Avalonia.Controls.Border.CornerRadiusProperty, new global::Avalonia.CornerRadius(4, 4, 4, 4), global::Avalonia.Data.BindingPriority.TemplatedParent);
                box.SetValue(global::Avalonia.Controls.Border.BorderThicknessProperty, new global::Avalonia.Thickness(1, 1, 1, 1), global::Avalonia.Data.BindingPriority.TemplatedParent);
                box.SetValue(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4279637526), global::Avalonia.Data.BindingPriority.TemplatedParent);
                box.SetValue(global::Avalonia.Controls.Border.BorderBrushProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4280953382), global::Avalonia.Data.BindingPriority.TemplatedParent);
                box.SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.TemplatedParent);
                box.SetValue(global::Avalonia.Animation.Animatable.TransitionsProperty, new global::Avalonia.Animation.Transitions(){
                    new global::Avalonia.Animation.BrushTransition() {
                        Property = global::Avalonia.Controls.Border.BackgroundProperty,
                        Duration = global::System.TimeSpan.FromTicks(1800000)
                    },
                    new global::Avalonia.Animation.BrushTransition() {
                        Property = global::Avalonia.Controls.Border.BorderBrushProperty,
                        Duration = global::System.TimeSpan.FromTicks(1800000)
                    }
                }, global::Avalonia.Data.BindingPriority.TemplatedParent);
                global::Avalonia.Controls.Shapes.Path check = new global::Avalonia.Controls.Shapes.Path();
                ((ISupportInitialize)check).BeginInit();
                ((global::Avalonia.Controls.Decorator)(box)).Child = (global::Avalonia.Controls.Control)(check);
                context.PushParent(check);
                ((global::Avalonia.StyledElement)(check)).Name = "check";
                registered = (object)(check);
                context.AvaloniaNameScope.Register("check", registered);
                check.SetValue(global::Avalonia.Controls.Shapes.Path.DataProperty, global::Avalonia.Media.Geometry.Parse("M 4.5 9 L 7.5 12 L 13.5 6"), global::Avalonia.Data.BindingPriority.TemplatedParent);
                check.SetValue(global::Avalonia.Controls.Shapes.Shape.StrokeProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4279242768), global::Avalonia.Data.BindingPriority.TemplatedParent);
                check.SetValue(global::Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty, 1.7, global::Avalonia.Data.BindingPriority.TemplatedParent);
                check.SetValue(global::Avalonia.Controls.Shapes.Shape.StrokeLineCapProperty, global::Avalonia.Media.PenLineCap.Round, global::Avalonia.Data.BindingPriority.TemplatedParent);
                check.SetValue(global::Avalonia.Controls.Shapes.Shape.StrokeJoinProperty, global::Avalonia.Media.PenLineJoin.Round, global::Avalonia.Data.BindingPriority.TemplatedParent);
                check.SetValue(global::Avalonia.Visual.OpacityProperty, 0d, global::Avalonia.Data.BindingPriority.TemplatedParent);
                check.SetValue(global::Avalonia.Visual.RenderTransformOriginProperty, new global::Avalonia.RelativePoint(0.5, 0.5, global::Avalonia.RelativeUnit.Relative), global::Avalonia.Data.BindingPriority.TemplatedParent);
                check.SetValue(global::Avalonia.Visual.RenderTransformProperty, (global::Avalonia.Media.ITransform)(new global::Avalonia.Media.TransformConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "scale(0.4)")), global::Avalonia.Data.BindingPriority.TemplatedParent);
                check.SetValue(global::Avalonia.Animation.Animatable.TransitionsProperty, new global::Avalonia.Animation.Transitions(){
                    new global::Avalonia.Animation.DoubleTransition() {
                        Property = global::Avalonia.Visual.OpacityProperty,
                        Duration = global::System.TimeSpan.FromTicks(1600000)
                    },
                    new global::Avalonia.Animation.TransformOperationsTransition() {
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Duration = global::System.TimeSpan.FromTicks(2200000),
                        Easing = global::Avalonia.Animation.Easings.Easing.Parse("BackEaseOut")
                    }
                }, global::Avalonia.Data.BindingPriority.TemplatedParent);
                context.PopParent();
                ((ISupportInitialize)check).EndInit();
                context.PopParent();
                ((ISupportInitialize)box).EndInit();
                global::Avalonia.Controls.Controls moreChildren = (global::Avalonia.Controls.Controls)(((global::Avalonia.Controls.Panel)(panel)).Children);
                global::Avalonia.Controls.Presenters.ContentPresenter presenter = new global::Avalonia.Controls.Presenters.ContentPresenter();
                ((ISupportInitialize)presenter).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(moreChildren)).Add((global::Avalonia.Controls.Control)(presenter));
                ((global::Avalonia.StyledElement)(presenter)).Name = "PART_ContentPresenter";
                registered = (object)(presenter);
                context.AvaloniaNameScope.Register("PART_ContentPresenter", registered);
                global::CompiledAvaloniaXaml.XamlDynamicSetters.ApplyBindings20(presenter, global::Avalonia.Data.BindingPriority.TemplatedParent, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty).ProvideValue());
                presenter.Bind(global::Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentTemplateProperty).ProvideValue());
                presenter.SetValue(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(10, 0, 0, 0), global::Avalonia.Data.BindingPriority.TemplatedParent);
                presenter.SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.TemplatedParent);
                ((ISupportInitialize)presenter).EndInit();
                context.PopParent();
                ((ISupportInitialize)panel).EndInit();
                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                return (object)(root);
            }
            
            public static unsafe object Build_40(IServiceProvider prov) {
                XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(prov);
                global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
                context.PushParent(theme);
                theme.TargetType = typeof(global::Avalonia.Controls.CheckBox);
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter(){
                    Property = global::Avalonia.Input.InputElement.CursorProperty,
                    Value = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
                }));
                
                global::Avalonia.Styling.Setter templateSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(templateSetter);
                templateSetter.Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                global::Avalonia.Markup.Xaml.Templates.ControlTemplate template = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                context.PushParent(template);
                template.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<IServiceProvider, object>)(&Build_41), context);
                context.PopParent();
                templateSetter.Value = (object)(template);
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.SetterBase)(templateSetter));
                
                global::Avalonia.Styling.Style checkedTrackStyle = new global::Avalonia.Styling.Style();
                context.PushParent(checkedTrackStyle);
                checkedTrackStyle.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":checked")), typeof(global::Avalonia.Controls.Border)), "track");
                global::Avalonia.Styling.Setter trackBackgroundSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(trackBackgroundSetter);
                trackBackgroundSetter.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension trackBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Accent");
                context.ProvideTargetProperty = XamlIlHelpers.Deferred();
                object trackBackground = (object)(trackBackgroundResource.ProvideValue(context));
                context.ProvideTargetProperty = null;
                trackBackgroundSetter.Value = (object)(trackBackground);
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)checkedTrackStyle).Add((global::Avalonia.Styling.SetterBase)(trackBackgroundSetter));
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.IStyle)(checkedTrackStyle));
                
                global::Avalonia.Styling.Style checkedThumbStyle = new global::Avalonia.Styling.Style();
                context.PushParent(checkedThumbStyle);
                checkedThumbStyle.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":checked")), typeof(global::Avalonia.Controls.Border)), "thumb");
                global::Avalonia.Styling.Setter thumbTransformSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(thumbTransformSetter);
                thumbTransformSetter.Property = global::Avalonia.Visual.RenderTransformProperty;
                thumbTransformSetter.Value = (global::Avalonia.Media.ITransform)(new global::Avalonia.Media.TransformConverter().ConvertFrom(context, global::System.Globalization.CultureInfo.InvariantCulture, "translateX(18px)"));
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)checkedThumbStyle).Add((global::Avalonia.Styling.SetterBase)(thumbTransformSetter));
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.IStyle)(checkedThumbStyle));
                ((global::Avalonia.Styling.StyleBase)theme).Add((global::Avalonia.Styling.IStyle)(new global::Avalonia.Styling.Style(){
                    Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":disabled"),
                    Setters = {
                        new global::Avalonia.Styling.Setter() {
                            Property = global::Avalonia.Visual.OpacityProperty,
                            Value = 0.55
                        }
                    }
                }));
                context.PopParent();
                return (object)(theme);
            }
        }
    }
}
