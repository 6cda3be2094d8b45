/*
 * Builds the whole chat tab in code: view-level resources and glyph-button styles, a 52 px header,
 * a scrolling message list with a file-drop overlay and a typing-indicator slot, and a composer
 * with reply preview, pending attachments, attach and emoji buttons, text box and Send button.
 * Controls that need to be reached later are created through Register, which names them and adds
 * them to one NameScope. That scope is attached to the view and completed only after every control
 * exists. Clicks are routed to the view's Back_Click, ChatInvite_Click, ChatMore_Click,
 * ReplyClose_Click and Send_Click handlers.
 */
namespace ElteVo.UI.Views.Tabs {
    using System;
    using Avalonia;
    using Avalonia.Animation;
    using Avalonia.Animation.Easings;
    using Avalonia.Controls;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Media.Transformation;
    using Avalonia.Styling;

    public partial class ChatView : UserControl {

        /// <summary>
        /// Comma-separated family list given to FontFamily: families are tried in order, so
        /// characters the first face lacks, such as emoji, can come from a later emoji font.
        /// </summary>
        private const string ComposerFontFamily = "Segoe UI, Segoe UI Emoji, Apple Color Emoji, Noto Color Emoji";

        /// <summary>
        /// The uint is packed as 0xAARRGGBB. For example, 0xFF141414 is fully opaque, while
        /// 0x00FFFFFF has alpha zero, so it paints nothing but is still a real, non-null brush.
        /// Immutable brushes can be shared between controls.
        /// </summary>
        private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

