/*
 * Runs the lobby side of a beat-making minigame round: it reacts to members joining and leaving
 * the lobby channel, lets the leader push a full state snapshot to a returning member, replays a
 * journal of round messages to resume a round, and rebuilds the phase screen. Roster changes
 * update _rrPlayers, _rrGone and _rrSpectators, then re-run the checks that can advance a phase.
 * Resume and sync both fill the shared uploaded and submitted collections and the kit and beat
 * file references, downloading files this client lacks. RrDriveIfStalled is where the leader fires
 * an already expired phase end, and it does nothing while a journal replay is in progress. The
 * phase UI methods clear RoulettePhaseHost and rebuild it from the phase, the spectator flag and
 * the vote position, and waveform cards draw a fixed bar pattern per author.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElteVo.UI.Controls;
using ElteVo.UI.Services;
using ElteVo.Services.SignalRService;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Views.Tabs;

// Beat Roulette - ElteVo's party-lobby minigame.
// Everything rides the lobby channel as round messages. The leader drives stalled phases on.
public partial class GamesView
{
    #region Lobby event plumbing (lobby channel + authenticated CDN)

    /// <summary>
    /// Strikes a departed member from the roster and re-checks the phase, because their absence may
    /// leave everyone still present finished. Empty names and our own name are ignored, and the
    /// name is recorded in _rrGone either way.
    /// </summary>
    private void RrHandleMemberLeft(string username)
    {
        if (string.IsNullOrEmpty(username) || IsMe(username)) return;
        _rrGone.Add(username);
        // RemoveAll returns how many entries matched by case-insensitive name. Zero means the name
        // was not a player, so the strip and phase screen are left alone and only the stall check
        // runs.
        if (_rrPlayers.RemoveAll(p => string.Equals(p, username, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            RrDriveIfStalled();         // spectator leaving: nothing to strike off, keep playing
            return;
        }
        BuildPlayersStrip();
        // The Upload and Render screens show counts taken from the roster, so they are rebuilt
        // once it shrinks.
        if (_rrPhase == RrPhase.Upload || _rrPhase == RrPhase.Render)
            BuildRoulettePhaseUI();     // refresh uploads-complete / submitted-final counts
        // The grace and all-submitted checks run before the stall drive, so a phase that can now
        // end early is advanced by them rather than by the timer path.
        MaybeStartUploadGrace();
        MaybeAdvanceOnAllSubmitted();
        RrDriveIfStalled();             // they may have been the laggard the phase was waiting on (v1.15.1)
    }

    // A player (re)joined the channel: put them back on the roster.
    private void RrHandleMemberJoined(string username)
    {
        // Empty names and our own name are ignored. Dropping the name from _rrGone stops it from
        // being treated as departed.
        if (string.IsNullOrEmpty(username) || IsMe(username)) return;
        _rrGone.Remove(username);
        // The inbound sync counter is a single field rather than one per member, so any rejoin
        // resets it.
        _rrSyncSeqIn = 0L;                          // they restarted: expect from-0
        // The case-insensitive check keeps a returning player from being listed twice when their
        // name comes back with different casing.
        if (!_rrPlayers.Any(p => string.Equals(p, username, StringComparison.OrdinalIgnoreCase)))
            _rrPlayers.Add(username);
        BuildPlayersStrip();
        if (_rrPhase == RrPhase.Upload || _rrPhase == RrPhase.Render)
            BuildRoulettePhaseUI();
    }

    // v1.15.0: send state to a player who just (re)joined the channel — full state only, never
    // the journal. Only the leader sends it.
    private void RrHostResync(string username, bool spectator = false)
    {
        // Only the leader answers, and never for itself or an empty name.
        if (!RrIsLeader() || string.IsNullOrEmpty(username) || IsMe(username)) return;

        // A syncto implies in-roster: add the member if the roster doesn't have them yet.
        if (spectator)
        {
            // Spectators go on _rrSpectators, not on the player roster, so they are not counted in
            // the strip or in the spectator progress counts.
            if (!_rrSpectators.Any(s => string.Equals(s, username, StringComparison.OrdinalIgnoreCase)))
                _rrSpectators.Add(username);
        }
        else if (!_rrPlayers.Any(p => string.Equals(p, username, StringComparison.OrdinalIgnoreCase)))
        {
            _rrPlayers.Add(username);
            BuildPlayersStrip();
        }

        // The snapshot carries the phase as an int, seconds left, beat length, the uploaded and
        // submitted names, and the kit and beat refs flattened into objects keyed by slot or who.
        // These are the field names RrApplySyncState reads back. The addressee goes in the payload
        // as target.
        SendRoundMessage("syncto", new
        {
            target = username,
            phase = (int)_rrPhase,
            secs = _rrSecondsLeft,
            beat = _rrBeatMinutes,
            uploaded = _rrUploadedPlayers.ToArray(),
            submitted = _rrSubmittedPlayers.ToArray(),
            kit = _rrKitRefs.Select(kv => new { slot = kv.Key, owner = kv.Value.owner, fileId = kv.Value.fileId, name = kv.Value.name }).ToArray(),
            beats = _rrBeatRefs.Select(kv => new { who = kv.Key, owner = kv.Value.owner, fileId = kv.Value.fileId, name = kv.Value.name }).ToArray()
        });
        // In Vote the current beat is broadcast again so the newcomer gets it too.
        if (_rrPhase == RrPhase.Vote) BroadcastVoteBeat();  // re-key spectators; voters dedupe
    }

    /// <summary>
    /// Clamps negatives to zero and prints minutes, then two-digit seconds: 125 gives "2:05", 600
    /// gives "10:00", -3 gives "0:00".
    /// </summary>
    private static string RrFmt(int s)
    {
        if (s < 0) s = 0;
        return $"{s / 60}:{s % 60:00}";
    }

    // Applies a full-state sync: who uploaded/submitted, plus the kit and beat file refs,
    // fetching any sound or beat we don't hold yet (our own too).
    private void RrApplySyncState(JsonElement root)
    {
        // A malformed payload is logged rather than thrown. Entries applied before the failing one
        // stay applied.
        try
        {
            // Yields "" for a missing property or a JSON null. A non-string value makes GetString
            // throw, which the outer catch handles.
            static string Str(JsonElement el, string prop) =>
                el.TryGetProperty(prop, out var v) ? v.GetString() ?? "" : "";

            // Names are only added here, never removed, so a sync merges into what this client
            // already holds.
            if (root.TryGetProperty("uploaded", out var uploaded) && uploaded.ValueKind == JsonValueKind.Array)
            {
                foreach (var u in uploaded.EnumerateArray())
                {
                    var name = u.GetString();
                    if (!string.IsNullOrEmpty(name)) _rrUploadedPlayers.Add(name);
                }
            }
            if (root.TryGetProperty("submitted", out var submitted) && submitted.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in submitted.EnumerateArray())
                {
                    var name = s.GetString();
                    if (!string.IsNullOrEmpty(name)) _rrSubmittedPlayers.Add(name);
                }
            }

            // If the snapshot lists us, our local flags are restored so the screen does not offer
            // an upload or submit again. A submitted entry also marks us uploaded.
            var me = MeName;
            if (!string.IsNullOrEmpty(me))
            {
                if (_rrUploadedPlayers.Contains(me)) { _rrUpAllDone = true; _rrUpUploading = false; }
                if (_rrSubmittedPlayers.Contains(me)) { _rrUploaded = true; _rrSubmitted = true; }
            }

            if (root.TryGetProperty("kit", out var kit) && kit.ValueKind == JsonValueKind.Array)
            {
                foreach (var k in kit.EnumerateArray())
                {
                    string slot = Str(k, "slot");
                    string owner = Str(k, "owner");
                    string fileId = Str(k, "fileId");
                    string name = Str(k, "name");
                    // Entries without a slot or file id are skipped. A repeated slot overwrites
                    // the earlier ref.
                    if (string.IsNullOrEmpty(slot) || string.IsNullOrEmpty(fileId)) continue;
                    _rrKitRefs[slot] = (owner, fileId, name);
                    // Downloads only sounds we don't hold yet, our own included.
                    if (!_rrKitFiles.ContainsKey(slot))
                        DownloadKitSound(slot, owner, fileId, name);
                }
            }

            if (root.TryGetProperty("beats", out var beats) && beats.ValueKind == JsonValueKind.Array)
            {
                foreach (var b in beats.EnumerateArray())
                {
                    string who = Str(b, "who");
                    string owner = Str(b, "owner");
                    string fileId = Str(b, "fileId");
                    string name = Str(b, "name");
                    if (string.IsNullOrEmpty(who) || string.IsNullOrEmpty(fileId)) continue;
                    _rrBeatRefs[who] = (owner, fileId, name);
                    // A beat counts as held only if a path is recorded and that file still exists
                    // on disk. A stale path triggers a fresh download, unlike kit sounds, which
                    // are checked by slot key alone.
                    bool haveIt = _rrBeatFiles.TryGetValue(who, out var path) && !string.IsNullOrEmpty(path) && File.Exists(path);
                    if (!haveIt)
                        DownloadBeat(who, owner, fileId, name);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Roulette] RrApplySyncState failed: " + ex.Message);
        }
    }

    // Placeholder shown while a rejoining player catches up to the current phase.
    private void ShowRejoinSyncingPlaceholder()
    {
        // Replaces the phase content with a reconnect notice. The round chrome is refreshed so the
        // header matches.
        RoulettePhaseSub.Text = "Reconnecting…";
        RoulettePhaseHost.Children.Clear();
        RoulettePhaseHost.Children.Add(RrHeader("Catching you back up"));
        RoulettePhaseHost.Children.Add(RrMuted("You're back in the round - syncing to the current phase…"));
        UpdateRoundChrome();
    }

    /// <summary>
    /// Replays journaled events through the same OnRoundMessage handler that live messages use.
    /// While it runs, _rrReplaying makes RrDriveIfStalled a no-op and sound effects stay muted. The
    /// finally block restores both even if a handler throws.
    /// </summary>
    private void ApplyRoundResume(List<GameLobbyRoundEvent> journal, int phaseAgeMs)
    {
        _rrReplaying = true;
        RouletteSfx.Suppressed = true;          // no sound storm mid-catch-up
        try
        {
            // Null events and events without a Kind are skipped. A missing sender or payload is
            // passed on as "".
            foreach (var e in journal)
                if (e != null && !string.IsNullOrEmpty(e.Kind)) OnRoundMessage(e.Kind, e.FromUsername ?? "", e.Payload ?? "");
        }
        finally { _rrReplaying = false; RouletteSfx.Suppressed = false; }

        // The upload window counts as open only in Upload while neither the upload timer nor the
        // grace period runs. That window is not time-boxed, so elapsed age must not be
        // subtracted from it.
        bool uploadWindowOpen = _rrPhase == RrPhase.Upload && !_rrUploadTimer && !_rrUploadGraceStarted;
        // Negative ages count as zero and milliseconds are rounded to whole seconds, so 2600 ms
        // gives 3 and 1400 ms gives 1.
        int ageSec = (int)Math.Round(Math.Max(0, phaseAgeMs) / 1000.0);
        // The countdown is reduced by the time the phase has already run, floored at zero. With 45
        // s left and an age of 12 s this gives 33; with an age of 60 s it gives 0.
        if (ageSec > 0 && !uploadWindowOpen && _rrPhase != RrPhase.Results && _rrSecondsLeft > 0)
            _rrSecondsLeft = Math.Max(0, _rrSecondsLeft - ageSec);

        // Derive myself from journaled roster events.
        var me = MeName;
        // Spectators hold no upload or submit state of their own, so they skip this.
        if (!string.IsNullOrEmpty(me) && !_rrIsSpectator)
        {
            // Unlike the sync path, this also clears the dropped-upload flag.
            if (_rrUploadedPlayers.Contains(me)) { _rrUpAllDone = true; _rrUpUploading = false; _rrUpDropped = false; }
            if (_rrSubmittedPlayers.Contains(me)) { _rrUploaded = true; _rrSubmitted = true; }
            // Our own upload is already done but the room doesn't count it yet — count it,
            // and tell the room.
            if (_rrPhase == RrPhase.Upload && _rrUpAllDone && !_rrUploadedPlayers.Contains(me))
            {
                // The local count is updated even without a lobby id. The message is only sent
                // when there is one.
                _rrUploadedPlayers.Add(me);
                if (!string.IsNullOrEmpty(_rrLobbyId)) SendRoundMessage("uploaded", new { username = me });
            }
        }

        // The screen is rebuilt only after replay and clock adjustment, so it reflects the final
        // state rather than each replayed step.
        BuildPlayersStrip();
        UpdateRoundChrome();
        BuildRoulettePhaseUI();
        AnimatePhaseContentIn();      // v1.14.1: same entrance as live phase changes
        UpdateCountdownText();
        // The timer restarts only for a timed phase with time left, and the ended flag is cleared
        // first. A phase already at zero is handed to RrDriveIfStalled below instead.
        if (!(_rrPhase == RrPhase.Results || uploadWindowOpen) && _rrSecondsLeft > 0)
        {
            _rrPhaseEnded = false;
            EnsureRrTimer();
        }
        AppLogger.Trace($"[Roulette] resume: replayed {journal.Count} events → {_rrPhase} @ {RrFmt(_rrSecondsLeft)} " +
                        $"(age {ageSec}s, spectator={_rrIsSpectator}, leader={RrIsLeader()})");
        RrDriveIfStalled();     // we may be the leader with the phase already stalled
    }

    // v1.15.1: re-check stall conditions after round state lands (mount resume, or a member left).
    // The leader fires the phase end if the timer has already run out.
    private void RrDriveIfStalled()
    {
        // It does nothing when the round is inactive, during journal replay, or on any client but
        // the leader.
        if (!_rrActive || _rrReplaying || !RrIsLeader()) return;
        MaybeStartUploadGrace();
        MaybeAdvanceOnAllReady();
        MaybeAdvanceOnAllSubmitted();
        // The early-advance checks above can end the round, so activity is checked again before
        // the timer logic runs.
        if (!_rrActive) return;

        bool uploadWindowOpen = _rrPhase == RrPhase.Upload && !_rrUploadTimer && !_rrUploadGraceStarted;
        if (_rrPhase == RrPhase.Results || uploadWindowOpen) return;   // ended (all in) / window runs first
        // With 5 s left nothing happens here. Only at 0 does the leader end the phase itself.
        if (_rrSecondsLeft > 0) return;                                // still running - tick resumes it
        _rrPhaseEnded = true;                                          // the intended end, fired for real
        StopRrTimer();
        // Vote is advanced one beat at a time; every other phase goes to the next phase.
        if (_rrPhase == RrPhase.Vote) AdvanceVoteBeat();
        else AdvancePhase();
    }
    #endregion

    #region Phase UI
    /// <summary>
    /// Every rebuild starts from an empty host, so calling it repeatedly does not stack content.
    /// </summary>
    private void BuildRoulettePhaseUI()
    {
        RoulettePhaseHost.Children.Clear();
        // Spectators get a status screen for the phases they cannot act in. Vote still shows the
        // real screen.
        if (_rrIsSpectator && (_rrPhase == RrPhase.Intro || _rrPhase == RrPhase.Upload || _rrPhase == RrPhase.Produce || _rrPhase == RrPhase.Render))
        { BuildSpectatorWait(); return; }
        switch (_rrPhase)
        {
            case RrPhase.Intro: BuildIntroCountdown(); break;
            case RrPhase.Upload: BuildUploadFlow(); break;
            // Produce is the only phase built inline: a header followed by the kit drag list.
            case RrPhase.Produce:
                RoulettePhaseHost.Children.Add(RrHeader("The kit dropped"));
                BuildKitDragList();
                break;
            case RrPhase.Render: BuildRenderUpload(); break;
            case RrPhase.Vote: BuildVotePhase(); break;
            case RrPhase.Results: BuildResults(); break;
        }
    }

    // Spectators never act in UPLOAD/PRODUCE - show how the round is going for the players instead.
    private void BuildSpectatorWait()
    {
        // The counts below include only current roster members found in the uploaded or submitted
        // names, so departed players do not inflate the top number. With 3 players of whom 2
        // uploaded, the text reads "2/3 kits are in".
        int players = _rrPlayers.Count;
        string head, sub;
        switch (_rrPhase)
        {
            case RrPhase.Upload:
                int got = _rrPlayers.Count(p => _rrUploadedPlayers.Contains(p));
                head = "Players are picking their sounds";
                sub = $"{got}/{players} kits are in - the beat-making starts when everyone's uploaded.";
                break;
            case RrPhase.Produce:
                head = "Beats are cooking";
                sub = "The players are producing. You'll hear every beat in the vote - and your vote counts.";
                break;
            // The default branch covers every other phase routed here.
            default:
                int submitted = _rrPlayers.Count(p => _rrSubmittedPlayers.Contains(p));
                head = "Beats are bouncing in";
                sub = $"{submitted}/{players} beats submitted - voting starts once they're all in.";
                break;
        }
        var wrap = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 40, 0, 0) };
        // Icon: the classic Solar 24px hide/show EYE (outline + iris).
        var eye = new Canvas { Width = 24, Height = 24 };
        // The outline and iris are one stroked path with no fill.
        eye.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Stroke = RrBrush(0x9A, 0x9A, 0x92), StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            // outer almond (flat 12,4.8 peak -> tighter top corners, v1.11.6) + iris circle in one path
            Data = Geometry.Parse("M2,12 C4.5,7 8,4.8 12,4.8 C16,4.8 19.5,7 22,12 C19.5,17 16,19.2 12,19.2 C8,19.2 4.5,17 2,12 Z M12,12 m-3.2,0 a3.2,3.2 0 1,0 6.4,0 a3.2,3.2 0 1,0 -6.4,0")
        });
        // The Viewbox scales the 24-unit canvas up to 46 px.
        wrap.Children.Add(new Viewbox { Width = 46, Height = 46, Child = eye,
                                        HorizontalAlignment = HorizontalAlignment.Center });
        wrap.Children.Add(new TextBlock { Text = "SPECTATING", Foreground = RrBrush(0x7E, 0x7E, 0x76),
                                          FontWeight = FontWeight.Bold, FontSize = 10.5,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          Margin = new Thickness(0, 12, 0, 4) });
        wrap.Children.Add(new TextBlock { Text = head, Foreground = RrBrush(0xEC, 0xEC, 0xE4),
                                          FontWeight = FontWeight.Bold, FontSize = 17,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          TextAlignment = TextAlignment.Center });
        wrap.Children.Add(new TextBlock { Text = sub, Foreground = RrBrush(0x85, 0x85, 0x7B),
                                          FontSize = 12, TextWrapping = TextWrapping.Wrap,
                                          TextAlignment = TextAlignment.Center, MaxWidth = 330,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          Margin = new Thickness(0, 8, 0, 0) });
        RoulettePhaseHost.Children.Add(wrap);
    }

    /// <summary>
    /// Only static text is built here. The remaining time is not drawn by this method.
    /// </summary>
    private void BuildIntroCountdown()
    {
        var wrap = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 46, 0, 0) };
        wrap.Children.Add(new TextBlock { Text = "Round starting", Foreground = RrBrush(0xF0, 0xF0, 0xEA),
                                          FontWeight = FontWeight.Bold, FontSize = 19,
                                          HorizontalAlignment = HorizontalAlignment.Center });
        wrap.Children.Add(new TextBlock { Text = "Sounds are about to drop - get your DAW ready.",
                                          Foreground = RrBrush(0x85, 0x85, 0x7B), FontSize = 12.5,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          Margin = new Thickness(0, 9, 0, 0) });
        RoulettePhaseHost.Children.Add(wrap);
    }

    // One beat at a time: title, waveform card, then the vote buttons (or why you can't vote).
    private void BuildVotePhase()
    {
        // _rrVoteOrder holds beat authors in play order. An empty list shows a notice and no card.
        int count = _rrVoteOrder.Count;
        if (count == 0)
        {
            RoulettePhaseHost.Children.Add(RrMuted("No beats were submitted to vote on."));
            return;
        }
        // The index is clamped, so an index past the end shows the last beat and a negative one
        // shows the first.
        int idx = Math.Clamp(_rrVoteIndex, 0, count - 1);
        string author = _rrVoteOrder[idx];
        bool mine = IsMe(author);
        // Same held-file test as the sync path: a recorded path that still exists on disk.
        bool hasFile = _rrBeatFiles.TryGetValue(author, out var beatPath) && !string.IsNullOrEmpty(beatPath) && File.Exists(beatPath);

        var wrap = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 8, 0, 0) };
        wrap.Children.Add(new TextBlock { Text = $"BEAT {idx + 1} OF {count}", Foreground = RrBrush(0x7E, 0x7E, 0x76),
                                          FontWeight = FontWeight.Bold, FontSize = 10.5,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          Margin = new Thickness(0, 0, 0, 6) });
        // Anonymous voting shows "Beat N". Otherwise the viewer's own entry reads "Your beat", and
        // any other shows the first item Avatars.Resolve returns for the author.
        string title = _rrAnonVoting ? $"Beat {idx + 1}" : mine ? "Your beat" : Avatars.Resolve(author, null).Item1;
        wrap.Children.Add(new TextBlock { Text = title, Foreground = RrBrush(0xF0, 0xF0, 0xEA),
                                          FontWeight = FontWeight.Bold, FontSize = 17,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          Margin = new Thickness(0, 0, 0, 14),
                                          TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 340 });
        // With no file the card gets a null path, and the file flag is passed separately.
        wrap.Children.Add(BuildBeatWaveformCard(author, hasFile ? beatPath : null, hasFile));
        if (!hasFile)
        {
            wrap.Children.Add(new TextBlock { Text = mine ? "Your beat is uploading…" : "Receiving this beat…",
                                              Foreground = RrBrush(0x85, 0x85, 0x7B), FontSize = 11.5,
                                              HorizontalAlignment = HorizontalAlignment.Center,
                                              Margin = new Thickness(0, 12, 0, 0) });
        }
        // Authors get no buttons on their own beat. A nonzero MyBeatVote means a vote was already
        // cast, with a positive value shown as an upvote; zero shows the buttons.
        if (mine)
        {
            wrap.Children.Add(new TextBlock { Text = "You can't vote on your own beat.",
                                              Foreground = RrBrush(0x85, 0x85, 0x7B), FontSize = 11.5,
                                              HorizontalAlignment = HorizontalAlignment.Center,
                                              Margin = new Thickness(0, 20, 0, 0) });
        }
        else if (MyBeatVote(author) != 0)
            wrap.Children.Add(BuildVotedConfirmation(MyBeatVote(author) > 0));
        else
            wrap.Children.Add(BuildVoteButtons(author));
        RoulettePhaseHost.Children.Add(wrap);
    }

    #endregion
    /// <summary>
    /// Builds a string hash starting at 17, multiplying by 31 and adding each char, with wraparound
    /// allowed by unchecked. It is case-sensitive, so "Ann" and "ann" seed different patterns. Each
    /// author always gets the same bars.
    /// </summary>
    private static int RrWaveSeed(string s) { unchecked { int h = 17; foreach (char c in s) h = h * 31 + c; return h; } }

    private static double RrWaveHeight(int seed, int i, int n)
    {
        // Mixes the seed and the 1-based bar index by multiplying and XOR-ing, clears the sign
        // bit, then takes the value mod 1000 to get a fraction from 0 to 0.999.
        double h = (((seed * 73856093) ^ ((i + 1) * 19349663)) & 0x7fffffff) % 1000 / 1000.0;
        // The sine envelope peaks at the middle bar and is small at both ends. Max(1, n) keeps a
        // zero bar count from dividing by zero.
        double bell = Math.Sin(Math.PI * (i + 0.5) / Math.Max(1, n));
        // A random part from 0.28 to 1.0 is multiplied by an envelope from 0.55 to 1.0, then
        // clamped to 0.14–1.0. For example h = 0 with bell near 0 gives about 0.154.
        return Math.Max(0.14, Math.Min(1.0, (0.28 + 0.72 * h) * (0.55 + 0.45 * bell)));
    }

    /// <summary>
    /// Builds a card with the play control in an auto-width column and the waveform filling the
    /// rest.
    /// </summary>
    private Control BuildBeatWaveformCard(string author, string? beatPath, bool hasFile)
    {
        // The card counts as playing only when this author's beat is the one currently playing.
        bool playing = _rrBeatPlaying && string.Equals(_rrPlayingAuthor, author, StringComparison.OrdinalIgnoreCase);
        var card = new Border
        {
            MaxWidth = 360, MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = RrBrush(0x16, 0x16, 0x16), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 14, 10), ClipToBounds = true
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var play = BuildBeatPlayControl(playing, hasFile, beatPath, author, 46);
        play.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(play, 0);
        grid.Children.Add(play);
        var wave = BuildWaveStrip(author, 46);
        // The waveform is clickable only when a beat file is available. A click hands the path,
        // author, pointer event and strip to OnWaveClicked.
        if (hasFile && !string.IsNullOrEmpty(beatPath))
        {
            wave.Cursor = new Cursor(StandardCursorType.Hand);
            wave.PointerReleased += (_, e) => OnWaveClicked(beatPath!, author, e, wave);
        }
        Grid.SetColumn(wave, 1);
        grid.Children.Add(wave);
        card.Child = grid;
        // The wave fill is updated once the card is assembled, before it is returned to the
        // caller.
        UpdateWaveFill();
        return card;
    }
}
