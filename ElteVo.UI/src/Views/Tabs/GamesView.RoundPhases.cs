using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.UI.Views.Tabs;
using ElteVo.UI.Services;
using System;
using System.IO;
using Path = System.IO.Path;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Channels;

namespace ElteVo.UI.Views.Tabs;

public partial class GamesView : UserControl, ITabOverlayPrewarm
{
    private void BuildMaxPlayersRow()
    {
        _createGameMax = Math.Clamp(_createGameMax, 2, 8);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(BuildStepButton("−", () =>
        {
            _createGameMax = Math.Max(2, _createGameMax - 1);
            BuildMaxPlayersRow();
        }));
        row.Children.Add(new Border { Width = 1, Background = RrBrush(38, 38, 38), Margin = new Thickness(0, 5) });
        row.Children.Add(new TextBlock { Text = _createGameMax.ToString(), Width = 34, Foreground = RrBrush(236, 236, 228), FontWeight = FontWeight.Bold, FontSize = 13, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new Border { Width = 1, Background = RrBrush(38, 38, 38), Margin = new Thickness(0, 5) });
        row.Children.Add(BuildStepButton("+", () =>
        {
            _createGameMax = Math.Min(8, _createGameMax + 1);
            BuildMaxPlayersRow();
        }));
        CreateGameMaxRow.Child = row;
    }

    // − / + step the round length by one minute, from 1 to 60 minutes.
    private void BuildRoundTimeRow()
    {
        _createGameMinutes = Math.Clamp(_createGameMinutes, 1, 60);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(BuildStepButton("−", () =>
        {
            _createGameMinutes = Math.Max(1, _createGameMinutes - 1);
            BuildRoundTimeRow();
        }));
        row.Children.Add(new Border { Width = 1, Background = RrBrush(38, 38, 38), Margin = new Thickness(0, 5) });
        row.Children.Add(new TextBlock { Text = $"{_createGameMinutes} min", MinWidth = 52, Foreground = RrBrush(236, 236, 228), FontWeight = FontWeight.Bold, FontSize = 13, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) });
        row.Children.Add(new Border { Width = 1, Background = RrBrush(38, 38, 38), Margin = new Thickness(0, 5) });
        row.Children.Add(BuildStepButton("+", () =>
        {
            _createGameMinutes = Math.Min(60, _createGameMinutes + 1);
            BuildRoundTimeRow();
        }));
        CreateGameTimeRow.Child = row;
    }

