using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.Utils;

namespace ElteVo.UI.Views.Tabs;

public partial class GamesView : UserControl, ITabOverlayPrewarm
{
  // --- Lobby room ---

  private void RenderLobbyRoom(GameLobbyState state)
  {
    LobbyListHost.Children.Clear();
    var isHost = string.Equals(state.HostUsername, MeName, StringComparison.OrdinalIgnoreCase);
    var memberCount = state.Members?.Count ?? 0;
    var spectators = state.Spectators ?? new List<GameLobbyMemberInfo>();

    // Status row: status text + host start button.
    var grid = new Grid { Margin = new Thickness(0, 0, 0, 12), ColumnDefinitions = new ColumnDefinitions("*,Auto") };
    var status = new TextBlock
    {
      Text = isHost
        ? (memberCount >= 2 ? "Everyone's in - start when ready." : "Waiting for players to join…")
        : "Waiting for the host to start…",
      Foreground = RrBrush(133, 133, 123),
      FontSize = 11.5,
      TextWrapping = TextWrapping.Wrap,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(0, 0, 10, 0),
    };
    grid.Children.Add(status);

    if (isHost)
    {
      var start = new Button
      {
        Content = "Start game",
        Height = 32,
        MinWidth = 104,
        Margin = new Thickness(0, 0, 8, 0),
        IsEnabled = memberCount >= 2,
      };
      start.Classes.Add("go");
      // The handler re-enables the button only when StartLobbyCoreAsync returns false; on success
      // it stays disabled until the next state redraw rebuilds it.
      start.Click += async (_, _) =>
      {
        // The button stays disabled unless the start request fails.
        start.IsEnabled = false;
        if (!await StartLobbyCoreAsync()) start.IsEnabled = true;
      };
      Grid.SetColumn(start, 1);
      grid.Children.Add(start);
    }

    LobbyListHost.Children.Add(grid);

    // Players.
    LobbyListHost.Children.Add(RrSectionLabel($"PLAYERS · {memberCount}/{state.MaxPlayers}"));
    if (state.Members != null)
    {
      foreach (var member in state.Members)
        LobbyListHost.Children.Add(BuildMemberRow(member.Username, member.IsHost));
    }

    // Spectators — only rendered when the lobby allows them OR anyone is in them.
    if (state.AllowSpectators || spectators.Count > 0)
    {
      // With no positive MaxSpectators, the shown limit falls back to RrIntroSeconds, so the
      // denominator then comes from that constant rather than from the lobby.
      var limit = state.MaxSpectators > 0 ? state.MaxSpectators : RrIntroSeconds;
      LobbyListHost.Children.Add(RrSectionLabel($"SPECTATORS · {spectators.Count}/{limit}"));
      if (spectators.Count == 0)
      {
        LobbyListHost.Children.Add(new TextBlock
        {
          Text = "No one's watching yet.",
          Foreground = RrBrush(110, 110, 102),
          FontSize = 11,
          Margin = new Thickness(2, 0, 0, 4),
        });
      }
      else
      {
        foreach (var entry in spectators)
          LobbyListHost.Children.Add(BuildMemberRow(entry.Username, false));
      }
    }

    // Kit — the lobby's sound list.
    LobbyListHost.Children.Add(RrSectionLabel("KIT"));
    var sounds = state.Sounds;
    if (sounds != null && sounds.Count > 0)
      LobbyListHost.Children.Add(RrChipsPanel(sounds));
    else
      LobbyListHost.Children.Add(RrMuted("No sounds set for this lobby."));
  }

