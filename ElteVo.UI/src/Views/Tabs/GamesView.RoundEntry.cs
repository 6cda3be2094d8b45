/*
 * Handles entering roulette game rounds from the games tab: creating, joining, rejoining and
 * spectating lobbies through the SignalR service, and turning start info into a running round.
 * Each server reply is handled by what it carries. Start info goes to the resume path, a lobby
 * goes to the lobby view, and a failure is logged and re-enables the button that was disabled
 * before the call. BeginRoundFromStartInfo fills gaps in the start info from the active lobby
 * before handing off to BeginRouletteRound.
 */
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ElteVo.Services;
using ElteVo.Services.SignalRService;
using System.Collections.Concurrent;

namespace ElteVo.UI.Views.Tabs;

public partial class GamesView : UserControl, ITabOverlayPrewarm
{
    private enum RrPhase { Upload, Produce, Render, Vote, Results, Intro }

    private void BeginRoundFromStartInfo(GameLobbyStartedInfo info)
    {
        // The previous round timer is stopped and cleared first, so a leftover timer cannot keep
        // ticking into the new round.
        _roundTimer?.Stop();
        _roundTimer = null;

        // A failing notification is swallowed so it cannot stop the round from starting; Resume
        // picks the rejoin wording.
        try { ElteVo.Utils.NotificationManager.Info("Roulette", info.Resume ? "Rejoining the round…" : "The game is starting!", null, 3); } catch { }

        var cur = _activeLobby;
        // Players come from the start info when it lists at least one. Otherwise they come from
        // the active lobby's member usernames, or an empty list when no lobby is active.
        var players = (info.Players is { Count: > 0 }) ? info.Players.ToList() : cur?.Members.Select(m => m.Username).ToList() ?? new List<string>();
        var hostUsername = string.IsNullOrEmpty(info.HostUsername) ? cur?.HostUsername ?? "" : info.HostUsername;
        // The host match ignores case, so "Ann" and "ann" both count as host.
        var isHost = string.Equals(hostUsername, MeName, StringComparison.OrdinalIgnoreCase);
        var lobbyName = string.IsNullOrEmpty(info.Name) ? cur?.Name ?? "" : info.Name;
        var spectating = info.Spectators?.Any(s => string.Equals(s, MeName, StringComparison.OrdinalIgnoreCase)) ?? false;
        // Round minutes are clamped to at least 1, so a start info value of 0 or -3 runs a
        // 1-minute round.
        BeginRouletteRound(players, isHost, Math.Max(1, info.RoundMinutes), info.Id, hostUsername, lobbyName, info.Sounds, info.UploadTimer, info.AnonVoting, info.Resume, info.Spectators, spectating, info.Journal, info.PhaseAgeMs, info.Absent);
        // Lobby events are detached only after the round has begun.
        DetachLobbyEvents();
    }

    private async Task EnterGameAsync(Button join, string lobbyId, bool liveWatch, bool canRejoin)
    {
        // The button stays disabled on success because the view moves on; it is re-enabled only on
        // failure.
        join.IsEnabled = false;
        if (liveWatch)
        {
            if (!await SpectateLobbyAsync(lobbyId)) join.IsEnabled = true;
            return;
        }
        var result = canRejoin
            ? await SignalRService.Instance.RejoinGameLobbyAsync(lobbyId)
            : await SignalRService.Instance.JoinGameLobbyAsync(lobbyId);
        // Start is checked before Lobby, so a reply carrying both enters the round directly.
        if (result?.Success == true && result.Start is not null) EnterRoundFromResume(result.Start);
        else if (result?.Success == true && result.Lobby is not null) EnterLobby(result.Lobby);
        else { ElteVo.UI.Diagnostics.UiLog.Add("Join lobby failed: " + (result?.Reason ?? "no response")); join.IsEnabled = true; }
    }

    private async Task WatchLobbyAsync(Button watch, string lobbyId)
    {
        watch.IsEnabled = false;
        if (!await SpectateLobbyAsync(lobbyId)) watch.IsEnabled = true;
    }

    private async void OnCreateGame(object? sender, RoutedEventArgs e)
    {
        CreateGameConfirmButton.IsEnabled = false;
        try
        {
            // Without a current user the lobby is named "Producer's game".
            var me = ElteVo.Program.CurrentUser?.Username ?? "Producer";
            // The spectators toggle uses != false, so an unset (null) state still allows
            // spectators, while the other toggles need an explicit true.
            var createResult = await SignalRService.Instance.CreateGameLobbyAsync(GameLobbyType, me + "'s game", _createGameMax, _createGameMinutes, string.Join(",", _createGameSounds), CreateGamePrivateToggle.IsChecked == true, CreateGameUploadTimerToggle.IsChecked == true, CreateGameAnonVotingToggle.IsChecked == true, CreateGameSpectatorsToggle.IsChecked != false);
            if (createResult?.Success == true && createResult.Lobby is not null)
            {
                CreateGamePopup.IsOpen = false;
                EnterLobby(createResult.Lobby);
            }
            else ElteVo.UI.Diagnostics.UiLog.Add("Create lobby failed: " + (createResult?.Reason ?? "no response"));
        }
        finally { CreateGameConfirmButton.IsEnabled = true; }
    }

    private void WireMenuItem(Avalonia.Controls.Border b, Action onClick)
    {
        b.PointerEntered += (_, _) => b.Background = RrBrush(36, 36, 36);
        b.PointerExited += (_, _) => b.Background = Avalonia.Media.Brushes.Transparent;
        b.PointerReleased += (_, _) => onClick();
    }

    private void WireSoundToggle(Avalonia.Input.InputElement toggle, string sound, bool on)
    {
        // When on is true the sound is removed on click. Otherwise it is added unless already
        // present, so the list never holds duplicates. The list is rebuilt after either change.
        toggle.PointerReleased += (_, __) => { if (on) _createGameSounds.Remove(sound); else if (!_createGameSounds.Contains(sound)) _createGameSounds.Add(sound); RebuildSoundList(); };
    }

    private async Task<bool> SpectateLobbyAsync(string lobbyId)
    {
        var result = await SignalRService.Instance.SpectateGameLobbyAsync(lobbyId);
        if (result?.Success != true)
        {
            // Known reason codes map to friendly text; any other code is shown raw, and a missing
            // reply reads "no response".
            var msg = result?.Reason switch
            {
                "spectators_full" => "Spectator slots are full (10/10).",
                "no_spectators" => "This lobby doesn't allow spectators.",
                "already_playing" => "You're already playing in this lobby.",
                _ => "Couldn't spectate: " + (result?.Reason ?? "no response"),
            };
            ElteVo.UI.Diagnostics.UiLog.Add(msg);
            try { ElteVo.Utils.NotificationManager.Info("Roulette", msg, null, 3); } catch { }
            return false;
        }
        if (result.Started && result.Start is not null) EnterRoundFromResume(result.Start);
        else if (result.Lobby is not null) EnterLobby(result.Lobby);
        // A successful reply with neither a started round nor a lobby still returns true, so the
        // caller's button stays disabled.
        return true;
    }
}
