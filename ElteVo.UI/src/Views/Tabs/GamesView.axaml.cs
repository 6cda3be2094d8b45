/*
 * Builds the whole Roulette room in code as four layers stacked in one root grid. The layers are
 * the gamemode lobby, the open-lobby browser, the round view and the create-game popup.
 * InitializeComponent creates one NameScope and hands it to each Build method, which stores every
 * named control in a field and registers it under the same name. Only after all four builders have
 * run is the scope attached to this control and completed. At start the gamemode lobby is the only
 * visible layer: the browser is hidden and shifted 600px right, the round view is hidden, and the
 * popup is closed.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using ElteVo.UI;
using ElteVo.UI.ViewModels;

namespace ElteVo.UI.Views.Tabs;

/// <summary>
/// The Roulette game room. The gamemode lobby and the list of open lobbies sit
/// side by side and swap with a slide; the round view and the "Create game"
/// popup live in the same grid.
/// </summary>
public partial class GamesView : UserControl, ITabOverlayPrewarm
{
    /// <summary>
    /// Path data drawn by BackChevron on a 24x24 canvas and scaled down to 20x20; used by both the
    /// lobby browser's back button and the round view's leave button.
    /// </summary>
    private const string BackChevronData = "M15.41,16.58L10.83,12L15.41,7.41L14,6L8,12L14,18L15.41,16.58Z";

    /// <summary>
    /// Every field below is assigned only inside the Build methods called from InitializeComponent,
    /// so none of them holds a control before that call. Each is registered under the same string
    /// as the field name.
    /// </summary>
    private Grid GamemodesLobby;
    private TextBox SearchBox;
    private Border RouletteCard;
    private Image RouletteCover;
    private TextBlock RouletteTitleText;
    private TextBlock RouletteDescText;
    private TextBlock RouletteStatusText;
    private Button StartRouletteButton;

    private Grid GamesLobbyBrowser;
    private Button LobbyBackButton;
    private TextBlock LobbyBrowserTitle;
    private Button CreateGameButton;
    private StackPanel LobbyListHost;

    private Grid RouletteRoundView;
    private Button RouletteLeaveButton;
    private TextBlock RoulettePhaseSub;
    private Button RouletteReadyButton;
    private TextBlock RouletteSkipText;
    private Path RouletteSkipArrow;
    private StackPanel RouletteSkipVotersHost;
    private TextBlock RouletteCountdown;
    private Rectangle RouletteHeaderDivider1;
    private StackPanel RoulettePlayersStrip;
    private Rectangle RouletteHeaderDivider2;
    private StackPanel RoulettePhaseHost;
    private TextBlock RouletteHostHint;
    private Button RouletteSkipButton;
    private Button RoulettePrimaryActionButton;
    private Border RouletteDropOverlay;
    private StackPanel RouletteDropContent;
    private TextBlock RouletteDropText;
    private TextBlock RouletteDropHint;

    private Popup CreateGamePopup;
    private Border CreateGamePopupShell;
    private Border CreateGameMaxRow;
    private Border CreateGameTimeRow;
    private WrapPanel CreateGameSoundList;
    private CheckBox CreateGameUploadTimerToggle;
    private CheckBox CreateGameAnonVotingToggle;
    private CheckBox CreateGameSpectatorsToggle;
    private CheckBox CreateGamePrivateToggle;
    private Button CreateGameConfirmButton;

    // Layout of the Roulette game room: the gamemode lobby, the open-lobby
    // browser, the round view and the create-game popup.
    private void InitializeComponent()
    {
        var names = new NameScope();

        var root = new Grid { ClipToBounds = true };
        root.Children.Add(BuildGamemodesLobby(names));
        root.Children.Add(BuildLobbyBrowser(names));
        root.Children.Add(BuildRoundView(names));
        root.Children.Add(BuildCreateGamePopup(names));

        var card = new Border { Margin = new Thickness(0, 48, 0, 10), Child = root };
        card.Classes.Add("panelCard");
        Content = card;

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Builds the first screen. Row 0 is the search bar and row 1 is a scroller with the Roulette
    /// card. The explicit translateX(0px) with a top-left origin is this panel's resting position;
    /// the browser rests at translateX(600px) until it is slid in.
    /// </summary>
    private Grid BuildGamemodesLobby(NameScope names)
    {
        // The magnifier icon is a 9x9 circle pinned to the canvas origin plus a short handle line,
        // both fitting inside the 12x12 canvas.
        var lens = new Ellipse { Width = 9, Height = 9, Stroke = Solid(0xFFB4B4AA), StrokeThickness = 1.3 };
        Canvas.SetLeft(lens, 0);
        Canvas.SetTop(lens, 0);

        var searchIcon = new Canvas
        {
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        searchIcon.Children.Add(lens);
        // The handle runs from (8,8) to (11.5,11.5), starting just inside the circle's lower-right
        // edge.
        searchIcon.Children.Add(new Line
        {
            StartPoint = new Point(8, 8),
            EndPoint = new Point(11.5, 11.5),
            Stroke = Solid(0xFFB4B4AA),
            StrokeThickness = 1.3,
            StrokeLineCap = PenLineCap.Round,
        });
        // The icon takes the fixed 18-pixel first column of searchRow, and the text box fills the
        // remaining star column.
        Grid.SetColumn(searchIcon, 0);

        // CaretBrush uses `as`, so it becomes null if the "Accent" resource is missing or is not a
        // brush.
        SearchBox = Register(names, "SearchBox", new TextBox
        {
            Margin = new Thickness(6, 0, 0, 0),
            Foreground = Solid(0xFFDCDCD2),
            CaretBrush = StaticResource("Accent") as IBrush,
            FontSize = 12,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "Search gamemodes",
        });
        SearchBox.Classes.Add("inner");
        Grid.SetColumn(SearchBox, 1);

        // With "18,*" and 10px side margins, a 300px-wide bar leaves 300 - 20 - 18 = 262px for the
        // text box, minus its 6px left margin.
        var searchRow = new Grid { Margin = new Thickness(10, 0, 10, 0), ColumnDefinitions = new ColumnDefinitions("18,*") };
        searchRow.Children.Add(searchIcon);
        searchRow.Children.Add(SearchBox);

        var searchBar = new Border
        {
            Margin = new Thickness(16, 16, 16, 12),
            Height = 32,
            Background = Solid(0xFF181818),
            CornerRadius = new CornerRadius(4),
            Child = searchRow,
        };
        Grid.SetRow(searchBar, 0);

        // The bitmap is loaded synchronously from the assembly's resources while the view is
        // built; AssetLoader.Open throws if that asset is absent, which aborts
        // InitializeComponent. The identity scale(1) about the centre means any later scale change
        // grows or shrinks the cover about its middle.
        RouletteCover = Register(names, "RouletteCover", new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://ElteVo.UI/Assets/Icons/roulette-cover.png"))),
            Stretch = Stretch.UniformToFill,
            Opacity = 0.92,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = TransformOperations.Parse("scale(1)"),
        });

        // The gradient runs top to bottom, from fully transparent black at 4% of the height to
        // nearly opaque black at the bottom edge. This darkens the area where the caption sits.
        var shade = new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0x00000000), 0.04),
                    new GradientStop(Color.FromUInt32(0x5C000000), 0.4),
                    new GradientStop(Color.FromUInt32(0xF2000000), 1),
                },
            },
        };

        RouletteTitleText = Register(names, "RouletteTitleText", new TextBlock
        {
            Text = "Roulette",
            Foreground = Solid(0xFFFFFFFF),
            FontSize = 19,
            FontWeight = FontWeight.Bold,
        });
        RouletteDescText = Register(names, "RouletteDescText", new TextBlock
        {
            Text = "Random sounds, one timer. Best beat wins.",
            Foreground = Solid(0xFFB6B6AE),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
        });
        // The status line wraps within 230px, so long messages grow the caption upward from its
        // bottom anchor instead of running under the Play button.
        RouletteStatusText = Register(names, "RouletteStatusText", new TextBlock
        {
            Text = "Browse open lobbies or create your own.",
            Foreground = Solid(0xFF8C8C84),
            FontSize = 10,
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 230,
        });

        // The caption is anchored bottom-left and the Play button bottom-right in the same grid
        // cell, so their margins alone keep them apart.
        var caption = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 12, 14),
        };
        caption.Children.Add(RouletteTitleText);
        caption.Children.Add(RouletteDescText);
        caption.Children.Add(RouletteStatusText);

        // StartRouletteButton is the only control on this screen with a Click handler.
        StartRouletteButton = Register(names, "StartRouletteButton", new Button
        {
            Content = "Play",
            Height = 34,
            MinWidth = 104,
            Padding = new Thickness(24, 0, 24, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 16, 15),
        });
        StartRouletteButton.Classes.Add("go");
        StartRouletteButton.Click += StartRouletteButton_Click;

        // All four children share one cell and draw in insertion order: cover, then shade over it,
        // then caption and button on top.
        var cardContent = new Grid();
        cardContent.Children.Add(RouletteCover);
        cardContent.Children.Add(shade);
        cardContent.Children.Add(caption);
        cardContent.Children.Add(StartRouletteButton);

        // ClipToBounds keeps the cover image, even when it is scaled above 1, from drawing outside
        // the 158px card.
        RouletteCard = Register(names, "RouletteCard", new Border
        {
            Height = 158,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(6, 8, 6, 16),
            ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 0 22 0 #8C000000"),
            Child = cardContent,
        });

        // The Roulette card is the only entry added to the gamemode list.
        var gamemodes = new StackPanel { Margin = new Thickness(16, 6, 12, 16) };
        gamemodes.Children.Add(RouletteCard);

        // Disabling horizontal scrolling makes the stack measure to the viewport width, so the
        // card stretches instead of overflowing.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = gamemodes,
        };
        Grid.SetRow(scroller, 1);

        // The panel is returned so InitializeComponent can add it as the first layer of the root
        // grid.
        GamemodesLobby = Register(names, "GamemodesLobby", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative),
            RenderTransform = TransformOperations.Parse("translateX(0px)"),
        });
        GamemodesLobby.Children.Add(searchBar);
        GamemodesLobby.Children.Add(scroller);
        return GamemodesLobby;
    }

    /// <summary>
    /// Builds the open-lobby browser: a header row with back, title and create controls above a
    /// scrolling list. It starts hidden and translated 600px to the right of its resting position.
    /// </summary>
    private Grid BuildLobbyBrowser(NameScope names)
    {
        // A fresh chevron is built for this button because an Avalonia control can have only one
        // parent.
        LobbyBackButton = Register(names, "LobbyBackButton", new Button
        {
            Width = 32,
            Height = 32,
            Content = BackChevron(),
        });
        LobbyBackButton.Classes.Add("transparentIcon");
        ToolTip.SetTip(LobbyBackButton, "Back");
        // LobbyBackButton_Click is attached here; the round view's leave button gets no handler in
        // this file.
        LobbyBackButton.Click += LobbyBackButton_Click;
        Grid.SetColumn(LobbyBackButton, 0);

        LobbyBrowserTitle = Register(names, "LobbyBrowserTitle", new TextBlock
        {
            Text = "Roulette · Open lobbies",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            Foreground = Solid(0xFFE8E8E0),
            FontSize = 15,
            FontWeight = FontWeight.Bold,
        });
        Grid.SetColumn(LobbyBrowserTitle, 1);

        // The button's own padding is zero, so this panel's 15px left and 16px right margins
        // provide the inner spacing.
        var createContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(15, 0, 16, 0),
        };
        // The negative top margin and matching bottom margin shift the "+" glyph up by 1px without
        // changing its total height.
        createContent.Children.Add(new TextBlock
        {
            Text = "+",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, -1, 8, 1),
            VerticalAlignment = VerticalAlignment.Center,
        });
        createContent.Children.Add(new TextBlock
        {
            Text = "Create game",
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        CreateGameButton = Register(names, "CreateGameButton", new Button
        {
            Height = 34,
            Padding = new Thickness(0),
            Content = createContent,
        });
        CreateGameButton.Classes.Add("go");
        CreateGameButton.Click += CreateGameButton_Click;
        Grid.SetColumn(CreateGameButton, 2);

        // With "Auto,*,Auto" the title takes all width left over by the two buttons, which pins
        // Create game to the right edge.
        var header = new Grid
        {
            Margin = new Thickness(12, 16, 16, 8),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetRow(header, 0);
        header.Children.Add(LobbyBackButton);
        header.Children.Add(LobbyBrowserTitle);
        header.Children.Add(CreateGameButton);

        // The list host starts empty; nothing in this method adds lobby rows to it.
        LobbyListHost = Register(names, "LobbyListHost", new StackPanel { Margin = new Thickness(16, 6, 12, 16) });

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = LobbyListHost,
        };
        Grid.SetRow(scroller, 1);

        GamesLobbyBrowser = Register(names, "GamesLobbyBrowser", new Grid
        {
            IsVisible = false,
            RowDefinitions = new RowDefinitions("Auto,*"),
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative),
            RenderTransform = TransformOperations.Parse("translateX(600px)"),
        });
        GamesLobbyBrowser.Children.Add(header);
        GamesLobbyBrowser.Children.Add(scroller);
        return GamesLobbyBrowser;
    }

    /// <summary>
    /// Builds the in-round screen with rows Auto,*,Auto: a fixed header, scrolling phase content,
    /// and a fixed footer. The drop overlay spans all three rows above them.
    /// </summary>
    private Grid BuildRoundView(NameScope names)
    {
        RouletteLeaveButton = Register(names, "RouletteLeaveButton", new Button
        {
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Content = BackChevron(),
        });
        RouletteLeaveButton.Classes.Add("transparentIcon");
        ToolTip.SetTip(RouletteLeaveButton, "Back to menu");
        Grid.SetColumn(RouletteLeaveButton, 0);

        // The phase subtitle starts as "Roulette"; this method never changes it.
        RoulettePhaseSub = Register(names, "RoulettePhaseSub", new TextBlock
        {
            Text = "Roulette",
            Foreground = Solid(0xFFECECE4),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 19,
            FontWeight = FontWeight.Bold,
        });
        Grid.SetColumn(RoulettePhaseSub, 1);

        RouletteSkipText = Register(names, "RouletteSkipText", new TextBlock
        {
            Text = "Skip",
            Foreground = Solid(0xFF9A9A92),
            FontWeight = FontWeight.Bold,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The arrow shares the skip text's grey stroke; round caps and joins soften the line ends
        // at StrokeThickness 2.
        RouletteSkipArrow = Register(names, "RouletteSkipArrow", new Path
        {
            Stroke = Solid(0xFF9A9A92),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M0,5 H11 M7.5,1.5 L11,5 L7.5,8.5"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(7, 1, 0, 0),
        });

        var skipContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };
        skipContent.Children.Add(RouletteSkipText);
        skipContent.Children.Add(RouletteSkipArrow);

        // Despite its name, this button shows the skip label and arrow and carries the "Vote to
        // skip ahead" tooltip. It starts hidden and has a centred render origin, so any later
        // transform acts about its middle.
        RouletteReadyButton = Register(names, "RouletteReadyButton", new Button
        {
            Height = 30,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            IsVisible = false,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            Content = skipContent,
        });
        RouletteReadyButton.Classes.Add("transparentIcon");
        ToolTip.SetTip(RouletteReadyButton, "Vote to skip ahead");
        Grid.SetColumn(RouletteReadyButton, 2);

        // The leave button and skip control take their natural widths in the Auto columns, and the
        // phase title fills the star column between them.
        var titleRow = new Grid
        {
            Margin = new Thickness(0, 0, 0, 2),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        titleRow.Children.Add(RouletteLeaveButton);
        titleRow.Children.Add(RoulettePhaseSub);
        titleRow.Children.Add(RouletteReadyButton);

        // The skip-voter strip starts hidden and empty, right-aligned just under the title row.
        RouletteSkipVotersHost = Register(names, "RouletteSkipVotersHost", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsVisible = false,
            Margin = new Thickness(0, 2, 16, 0),
        });
        // "0:00" is only the initial text of the large 50pt countdown.
        RouletteCountdown = Register(names, "RouletteCountdown", new TextBlock
        {
            Text = "0:00",
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Solid(0xFFE8E8E0),
            FontSize = 50,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 2, 0, 4),
        });
        // The two one-pixel dividers bracket the players strip, each with 6px of spacing from the
        // strip's own margins.
        RouletteHeaderDivider1 = Register(names, "RouletteHeaderDivider1", new Rectangle
        {
            Fill = Solid(0xFF212121),
            Height = 1,
            Margin = new Thickness(0, 6, 0, 0),
        });
        RoulettePlayersStrip = Register(names, "RoulettePlayersStrip", new StackPanel { Margin = new Thickness(0, 6, 0, 6) });
        RouletteHeaderDivider2 = Register(names, "RouletteHeaderDivider2", new Rectangle
        {
            Fill = Solid(0xFF212121),
            Height = 1,
        });

        // Header order matters in this vertical stack: title row, skip voters, countdown, divider,
        // players, divider.
        var header = new StackPanel();
        Grid.SetRow(header, 0);
        header.Children.Add(titleRow);
        header.Children.Add(RouletteSkipVotersHost);
        header.Children.Add(RouletteCountdown);
        header.Children.Add(RouletteHeaderDivider1);
        header.Children.Add(RoulettePlayersStrip);
        header.Children.Add(RouletteHeaderDivider2);

        // RoulettePhaseHost starts empty and is the only content of the middle, scrollable row.
        RoulettePhaseHost = Register(names, "RoulettePhaseHost", new StackPanel());

        var phaseScroller = new ScrollViewer
        {
            Margin = new Thickness(0, 14, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = RoulettePhaseHost,
        };
        Grid.SetRow(phaseScroller, 1);

        // HostHint has no initial text. It sits in the footer's star column and wraps, so it
        // yields width to the action buttons in the Auto column.
        RouletteHostHint = Register(names, "RouletteHostHint", new TextBlock
        {
            Foreground = Solid(0xFF6E6E66),
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0),
        });
        Grid.SetColumn(RouletteHostHint, 0);

        // Both footer buttons start hidden and have no Click handler attached here.
        RouletteSkipButton = Register(names, "RouletteSkipButton", new Button
        {
            Content = "Skip phase",
            Height = 32,
            MinWidth = 92,
            Margin = new Thickness(0, 0, 8, 0),
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            IsVisible = false,
        });
        RouletteSkipButton.Classes.Add("secondary");

        // Named primary action, with "Ready" as its initial label and the "primary" style class.
        RoulettePrimaryActionButton = Register(names, "RoulettePrimaryActionButton", new Button
        {
            Content = "Ready",
            Height = 32,
            MinWidth = 120,
            Padding = new Thickness(16, 0, 16, 0),
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            IsVisible = false,
        });
        RoulettePrimaryActionButton.Classes.Add("primary");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(actions, 1);
        actions.Children.Add(RouletteSkipButton);
        actions.Children.Add(RoulettePrimaryActionButton);

        // The footer's 14px top margin matches the phase scroller's, spacing the middle row
        // evenly.
        var footer = new Grid
        {
            Margin = new Thickness(0, 14, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        Grid.SetRow(footer, 2);
        footer.Children.Add(RouletteHostHint);
        footer.Children.Add(actions);

        // The drop icon is drawn in 24x24 units and the Viewbox scales it to 48x48.
        var dropIconCanvas = new Canvas { Width = 24, Height = 24 };
        dropIconCanvas.Children.Add(new Path
        {
            Stroke = Solid(0xFFE9EAEC),
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M12 4 L12 14 M8 10.5 L12 14.6 L16 10.5 M5 18.6 L19 18.6"),
        });
        var dropIcon = new Viewbox
        {
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = dropIconCanvas,
        };

        RouletteDropText = Register(names, "RouletteDropText", new TextBlock
        {
            Text = "Drag and drop",
            Foreground = Solid(0xFFF2F3F5),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
        });
        RouletteDropHint = Register(names, "RouletteDropHint", new TextBlock
        {
            Text = "Drop your sound to upload it",
            Foreground = Solid(0xFF9A9AA0),
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        });

        // A centred render origin means any transform set on the drop content later scales or
        // moves it about its middle.
        RouletteDropContent = Register(names, "RouletteDropContent", new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        });
        RouletteDropContent.Children.Add(dropIcon);
        RouletteDropContent.Children.Add(RouletteDropText);
        RouletteDropContent.Children.Add(RouletteDropHint);

        var dropLayout = new Grid();
        dropLayout.Children.Add(RouletteDropContent);

        // Showing the overlay takes both IsVisible and Opacity set, since it starts hidden and
        // fully transparent. ZIndex 999 draws it above every sibling. IsHitTestVisible false keeps
        // it from receiving pointer or drag input. The -6 margin lets it extend 6px past the grid
        // content on each side, into the round view's 16px margin.
        RouletteDropOverlay = Register(names, "RouletteDropOverlay", new Border
        {
            ZIndex = 999,
            Background = Solid(0xEC141416),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(-6),
            IsHitTestVisible = false,
            Opacity = 0,
            IsVisible = false,
            Child = dropLayout,
        });
        Grid.SetRow(RouletteDropOverlay, 0);
        // Starting at row 0 with a span of 3, it covers header, phase content and footer together.
        Grid.SetRowSpan(RouletteDropOverlay, 3);

        // The round view starts hidden inside its 16px margin and becomes the third layer of the
        // root grid.
        RouletteRoundView = Register(names, "RouletteRoundView", new Grid
        {
            IsVisible = false,
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        });
        RouletteRoundView.Children.Add(header);
        RouletteRoundView.Children.Add(phaseScroller);
        RouletteRoundView.Children.Add(footer);
        RouletteRoundView.Children.Add(RouletteDropOverlay);
        return RouletteRoundView;
    }

    /// <summary>
    /// Builds the create-game form, a vertical stack of caption/value rows separated by dividers,
    /// and wraps it in a shell border inside a popup.
    /// </summary>
    private Popup BuildCreateGamePopup(NameScope names)
    {
        var form = new StackPanel();
        form.Children.Add(new TextBlock
        {
            Text = "Create game",
            Foreground = Solid(0xFFECECE4),
            FontSize = 15,
            FontWeight = FontWeight.Bold,
        });
        form.Children.Add(new TextBlock
        {
            Text = "Set up your Roulette lobby.",
            Foreground = Solid(0xFF7C7C74),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
        });

        // Each Divider(14) puts 14px above its line, and the following SettingRow adds its own
        // 14px top margin. That gives 28px between one row and the next with the line halfway.
        form.Children.Add(Divider(14));
        // The player-count and round-time boxes are empty bordered shells with no child or size
        // set here.
        CreateGameMaxRow = Register(names, "CreateGameMaxRow", SettingValueBox());
        form.Children.Add(SettingRow(SettingCaption("Players", "Max people in the lobby.", false), CreateGameMaxRow));

        form.Children.Add(Divider(14));
        CreateGameTimeRow = Register(names, "CreateGameTimeRow", SettingValueBox());
        form.Children.Add(SettingRow(SettingCaption("Round time", "Minutes to make the beat.", false), CreateGameTimeRow));

        form.Children.Add(Divider(14));
        form.Children.Add(new TextBlock
        {
            Text = "Sounds",
            Foreground = Solid(0xFFD6D6CC),
            Margin = new Thickness(0, 14, 0, 2),
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
        });
        form.Children.Add(new TextBlock
        {
            Text = "The kit everyone builds with.",
            Foreground = Solid(0xFF6E6E66),
            FontSize = 10.5,
            Margin = new Thickness(0, 0, 0, 10),
        });
        // The sound list starts with no entries.
        CreateGameSoundList = Register(names, "CreateGameSoundList", new WrapPanel());
        form.Children.Add(CreateGameSoundList);

        // Only 4px above this divider, because the sound list has no bottom margin of its own.
        form.Children.Add(Divider(4));
        // Upload timer and anonymous voting start unchecked; spectators starts checked.
        CreateGameUploadTimerToggle = PillToggle(names, "CreateGameUploadTimerToggle");
        CreateGameUploadTimerToggle.IsChecked = false;
        form.Children.Add(SettingRow(
            SettingCaption("Upload timer", "Off: no countdown - waits until everyone's sounds are uploaded.", true),
            CreateGameUploadTimerToggle));

        form.Children.Add(Divider(14));
        CreateGameAnonVotingToggle = PillToggle(names, "CreateGameAnonVotingToggle");
        CreateGameAnonVotingToggle.IsChecked = false;
        form.Children.Add(SettingRow(
            SettingCaption("Anonymous voting", "On: voters don't see whose beat is whose.", true),
            CreateGameAnonVotingToggle));

        form.Children.Add(Divider(14));
        CreateGameSpectatorsToggle = PillToggle(names, "CreateGameSpectatorsToggle");
        CreateGameSpectatorsToggle.IsChecked = true;
        form.Children.Add(SettingRow(
            SettingCaption("Spectators", "Up to 10 people can watch the round and vote on the beats.", true),
            CreateGameSpectatorsToggle));

        form.Children.Add(Divider(14));
        // IsChecked is never set for the private toggle, so it keeps the CheckBox default of
        // unchecked.
        CreateGamePrivateToggle = PillToggle(names, "CreateGamePrivateToggle");
        form.Children.Add(SettingRow(
            SettingCaption("Private lobby", "Toggles whether anyone can find and join.", true),
            CreateGamePrivateToggle));

        // Cancel is neither registered in the name scope nor stored in a field; only its Click
        // handler refers to it.
        var cancelButton = new Button
        {
            Content = "Cancel",
            HorizontalAlignment = HorizontalAlignment.Left,
            Height = 32,
            MinWidth = 84,
            Padding = new Thickness(16, 0, 16, 0),
            FontWeight = FontWeight.Bold,
            FontSize = 12,
        };
        cancelButton.Classes.Add("secondary");
        cancelButton.Click += CreateGameCancel_Click;
        Grid.SetColumn(cancelButton, 0);

        CreateGameConfirmButton = Register(names, "CreateGameConfirmButton", new Button
        {
            Content = "Create game",
            Height = 32,
            MinWidth = 116,
            Padding = new Thickness(18, 0, 18, 0),
            FontWeight = FontWeight.Bold,
            FontSize = 12,
        });
        CreateGameConfirmButton.Classes.Add("go");
        CreateGameConfirmButton.Click += CreateGameConfirm_Click;
        Grid.SetColumn(CreateGameConfirmButton, 1);

        // Cancel sits left-aligned in the star column, and Create game takes its natural width at
        // the right.
        var formActions = new Grid
        {
            Margin = new Thickness(0, 18, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        formActions.Children.Add(cancelButton);
        formActions.Children.Add(CreateGameConfirmButton);
        form.Children.Add(formActions);

        // A fixed width of 340px plus 14px margin. The origin at the top centre means a scale
        // change grows or shrinks the shell downward from its top edge.
        CreateGamePopupShell = Register(names, "CreateGamePopupShell", new Border
        {
            Width = 340,
            Margin = new Thickness(14),
            Background = Solid(0xFF141414),
            BorderBrush = Solid(0xFF262626),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(18, 16, 18, 16),
            RenderTransformOrigin = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            RenderTransform = TransformOperations.Parse("scale(1)"),
            BoxShadow = BoxShadows.Parse("0 6 22 0 #80000000"),
            Child = form,
        });

        // PlacementMode.Pointer opens the popup at the pointer's position, 8px lower. Light
        // dismiss closes it on a click outside.
        CreateGamePopup = Register(names, "CreateGamePopup", new Popup
        {
            Placement = PlacementMode.Pointer,
            IsLightDismissEnabled = true,
            HorizontalOffset = 0,
            VerticalOffset = 8,
            Child = CreateGamePopupShell,
        });
        return CreateGamePopup;
    }

    /// <summary>
    /// Returns a new 20x20 chevron on every call, because each button needs its own instance in the
    /// visual tree.
    /// </summary>
    private static Viewbox BackChevron()
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new Path
        {
            Fill = Solid(0xFFD2D2C8),
            Data = Geometry.Parse(BackChevronData),
        });
        return new Viewbox { Width = 20, Height = 20, Child = canvas };
    }

    /// <summary>
    /// Builds a one-pixel horizontal line with `top` pixels of space above it; callers pass 14
    /// between rows and 4 after the sound list.
    /// </summary>
    private static Rectangle Divider(double top) => new Rectangle
    {
        Height = 1,
        Fill = Solid(0xFF202020),
        Margin = new Thickness(0, top, 0, 0),
    };

    /// <summary>
    /// Builds a bold title with a smaller hint below. When besideToggle is true, it adds a 12px
    /// right gap and lets the hint wrap so the caption never collides with the toggle. When false,
    /// as for the two value-box rows, the hint stays on one line.
    /// </summary>
    private static StackPanel SettingCaption(string title, string hint, bool besideToggle)
    {
        var caption = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var hintText = new TextBlock
        {
            Text = hint,
            Foreground = Solid(0xFF6E6E66),
            FontSize = 10.5,
            Margin = new Thickness(0, 1, 0, 0),
        };
        if (besideToggle)
        {
            caption.Margin = new Thickness(0, 0, 12, 0);
            hintText.TextWrapping = TextWrapping.Wrap;
        }

        caption.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Solid(0xFFD6D6CC),
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
        });
        caption.Children.Add(hintText);
        return caption;
    }

    /// <summary>
    /// Places caption and value in a "*,Auto" grid with a 14px top margin. The value keeps its
    /// natural width at the right and the caption takes the rest. The column attached properties
    /// are set before insertion.
    /// </summary>
    private static Grid SettingRow(Control caption, Control value)
    {
        Grid.SetColumn(caption, 0);
        Grid.SetColumn(value, 1);
        var row = new Grid
        {
            Margin = new Thickness(0, 14, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        row.Children.Add(caption);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Each call returns a new, empty, unsized bordered box, so every setting row gets its own
    /// instance.
    /// </summary>
    private static Border SettingValueBox() => new Border
    {
        Background = Solid(0xFF1A1A1A),
        BorderBrush = Solid(0xFF262626),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Registers the CheckBox first, then applies the "PillToggle" theme. `as` leaves Theme null if
    /// that resource is missing or not a ControlTheme. This is an instance method only because
    /// StaticResource is.
    /// </summary>
    private CheckBox PillToggle(NameScope names, string name)
    {
        var toggle = Register(names, name, new CheckBox());
        toggle.Theme = StaticResource("PillToggle") as ControlTheme;
        toggle.VerticalAlignment = VerticalAlignment.Center;
        return toggle;
    }

    /// <summary>
    /// Tries this control's own resource lookup first. If that finds nothing, it falls back to the
    /// current application's resources, and it yields null when there is no application or the key
    /// is in neither.
    /// </summary>
    private object? StaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    /// <summary>
    /// Creates a fresh immutable brush from a 32-bit ARGB value on every call, with the alpha in
    /// the top byte.
    /// </summary>
    private static IBrush Solid(uint color) => new ImmutableSolidColorBrush(color);

    /// <summary>
    /// Sets Name on the element and registers it under the same string in the shared scope. It then
    /// returns the same instance so callers can assign the field and keep configuring it inline.
    /// Every name passed in this file is distinct.
    /// </summary>
    private static T Register<T>(NameScope names, string name, T element) where T : StyledElement
    {
        element.Name = name;
        names.Register(name, element);
        return element;
    }
}