  /// <summary>Member row: avatar (with host crown) and name.</summary>
  private Control BuildMemberRow(string username, bool isHost)
  {
    var row = new Border
    {
      Background = Brushes.Transparent,
      CornerRadius = new CornerRadius(4),
      Margin = new Thickness(0, 0, 0, 2),
      Height = 46,
    };
    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

    var isMe = string.Equals(username, MeName, StringComparison.OrdinalIgnoreCase);
    // Avatar with the host crown over it. The crown overflows the avatar box,
    // so the ring panel turns ClipToBounds off.
    var avatarRing = new Grid
    {
      Width = 32,
      Height = 32,
      Margin = new Thickness(8, 0, 0, 0),
      VerticalAlignment = VerticalAlignment.Center,
      ClipToBounds = false,
    };
    avatarRing.Children.Add(BuildHashedAvatar(username, 32, active: true));
    if (isHost)
      avatarRing.Children.Add(BuildHostCrown(32));
    Grid.SetColumn(avatarRing, 0);
    grid.Children.Add(avatarRing);

    var name = new TextBlock
    {
      Text = username,
      // The other players wear their deterministic name colour; “You” stays neutral.
      Foreground = ElteVo.UI.Controls.Avatars.ResolveNameBrush(isMe ? null : username, RrBrush(220, 220, 210)),
      FontWeight = FontWeight.Bold,
      FontSize = 12.5,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(12, 0, 10, 0),
    };
    Grid.SetColumn(name, 1);
    grid.Children.Add(name);

    row.Child = grid;
    return row;
  }

  private static TextBlock RrSectionLabel(string text)
  {
    return new TextBlock
    {
      Text = text,
      Foreground = RrBrush(126, 126, 118),
      FontWeight = FontWeight.Bold,
      FontSize = 10.5,
      Margin = new Thickness(2, 6, 0, 8),
    };
  }

  private static WrapPanel RrChipsPanel(IEnumerable<string> items)
  {
    var panel = new WrapPanel();
    foreach (var item in items)
    {
      panel.Children.Add(new Border
      {
        Background = RrBrush(32, 32, 32),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(11, 5, 11, 6),
        Margin = new Thickness(0, 0, 8, 8),
        Child = new TextBlock
        {
          Text = item,
          Foreground = RrBrush(210, 210, 200),
          FontWeight = FontWeight.SemiBold,
          FontSize = 12,
        },
      });
    }
    return panel;
  }