        /// <summary>
        /// Sets Name and registers the element under the same string, so a name lookup and the
        /// control's Name always agree. It returns the element so creation, naming and later
        /// property setting can happen in one expression. Every call here happens before
        /// nameScope.Complete in BuildLayout.
        /// </summary>
        private static T Register<T>(NameScope nameScope, T element, string name) where T : StyledElement {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Looks the key up on the view first, then on Application.Current. If the view is not yet
        /// in a logical tree, the first lookup cannot reach window or app resources, so the second
        /// lookup covers that case. It returns null when the key is absent or the value is not an
        /// IBrush. The brush is read once, not bound, so a later resource change does not reach the
        /// control.
        /// </summary>
        private static IBrush? FindBrushResource(ChatView root, string key) {
            if (root.TryFindResource(key, out var value) && value is IBrush brush) {
                return brush;
            }
            var application = Application.Current;
            if (application != null && application.TryFindResource(key, out value) && value is IBrush applicationBrush) {
                return applicationBrush;
            }
            return null;
        }

        /// <summary>
        /// Makes a 32x32 icon button in the given grid column, styled by the "transparentIcon"
        /// class, with a tooltip and the click handler attached. pathData is drawn in a 24x24
        /// coordinate space, and the Viewbox scales it to 20x20, a factor of 5/6. Focusable is
        /// false, so clicking the button does not take keyboard focus.
        /// </summary>
        private static Button CreateHeaderIconButton(NameScope nameScope, string name, int column, string tip, string pathData, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click) {
            var button = Register(nameScope, new Button(), name);
            Grid.SetColumn(button, column);
            button.Classes.Add("transparentIcon");
            button.Width = 32;
            button.Height = 32;
            button.VerticalAlignment = VerticalAlignment.Center;
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Cursor = new Cursor(StandardCursorType.Hand);
            button.Focusable = false;
            ToolTip.SetTip(button, tip);
            button.Click += click;

            // The canvas fixes the coordinate box at 24x24, so the Viewbox scales the path against
            // that box and not against the path's own bounds.
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(new Path {
                Fill = Brush(0xFFD2D2C8),
                Data = Geometry.Parse(pathData),
            });
            button.Content = new Viewbox { Width = 20, Height = 20, Child = canvas };
            return button;
        }

        /// <summary>
        /// Builds and attaches the full control tree to root in one pass. The order matters in one
        /// place: the NameScope is attached and completed only at the end, after every Register
        /// call.
        /// </summary>
        private static void BuildLayout(ChatView root) {
            var nameScope = new NameScope();

            // Base background for the whole tab. The header and composer parts draw their own
            // backgrounds on top of it.
            root.Background = Brush(0xFF141414);

            // These keys are the placeholder brushes the Fluent TextBox template looks up.
            // Defining them on the view shadows the theme values for every TextBox inside this
            // view, including ComposerBox, for the normal, hover and focused states.
            root.Resources.Add("TextControlPlaceholderForeground", new SolidColorBrush(Color.Parse("#FF4BA08B")));
            root.Resources.Add("TextControlPlaceholderForegroundPointerOver", new SolidColorBrush(Color.Parse("#FF76BBAC")));
            root.Resources.Add("TextControlPlaceholderForegroundFocused", new SolidColorBrush(Color.Parse("#FF76BBAC")));

            // Keep Fluent flyout geometry, but replace only the brushes.
            root.Styles.Add(new Style(x => x.OfType<FlyoutPresenter>().Class("chatmenu")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Brush(0xFF1A1A1C)),
                    new Setter(TemplatedControl.BorderBrushProperty, Brush(0xFF2A2A2D)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
                    new Setter(Layoutable.MinWidthProperty, 170d),
                },
            });

            // Glyph buttons are flat: no background in any state.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Template().OfType<ContentPresenter>()) {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush(0x00FFFFFF)) },
            });
            // The button theme sets its own presenter background in the pointer-over and pressed
            // states. Each state therefore gets its own transparent setter, so no state background
            // shows behind the glyph.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Class(":pointerover").Template().OfType<ContentPresenter>()) {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush(0x00FFFFFF)) },
            });
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Class(":pressed").Template().OfType<ContentPresenter>()) {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush(0x00FFFFFF)) },
            });

            // Gives every glyphIcon grid inside a chatGlyph button a centred transform origin and
            // an explicit scale(1). Both ends of the hover change are TransformOperations, so the
            // 180 ms CubicEaseOut transition can interpolate between them. On hover the icon grows
            // to scale(1.2), so a 20x20 glyph is drawn at 24x24 about its centre without changing
            // its layout size.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Descendant().OfType<Grid>().Class("glyphIcon")) {
                Setters = {
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                    new Setter(Animatable.TransitionsProperty, new Transitions {
                        new TransformOperationsTransition {
                            Property = Visual.RenderTransformProperty,
                            Duration = TimeSpan.FromMilliseconds(180),
                            Easing = Easing.Parse("CubicEaseOut"),
                        },
                    }),
                },
            });
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Class(":pointerover").Descendant().OfType<Grid>().Class("glyphIcon")) {
                Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.2)")) },
            });

            // Outline ellipses in glyph buttons go from 0xFFE4E5E7 to white on hover, and the 180
            // ms BrushTransition fades between the two colours.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Descendant().OfType<Ellipse>().Class("glyphStroke")) {
                Setters = {
                    new Setter(Shape.StrokeProperty, Brush(0xFFE4E5E7)),
                    new Setter(Animatable.TransitionsProperty, new Transitions {
                        new BrushTransition { Property = Shape.StrokeProperty, Duration = TimeSpan.FromMilliseconds(180) },
                    }),
                },
            });
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Class(":pointerover").Descendant().OfType<Ellipse>().Class("glyphStroke")) {
                Setters = { new Setter(Shape.StrokeProperty, Brush(0xFFFFFFFF)) },
            });

            // Same hover stroke change for Path elements, which covers the plus sign and the smile
            // line.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Descendant().OfType<Path>().Class("glyphStroke")) {
                Setters = {
                    new Setter(Shape.StrokeProperty, Brush(0xFFE4E5E7)),
                    new Setter(Animatable.TransitionsProperty, new Transitions {
                        new BrushTransition { Property = Shape.StrokeProperty, Duration = TimeSpan.FromMilliseconds(180) },
                    }),
                },
            });
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Class(":pointerover").Descendant().OfType<Path>().Class("glyphStroke")) {
                Setters = { new Setter(Shape.StrokeProperty, Brush(0xFFFFFFFF)) },
            });

            // Fill styling exists only for Ellipse with glyphFill, used by the emoji eyes. A Path
            // given glyphFill would get no fill from these styles.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Descendant().OfType<Ellipse>().Class("glyphFill")) {
                Setters = {
                    new Setter(Shape.FillProperty, Brush(0xFFE4E5E7)),
                    new Setter(Animatable.TransitionsProperty, new Transitions {
                        new BrushTransition { Property = Shape.FillProperty, Duration = TimeSpan.FromMilliseconds(180) },
                    }),
                },
            });
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("chatGlyph").Class(":pointerover").Descendant().OfType<Ellipse>().Class("glyphFill")) {
                Setters = { new Setter(Shape.FillProperty, Brush(0xFFFFFFFF)) },
            });

            // Main chat layout: small header, scrollable messages, dockable composer.
            var layoutRoot = new Grid {
                RowDefinitions = new RowDefinitions {
                    new RowDefinition(52, GridUnitType.Pixel),
                    new RowDefinition(1, GridUnitType.Star),
                },
            };
            // Row 0 is a fixed 52 px header, and row 1 takes all remaining height for messages and
            // the composer.
            root.Content = layoutRoot;

            // Chat header: back, avatar, partner info, invite/more actions.
            var header = new Border {
                BorderBrush = Brush(0xFF1F1F1F),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            Grid.SetRow(header, 0);
            // If "CardBg" resolves to null, the header has no background of its own and the view
            // background shows through.
            header.Background = FindBrushResource(root, "CardBg");
            layoutRoot.Children.Add(header);

            // Columns: back (34), gap (4), avatar (42), name and status (star), invite (auto),
            // more (auto). For example, on a 400 px wide view, 12 px of margin leaves 388. The
            // fixed columns take 80 and the two 32 px buttons take 64, so 244 px remain for the
            // partner text.
            var headerGrid = new Grid {
                Margin = new Thickness(6, 0, 6, 0),
                ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(34, GridUnitType.Pixel),
                    new ColumnDefinition(4, GridUnitType.Pixel),
                    new ColumnDefinition(42, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto),
                    new ColumnDefinition(0, GridUnitType.Auto),
                },
            };
            header.Child = headerGrid;

            // A 32 px button centred in the 34 px first column.
            headerGrid.Children.Add(CreateHeaderIconButton(nameScope, "BackButton", 0, "Back to friends",
                "M15.41,16.58L10.83,12L15.41,7.41L14,6L8,12L14,18L15.41,16.58Z", root.Back_Click));

            // Partner status badge / avatar.
            var partnerAvatarHost = Register(nameScope, new Grid(), "PartnerAvatarHost");
            // The avatar host sits in the 42 px column, left-aligned at 32x32.
            Grid.SetColumn(partnerAvatarHost, 2);
            partnerAvatarHost.Width = 32;
            partnerAvatarHost.Height = 32;
            partnerAvatarHost.VerticalAlignment = VerticalAlignment.Center;
            partnerAvatarHost.HorizontalAlignment = HorizontalAlignment.Left;
            headerGrid.Children.Add(partnerAvatarHost);

            // The avatar is laid out at 40x40 and scaled into a 32x32 Viewbox by 0.8, so the 18 pt
            // initial and the 1 px stroke shrink with it. The clipping Border below, with
            // CornerRadius 16 on 32 px, cuts it to a circle.
            var avatarGrid = new Grid { Width = 40, Height = 40 };
            var partnerAvatarCircle = Register(nameScope, new Ellipse(), "PartnerAvatarCircle");
            partnerAvatarCircle.Width = 40;
            partnerAvatarCircle.Height = 40;
            partnerAvatarCircle.Fill = Brush(0xFF232323);
            partnerAvatarCircle.Stroke = Brush(0xFF2A2A2A);
            partnerAvatarCircle.StrokeThickness = 1;
            avatarGrid.Children.Add(partnerAvatarCircle);

            var partnerInitial = Register(nameScope, new TextBlock(), "PartnerInitial");
            // "?" is shown until the text is replaced through the registered PartnerInitial name.
            partnerInitial.Text = "?";
            partnerInitial.Foreground = Brush(0xFFFFFFFF);
            partnerInitial.FontSize = 18;
            partnerInitial.FontWeight = FontWeight.Bold;
            partnerInitial.HorizontalAlignment = HorizontalAlignment.Center;
            partnerInitial.VerticalAlignment = VerticalAlignment.Center;
            avatarGrid.Children.Add(partnerInitial);

            partnerAvatarHost.Children.Add(new Border {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true,
                Child = new Viewbox {
                    Width = 32,
                    Height = 32,
                    Stretch = Stretch.UniformToFill,
                    Child = avatarGrid,
                },
            });

            // Partner info.
            var partnerInfo = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            };
            // The star column holds the name and status stack, so long values get the width left
            // over after the fixed and auto columns.
            Grid.SetColumn(partnerInfo, 3);
            headerGrid.Children.Add(partnerInfo);

            var partnerName = Register(nameScope, new TextBlock(), "PartnerName");
            // Starts empty; the control is reachable by its registered name.
            partnerName.Text = "";
            partnerName.Foreground = Brush(0xFFE4E5E7);
            partnerName.FontSize = 13;
            partnerName.FontWeight = FontWeight.SemiBold;
            partnerInfo.Children.Add(partnerName);

            var partnerStatus = Register(nameScope, new TextBlock(), "PartnerStatus");
            partnerStatus.Text = "";
            partnerStatus.Foreground = Brush(0xFF6A6A70);
            partnerStatus.FontSize = 10.5;
            partnerStatus.Margin = new Thickness(0, 1, 0, 0);
            partnerInfo.Children.Add(partnerStatus);

            headerGrid.Children.Add(CreateHeaderIconButton(nameScope, "ChatInviteButton", 4, "Invite to session",
                "M15,14C12.33,14 7,15.33 7,18V20H17.5C17.19,19.35 17,18.68 17,18C17,16.65 17.57,15.42 18.5,14.5C17.16,14.18 15.91,14 15,14M15,12A4,4 0 0,0 19,8A4,4 0 0,0 15,4A4,4 0 0,0 11,8A4,4 0 0,0 15,12M21,15V18H24V20H21V23H19V20H16V18H19V15H21Z",
                root.ChatInvite_Click));

            // More (pin / clear / delete).
            headerGrid.Children.Add(CreateHeaderIconButton(nameScope, "ChatMoreButton", 5, "More",
                "M12,16A2,2 0 0,1 14,18A2,2 0 0,1 12,20A2,2 0 0,1 10,18A2,2 0 0,1 12,16M12,10A2,2 0 0,1 14,12A2,2 0 0,1 12,14A2,2 0 0,1 10,12A2,2 0 0,1 12,10M12,4A2,2 0 0,1 14,6A2,2 0 0,1 12,8A2,2 0 0,1 10,6A2,2 0 0,1 12,4Z",
                root.ChatMore_Click));

            // Message stack and drag/drop overlay.
            var body = new Grid {
                RowDefinitions = new RowDefinitions {
                    new RowDefinition(1, GridUnitType.Star),
                    new RowDefinition(0, GridUnitType.Auto),
                    new RowDefinition(0, GridUnitType.Auto),
                },
            };
            // Rows: messages (star), typing indicator (auto), composer (auto). The auto rows size
            // to their content, so as the composer grows the message area shrinks by the same
            // amount.
            Grid.SetRow(body, 1);
            layoutRoot.Children.Add(body);

            var messagesScroll = Register(nameScope, new ScrollViewer(), "MessagesScroll");
            Grid.SetRow(messagesScroll, 0);
            // With Auto, the vertical scroll bar appears only when the message stack is taller
            // than the space left by the header and composer.
            messagesScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            body.Children.Add(messagesScroll);

            var messagesPanel = Register(nameScope, new StackPanel(), "MessagesPanel");
            // The horizontal inset BubbleSpacingBetweenRun is also used for the typing indicator,
            // the composer area and the text box, which keeps their left edges lined up with the
            // messages.
            messagesPanel.Margin = new Thickness(BubbleSpacingBetweenRun, 10, BubbleSpacingBetweenRun, 4);
            messagesScroll.Content = messagesPanel;

            // Drag/drop overlay shown while a file drag is over the active chat. It does not intercept hit-testing.
            var chatDropOverlay = Register(nameScope, new Border(), "ChatDropOverlay");
            Grid.SetRow(chatDropOverlay, 0);
            // Spanning all three body rows with ZIndex 999 makes the overlay cover messages,
            // typing indicator and composer alike.
            Grid.SetRowSpan(chatDropOverlay, 3);
            chatDropOverlay.ZIndex = 999;
            // Alpha 0xEC is 236 of 255, about 93 % opaque, so the content beneath is only faintly
            // visible.
            chatDropOverlay.Background = Brush(0xEC141416);
            chatDropOverlay.CornerRadius = new CornerRadius(10);
            chatDropOverlay.Margin = new Thickness(6);
            // Not hit-testable, so pointer and drag events pass through the overlay to the
            // controls beneath it.
            chatDropOverlay.IsHitTestVisible = false;
            // Both flags start off. Only the opacity change is animated by the 150 ms transition;
            // IsVisible switches at once. A fade-out therefore has to finish before IsVisible is
            // turned off, or it is cut short.
            chatDropOverlay.Opacity = 0;
            chatDropOverlay.IsVisible = false;
            chatDropOverlay.Transitions = new Transitions {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(150) },
            };
            body.Children.Add(chatDropOverlay);

            var chatDropContent = Register(nameScope, new StackPanel(), "ChatDropContent");
            chatDropContent.Orientation = Orientation.Vertical;
            chatDropContent.VerticalAlignment = VerticalAlignment.Center;
            chatDropContent.HorizontalAlignment = HorizontalAlignment.Center;
            // No transform is set here. The centred origin matters only once a render transform is
            // applied to this content.
            chatDropContent.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            chatDropOverlay.Child = chatDropContent;

            var dropCanvas = new Canvas { Width = 24, Height = 24 };
            dropCanvas.Children.Add(new Path {
                Stroke = Brush(0xFFE9EAEC),
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M12 4 L12 14 M8 10.5 L12 14.6 L16 10.5 M5 18.6 L19 18.6"),
            });
            // The 24-unit icon is scaled to 48 px, a factor of 2, so its 1.6 stroke is drawn about
            // 3.2 px wide.
            chatDropContent.Children.Add(new Viewbox {
                Width = 48,
                Height = 48,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = dropCanvas,
            });
            chatDropContent.Children.Add(new TextBlock {
                Text = "Drag and drop",
                Foreground = Brush(0xFFF2F3F5),
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, BubbleSpacingBetweenRun, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            chatDropContent.Children.Add(new TextBlock {
                Text = "Drop files here to send them in this chat",
                Foreground = Brush(0xFF9A9AA0),
                FontSize = 11.5,
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            // Typing indicator (hidden until a friend is typing).
            var typingIndicatorHost = Register(nameScope, new Border(), "TypingIndicatorHost");
            Grid.SetRow(typingIndicatorHost, 1);
            // While hidden, the indicator takes no space, so its auto row collapses to zero
            // height.
            typingIndicatorHost.IsVisible = false;
            typingIndicatorHost.Margin = new Thickness(BubbleSpacingBetweenRun, 2, BubbleSpacingBetweenRun, 4);
            typingIndicatorHost.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(typingIndicatorHost);

            // Composer area: reply preview, pending attachments and the input row.
            var composerArea = new StackPanel {
                Margin = new Thickness(BubbleSpacingBetweenRun, 4, BubbleSpacingBetweenRun, 10),
            };
            // The stack holds, top to bottom, the reply preview, pending attachments and the input
            // row. Hidden entries take no height, so only the input row shows by default.
            Grid.SetRow(composerArea, 2);
            body.Children.Add(composerArea);

            var replyPreviewHost = Register(nameScope, new Border(), "ReplyPreviewHost");
            // Hidden by default; it takes space only once made visible.
            replyPreviewHost.IsVisible = false;
            replyPreviewHost.Background = Brush(0xFF161616);
            replyPreviewHost.BorderBrush = Brush(0xFF212121);
            replyPreviewHost.BorderThickness = new Thickness(1);
            replyPreviewHost.CornerRadius = new CornerRadius(6);
            replyPreviewHost.Margin = new Thickness(0, 0, 0, 6);
            composerArea.Children.Add(replyPreviewHost);

            // Columns: accent bar (auto), reply text (star), close button (auto). The star column
            // bounds the snippet's width.
            var replyGrid = new Grid {
                ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(0, GridUnitType.Auto),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto),
                },
            };
            replyPreviewHost.Child = replyGrid;

            var replyAccent = new Border { Width = 3 };
            Grid.SetColumn(replyAccent, 0);
            // If "Accent" does not resolve, the 3 px bar has no fill and only its margin space
            // remains.
            replyAccent.Background = FindBrushResource(root, "Accent");
            replyAccent.CornerRadius = new CornerRadius(3);
            replyAccent.Margin = new Thickness(9, 8, 0, 8);
            replyGrid.Children.Add(replyAccent);

            var replyText = new StackPanel {
                Margin = new Thickness(10, 6, 8, 6),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(replyText, 1);
            replyGrid.Children.Add(replyText);

            var replyPreviewTitle = Register(nameScope, new TextBlock(), "ReplyPreviewTitle");
            replyPreviewTitle.Text = "Replying to";
            replyPreviewTitle.Foreground = Brush(0xFFD2D2C8);
            replyPreviewTitle.FontSize = 11.5;
            replyPreviewTitle.FontWeight = FontWeight.SemiBold;
            replyText.Children.Add(replyPreviewTitle);

            var replyPreviewSnippet = Register(nameScope, new TextBlock(), "ReplyPreviewSnippet");
            replyPreviewSnippet.Text = "";
            replyPreviewSnippet.Foreground = Brush(0xFF9A9AA0);
            replyPreviewSnippet.FontSize = 11.5;
            // Trimming works because the star column gives the snippet a bounded width: long text
            // ends in an ellipsis instead of widening the preview.
            replyPreviewSnippet.TextTrimming = TextTrimming.CharacterEllipsis;
            replyPreviewSnippet.Margin = new Thickness(0, 1, 0, 0);
            replyText.Children.Add(replyPreviewSnippet);

            var replyCloseButton = new Button {
                Content = "✕",
                Width = 22,
                Height = 22,
                FontSize = 11,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(replyCloseButton, 2);
            replyCloseButton.Classes.Add("close");
            // The close button is not registered by name. It is reached only through this Click
            // handler.
            replyCloseButton.Click += root.ReplyClose_Click;
            replyGrid.Children.Add(replyCloseButton);

            // Pending attachments preview: stacked vertically with a max height so long lists scroll.
            var pendingAttachmentsHost = Register(nameScope, new Border(), "PendingAttachmentsHost");
            // The fully transparent but non-null background makes the padded area hit-testable,
            // unlike a null background.
            pendingAttachmentsHost.IsVisible = false;
            pendingAttachmentsHost.Background = Brush(0x00FFFFFF);
            pendingAttachmentsHost.Padding = new Thickness(6, 4, 6, 6);
            composerArea.Children.Add(pendingAttachmentsHost);

            var pendingAttachmentsPanel = Register(nameScope, new StackPanel(), "PendingAttachmentsPanel");
            // Beyond 96 px of attachment rows, the inner ScrollViewer scrolls vertically instead
            // of pushing the composer taller. Horizontal scrolling is disabled, so items are
            // measured against the available width.
            pendingAttachmentsHost.Child = new ScrollViewer {
                MaxHeight = 96,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = pendingAttachmentsPanel,
            };

            // Bottom composer row: attach, emoji, and the rounded composer with its send button.
            var composerRow = new Grid {
                ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(32, GridUnitType.Pixel),
                    new ColumnDefinition(36, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                },
            };
            // Columns: 32 px for attach, 36 px for emoji, and the rest for the composer.
            composerArea.Children.Add(composerRow);

            var chatAttachButton = Register(nameScope, new Button(), "ChatAttachButton");
            Grid.SetColumn(chatAttachButton, 0);
            chatAttachButton.Classes.Add("chatGlyph");
            chatAttachButton.Width = 28;
            chatAttachButton.Height = 28;
            chatAttachButton.Padding = new Thickness(0);
            chatAttachButton.Background = Brush(0x00FFFFFF);
            chatAttachButton.BorderThickness = new Thickness(0);
            chatAttachButton.HorizontalAlignment = HorizontalAlignment.Left;
            // Bottom alignment keeps the button at the base of the row as the composer grows. Its
            // centre sits 6 + 14 = 20 px above the row bottom, half the composer's 40 px minimum
            // height.
            chatAttachButton.VerticalAlignment = VerticalAlignment.Bottom;
            chatAttachButton.Margin = new Thickness(0, 0, 0, 6);
            chatAttachButton.Cursor = new Cursor(StandardCursorType.Hand);
            // Not focusable, so clicking attach leaves keyboard focus where it was.
            chatAttachButton.Focusable = false;
            ToolTip.SetTip(chatAttachButton, "Attach files");
            composerRow.Children.Add(chatAttachButton);

            // The glyphIcon class brings in the hover scale. The 18 px circle is centred in the 20
            // px grid, so its centre is (10,10). The plus runs from 6 to 14 on each axis through
            // that same centre.
            var attachGlyph = new Grid { Width = 20, Height = 20 };
            attachGlyph.Classes.Add("glyphIcon");
            var attachCircle = new Ellipse { Width = 18, Height = 18, StrokeThickness = 1.6 };
            attachCircle.Classes.Add("glyphStroke");
            attachGlyph.Children.Add(attachCircle);
            var attachPlus = new Path {
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 10,6 L 10,14 M 6,10 L 14,10"),
            };
            attachPlus.Classes.Add("glyphStroke");
            attachGlyph.Children.Add(attachPlus);
            chatAttachButton.Content = attachGlyph;

            var emojiButton = Register(nameScope, new Button(), "EmojiButton");
            Grid.SetColumn(emojiButton, 1);
            emojiButton.Classes.Add("chatGlyph");
            emojiButton.Width = 30;
            emojiButton.Height = 30;
            emojiButton.Padding = new Thickness(0);
            emojiButton.Background = Brush(0x00FFFFFF);
            emojiButton.BorderThickness = new Thickness(0);
            emojiButton.HorizontalAlignment = HorizontalAlignment.Left;
            emojiButton.VerticalAlignment = VerticalAlignment.Bottom;
            // A 30 px button with a 5 px bottom margin has its centre 20 px above the row bottom,
            // the same as the 28 px attach button with 6 px, so both icons line up.
            emojiButton.Margin = new Thickness(0, 0, 0, 5);
            emojiButton.Cursor = new Cursor(StandardCursorType.Hand);
            emojiButton.Focusable = false;
            ToolTip.SetTip(emojiButton, "Emoji");
            composerRow.Children.Add(emojiButton);

            var emojiGlyph = new Grid { Width = 20, Height = 20 };
            emojiGlyph.Classes.Add("glyphIcon");
            var emojiFace = new Ellipse { Width = 18, Height = 18, StrokeThickness = 1.6 };
            emojiFace.Classes.Add("glyphStroke");
            emojiGlyph.Children.Add(emojiFace);
            // A negative margin moves a centred child. The left eye's slot spans x -4 to 20,
            // placing its centre at (8,9), and the right eye's slot spans 4 to 20, placing it at
            // (12,9), either side of the face centre.
            var emojiLeftEye = new Ellipse {
                Width = 2.4,
                Height = 2.4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(-4, -2, 0, 0),
            };
            emojiLeftEye.Classes.Add("glyphFill");
            emojiGlyph.Children.Add(emojiLeftEye);
            var emojiRightEye = new Ellipse {
                Width = 2.4,
                Height = 2.4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, -2, 0, 0),
            };
            emojiRightEye.Classes.Add("glyphFill");
            emojiGlyph.Children.Add(emojiRightEye);
            // A quadratic curve from (6,12) to (14,12) with control point (10,15) draws the mouth
            // below the eyes.
            var emojiSmile = new Path {
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 6,12 Q 10,15 14,12"),
            };
            emojiSmile.Classes.Add("glyphStroke");
            emojiGlyph.Children.Add(emojiSmile);
            emojiButton.Content = emojiGlyph;

            // Rounded border wraps the textbox + send button.
            var chatComposerHost = Register(nameScope, new Border(), "ChatComposerHost");
            Grid.SetColumn(chatComposerHost, 2);
            chatComposerHost.MinHeight = 40;
            // 128 equals the text box's 116 px maximum plus its 6 px top and bottom margins, so
            // the box reaches its cap exactly as the host does.
            chatComposerHost.MaxHeight = 128;
            // The host grows in height with its content, enlarging the auto composer row, up to
            // the 128 px cap.
            chatComposerHost.VerticalAlignment = VerticalAlignment.Bottom;
            chatComposerHost.Background = Brush(0xFF161616);
            chatComposerHost.BorderBrush = Brush(0xFF212121);
            chatComposerHost.BorderThickness = new Thickness(1);
            chatComposerHost.CornerRadius = new CornerRadius(4);
            composerRow.Children.Add(chatComposerHost);

            var composerGrid = new Grid();
            chatComposerHost.Child = composerGrid;

            // Wide textbox with extra right padding for the floating Send button.
            var composerBox = Register(nameScope, new TextBox(), "ComposerBox");
            composerBox.Classes.Add("inner");
            composerBox.Foreground = Brush(0xFFD2D2C8);
            composerBox.CaretBrush = Brush(0xFFD2D2C8);
            // Uses the emoji-aware fallback list so emoji typed or inserted into the composer
            // render in colour when an emoji font is available.
            composerBox.FontFamily = new FontFamily(ComposerFontFamily);
            composerBox.FontSize = 13;
            composerBox.PlaceholderText = "Message...";
            // The right margin of 82 reserves the Send button's 72 px width plus its 5 px right
            // margin, leaving a 5 px gap, so typed text never runs under the button.
            composerBox.Margin = new Thickness(BubbleSpacingBetweenRun, 6, 82, 6);
            composerBox.MaxHeight = 116;
            composerBox.VerticalAlignment = VerticalAlignment.Stretch;
            composerBox.VerticalContentAlignment = VerticalAlignment.Center;
            // Once wrapped text exceeds the box's 116 px maximum, the box's internal scroll viewer
            // shows a vertical scroll bar.
            ScrollViewer.SetVerticalScrollBarVisibility(composerBox, ScrollBarVisibility.Auto);
            composerBox.TextWrapping = TextWrapping.Wrap;
            // With AcceptsReturn, Enter inserts a line break inside the box, and wrapping adds
            // lines as the text grows.
            composerBox.AcceptsReturn = true;
            composerGrid.Children.Add(composerBox);

            // Send button pinned to the right of the composer.
            var chatSendButton = Register(nameScope, new Button(), "ChatSendButton");
            chatSendButton.Classes.Add("primary");
            chatSendButton.Content = "Send";
            chatSendButton.Width = 72;
            chatSendButton.Height = 28;
            chatSendButton.HorizontalAlignment = HorizontalAlignment.Right;
            // Pinned to the bottom-right of the composer grid, overlapping the text box's reserved
            // right margin. Its 6 px bottom margin matches the text box's bottom margin.
            chatSendButton.VerticalAlignment = VerticalAlignment.Bottom;
            chatSendButton.Margin = new Thickness(0, 0, 5, 6);
            // This is the only send path attached here; the key settings above make Enter a line
            // break in the box.
            chatSendButton.Click += root.Send_Click;
            composerGrid.Children.Add(chatSendButton);

            // Attaching the scope lets name lookups on the view resolve every control registered
            // above. Complete is called last, after all Register calls, to mark registration as
            // finished.
            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }
    }
}