    // Square +/- step button with a grey hover box (no border) — matches the max-players stepper.
    private Border BuildStepButton(string glyph, Action onClick)
    {
        var box = new Border { Width = 30, Height = 30, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
        box.Child = new TextBlock { Text = glyph, Foreground = RrBrush(200, 200, 192), FontWeight = FontWeight.Bold, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        box.PointerEntered += (_, _) => box.Background = RrBrush(36, 36, 36);
        box.PointerExited += (_, _) => box.Background = Brushes.Transparent;
        box.PointerReleased += (_, _) => onClick();
        return box;
    }

    // Sound picker for Roulette: a grey toggle chip per instrument.
    private void BuildSoundPicker()
    {
        if (_createGameSounds.Count == 0) foreach (var s in new[] { "808", "Kick", "Hihat", "Snare", "Keys" }) if (!_createGameSounds.Contains(s)) _createGameSounds.Add(s);
        RebuildSoundList();
    }

    private void RebuildSoundList()
    {
        CreateGameSoundList.Children.Clear();
        foreach (var sound in CreateGameSoundOptions)
        {
            var on = _createGameSounds.Contains(sound);
            CreateGameSoundList.Children.Add(BuildSoundToggleChip(sound, on));
        }
    }

    private Border BuildSoundToggleChip(string sound, bool on)
    {
        var chip = new Border { Background = on ? RrBrush(44, 44, 44) : Brushes.Transparent, BorderBrush = on ? RrBrush(70, 70, 70) : RrBrush(40, 40, 40), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(11, 5, 11, 6), Margin = new Thickness(0, 0, 7, 7), Cursor = new Cursor(StandardCursorType.Hand) };
        chip.Child = new TextBlock { Text = sound, Foreground = on ? RrBrush(240, 240, 234) : RrBrush(134, 134, 126), FontWeight = FontWeight.SemiBold, FontSize = 11.5 };
        chip.PointerReleased += (_, _) =>
        {
            if (on) _createGameSounds.Remove(sound); else if (!_createGameSounds.Contains(sound)) _createGameSounds.Add(sound);
            RebuildSoundList();
        };
        return chip;
    }

    // --- Roulette round -------------------------------------------------------

    private static bool RrIsAudioFile(string path) { if (string.IsNullOrWhiteSpace(path)) return false; var e = Path.GetExtension(path); return !string.IsNullOrEmpty(e) && RrAudioExtensions.Contains(e); }

    // Persistent per-lobby dirs under the app root for the kit files and beats.

    private string RrKitDir() { var d = Path.Combine(global::ElteVo.Storage.AppPaths.Root, "GameKit", string.IsNullOrEmpty(_rrLobbyId) ? "local" : _rrLobbyId); Directory.CreateDirectory(d); return d; }


    private string RrBeatDir() { var d = Path.Combine(global::ElteVo.Storage.AppPaths.Root, "GameBeats", string.IsNullOrEmpty(_rrLobbyId) ? "local" : _rrLobbyId); Directory.CreateDirectory(d); return d; }

    private bool IsMe(string username) => string.Equals(username, MeName, StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// Leader rule: with no lobby id the round is local, so this client leads. A spectator never
    /// leads, and the host always does. Otherwise a guest leads only when the host is in _rrGone,
    /// and then only if it is the first player in _rrPlayers order not in _rrGone. This way exactly
    /// one client advances phases after the host drops.
    /// </summary>
    private bool RrIsLeader() { if (string.IsNullOrEmpty(_rrLobbyId)) return true; if (_rrIsSpectator) return false; if (_rrIsHost) return true; if (!_rrGone.Contains(_rrHostUsername)) return false; var first = _rrPlayers.FirstOrDefault(p => !_rrGone.Contains(p)); return first != null && IsMe(first); }

#pragma warning disable CS0612, CS0618
    public void BeginRouletteRound(List<string> players, bool isHost, int beatMinutes = 15, string lobbyId = null, string hostUsername = null, string lobbyName = null, List<string> sounds = null, bool uploadTimer = true, bool anonVoting = true, bool resume = false, List<string> spectators = null, bool isSpectator = false, List<ElteVo.Services.SignalRService.GameLobbyRoundEvent> journal = null, int phaseAgeMs = 0, List<string> absent = null)
    {
        try
        {
            // Called from the network thread, so it re-posts itself with the same arguments onto
            // the UI thread. Every field write below assumes UI-thread access.
            if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => BeginRouletteRound(players, isHost, beatMinutes, lobbyId, hostUsername, lobbyName, sounds, uploadTimer, anonVoting, resume, spectators, isSpectator, journal, phaseAgeMs, absent)); return; }
            _rrPlayers = players ?? new List<string>();
            _rrIsHost = isHost;
            _rrLobbyId = lobbyId;
            _rrUploadTimer = uploadTimer;
            _rrAnonVoting = anonVoting;
            _rrIsSpectator = isSpectator;
            _rrSpectators = spectators?.ToList() ?? new List<string>();
            _rrReplaying = false;
            _rrGone.Clear();
            // Absent players start out counted as gone so leadership can pass at once. This client
            // is never put in _rrGone, even if the server lists it as absent.
            if (absent != null) foreach (var a in absent) if (!string.IsNullOrEmpty(a) && !IsMe(a)) _rrGone.Add(a);
            _rrBeatMinutes = Math.Max(1, beatMinutes);
            _rrResultsSoundPlayed = false;
            _rrPodiumEntered = false;
            _rrRoundId = Guid.NewGuid().ToString("N");
            _rrResultSubmitted = false;
            _rrProgression.Clear();
            _rrPodiumCells.Clear();
            _rrUploadedPlayers.Clear();
            _rrBeatFiles.Clear();
            _rrSubmittedPlayers.Clear();
            _rrBeatVotes.Clear();
            _rrReadyPlayers.Clear();
            _rrVoteOrder = new List<string>();
            _rrVoteIndex = 0;
            _rrKitFiles.Clear(); _rrKitOrder.Clear(); _rrKitRefs.Clear(); _rrBeatRefs.Clear();
            // Host fallback order: the given name, then this client if it is the host, then the
            // first player. The result can be an empty string when the player list is empty.
            _rrHostUsername = !string.IsNullOrWhiteSpace(hostUsername) ? hostUsername : (isHost ? MeName : (_rrPlayers.FirstOrDefault() ?? ""));
            _rrLobbyName = !string.IsNullOrWhiteSpace(lobbyName) ? lobbyName : (string.IsNullOrEmpty(_rrHostUsername) ? "Roulette" : _rrHostUsername) + "'s game";
            RoulettePhaseSub.Text = _rrLobbyName;
            global::ElteVo.UI.Services.RouletteSfx.Preload();

            _rrAllSounds = sounds != null && sounds.Count > 0 ? sounds.ToList() : RouletteSoundRoster.Sounds.ToList();
            if (_rrIsSpectator) _rrMySounds = new List<string>();
            else
            {
                // Each player's sound group is picked by their index in _rrPlayers. Every client
                // must therefore get the same list in the same order, or two players could get the
                // same sounds.
                var groups = RouletteSoundRoster.Distribute(_rrPlayers.Count, _rrAllSounds);
                var me = _rrPlayers.FindIndex(u => IsMe(u));
                // If this client is not in the list, it takes group 0 rather than no sounds. The
                // range check on the next line still guards against an empty groups list.
                if (me < 0) me = 0;
                _rrMySounds = me >= 0 && me < groups.Count ? groups[me] : new List<string>();
            }

            // Show the round view; hide only the lobby grid + actions (the topbar Players/Settings chips stay).
            HideGameLobbyBrowser();
            GamemodesLobby.IsVisible = false;
            RouletteRoundView.IsVisible = true;
            _rrActive = true;
            // Sync sequence counters reset per round, so a stale high seq from the last round
            // cannot mask the new one.
            _rrSyncSeqOut = 0; _rrSyncSeqIn = 0;
            StopSyncHeartbeat();
            if (!string.IsNullOrEmpty(lobbyId)) StartSyncHeartbeat();
            BuildPlayersStrip();
            RouletteHostHint.Text = "";
            RoulettePrimaryActionButton.IsVisible = false;
            RouletteSkipButton.IsVisible = false;

            // A resume does not run StartPhase. It parks in Intro with the timer stopped until the
            // journal has been replayed. With no journal, a placeholder waits for the next sync.
            if (resume)
            {
                _rrPhase = RrPhase.Intro;
                _rrSecondsLeft = 0;
                StopRrTimer();
                if (journal != null && journal.Count > 0) ApplyRoundResume(journal, phaseAgeMs);
                else ShowRejoinSyncingPlaceholder();
            }
            else StartPhase(RrPhase.Intro);
        }
        catch (Exception ex) { FendeNor.Engine.Diagnostics.AppLogger.Trace("[Roulette] Begin failed: " + ex.Message); }
    }
#pragma warning restore CS0612, CS0618

    private void StartPhase(RrPhase phase, int? secondsOverride = null, bool broadcast = true)
    {
        _rrPhase = phase;
        // A secondsOverride, such as one from a phase packet, wins over the defaults. For example,
        // Produce with _rrBeatMinutes = 15 gives 900 seconds. An untimed Upload gets 0 here and
        // has its timer stopped further down.
        _rrSecondsLeft = secondsOverride ?? (phase == RrPhase.Upload && !_rrUploadTimer ? 0 :
            phase switch
            {
                RrPhase.Intro => RrIntroSeconds,
                RrPhase.Upload => 60,
                RrPhase.Produce => Math.Max(1, _rrBeatMinutes) * 60,
                RrPhase.Render => 120,
                RrPhase.Vote => RrVoteSecondsPerBeat,
                _ => 0
            });
        // Pending audio timers, such as the 4-second post-alarm hold, are cancelled. Otherwise a
        // hold from the previous phase could call AdvancePhase a second time.
        CancelRrAudioTimers();
        // Never carry the ticking loop into the next phase; it restarts at 15s. Stop any riser too.
        global::ElteVo.UI.Services.RouletteSfx.StopLoop("ClockTicking.wav");
        global::ElteVo.UI.Services.RouletteSfx.StopOneShot("riser.wav");
        _rrTickStarted = false;
        _rrRiserStarted = false;
        _rrPhaseEnded = false;
        // Bounce state is reset only on entering Render, so an upload from an earlier round cannot
        // count as this round's submission.
        if (phase == RrPhase.Render) { _rrUploaded = false; _rrSubmitted = false; _rrUploadedFile = null; _rrRenderSkipSoundPlayed = false; }
        if (phase == RrPhase.Upload)
        {
            _rrUpIndex = 0; _rrUpDropped = false; _rrUpUploading = false; _rrUpFile = null; _rrUpError = null;
            _rrUpAllDone = _rrMySounds.Count == 0;
            _rrUploadGraceStarted = false;
            _rrUploadWaitingText = null;
            // Zero sounds assigned (dense lobbies): nothing to upload. Count it as done so a
            // single idle player can never sit on the Upload phase and hang the whole round.
            if (_rrUpAllDone && !_rrIsSpectator && !_rrReplaying)
            {
                var me = MeName;
                if (!string.IsNullOrEmpty(me))
                {
                    _rrUploadedPlayers.Add(me);
                    if (!string.IsNullOrEmpty(_rrLobbyId)) SendRoundMessage("uploaded", new { username = me });
                }
            }
        }
        if (phase == RrPhase.Vote)
        {
            // Reconcile against the newest server snapshot, then freeze the order — mid-phase churn must
            // never move beats between players' screens.
            _rrVoteOrder = BuildVoteOrder();
            // A live start resets to the first beat. A resume with an override keeps the current
            // index.
            if (secondsOverride == null) _rrVoteIndex = 0; // a REPLAYED snapshot resumes the beat already in progress
        }
        StopBeatPlayback();
        RoulettePhaseSub.Text = phase switch
        {
            RrPhase.Intro => "Get ready",
            RrPhase.Upload => "Upload your sounds",
            RrPhase.Produce => "Make your beat",
            RrPhase.Render => "Bounce & drop your beat",
            RrPhase.Vote => "Vote for the best beat",
            _ => "Results"
        };
        // Ready marks belong to one phase only, so they are cleared before the strip is rebuilt.
        _rrReadyPlayers.Clear(); BuildPlayersStrip();
        UpdateCountdownText();
        UpdateRoundChrome();
        BuildRoulettePhaseUI();
        AnimatePhaseContentIn();
        if (phase == RrPhase.Results)
        {
            // No countdown on the end screen; the round closes itself after a minute unless
            // a new round has started in the meantime.
            StopRrTimer();
            // The round id is captured here, so the 60-second auto-close does nothing if a new
            // round has begun since. A later BeginRouletteRound assigns a new id.
            var closeRound = _rrRoundId;
            RrAfter(60000, () => { if (_rrActive && _rrPhase == RrPhase.Results && _rrRoundId == closeRound) EndRouletteRound(); });
        }
        else if (phase == RrPhase.Upload && !_rrUploadTimer && !_rrUploadGraceStarted) StopRrTimer();
        else EnsureRrTimer();

        if (phase == RrPhase.Intro)
            global::ElteVo.UI.Services.RouletteSfx.PlayOneShot("riser.wav", RrRiserVolume);
        else if (phase != RrPhase.Results && phase != RrPhase.Vote)
            MaybeStartRiser();

        // Only the leader broadcasts, and never while replaying a journal. Otherwise replayed
        // phases would be sent to the lobby again.
        if (broadcast && !_rrReplaying && RrIsLeader() && !string.IsNullOrEmpty(_rrLobbyId))
        {
            SendRoundMessage("phase", new { phase = (int)phase, secs = _rrSecondsLeft, beat = _rrBeatMinutes });
            if (phase == RrPhase.Vote) BroadcastVoteBeat();
        }
    }


    private List<string> BuildVoteOrder()
    {
        // Order follows _rrPlayers, not submission order, so every client with the same player
        // list gets the same order. If nobody submitted, all players are listed, so the vote still
        // runs.
        var order = _rrPlayers.Where(p => _rrSubmittedPlayers.Contains(p)).ToList();
        if (order.Count == 0) order = _rrPlayers.ToList();
        return order;
    }

    /// <summary>
    /// Only the leader calls this. Followers move on when the "votebeat" packet arrives.
    /// </summary>
    private void AdvanceVoteBeat()
    {
        _rrVoteIndex++;
        if (_rrVoteIndex < _rrVoteOrder.Count)
        {
            // A NEW beat gets its own full listen + vote window (the beat can be several minutes long).
            _rrSecondsLeft = RrVoteSecondsPerBeat;
            _rrPhaseEnded = false;
            StopBeatPlayback();
            EnsureRrTimer();
            BuildRoulettePhaseUI();
            AnimatePhaseContentIn();
            UpdateCountdownText();
            BroadcastVoteBeat();
        }
        else
        {
            // Last beat done: straight to the results.
            StartPhase(RrPhase.Results);
        }
    }

    private void BroadcastVoteBeat()
    {
        if (_rrReplaying || !RrIsLeader() || string.IsNullOrEmpty(_rrLobbyId)) return;
        SendRoundMessage("votebeat", new { index = _rrVoteIndex, secs = _rrSecondsLeft, order = _rrVoteOrder });
    }

    private void EnsureRrTimer()
    {
        // The timer is created once and reused. Calling this again is harmless, so there are no
        // duplicate Tick handlers and no double start.
        if (_rrTimer == null)
        {
            _rrTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _rrTimer.Tick += RrTick;
        }
        if (!_rrTimer.IsEnabled) _rrTimer.Start();
    }

    private void StopRrTimer() { try { _rrTimer?.Stop(); } catch { } }

    private void RrTick(object? sender, EventArgs e)
    {
        if (!_rrActive) { StopRrTimer(); return; }
        // The count stops at 0 and never goes negative. OnPhaseTimeUp then runs on every tick
        // until the timer stops, and _rrPhaseEnded makes that run only once.
        if (_rrSecondsLeft > 0) { _rrSecondsLeft--; UpdateCountdownText(); }

        // Last 15s: ticking loop on every phase timer (produce, render, upload — and the upload grace).
        if (_rrPhase != RrPhase.Results && _rrPhase != RrPhase.Vote && _rrPhase != RrPhase.Intro && !_rrTickStarted && _rrSecondsLeft <= RrTickSeconds && _rrSecondsLeft > 0)
        { _rrTickStarted = true; global::ElteVo.UI.Services.RouletteSfx.StartLoop("ClockTicking.wav", 0.60); }

        MaybeStartRiser();

        if (_rrSecondsLeft <= 0) OnPhaseTimeUp();
    }

    // What should happen the instant a phase's clock hits zero.
    private void OnPhaseTimeUp()
    {
        // This guard stops a repeated zero tick, or a late packet, from firing the end cue or
        // advancing twice. StartPhase, AdvanceVoteBeat and StartUploadGrace re-arm it.
        if (_rrPhaseEnded) return;
        _rrPhaseEnded = true;

        // Vote: every player listens to their own beat on this same clock; on zero the leader moves to the next.
        if (_rrPhase == RrPhase.Vote)
        {
            StopRrTimer();
            StopBeatPlayback();
            if (RrIsLeader()) AdvanceVoteBeat();
            return;
        }
        // Get ready: the countdown goes straight into the game (quick 'you're in' cue). The alarm is
        // reserved for real phase ends (upload/produce/render), never the start.
        if (_rrPhase == RrPhase.Intro)
        {
            StopRrTimer();
            global::ElteVo.UI.Services.RouletteSfx.StopOneShot("riser.wav");
            global::ElteVo.UI.Services.RouletteSfx.PlayOneShot("sucessfuluploadsound.wav", 0.9);
            if (RrIsLeader()) AdvancePhase();
            return;
        }

        // Any other phase: alarm END marks the cut, then a longer pause before the next phase.
        global::ElteVo.UI.Services.RouletteSfx.StopLoop("ClockTicking.wav");
        global::ElteVo.UI.Services.RouletteSfx.StopOneShot("riser.wav");
        try { global::ElteVo.UI.Services.RouletteSfx.PlayOneShot("alarm.wav", 0.9); } catch { }
        StopRrTimer();
        // Only the leader drives phase changes (followers get them via the 'phase' packet).
        if (!RrIsLeader()) return;
        // The 4-second hold lets the alarm play before the phase changes. If the round ends during
        // the hold, _rrActive blocks the advance.
        var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RrEndHoldSeconds) };
        hold.Tick += (_, _) => { hold.Stop(); _rrAudioTimers.Remove(hold); if (_rrActive) AdvancePhase(); };
        _rrAudioTimers.Add(hold);
        hold.Start();
    }

    private void CancelRrAudioTimers()
    {
        foreach (var t in _rrAudioTimers) { try { t.Stop(); } catch { } }
        _rrAudioTimers.Clear();
    }

    // Start the riser so it FINISHES exactly as the round's clock hits zero — derived from the riser's
    // length. Fires at most once per phase, and only while there's still time on the clock
    // (so a late-starting phase is just aligned, never clipped).
    private void MaybeStartRiser()
    {
        try
        {
            // Once the time left is no more than the riser's length, it starts at the matching offset
            // so it ends exactly as the round's clock hits zero.
            if (_rrRiserStarted || !_rrActive || _rrSecondsLeft <= 0) return;
            if (_rrPhase == RrPhase.Results || _rrPhase == RrPhase.Vote || _rrPhase == RrPhase.Intro) return;
            var sounds = global::ElteVo.UI.Services.RouletteSfx.DurationOf("riser.wav").TotalSeconds;
            // When the riser's length is unknown or too short (0.5 seconds or less), 11 seconds is
            // assumed.
            if (sounds <= 0.5) sounds = 11;
            // Worked example: with a 10.4-second riser it starts once 11 or fewer seconds remain.
            // At 8 seconds left it starts from 2.4 seconds in, so it ends as the clock reaches
            // zero.
            if (_rrSecondsLeft > Math.Ceiling(sounds)) return;
            _rrRiserStarted = true;
            var offset = Math.Max(0, sounds - _rrSecondsLeft);
            global::ElteVo.UI.Services.RouletteSfx.PlayOneShotFrom("riser.wav", TimeSpan.FromSeconds(offset), RrRiserVolume);
        }
        catch { }
    }


    // True once every player has uploaded (or had nothing to upload).
    // Drives the leader's short post-upload grace window.
    private bool AllPlayersUploaded()
    {
        // An empty player list never counts as all uploaded, so a grace window cannot open without
        // players.
        if (_rrPlayers.Count == 0) return false;
        foreach (var p in _rrPlayers)
        {
            // This client counts as done through its local _rrUpAllDone flag. Other players count
            // as done only after an "uploaded" message.
            var done = (IsMe(p) && _rrUpAllDone) || _rrUploadedPlayers.Contains(p);
            if (!done) return false;
        }
        return true;
    }

    // Open the leader's grace window once every player (host + guests) has uploaded.
    // Suppressed during replay (the 'grace' packet drives it).
    private void MaybeStartUploadGrace()
    {
        if (_rrReplaying) return;
        // Only without an upload timer, in the Upload phase, and only once.
        if (_rrUploadTimer || _rrPhase != RrPhase.Upload || _rrUploadGraceStarted) return;
        if (!RrIsLeader()) return;
        if (!AllPlayersUploaded()) return;
        StartUploadGrace(RrUploadGraceSeconds, broadcast: true);
    }

    private void StartUploadGrace(int secs, bool broadcast)
    {
        // This runs at most once per Upload phase. It can be reached both from the leader and from
        // a received "grace" packet.
        if (_rrUploadGraceStarted || _rrPhase != RrPhase.Upload) return;
        _rrUploadGraceStarted = true;
        // At least 1 second, so a grace of 0 cannot end the phase at the very moment it is armed.
        _rrSecondsLeft = Math.Max(1, secs);
        _rrPhaseEnded = false;
        _rrTickStarted = false;
        _rrRiserStarted = false;
        global::ElteVo.UI.Services.RouletteSfx.StopOneShot("riser.wav");
        EnsureRrTimer();        // re-arm — the base upload timer may be disabled (host advances manually)
        MaybeStartRiser();
        if (_rrPhase == RrPhase.Upload) BuildRoulettePhaseUI();
        UpdateCountdownText();
        if (broadcast && !_rrReplaying && RrIsLeader() && !string.IsNullOrEmpty(_rrLobbyId))
            SendRoundMessage("grace", new { secs = _rrSecondsLeft });
    }

    // Leader heartbeat that keeps the other players in step.
    private void StartSyncHeartbeat()
    {
        if (_rrSyncBeat == null)
        {
            _rrSyncBeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RrSyncBeatSeconds) };
            _rrSyncBeat.Tick += (_, _) => RrSendSyncHeartbeat();
        }
        if (!_rrSyncBeat.IsEnabled) _rrSyncBeat.Start();
    }

    private void StopSyncHeartbeat() { try { _rrSyncBeat?.Stop(); } catch { } }

    private void RrSendSyncHeartbeat()
    {
        if (!_rrActive || string.IsNullOrEmpty(_rrLobbyId)) { StopSyncHeartbeat(); return; }
        if (!RrIsLeader()) return;
        // The heartbeat carries the full phase state, so a follower that missed packets can catch
        // up. seq increases per message so the receiver can drop out-of-order heartbeats. The vote
        // order is sent only during Vote.
        SendRoundMessage("sync", new { seq = ++_rrSyncSeqOut, phase = (int)_rrPhase, secs = _rrSecondsLeft, beat = _rrBeatMinutes, grace = _rrUploadGraceStarted, vi = _rrVoteIndex, order = _rrPhase == RrPhase.Vote ? _rrVoteOrder : null });
    }
}