  /// <summary>Room entry: the list slides in from the right and fades in.</summary>
  private void AnimateRoomEntry()
  {
    // The slide distance is 45% of the browser width with a floor of 120; a 400px browser gives
    // 180px, a 200px one gives 120.
    var slide = Math.Max(GamesLobbyBrowser.Bounds.Width * 0.45, 120);
    LobbyListHost.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
    // Transitions are cleared so the jump to the start offset applies instantly instead of
    // animating from wherever the list was.
    LobbyListHost.Transitions = null;
    LobbyListHost.RenderTransform = Tx.TranslateX(slide);
    LobbyListHost.Opacity = 0;
    // Posting at Background priority lets the offset and zero opacity land in a frame first;
    // setting the transitions and the end values in the same pass would jump with no animation.
    Dispatcher.UIThread.Post(() =>
    {
      LobbyListHost.Transitions = new Transitions
      {
        new TransformOperationsTransition
        {
          Property = Visual.RenderTransformProperty,
          Duration = TimeSpan.FromMilliseconds(240),
          Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
        },
        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(190) },
      };
      LobbyListHost.RenderTransform = TransformOperations.Parse("translateX(0px)");
      LobbyListHost.Opacity = 1;
    }, DispatcherPriority.Background);
  }

  // --- Lobby flow ---

  /// <summary>Start: in demo mode runs the countdown locally, otherwise asks
  /// the server to start the lobby.</summary>
  private async Task StartLobbyAsync()
  {
    if (_demoMode)
    {
      StartRoundCountdown(TimeSpan.FromMinutes(1));
      return;
    }
    await StartLobbyCoreAsync();
  }

  private async Task<bool> StartLobbyCoreAsync()
  {
    if (_activeLobby == null) return false;
    var started = await SignalRService.Instance.StartGameLobbyAsync(_activeLobby.Id);
    if (!started)
    {
      Diagnostics.UiLog.Add("Start round failed.");
      try { NotificationManager.Info("Roulette", "Couldn't start - you need at least 2 players.", null, 3); }
      catch { }
    }
    return started;
  }

  private async Task LeaveLobbyAsync()
  {
    var lobby = _activeLobby;
    // Event handlers are detached before awaiting the leave call so state updates arriving
    // meanwhile do not redraw the room being left.
    DetachLobbyEvents();
    if (!_demoMode && lobby != null)
    {
      try { await SignalRService.Instance.LeaveGameLobbyAsync(lobby.Id); }
      catch { }
    }
    _demoMode = false;
    // Navigate back to browse for the SAME game type.
    if (_gameLobbyBrowserOpen)
    {
      RestoreBrowseHeader();
      RenderLoadingLobbies();
      RefreshLobbiesAsync();
    }
  }

  private void DetachLobbyEvents()
  {
    // Without an active lobby nothing was subscribed, and the handlers are left as they are.
    if (_activeLobby == null) return;
    var signalR = SignalRService.Instance;
    signalR.GameLobbyStateChanged -= OnLobbyStateChanged;
    signalR.GameLobbyClosed -= OnLobbyClosed;
    signalR.GameLobbyStarted -= OnLobbyStarted;
    _activeLobby = null;
  }

  /// <summary>Leave the room shell and show Gamemodes again.</summary>
  private void ExitLobbyShell()
  {
    // The timer is stopped before the lobby is dropped so a tick cannot write round text after the
    // shell is gone.
    _roundTimer?.Stop();
    _roundTimer = null;
    _demoMode = false;
    DetachLobbyEvents();
    RouletteRoundView.IsVisible = false;
    RestoreBrowseHeader();
    GamemodesLobby.IsVisible = true;
    GamemodesLobby.Opacity = 1;
    GamemodesLobby.RenderTransform = TransformOperations.Parse("translateX(0px)");
  }

  // --- Lobby events ---

  private void OnLobbyStateChanged(GameLobbyState state)
  {
    // Events for other lobbies arrive on the same service events, so anything whose Id differs
    // ordinally from the active lobby is dropped before touching the UI.
    if (_activeLobby == null || !string.Equals(state.Id, _activeLobby.Id, StringComparison.Ordinal)) return;
    Dispatcher.UIThread.Post(() =>
    {
      // The post runs later; if the room was left or closed in between, _activeLobby is null and
      // the stale state must not redraw the room.
      if (_activeLobby == null) return;
      // A joiner appearing in the member list plays the join sound.
      var prevCount = _activeLobby.Members?.Count ?? 0;
      _activeLobby = state;
      if ((state.Members?.Count ?? 0) > prevCount)
        ElteVo.UI.Services.RouletteSfx.PlayOneShot("userjoin.mp3", 0.6);
      SetRoomHeader(state.Name);
      RenderLobbyRoom(state);
    });
  }

  private void OnLobbyClosed(string lobbyId)
  {
    if (_activeLobby == null || !string.Equals(lobbyId, _activeLobby.Id, StringComparison.Ordinal)) return;
    Dispatcher.UIThread.Post(() =>
    {
      try { NotificationManager.Info("Game lobby", "The lobby closed.", null, 3); }
      catch { }
      DetachLobbyEvents();
      if (_gameLobbyBrowserOpen)
      {
        RestoreBrowseHeader();
        RenderLoadingLobbies();
        RefreshLobbiesAsync();
      }
    });
  }

  private void OnLobbyStarted(GameLobbyStartedInfo info)
  {
    if (_activeLobby == null || !string.Equals(info.Id, _activeLobby.Id, StringComparison.Ordinal)) return;
    Dispatcher.UIThread.Post(() =>
    {
      BeginRoundFromStartInfo(info);
    });
  }

  // --- Round view — countdown ---

  /// <summary>Ticks down to the round end, turns red in the last 30 seconds,
  /// pulses in the last 10 and shows the round-over hint once it runs out.</summary>
  private void StartRoundCountdown(TimeSpan length)
  {
    // The end is kept as an absolute UTC time and recomputed each tick, so late or skipped ticks
    // do not make the countdown drift.
    _roundEndsUtc = DateTime.UtcNow + length;
    // Any running countdown is stopped first so two timers never write to the same readout.
    _roundTimer?.Stop();
    _roundTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
    _roundTimer.Tick += (_, _) =>
    {
      var left = _roundEndsUtc - DateTime.UtcNow;
      // Clamped so the readout never shows a negative time and the zero check below can fire once
      // the end passes.
      if (left < TimeSpan.Zero) left = TimeSpan.Zero;
      // TotalMinutes is truncated so rounds over an hour show e.g. 75:03; Seconds is the 0–59
      // component.
      RouletteCountdown.Text = $"{(int)left.TotalMinutes}:{left.Seconds:00}";
      var inDanger = left.TotalSeconds <= 30;
      RouletteCountdown.Foreground = inDanger ? RrBrush(237, 74, 74) : RrBrush(232, 232, 224);
      // In the last 10 seconds the readout pulses every second.
      if (left.TotalSeconds <= 10)
      {
        // frac is the fractional part of the seconds left, counting down from just under 1 to 0
        // within each second; at 7.8s frac is 0.8.
        var frac = left.TotalSeconds - Math.Floor(left.TotalSeconds);
        // The scale is 1.08 at the start of each fractional part (frac 0) and falls back to 1.0 by
        // frac 0.4; frac 0.2 gives 1.0 + 0.08 × 0.5 = 1.04.
        var scale = 1.0 + 0.08 * Math.Max(0, 1 - (frac * 2.5));
        RouletteCountdown.RenderTransformOrigin = RelativePoint.Center;
        RouletteCountdown.RenderTransform = TransformOperations.Parse(
          FormattableString.Invariant($"scale({scale:0.###})"));
      }
      else
      {
        RouletteCountdown.RenderTransform = null;
      }
      // The timer stops once it reaches zero, so the round-over hint is set only once.
      if (left == TimeSpan.Zero)
      {
        _roundTimer.Stop();
        RouletteHostHint.Text = _demoMode ? "Demo round over." : "Round over - results land with the full Roulette port.";
      }
    };
    _roundTimer.Start();
  }

  /// <summary>Demo round: fake players in the strip and a 45s countdown, for
  /// checking the timing without a real lobby.</summary>
  internal void StartDemoRound()
  {
    _demoMode = true;
    // Clearing the active lobby makes the lobby event handlers ignore any real traffic during the
    // demo.
    _activeLobby = null;
    GamemodesLobby.IsVisible = false;
    GamesLobbyBrowser.IsVisible = false;
    RouletteRoundView.IsVisible = true;
    // Dress the room with demo players.
    RoulettePhaseSub.Text = "Demo game";
    RoulettePlayersStrip.Children.Clear();
    // When MeName is empty the local player appears as "You"; the first entry is always marked
    // host.
    foreach (var (name, host) in new[] { (MeName.Length > 0 ? MeName : "You", true), ("DemoBeatmaker", false), ("TestProducer", false) })
      RoulettePlayersStrip.Children.Add(BuildMemberRow(name, host));
    RoulettePrimaryActionButton.IsVisible = false;
    RouletteHostHint.Text = "DEMO - countdown + endgame riser animation.";
    StartRoundCountdown(TimeSpan.FromSeconds(45));
  }

  /// <summary>Shows the drop overlay, holds it ~1.6s, then fades it out over
  /// 180ms and hides it.</summary>
  internal void DemoDropOverlay()
  {
    RouletteDropOverlay.IsVisible = true;
    RouletteDropOverlay.Transitions = new Transitions
    {
      new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new Avalonia.Animation.Easings.CubicEaseOut() },
    };
    RouletteDropOverlay.Opacity = 1;
    // The first timer holds the overlay 1.6s; the inner 200ms wait outlasts the 180ms fade before
    // IsVisible is turned off.
    DispatcherTimer.RunOnce(() =>
    {
      RouletteDropOverlay.Opacity = 0;
      DispatcherTimer.RunOnce(() => RouletteDropOverlay.IsVisible = false, TimeSpan.FromMilliseconds(200));
    }, TimeSpan.FromMilliseconds(1600));
  }

  /// <summary>Cover transitions: transform and opacity share the given
  /// duration and delay, so every state flip animates identically.</summary>
  private void SetCoverTransitions(TimeSpan duration, TimeSpan delay)
  {
    RouletteCover.Transitions = new Transitions
    {
      new TransformOperationsTransition
      {
        Property = Visual.RenderTransformProperty,
        Duration = duration,
        Delay = delay,
        Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
      },
      new DoubleTransition
      {
        Property = Visual.OpacityProperty,
        Duration = duration,
        Delay = delay,
      },
    };
  }

  // --- Lobby browser navigation ---

  /// <summary>Gamemodes tile: opens the lobby browser.</summary>
  private void StartRouletteButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    ShowGameLobbyBrowser();
  }

  /// <summary>Open the lobby list: subscribe + fetch, then slide the panels.</summary>
  private void ShowGameLobbyBrowser()
  {
    // Guards against subscribing OnLobbyListChanged twice when the browser is already open.
    if (_gameLobbyBrowserOpen) return;
    _gameLobbyBrowserOpen = true;
    RenderLoadingLobbies();
    SignalRService.Instance.GameLobbyListChanged += OnLobbyListChanged;
    RefreshLobbiesAsync();

    var width = LobbySlideWidth();
    GamesLobbyBrowser.IsVisible = true;
    SetSlideTransitions(GamemodesLobby);
    SetSlideTransitions(GamesLobbyBrowser);
    GamesLobbyBrowser.RenderTransform = Tx.TranslateX(width);
    GamesLobbyBrowser.Opacity = 0;
    // Same deferral as the room entry: the browser must first render at the right-hand offset with
    // zero opacity, then both panels animate in the next pass.
    Dispatcher.UIThread.Post(() =>
    {
      // Gamemodes slides out to the left and fades while the browser
      // slides in from the right.
      GamemodesLobby.Opacity = 0;
      GamemodesLobby.RenderTransform = Tx.TranslateX(-width);
      GamesLobbyBrowser.Opacity = 1;
      GamesLobbyBrowser.RenderTransform = TransformOperations.Parse("translateX(0px)");
    }, DispatcherPriority.Background);
  }

  private void LobbyBackButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    // Pressing back while in a room leaves the room, not just the browser.
    if (_activeLobby != null)
    {
      _ = LeaveLobbyAsync();
      return;
    }
    HideGameLobbyBrowser();
  }

  private void HideGameLobbyBrowser()
  {
    // Guards against unsubscribing twice and sending a second unsubscribe request.
    if (!_gameLobbyBrowserOpen) return;
    _gameLobbyBrowserOpen = false;
    SignalRService.Instance.GameLobbyListChanged -= OnLobbyListChanged;
    // The unsubscribe request is not awaited, so the slide-out starts without waiting on the
    // server.
    _ = SignalRService.Instance.UnsubscribeGameLobbiesAsync(GameLobbyType);

    var width = LobbySlideWidth();
    SetSlideTransitions(GamemodesLobby);
    SetSlideTransitions(GamesLobbyBrowser);
    // The departing browser eases out to the right while Gamemodes glides
    // back in behind it.
    GamemodesLobby.Opacity = 1;
    GamemodesLobby.RenderTransform = TransformOperations.Parse("translateX(0px)");
    GamesLobbyBrowser.Opacity = 0;
    GamesLobbyBrowser.RenderTransform = Tx.TranslateX(width);
    // Hide the browser only after the out-leg has finished.
    DispatcherTimer.RunOnce(() =>
    {
      // The flag is checked again because the browser may have been reopened during the 270ms
      // wait; hiding it then would blank an open browser.
      if (!_gameLobbyBrowserOpen) GamesLobbyBrowser.IsVisible = false;
    }, TimeSpan.FromMilliseconds(270));
  }

  /// <summary>Slide distance: the view width, at least 320px.</summary>
  private double LobbySlideWidth()
  {
    // The floor of 320 keeps a visible slide when the view has not been measured yet and its width
    // is 0.
    return Math.Max(Bounds.Width, 320);
  }

  private static void SetSlideTransitions(Control layer)
  {
    layer.Transitions = new Transitions
    {
      new TransformOperationsTransition
      {
        Property = Visual.RenderTransformProperty,
        Duration = TimeSpan.FromMilliseconds(260),
        Easing = new Avalonia.Animation.Easings.CubicEaseInOut(),
      },
      new DoubleTransition
      {
        Property = Visual.OpacityProperty,
        Duration = TimeSpan.FromMilliseconds(240),
        Easing = new Avalonia.Animation.Easings.CubicEaseInOut(),
      },
    };
  }

  /// <summary>Browse opens on loading dots like the app-wide loader.</summary>
  private void RenderLoadingLobbies()
  {
    LobbyListHost.Children.Clear();
    LobbyListHost.Children.Add(BuildDotsLoader());
  }
}
