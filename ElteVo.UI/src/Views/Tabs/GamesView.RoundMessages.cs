using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElteVo.UI.Controls;
using ElteVo.UI.Services;
using ElteVo.Services.SignalRService;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Views.Tabs
{
    public partial class GamesView : UserControl, ITabOverlayPrewarm
    {
        // ---- Auto-rejoin after a browser reconnect --------------------------
        // Runs once when the transport reconnects in the middle of a round. As
        // a PARTICIPANT it rejoins the lobby and resumes from the returned
        // start state. As a SPECTATOR it re-joins the spectator group. A round
        // that ended meanwhile is torn down quietly.
        private async System.Threading.Tasks.Task RrAutoRejoinAfterReconnectAsync()
        {
            // The lobby id is captured before the first await so the rejoin targets the lobby that
            // was active when the reconnect began.
            string lobbyId = _rrLobbyId;
            if (!_rrActive || string.IsNullOrEmpty(lobbyId)) return;
            try
            {
                if (_rrIsSpectator)
                {
                    var sres = await ElteVo.Services.SignalRService.SignalRService.Instance
                        .SpectateGameLobbyAsync(lobbyId);
                    if (sres?.Success == true && sres.Start != null)
                    {
                        // Resume runs on the UI thread because the await may continue on a
                        // transport thread.
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            EnterRoundFromResume(sres.Start));
                        return;
                    }
                    // Success without a start state means the spectator group was rejoined with
                    // nothing to resume, so the current view is kept.
                    if (sres?.Success == true) return;
                    if (sres?.Reason == "no_lobby" || sres?.Reason == "no_spectators"
                        || sres?.Reason == "spectators_full")
                    {
                        // The round ended while we were reconnecting; specs
                        // can't lead, so just end quietly and go back to the
                        // games list.
                        try { ElteVo.Utils.NotificationManager.Info("Roulette", "The round ended while you were reconnecting."); } catch { }
                        EndRouletteRound();
                    }
                }
                else
                {
                    var res = await ElteVo.Services.SignalRService.SignalRService.Instance
                        .RejoinGameLobbyAsync(lobbyId);
                    if (res?.Success == true)
                    {
                        if (res.Start != null)
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                EnterRoundFromResume(res.Start));
                        return;
                    }
                    // not_rejoinable means the server dropped us while our round went on; the host
                    // keeps running it, and only a non-host announces itself again.
                    if (res?.Reason == "not_rejoinable")
                    {
                        if (!_rrIsHost)
                        {
                            // Server grace dropped us but our round ran on:
                            // re-announce so the roster comes back.
                            SendRoundMessage("resync", new { spec = false });
                        }
                    }
                    else if (res?.Reason == "no_lobby" || res?.Reason == "not_running")
                    {
                        // The lobby expired while we were reconnecting.
                        try { ElteVo.Utils.NotificationManager.Info("Roulette", "The round ended while you were reconnecting."); } catch { }
                        EndRouletteRound();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced; the round stays as it is and heartbeats can still heal
                // it later.
                FendeNor.Engine.Diagnostics.AppLogger.Trace($"[Roulette] auto-rejoin failed: {ex.Message}");
            }
        }

        // ---- Round transport ------------------------------------------------
        private void SendRoundMessage(string kind, object payload)
        {
            string lobbyId = _rrLobbyId;
            if (string.IsNullOrEmpty(lobbyId)) return;
            try
            {
                // Sending is fire and forget; the send task isn't awaited, so its failures don't
                // reach this catch.
                string payloadJson = System.Text.Json.JsonSerializer.Serialize(payload);
                ElteVo.Services.SignalRService.SignalRService.Instance
                    .SendGameLobbyMessageAsync(lobbyId, kind, payloadJson);
            }
            catch { /* best-effort */ }
        }

        private void OnRoundMessage(string kind, string fromUsername, string payloadJson)
        {
            if (!_rrActive) return;
            try
            {
                // An empty payload is parsed as an empty object, so every field lookup falls back
                // to its default instead of throwing.
                using var doc = JsonDocument.Parse(string.IsNullOrEmpty(payloadJson) ? "{}" : payloadJson);
                var root = doc.RootElement;
                switch (kind)
                {
                    case "phase":
                    {
                        // Ignore our own echoed phase unless replaying.
                        if (!_rrReplaying && IsMe(fromUsername)) return;
                        // Missing phase or secs fall back to 0, and an out-of-range phase is
                        // forced to 0 below, which restarts at the first phase.
                        int ph = root.TryGetProperty("phase", out var p) ? p.GetInt32() : 0;
                        int secs = root.TryGetProperty("secs", out var s) ? s.GetInt32() : 0;
                        // Beat length is clamped to at least 1 minute so a zero or negative value
                        // never yields an empty produce window.
                        if (root.TryGetProperty("beat", out var bm)) _rrBeatMinutes = Math.Max(1, bm.GetInt32());
                        if (ph < 0 || ph > 5) ph = 0;
                        StartPhase((RrPhase)ph, secs, false);
                        break;
                    }
                    case "sound":
                    {
                        string slot = root.TryGetProperty("slot", out var sl) ? sl.GetString() ?? "" : "";
                        string owner = root.TryGetProperty("owner", out var o) ? o.GetString() ?? "" : "";
                        string fileId = root.TryGetProperty("fileId", out var f) ? f.GetString() ?? "" : "";
                        string name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        // The slot reference is stored even for our own sound, so every client
                        // keeps the full kit map.
                        if (!string.IsNullOrEmpty(fileId) && !string.IsNullOrEmpty(slot))
                            _rrKitRefs[slot] = (owner, fileId, name);
                        string meId = ElteVo.Services.SignalRService.SignalRService.Instance.CurrentUserId ?? "";
                        // Our own upload is not downloaded while its local file is in the kit; on a
                        // resume (the kit starts empty) it is fetched back like any other sound.
                        if (string.IsNullOrEmpty(fileId) || (string.Equals(owner, meId, StringComparison.Ordinal) && _rrKitFiles.ContainsKey(slot))) break;
                        DownloadKitSound(slot, owner, fileId, name);
                        break;
                    }
                    case "uploaded":
                    {
                        string who = RrSenderIdentity(root, "who", fromUsername);
                        if (string.IsNullOrEmpty(who)) break;
                        _rrUploadedPlayers.Add(who);
                        BuildPlayersStrip();
                        if (_rrPhase == RrPhase.Upload) BuildRoulettePhaseUI();
                        MaybeStartUploadGrace();
                        break;
                    }
                    case "grace":
                    {
                        // Everyone widens the upload window to the same grace
                        // seconds. The sender already starts it inline.
                        if (!_rrReplaying && IsMe(fromUsername)) return;
                        // If no secs are sent the grace window defaults to 15 seconds.
                        int secs = root.TryGetProperty("secs", out var gs) ? gs.GetInt32() : RrUploadGraceSeconds;
                        StartUploadGrace(secs, false);
                        break;
                    }
                    case "memberleft":
                    {
                        RrHandleMemberLeft(fromUsername);
                        break;
                    }
                    case "memberjoined":
                    {
                        RrHandleMemberJoined(fromUsername);
                        break;
                    }
                    case "spectatorjoined":
                        // A spectator is watching the round: track it once.
                        if (!string.IsNullOrEmpty(fromUsername) && !IsMe(fromUsername)
                            && !_rrSpectators.Any(s => string.Equals(s, fromUsername, StringComparison.OrdinalIgnoreCase)))
                        {
                            _rrSpectators.Add(fromUsername);
                            // Faint "someone joined" tick.
                            ElteVo.UI.Services.RouletteSfx.PlayOneShot("userjoin.mp3", 0.5);
                        }
                        break;
                    case "spectatorleft":
                        _rrSpectators.RemoveAll(s => string.Equals(s, fromUsername, StringComparison.OrdinalIgnoreCase));
                        break;
                    case "resync":
                    {
                        // A late joiner asked for the roster. The leader answers
                        // with a targeted catch-up; spec flags whether the asker
                        // is watching.
                        bool askerSpec = root.TryGetProperty("spec", out var askSpec) && askSpec.ValueKind == JsonValueKind.True;
                        // Only the leader answers, so one resync request produces a single
                        // catch-up rather than one from every client.
                        if (!RrIsLeader()) return;
                        RrHostResync(fromUsername, askerSpec);
                        break;
                    }
                    case "syncto":
                    {
                        // Targeted catch-up pack: only the named recipient
                        // applies it. The roster half is applied first, then
                        // the phase.
                        if (IsMe(fromUsername)) return;
                        string target = root.TryGetProperty("target", out var tg) ? tg.GetString() ?? "" : "";
                        // Every client receives the broadcast; only the named target applies it,
                        // so other clients keep their own state.
                        if (!IsMe(target)) return;
                        int ph = root.TryGetProperty("phase", out var phaseProp) ? phaseProp.GetInt32() : 0;
                        int secs = root.TryGetProperty("secs", out var sp) ? sp.GetInt32() : 0;
                        if (root.TryGetProperty("beat", out var bm)) _rrBeatMinutes = Math.Max(1, bm.GetInt32());
                        if (ph < 0 || ph > 5) ph = 0;
                        // The roster is applied before StartPhase so the rebuilt phase UI already
                        // sees the recovered players, uploads and submissions.
                        RrApplySyncState(root);
                        StartPhase((RrPhase)ph, secs, false);
                        break;
                    }
                    case "beat":
                    {
                        string who = RrSenderIdentity(root, "who", fromUsername);
                        // A null identity means the payload named someone other than the sender,
                        // so the beat is dropped; an empty sender still passes here but is never
                        // recorded below.
                        if (who == null) break;
                        string owner = root.TryGetProperty("owner", out var o) ? o.GetString() ?? "" : "";
                        string fileId = root.TryGetProperty("fileId", out var f) ? f.GetString() ?? "" : "";
                        string name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(who)) _rrSubmittedPlayers.Add(who);
                        if (!string.IsNullOrEmpty(fileId) && !string.IsNullOrEmpty(who)) _rrBeatRefs[who] = (owner, fileId, name);
                        string meId = ElteVo.Services.SignalRService.SignalRService.Instance.CurrentUserId ?? "";
                        // Our own beat is downloaded back only when its local file is not held (a
                        // resume); a beat without a file or owner still marks the player as submitted.
                        if (!string.IsNullOrEmpty(fileId) && !string.IsNullOrEmpty(owner) && !(string.Equals(owner, meId, StringComparison.Ordinal) && _rrBeatFiles.ContainsKey(who)))
                            DownloadBeat(who, owner, fileId, name);
                        if (_rrPhase == RrPhase.Render) BuildRoulettePhaseUI();
                        MaybeAdvanceOnAllSubmitted();
                        break;
                    }
                    case "votebeat":
                    {
                        // Leader broadcast of the shared execution cursor. Each
                        // client reorders its local format to the leader's order,
                        // then runs its own countdown/playback.
                        if (!_rrReplaying && IsMe(fromUsername)) return;
                        int idx = root.TryGetProperty("index", out var vi) ? vi.GetInt32() : 0;
                        int secs = root.TryGetProperty("secs", out var vs) ? vs.GetInt32() : RrVoteSecondsPerBeat;
                        if (root.TryGetProperty("order", out var ord) && ord.ValueKind == JsonValueKind.Array)
                        {
                            var order = new List<string>();
                            foreach (var el in ord.EnumerateArray())
                            {
                                string s = el.GetString();
                                if (!string.IsNullOrEmpty(s)) order.Add(s);
                            }
                            // An empty or all-blank order array keeps the previous order, so a
                            // malformed message cannot wipe the vote sequence.
                            if (order.Count > 0) _rrVoteOrder = order;
                        }
                        _rrVoteIndex = Math.Max(0, idx);
                        _rrSecondsLeft = Math.Max(1, secs);
                        _rrPhaseEnded = false;
                        // Playback stops even outside Vote so a stale beat doesn't keep playing
                        // once the cursor has moved.
                        StopBeatPlayback();          // fresh beat, fresh ride-out
                        // Cursor and timer are stored outside Vote too, so a client that reaches
                        // Vote later starts on the leader's beat.
                        if (_rrPhase != RrPhase.Vote) break;
                        EnsureRrTimer();
                        BuildRoulettePhaseUI();
                        AnimatePhaseContentIn();
                        UpdateCountdownText();
                        break;
                    }
                    case "beatvote":
                    {
                        string voter = RrSenderIdentity(root, "voter", fromUsername);
                        string author = root.TryGetProperty("author", out var a) ? a.GetString() ?? "" : "";
                        int dir = root.TryGetProperty("dir", out var d) ? d.GetInt32() : 0;
                        if (string.IsNullOrEmpty(voter) || string.IsNullOrEmpty(author)) break;
                        SetBeatVote(voter, author, dir);
                        if (_rrPhase == RrPhase.Vote || _rrPhase == RrPhase.Results) BuildRoulettePhaseUI();
                        break;
                    }
                    case "ready":
                    {
                        string who = RrSenderIdentity(root, "who", fromUsername);
                        // A missing ready flag counts as ready; only an explicit false removes the
                        // player.
                        bool ready = !root.TryGetProperty("ready", out var r) || r.GetBoolean();
                        if (string.IsNullOrEmpty(who)) break;
                        if (ready) _rrReadyPlayers.Add(who); else _rrReadyPlayers.Remove(who);
                        UpdateReadyButton();
                        MaybeAdvanceOnAllReady();
                        break;
                    }
                    case "sync":
                    {
                        // Leader heartbeat: force any participant still stuck on
                        // an earlier phase UI onto the leader's phase and
                        // outstanding timer. This is the safety net for
                        // broadcast timing races / lost packets.
                        if (IsMe(fromUsername)) return;    // don't heal from our own heartbeat
                        // The leader drives the round and never heals from a
                        // heartbeat; only followers apply it.
                        if (RrIsLeader()) return;
                        // The seq guard drops stale or repeated heartbeats.
                        long seqOut = root.TryGetProperty("seq", out var seqEl) ? seqEl.GetInt64() : 0L;
                        // A zero or missing seq bypasses the guard and is applied, but never
                        // lowers the stored high-water mark; any nonzero seq at or below the last
                        // one seen is dropped as stale or repeated.
                        if (seqOut != 0L && seqOut <= _rrSyncSeqIn) return;
                        if (seqOut != 0L) _rrSyncSeqIn = seqOut;
                        // Missing fields fall back to local state, so a sparse heartbeat keeps our
                        // phase, timer and vote cursor and only corrects what it carries.
                        int ph = (int)(root.TryGetProperty("phase", out var p) ? (RrPhase)p.GetInt32() : _rrPhase);
                        int secs = root.TryGetProperty("secs", out var s) ? s.GetInt32() : _rrSecondsLeft;
                        bool grace = root.TryGetProperty("grace", out var gr) && gr.ValueKind == JsonValueKind.True;
                        int vi = root.TryGetProperty("vi", out var vip) ? vip.GetInt32() : _rrVoteIndex;
                        if (root.TryGetProperty("beat", out var bmp)) _rrBeatMinutes = Math.Max(1, bmp.GetInt32());
                        // Out-of-range phases are ignored here rather than coerced to 0, unlike
                        // the phase and syncto handlers, so a bad heartbeat never drags a follower
                        // back to the first phase.
                        if (ph < 0 || ph > 5) break;
                        // 1) Phase mismatch: heal onto the leader's phase.
                        if ((int)_rrPhase != ph)
                        {
                            FendeNor.Engine.Diagnostics.AppLogger.Trace($"[Roulette] heartbeat heal: local phase {_rrPhase} → host {(RrPhase)ph}");
                            // Vote syncs carry the execution order so a late
                            // joiner lands on the same beats as the leader.
                            if (ph == (int)RrPhase.Vote)
                            {
                                if (root.TryGetProperty("order", out var ho) && ho.ValueKind == JsonValueKind.Array)
                                {
                                    var order = new List<string>();
                                    foreach (var el in ho.EnumerateArray())
                                    {
                                        string item = el.GetString();
                                        if (!string.IsNullOrEmpty(item)) order.Add(item);
                                    }
                                    if (order.Count > 0) _rrVoteOrder = order;
                                }
                                _rrVoteIndex = Math.Max(0, vi);
                            }
                            // StartPhase is called before StartUploadGrace so the grace window
                            // opens on top of a freshly built Upload phase instead of being reset
                            // by it.
                            StartPhase((RrPhase)ph, secs, false);
                            if (grace && ph == (int)RrPhase.Upload) StartUploadGrace(secs, false);
                            // Returning after a heal skips the drift check; the leader's secs were
                            // just applied by StartPhase, so comparing them again would be
                            // redundant.
                            return;
                        }
                        // Late-open repair: we're already in the upload UI but
                        // never opened the grace window the leader has open.
                        if (_rrPhase == RrPhase.Upload && grace && !_rrUploadGraceStarted)
                        {
                            StartUploadGrace(secs, false);
                            return;
                        }
                        // Right phase, but the vote cursor moved on.
                        if (_rrPhase == RrPhase.Vote && vi != _rrVoteIndex)
                        {
                            _rrVoteIndex = Math.Max(0, vi);
                            _rrSecondsLeft = Math.Max(1, secs);
                            _rrPhaseEnded = false;
                            StopBeatPlayback();
                            EnsureRrTimer();
                            BuildRoulettePhaseUI();
                            UpdateCountdownText();
                            return;
                        }
                        // 2) Local timer drifted. Reset if the leader's secs
                        // differ from ours by more than 3s. Results has no
                        // timer, and Upload is timerless until grace is open,
                        // so neither is corrected.
                        bool rrAckOnly = _rrPhase == RrPhase.Upload && !_rrUploadTimer && !_rrUploadGraceStarted;
                        // A tolerance of 3 seconds absorbs normal network delay; for example
                        // leader 42 against local 40 is left alone, while 42 against 38 is reset
                        // to 42.
                        if (_rrPhase != RrPhase.Results && !rrAckOnly && Math.Abs(secs - _rrSecondsLeft) > 3)
                        {
                            _rrSecondsLeft = Math.Max(0, secs);
                            // If the local phase already ended at zero but the leader still shows
                            // time, the timer is restarted so this client doesn't sit finished
                            // while others count down.
                            if (_rrSecondsLeft > 0 && _rrPhaseEnded)
                            {
                                // Time is left again after our phase ended:
                                // restart the timer.
                                _rrPhaseEnded = false;
                                _rrTickStarted = false;
                                EnsureRrTimer();
                            }
                            // The riser is cleared and re-evaluated because the corrected time may
                            // now fall on the other side of its start point.
                            _rrRiserStarted = false;
                            ElteVo.UI.Services.RouletteSfx.StopOneShot("riser.wav");
                            MaybeStartRiser();
                            UpdateCountdownText();
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                FendeNor.Engine.Diagnostics.AppLogger.Trace($"[Roulette] OnRoundMessage failed: {ex.Message}");
            }
        }

        // The player a round message speaks for is its sender. A name carried
        // in the payload must match the sender; otherwise the message is
        // dropped (null).
        private static string RrSenderIdentity(JsonElement root, string field, string fromUsername)
        {
            string claimed = root.TryGetProperty(field, out var el) ? el.GetString() ?? fromUsername : fromUsername;
            // The comparison ignores case, and the payload's spelling is returned; a missing or
            // null field falls back to the sender itself.
            return string.Equals(claimed, fromUsername, StringComparison.OrdinalIgnoreCase) ? claimed : null;
        }

        // ---- Beat voting: 👍/👎 toggle, tally, local revoke ------------------
        private void SetBeatVote(string voter, string author, int dir)
        {
            if (!_rrBeatVotes.TryGetValue(voter, out var m))
            {
                m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                _rrBeatVotes[voter] = m;
            }
            // A dir of 0 withdraws the vote; any other value is reduced to +1 or -1, so a voter
            // counts at most once per author.
            if (dir == 0) m.Remove(author); else m[author] = dir > 0 ? 1 : -1;
        }

        private int BeatScore(string author)
        {
            int s = 0;
            // The score sums +1/-1 over all voters; for example two up and one down gives 1.
            foreach (var m in _rrBeatVotes.Values)
                if (m.TryGetValue(author, out int d)) s += d;
            return s;
        }

        private int MyBeatVote(string author)
        {
            return _rrBeatVotes.TryGetValue(MeName, out var m) && m.TryGetValue(author, out int d) ? d : 0;
        }

        private void AdvancePhase()
        {
            switch (_rrPhase)
            {
                // Results has no case, so it is the final phase and advancing there does nothing.
                case RrPhase.Intro: StartPhase(RrPhase.Upload); break;
                case RrPhase.Upload: StartPhase(RrPhase.Produce); break;
                case RrPhase.Produce: StartPhase(RrPhase.Render); break;
                case RrPhase.Render: StartPhase(RrPhase.Vote); break;
                case RrPhase.Vote: StartPhase(RrPhase.Results); break;
            }
        }

        private void UpdateCountdownText()
        {
            // Upload with no timer (waiting for entries, or past timer-0 with no
            // grace open): no countdown.
            bool uploadTimerLess = _rrPhase == RrPhase.Upload && !_rrUploadTimer && !_rrUploadGraceStarted;
            // Results has no phase timer at all - always hide the big header
            // countdown there.
            bool show = _rrPhase != RrPhase.Results && !uploadTimerLess;
            // The last 15 s turn the countdown red.
            bool lastStretch = show && _rrSecondsLeft <= RrRedSeconds;
            string timer = RrFmt(_rrSecondsLeft);
            RouletteCountdown.IsVisible = show;
            if (show)
            {
                RouletteCountdown.Text = timer;
                RouletteCountdown.Foreground = lastStretch ? RrBrush(229, 75, 75) : RrBrush(232, 232, 224);
            }
            if (_rrPhase == RrPhase.Produce)
            {
                // Floating timer while producing.
                if (_rrFloatTimer == null) ShowFloatingTimer();
                _rrFloatTimer?.SetTime(timer, lastStretch, true);
            }
            else _rrFloatTimer?.SetTime(timer, false, false);
            // "Starting in Xs" once the upload grace has started: rewrite the
            // waiting text's countdown in place.
            if (_rrPhase == RrPhase.Upload && _rrUploadGraceStarted && _rrUploadWaitingText != null)
                _rrUploadWaitingText.Text = "Everyone's in - starting in " + RrFmt(_rrSecondsLeft);
        }

        private void UpdateRoundChrome()
        {
            bool hideChrome = _rrPhase == RrPhase.Results;
            // Player strip, host hint and primary action are not shown here;
            // only the divider chrome stays.
            RoulettePlayersStrip.IsVisible = false;
            RouletteHeaderDivider2.IsVisible = false;
            RouletteHeaderDivider1.IsVisible = !hideChrome;
            RoulettePrimaryActionButton.IsVisible = false;
            RouletteSkipButton.IsVisible = false;
            RouletteHostHint.Text = "";
            UpdateReadyButton();
        }

        // ---- Ready / "done early" toggle (produce only) ----------------------
        private void UpdateReadyButton()
        {
            // The skip toggle only appears for participants while producing with at least two
            // players, so a solo round never shows it.
            bool show = _rrActive && !_rrIsSpectator && _rrPhase == RrPhase.Produce && _rrPlayers.Count > 1;
            RouletteReadyButton.IsVisible = show;
            if (!show)
            {
                RouletteSkipVotersHost.IsVisible = false;
                return;
            }
            bool ready = _rrReadyPlayers.Contains(MeName);
            var skipBrush = ready ? RrBrush(68, 183, 127) : RrBrush(154, 154, 146);
            RouletteSkipText.Foreground = skipBrush;
            RouletteSkipArrow.Stroke = skipBrush;
            ToolTip.SetTip(RouletteReadyButton, ready
                ? $"Skip vote cast ({_rrReadyPlayers.Count}/{_rrPlayers.Count}) - tap to take it back"
                : $"Vote to skip ahead once everyone's done ({_rrReadyPlayers.Count}/{_rrPlayers.Count})");
            BuildSkipVotersStrip();
        }

        private void BuildSkipVotersStrip()
        {
            // Skip voters rendered as avatars, overlapping left to right.
            // Anonymous rounds show letter tiles instead.
            RouletteSkipVotersHost.Children.Clear();
            if (_rrReadyPlayers.Count == 0)
            {
                RouletteSkipVotersHost.IsVisible = false;
                return;
            }
            RouletteSkipVotersHost.IsVisible = true;
            var kids = RouletteSkipVotersHost.Children;
            var countLabel = new TextBlock
            {
                Text = $"{_rrReadyPlayers.Count}/{_rrPlayers.Count} skip",
                Foreground = RrBrush(138, 138, 128),
                FontWeight = FontWeight.Bold,
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 0, 8, 0),
            };
            kids.Add(countLabel);
            const int cap = 5;
            // Voters are taken in roster order, and ready entries for players no longer in the
            // roster are not drawn.
            var voters = _rrPlayers.Where(p => _rrReadyPlayers.Contains(p)).ToList();
            int shown = 0;
            int idx = 0;
            foreach (string voter in voters)
            {
                // At most 5 avatars are drawn; with 8 voters, 5 are shown and the label reads +3.
                if (shown >= cap) break;
                var holder = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                    BorderBrush = RrBrush(20, 20, 20), BorderThickness = new Thickness(2),
                    ClipToBounds = true,
                    Margin = new Thickness(idx == 0 ? 0 : -7, 0, 0, 0),
                };
                try
                {
                    if (_rrAnonVoting)
                    {
                        // No names: a letter chip on a colored tile seeded
                        // from the round id.
                        var rng = new System.Random((_rrRoundId + "#" + idx).GetHashCode());
                        char letter = (char)('A' + rng.Next(26));
                        var cc = Color.FromRgb((byte)rng.Next(60, 200), (byte)rng.Next(60, 200), (byte)rng.Next(60, 200));
                        holder.Background = new SolidColorBrush(cc);
                        holder.Child = new TextBlock
                        {
                            Text = letter.ToString(),
                            Foreground = Avalonia.Media.Brushes.White,
                            FontWeight = FontWeight.Bold,
                            FontSize = 9,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                    }
                    else
                    {
                        // Resolve each voter's avatar.
                        var (display, color, pfp) = Avatars.Resolve(voter);
                        var av = Avatars.BuildWithCosmetics(display, color, pfp, IsMe(voter) ? null : voter, 16);
                        holder.Child = new Viewbox
                        {
                            Width = 16,
                            Height = 16,
                            Stretch = Stretch.UniformToFill,
                            Child = av,
                        };
                    }
                }
                catch { /* leave the neutral dot fallback */ }
                kids.Add(holder);
                idx++;
                shown++;
            }
            int overflow = voters.Count - shown;
            if (overflow > 0)
            {
                var more = new TextBlock
                {
                    Text = $"+{overflow}",
                    Foreground = RrBrush(138, 138, 128),
                    FontWeight = FontWeight.Bold,
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 0),
                };
                kids.Add(more);
            }
        }

        private void RouletteReadyButton_Click()
        {
            if (!_rrActive || _rrPhase != RrPhase.Produce) return;
            string me = MeName;
            if (string.IsNullOrEmpty(me)) return;
            bool nowReady = !_rrReadyPlayers.Contains(me);
            // The local toggle applies at once, before the broadcast, so the button reacts without
            // waiting for the echo.
            if (nowReady) _rrReadyPlayers.Add(me); else _rrReadyPlayers.Remove(me);
            if (!string.IsNullOrEmpty(_rrLobbyId))
                SendRoundMessage("ready", new { who = me, ready = nowReady });
            UpdateReadyButton();
            MaybeAdvanceOnAllReady();
        }

        private void MaybeAdvanceOnAllReady()
        {
            // The leader advances out of Produce once every player voted to skip.
            if (_rrReplaying) return;
            if (_rrPhase != RrPhase.Produce || _rrPlayers.Count == 0) return;
            if (!RrIsLeader()) return;
            // Every roster player must be ready; ready entries for players not in the roster don't
            // count toward the total.
            foreach (var p in _rrPlayers) if (!_rrReadyPlayers.Contains(p)) return;
            AdvancePhase();
        }

        // True once every participant has posted their beat back.
        private bool AllPlayersSubmitted()
        {
            // An empty roster never counts as all submitted, so Render is not skipped before
            // players are known.
            if (_rrPlayers.Count == 0) return false;
            foreach (var p in _rrPlayers) if (!_rrSubmittedPlayers.Contains(p)) return false;
            return true;
        }

        private void MaybeAdvanceOnAllSubmitted()
        {
            // Skip ahead once everyone posted their beat.
            if (_rrReplaying || _rrPhase != RrPhase.Render || !AllPlayersSubmitted()) return;
            // The skip sound plays once per round on every client, while only the leader actually
            // advances.
            if (!_rrRenderSkipSoundPlayed)
            {
                _rrRenderSkipSoundPlayed = true;
                ElteVo.UI.Services.RouletteSfx.StopLoop("ClockTicking.wav");
                ElteVo.UI.Services.RouletteSfx.PlayOneShot("sucessfullupload.wav", 0.9);
            }
            if (!RrIsLeader()) return;   // the leader advances for everyone
            // Pending audio timers are cancelled before advancing so Render cues don't fire during
            // Vote.
            CancelRrAudioTimers();
            AdvancePhase();
        }
    }
}
