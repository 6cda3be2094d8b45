using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Controls;

namespace ElteVo.UI.Views.Tabs;

// Lobby browser list, create-game popup handlers and the small builders the other pieces call.
public partial class GamesView
{
    // --- Create-game popup ---

    /// <summary>Opens the create-game form at the pointer with the steppers and the kit picker filled in.</summary>
    private void CreateGameButton_Click(object? sender, RoutedEventArgs e)
    {
        BuildMaxPlayersRow();
        BuildRoundTimeRow();
        BuildSoundPicker();
        // The shell starts slightly shrunk and clear, then grows from its top-centre origin.
        CreateGamePopupShell.Transitions = null;
        CreateGamePopupShell.RenderTransform = Tx.Scale(0.94);
        CreateGamePopupShell.Opacity = 0;
        CreateGamePopup.IsOpen = true;
        Dispatcher.UIThread.Post(() =>
        {
            CreateGamePopupShell.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(160),
                    Easing = new CubicEaseOut(),
                },
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) },
            };
            CreateGamePopupShell.RenderTransform = TransformOperations.Parse("scale(1)");
            CreateGamePopupShell.Opacity = 1;
        }, DispatcherPriority.Background);
    }

    private void CreateGameConfirm_Click(object? sender, RoutedEventArgs e) => OnCreateGame(sender, e);

    private void CreateGameCancel_Click(object? sender, RoutedEventArgs e) => CreateGamePopup.IsOpen = false;

    // --- Lobby list ---

    /// <summary>
    /// Subscribes to the browse list of this game type and renders the open lobbies it returns;
    /// later changes arrive through <see cref="OnLobbyListChanged"/>.
    /// </summary>
    private async Task RefreshLobbiesAsync()
    {
        var lobbies = await SignalRService.Instance.SubscribeGameLobbiesAsync(GameLobbyType);
        Dispatcher.UIThread.Post(() => RenderLobbyList(lobbies));
    }

    /// <summary>Server push with the full list of open lobbies of the subscribed game type.</summary>
    private void OnLobbyListChanged(List<GameLobbyState> lobbies)
        => Dispatcher.UIThread.Post(() => RenderLobbyList(lobbies));

    private void RenderLobbyList(List<GameLobbyState>? lobbies)
    {
        // LobbyListHost also shows the room of an entered lobby; the list only owns it while browsing.
        if (!_gameLobbyBrowserOpen || _activeLobby != null || _rrActive) return;
        LobbyListHost.Children.Clear();
        if (lobbies == null)
        {
            LobbyListHost.Children.Add(RrMuted("Couldn't load the lobbies - check your connection."));
            return;
        }
        if (lobbies.Count == 0)
        {
            LobbyListHost.Children.Add(RrMuted("No open lobbies right now - create one."));
            return;
        }
        foreach (var lobby in lobbies)
            LobbyListHost.Children.Add(BuildLobbyRow(lobby));
    }

    /// <summary>
    /// One open lobby: host avatar with crown, name, counts, and the actions that fit its state -
    /// Join / Watch while it is open, Rejoin for its own players or Watch once the round runs.
    /// </summary>
    private Control BuildLobbyRow(GameLobbyState lobby)
    {
        var members = lobby.Members ?? new List<GameLobbyMemberInfo>();
        var spectators = lobby.Spectators ?? new List<GameLobbyMemberInfo>();
        var mine = members.Any(m => IsMe(m.Username));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var avatarRing = new Grid
        {
            Width = 32,
            Height = 32,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
        };
        avatarRing.Children.Add(BuildHashedAvatar(lobby.HostUsername, 32, active: true));
        avatarRing.Children.Add(BuildHostCrown(32));
        Grid.SetColumn(avatarRing, 0);
        grid.Children.Add(avatarRing);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 10, 0) };
        info.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(lobby.Name) ? lobby.HostUsername + "'s game" : lobby.Name,
            Foreground = RrBrush(232, 232, 224),
            FontWeight = FontWeight.Bold,
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var details = $"{members.Count}/{lobby.MaxPlayers} players · {lobby.RoundMinutes} min · {lobby.Sounds?.Count ?? 0} sounds";
        if (lobby.AllowSpectators) details += $" · {spectators.Count}/{lobby.MaxSpectators} watching";
        if (lobby.Started) details += " · in round";
        info.Children.Add(new TextBlock
        {
            Text = details,
            Foreground = RrBrush(126, 126, 118),
            FontSize = 10.5,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (lobby.Started)
        {
            if (mine)
                actions.Children.Add(LobbyAction("Rejoin", "go", b => EnterGameAsync(b, lobby.Id, liveWatch: false, canRejoin: true)));
            else if (lobby.AllowSpectators)
                actions.Children.Add(LobbyAction("Watch", "secondary", b => EnterGameAsync(b, lobby.Id, liveWatch: true, canRejoin: false)));
        }
        else
        {
            if (lobby.AllowSpectators && !mine)
                actions.Children.Add(LobbyAction("Watch", "secondary", b => WatchLobbyAsync(b, lobby.Id)));
            var join = LobbyAction("Join", "go", b => EnterGameAsync(b, lobby.Id, liveWatch: false, canRejoin: false));
            join.IsEnabled = mine || members.Count < lobby.MaxPlayers;
            actions.Children.Add(join);
        }
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        return new Border
        {
            Background = RrBrush(24, 24, 24),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = grid,
        };
    }

    private static Button LobbyAction(string text, string cls, Func<Button, Task> onClick)
    {
        var button = new Button
        {
            Content = text,
            Height = 30,
            MinWidth = 76,
            Margin = new Thickness(6, 0, 0, 0),
            FontWeight = FontWeight.Bold,
            FontSize = 11.5,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        button.Classes.Add(cls);
        button.Click += (_, _) => _ = onClick(button);
        return button;
    }

    /// <summary>
    /// The gamemode catalog. The backend has no catalog route, so the catalog is the built-in
    /// Roulette entry that InitializeComponent lays out (title, description, status and the cover
    /// from Assets); a fresh mount applies it once.
    /// </summary>
    private Task RefreshGameCatalogAsync()
    {
        if (_gameCatalogApplied) return Task.CompletedTask;
        _gameCatalogApplied = true;
        return Task.CompletedTask;
    }

    /// <summary>A join, rejoin or spectate answer that carries a running round: start or resume it.</summary>
    private void EnterRoundFromResume(GameLobbyStartedInfo info) => BeginRoundFromStartInfo(info);

    // --- Small builders ---

    /// <summary>Grey secondary line for empty states and hints.</summary>
    private static TextBlock RrMuted(string text) => new TextBlock
    {
        Text = text,
        Foreground = RrBrush(133, 133, 123),
        FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 4, 0, 8),
    };

    /// <summary>
    /// Avatar for a username: the profile colour and picture when known, otherwise the colour
    /// hashed from the name. <paramref name="active"/> turns the animated cosmetics on.
    /// </summary>
    private Control BuildHashedAvatar(string username, double size, bool active)
    {
        var (display, color, pfp) = Avatars.Resolve(username);
        return Avatars.BuildWithCosmetics(display, color, pfp, IsMe(username) ? null : username, size, active);
    }

    /// <summary>Three dots that brighten one after another while something loads; the pulse stops off-screen.</summary>
    private static Control BuildDotsLoader()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 36, 0, 0),
            Height = 18,
        };
        var dots = new List<Ellipse>();
        for (int i = 0; i < 3; i++)
        {
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = RrBrush(170, 170, 162),
                Opacity = 0.3,
                Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180) } },
            };
            dots.Add(dot);
            row.Children.Add(dot);
        }
        int lit = -1;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(380) };
        timer.Tick += (_, _) =>
        {
            lit = (lit + 1) % dots.Count;
            for (int i = 0; i < dots.Count; i++) dots[i].Opacity = i == lit ? 1 : 0.3;
        };
        row.AttachedToVisualTree += (_, _) => timer.Start();
        row.DetachedFromVisualTree += (_, _) => timer.Stop();
        return row;
    }

    /// <summary>Deterministic 0..1 value per (seed, index): the bar heights of a beat's waveform strip.</summary>
    private static double RrSeededFraction(int seed, int i)
        => (((seed * 73856093) ^ ((i + 1) * 19349663)) & 0x7fffffff) % 1000 / 1000.0;

    /// <summary>
    /// A confetti cannon, 46 px wide: a 74 px barrel on a wheel whose pivot sits at (17, 84) and
    /// which tilts 12° towards the middle. The right cannon is drawn as is and the left one is its
    /// mirror image; the returned slide is a plain screen-space offset applied after the mirror.
    /// </summary>
    private static (Control cannon, TranslateTransform slide) RrMakeCannon(bool left)
    {
        var canvas = new Canvas { Width = 46, Height = 98, IsHitTestVisible = false };
        // Drawn as the right-hand cannon: pivot (29, 84), barrel leaning left.
        var barrel = new Rectangle
        {
            Width = 14,
            Height = 74,
            RadiusX = 3,
            RadiusY = 3,
            Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(92, 92, 100), 0),
                    new GradientStop(Color.FromRgb(150, 150, 160), 0.45),
                    new GradientStop(Color.FromRgb(70, 70, 78), 1),
                },
            },
            RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            RenderTransform = new RotateTransform(-12),
        };
        Canvas.SetLeft(barrel, 29 - 7);
        Canvas.SetTop(barrel, 84 - 74);
        canvas.Children.Add(barrel);
        var wheel = new Ellipse { Width = 24, Height = 24, Fill = RrBrush(58, 58, 64), Stroke = RrBrush(110, 110, 118), StrokeThickness = 2 };
        Canvas.SetLeft(wheel, 29 - 12);
        Canvas.SetTop(wheel, 84 - 12);
        canvas.Children.Add(wheel);

        var slide = new TranslateTransform();
        var pose = new TransformGroup();
        if (left) pose.Children.Add(new ScaleTransform(-1, 1));
        pose.Children.Add(slide);
        canvas.RenderTransformOrigin = RelativePoint.Center;
        canvas.RenderTransform = pose;
        return (canvas, slide);
    }

    /// <summary>
    /// Shoots one confetti piece out of a muzzle, up and towards <paramref name="dir"/> (+1 right,
    /// -1 left). All pieces of one list share a physics timer that runs until the last piece has
    /// fallen out of the canvas.
    /// </summary>
    private static void RrFire(List<RrConfettiPiece> pieces, Canvas fx, Point muzzle, int dir, Color[] colors, Random rnd)
    {
        var piece = new RrConfettiPiece
        {
            R = new Rectangle
            {
                Width = 4 + rnd.NextDouble() * 5,
                Height = 3 + rnd.NextDouble() * 3,
                Fill = new SolidColorBrush(colors[rnd.Next(colors.Length)]),
            },
            Move = new TranslateTransform(),
            Rot = new RotateTransform(rnd.NextDouble() * 360),
            X = muzzle.X,
            Y = muzzle.Y,
        };
        // Along the barrel (12° from vertical) with a ±16° spread.
        double angle = (12 + (rnd.NextDouble() * 32 - 16)) * Math.PI / 180.0;
        double speed = 430 + rnd.NextDouble() * 420;
        piece.Vx = dir * Math.Sin(angle) * speed;
        piece.Vy = -Math.Cos(angle) * speed;
        piece.Vr = (rnd.NextDouble() < 0.5 ? -1 : 1) * (180 + rnd.NextDouble() * 540);
        var group = new TransformGroup();
        group.Children.Add(piece.Rot);
        group.Children.Add(piece.Move);
        piece.R.RenderTransformOrigin = RelativePoint.Center;
        piece.R.RenderTransform = group;
        piece.Move.X = piece.X;
        piece.Move.Y = piece.Y;
        fx.Children.Add(piece.R);
        pieces.Add(piece);
        if (pieces.Count > 1) return;

        var clock = Stopwatch.StartNew();
        double last = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double now = clock.Elapsed.TotalSeconds;
            double dt = Math.Min(0.05, now - last);
            last = now;
            double floor = (fx.Bounds.Height > 60 ? fx.Bounds.Height : 220) + 40;
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                var p = pieces[i];
                p.Vy += 900 * dt;
                // Air drag, and paper-like terminal speed once falling.
                p.Vx *= Math.Pow(0.35, dt);
                if (p.Vy > 240) p.Vy = 240;
                p.X += p.Vx * dt;
                p.Y += p.Vy * dt;
                p.Rot.Angle += p.Vr * dt;
                p.Move.X = p.X;
                p.Move.Y = p.Y;
                if (p.Y > floor || now > 6)
                {
                    fx.Children.Remove(p.R);
                    pieces.RemoveAt(i);
                }
            }
            if (pieces.Count == 0) timer.Stop();
        };
        timer.Start();
    }
}
