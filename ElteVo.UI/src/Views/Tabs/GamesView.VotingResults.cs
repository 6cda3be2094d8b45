/*
 * Builds the roulette round's voting and results screens for GamesView. Pieces include a waveform
 * strip whose bars fill as a beat plays, play/stop buttons, upvote and downvote pills, a ranked
 * list of every beat, and colour sets for podium places. The methods share the beat player, the
 * `_rrBeatPlaying` and `_rrPlayingAuthor` flags, the current `_rrWaveBars` list and one refresh
 * timer. Starting playback sets the flags, starts the 60 ms timer that recolours the bars, and
 * rebuilds the phase UI; the player's end event or a stop clears all three again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.UI.Controls;
using ElteVo.UI.Services;
using FendeNor.Engine.Models;

namespace ElteVo.UI.Views.Tabs
{
    public partial class GamesView : UserControl, ITabOverlayPrewarm
    {
        /// <summary>
        /// Returns a clipped host holding a centred row of 2 px bars. Each bar's height comes from
        /// RrSeededFraction with the author's seed and the bar's index, and the row is rebuilt
        /// whenever the host's width changes.
        /// </summary>
        private Control BuildWaveStrip(string author, double maxH)
        {
            var seed = RrWaveSeed(author);
            const int slots = 260;
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Height = maxH, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var host = new Border { Height = maxH, ClipToBounds = true, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Child = sp };
            // Starts at -1 so the first Build never matches the cached count and always runs, even
            // when the count is 0.
            int built = -1;
            void Build(double w)
            {
                // Each slot takes about 4 px, capped at 260 bars. A 100 px width gives (100 + 2) /
                // 4 = 25.5, truncated to 25 bars. A 2000 px width is capped at 260, and a negative
                // width gives 0.
                int count = (int)Math.Min(slots, Math.Max(0, (w + 2) / 4));   // 2px bar + 2px gap ≈ 4px/slot
                // Skips the rebuild when a resize does not change the bar count, so small width
                // changes cost nothing.
                if (count == built) return;
                built = count;
                sp.Children.Clear();
                // Cleared before the old bars are dropped, so the timer's UpdateWaveFill never
                // recolours detached bars. It stays null when no bar fits.
                _rrWaveBars = null;
                if (count == 0) return;
                var bars = new List<Border>(count);
                for (int i = 0; i < count; i++)
                {
                    // Height is 2 px plus the seeded fraction scaled by maxH - 2. The 1 px margins
                    // on each side make up the 4 px slot assumed above.
                    var bar = new Border { Width = 2, Height = 2 + (RrSeededFraction(seed, i) * (maxH - 2)), Background = RrBrush(58,58,58), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1, 0, 1, 0) };
                    bars.Add(bar);
                    sp.Children.Add(bar);
                }
                _rrWaveBars = bars;
                // Paints the new bars with the current playback progress straight away, instead of
                // waiting for the next timer tick.
                UpdateWaveFill();
            }
            // Builds for an assumed 260 px width (65 bars) so the strip is not empty before
            // layout. The SizeChanged handler then rebuilds for the real width.
            Build(260);
            host.SizeChanged += (_, e) => Build(e.NewSize.Width);
            return host;
        }

        /// <summary>
        /// Shows a square stop glyph while playing and a triangle play glyph otherwise. A disabled
        /// control is dimmed, uses the arrow cursor and gets no click handler. The handler is also
        /// omitted when the path is empty, so a row without a file cannot start playback.
        /// </summary>
        private Control BuildBeatPlayControl(bool playing, bool enabled, string beatPath, string author, double size = 46)
        {
            var wrap = new Border { Width = size, Height = size, Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Cursor = new Cursor(enabled ? StandardCursorType.Hand : StandardCursorType.Arrow) };
            var fill = enabled ? (IBrush)Brushes.White : RrBrush(85, 85, 78);
            var icon = new Avalonia.Controls.Shapes.Path { Fill = fill, Stroke = fill, StrokeThickness = 2.4, StrokeJoin = PenLineJoin.Round, Data = Geometry.Parse(playing ? "M6,6 H18 V18 H6 Z" : "M8,5 L19,12 L8,19 Z"), Stretch = Stretch.Uniform };
            wrap.Child = new Viewbox { Width = size * 0.42, Height = size * 0.42, Child = icon, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (enabled && !string.IsNullOrEmpty(beatPath))
                wrap.PointerReleased += (_, _) => ToggleBeatPlayback(beatPath, author);
            return wrap;
        }

        /// <summary>
        /// Maps a click to a fraction of the wave's width. For example, x = 50 on a 200 px wave
        /// gives 0.25, and a zero-width wave gives 0. Any error is swallowed, so a bad click never
        /// escapes the handler.
        /// </summary>
        private void OnWaveClicked(string beatPath, string author, PointerReleasedEventArgs e, Control wave)
        {
            try
            {
                var p = e.GetPosition(wave);
                var frac = wave.Bounds.Width > 0 ? Math.Clamp(p.X / wave.Bounds.Width, 0, 1) : 0.0;
                // Seeks only when this same author's beat is already playing; author names are
                // matched case-insensitively. Otherwise playback starts fresh from the clicked
                // fraction.
                if (_rrBeatPlaying == true && string.Equals(_rrPlayingAuthor, author, StringComparison.OrdinalIgnoreCase))
                {
                    var dur = _rrBeatPlayer.Duration;
                    // Seeks only when the player reports a positive duration, which avoids
                    // dividing by or scaling with an unknown length.
                    if (dur > TimeSpan.Zero) { _rrBeatPlayer.Seek(TimeSpan.FromSeconds(frac * dur.TotalSeconds)); UpdateWaveFill(); }
                }
                else StartBeatPlaybackFrom(beatPath, author, frac);
            }
            catch { }
        }

        /// <summary>
        /// Colours a leading share of the bars yellow to match the playback position. With 65 bars
        /// and 30 s played of 120 s, progress is 0.25 and Round(16.25) gives 16 filled bars. When
        /// nothing is playing, or reading the player throws, progress stays 0 and every bar is
        /// grey.
        /// </summary>
        private void UpdateWaveFill()
        {
            var bars = _rrWaveBars; if (bars == null || bars.Count == 0) return;
            double progress = 0;
            try { if (_rrBeatPlaying) { var dur = _rrBeatPlayer.Duration; if (dur > TimeSpan.Zero) progress = Math.Clamp(_rrBeatPlayer.Position.TotalSeconds / dur.TotalSeconds, 0, 1); } } catch { }
            int filled = (int)Math.Round(progress * bars.Count);
            var filledBrush = RrBrush(255, 231, 101); var emptyBrush = RrBrush(58, 58, 58);
            for (int i = 0; i < bars.Count; i++) bars[i].Background = i < filled ? filledBrush : emptyBrush;
        }

        private void StartWaveProgress()
        {
            // The timer and its Tick handler are created once; later calls only restart it, so
            // UpdateWaveFill is never attached twice.
            if (_rrWaveTimer == null) { _rrWaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) }; _rrWaveTimer.Tick += (_, _) => UpdateWaveFill(); }
            _rrWaveTimer.Start();
        }

        /// <summary>
        /// Safe to call when no timer has been created yet, and any error from stopping is ignored.
        /// </summary>
        private void StopWaveProgress() { try { _rrWaveTimer?.Stop(); } catch { } }

        // ---- Vote (⬆ ⬇ for someone else's beat) ----
        private Control BuildVoteButtons(string author)
        {
            // Up sends +1 and down sends -1 to CastBeatVote for this author.
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0) };
            row.Children.Add(BuildVotePill(true, () => CastBeatVote(author, 1)));
            row.Children.Add(BuildVotePill(false, () => CastBeatVote(author, -1)));
            return row;
        }

        /// <summary>
        /// Builds a pill button. While the pointer is over it, the background brightens and the
        /// border and arrow take the accent colour (green for up, red for down); leaving restores
        /// the idle brushes. The action runs on pointer release.
        /// </summary>
        private Control BuildVotePill(bool up, Action onClick)
        {
            var accent = up ? Color.FromRgb(92, 194, 142) : Color.FromRgb(224, 106, 92);
            var accentBrush = new SolidColorBrush(accent);
            var idleGlyph = RrBrush(199, 199, 192);
            var txtBright = RrBrush(214, 214, 206);
            var idleBorder = RrBrush(42, 42, 42);
            var normalBg = RrBrush(24, 24, 24);
            var hoverBg = RrBrush(32, 32, 32);
            var shell = new Border
            {
                Height = 46, CornerRadius = new CornerRadius(12),
                Background = normalBg, BorderBrush = idleBorder, BorderThickness = new Thickness(1),
                Margin = new Thickness(6, 0, 6, 0), Padding = new Thickness(20, 0, 22, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var glyph = new Avalonia.Controls.Shapes.Path { Fill = idleGlyph, Data = Geometry.Parse(up ? "M12,5 L20,17 H4 Z" : "M4,7 H20 L12,19 Z"), Stretch = Stretch.Uniform };
            stack.Children.Add(new Viewbox { Width = 13, Height = 13, Child = glyph, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = up ? "Upvote" : "Downvote", Foreground = txtBright, FontWeight = FontWeight.Bold, FontSize = 12.5, Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            shell.Child = stack;
            shell.PointerEntered += (_, _) => { shell.Background = hoverBg; shell.BorderBrush = accentBrush; glyph.Fill = accentBrush; };
            shell.PointerExited += (_, _) => { shell.Background = normalBg; shell.BorderBrush = idleBorder; glyph.Fill = idleGlyph; };
            shell.PointerReleased += (_, _) => onClick();
            return shell;
        }

        /// <summary>
        /// A non-interactive pill naming the vote already cast; the accent colour is applied only
        /// to the arrow.
        /// </summary>
        private Control BuildVotedConfirmation(bool up)
        {
            var accent = up ? Color.FromRgb(92, 194, 142) : Color.FromRgb(224, 106, 92);
            var pill = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = RrBrush(24, 24, 24),
                BorderBrush = RrBrush(42, 42, 42), BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 9, 18, 9),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 22, 0, 0)
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var glyph = new Avalonia.Controls.Shapes.Path { Fill = new SolidColorBrush(accent), Data = Geometry.Parse(up ? "M12,5 L20,17 H4 Z" : "M4,7 H20 L12,19 Z"), Stretch = Stretch.Uniform };
            stack.Children.Add(new Viewbox { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center, Child = glyph });
            stack.Children.Add(new TextBlock { Text = up ? "You upvoted this beat" : "You downvoted this beat", Foreground = RrBrush(178, 178, 170), FontWeight = FontWeight.Bold, FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            pill.Child = stack;
            return pill;
        }

        /// <summary>
        /// Falls back to the name "me" when MeName is empty. The vote is recorded locally first and
        /// broadcast as a "beatvote" round message only when a lobby id is set. A dir of 0 plays no
        /// sound. The phase UI is rebuilt at the end so the screen reflects the new vote.
        /// </summary>
        private void CastBeatVote(string author, int dir)
        {
            var me = MeName.Length > 0 ? MeName : "me";
            SetBeatVote(me, author, dir);
            if (!string.IsNullOrEmpty(_rrLobbyId))
                SendRoundMessage("beatvote", new { from = me, author, dir });
            if (dir > 0) RouletteSfx.PlayOneShot("Upvoted.wav", 0.8);
            else if (dir < 0) RouletteSfx.PlayOneShot("Downvoted.wav", 0.8);
            BuildRoulettePhaseUI();
        }

        // ---- Beat playback ----
        private void ToggleBeatPlayback(string beatPath, string author)
        {
            // A second press on the beat that is playing stops it and rebuilds the UI. Any other
            // press starts this author's beat from the beginning.
            if (_rrBeatPlaying == true && string.Equals(_rrPlayingAuthor, author, StringComparison.OrdinalIgnoreCase))
            { StopBeatPlayback(); BuildRoulettePhaseUI(); }
            else StartBeatPlaybackFrom(beatPath, author, 0);
        }

        private void StartBeatPlaybackFrom(string beatPath, string author, double fraction)
        {
            try
            {
                // A missing or empty path returns silently and leaves the playback flags
                // unchanged.
                if (string.IsNullOrEmpty(beatPath) || !File.Exists(beatPath)) return;
                // Unsubscribing before subscribing keeps exactly one Ended handler on the player
                // across repeated starts.
                _rrBeatPlayer.Ended -= RrBeatEnded;
                _rrBeatPlayer.Ended += RrBeatEnded;
                _rrBeatPlayer.PlayFrom(beatPath, fraction, 0.95);
                // The flags are set only after PlayFrom returns, so a throwing start leaves the
                // state as it was and is only logged.
                _rrBeatPlaying = true; _rrPlayingAuthor = author; StartWaveProgress(); BuildRoulettePhaseUI();
            }
            catch (Exception ex) { FendeNor.Engine.Diagnostics.AppLogger.Trace("[Roulette] beat play failed: " + ex.Message); }
        }

        /// <summary>
        /// Posts the reset to the UI thread before touching shared flags and controls.
        /// </summary>
        private void RrBeatEnded()
        {
            Dispatcher.UIThread.Post(() =>
            {
                _rrBeatPlaying = false;
                _rrPlayingAuthor = null;
                StopWaveProgress();
                // Rebuilds only while roulette is active in the Vote or Results phase, where the
                // play controls are shown.
                if (_rrActive && (_rrPhase == RrPhase.Vote || _rrPhase == RrPhase.Results)) BuildRoulettePhaseUI();
            });
        }

        /// <summary>
        /// Clears the flags even if stopping the player throws. The final UpdateWaveFill then greys
        /// every bar, because progress reads as 0. The phase UI is not rebuilt here; callers such
        /// as ToggleBeatPlayback do that.
        /// </summary>
        private void StopBeatPlayback()
        {
            try { _rrBeatPlayer.Stop(); } catch { }
            _rrBeatPlaying = false; _rrPlayingAuthor = null; StopWaveProgress(); UpdateWaveFill();
        }

        private void BuildResults()
        {
            // The guard flag ensures roulette sound effects are stopped only the first time
            // results are built, not on every rebuild.
            if (!_rrResultsSoundPlayed) { _rrResultsSoundPlayed = true; RouletteSfx.StopAll(); }
            // Dropped so the refresh timer stops painting bars from the previous phase's wave
            // strip.
            _rrWaveBars = null;
            // The podium grid is added before the list so it appears above it; the podium is
            // filled only after the list exists.
            var over = new Grid { Margin = new Thickness(0, 16, 0, 6) };
            RoulettePhaseHost.Children.Add(over);
            BuildResultsBeatList();
            BuildAnimatedPodium(over);
        }

        // The podium sits over this ranked list of every beat; each beat listed here keeps Preview.
        private void BuildResultsBeatList()
        {
            // Ranks are numbered 1, 2, 3… in the order ComputeRanking returns the entries. With no
            // entries, neither the divider nor the header is added.
            var ranked = ComputeRanking();
            if (ranked.Count == 0) return;
            RoulettePhaseHost.Children.Add(new Rectangle { Fill = RrBrush(33,33,33), Height = 1, Margin = new Thickness(6, 20, 6, 0) });
            RoulettePhaseHost.Children.Add(new TextBlock { Text = "ALL BEATS", Foreground = RrBrush(126, 126, 118), FontWeight = FontWeight.Bold, FontSize = 11, Margin = new Thickness(4, 14, 0, 8) });
            var list = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            int rank = 0;
            foreach (var (author, votes) in ranked) list.Children.Add(BuildResultsBeatRow(author, ++rank, votes));
            RoulettePhaseHost.Children.Add(list);
        }

        private Control BuildResultsBeatRow(string author, int rank, int votes)
        {
            // A row can play only when the author maps to a non-empty path that exists on disk.
            bool playable = _rrBeatFiles.TryGetValue(author, out var beatPath) && !string.IsNullOrEmpty(beatPath) && File.Exists(beatPath);
            bool playing = _rrBeatPlaying && string.Equals(_rrPlayingAuthor, author, StringComparison.OrdinalIgnoreCase);
            var (display, hex, pfp) = Controls.Avatars.Resolve(author);
            var rowBg = new Border { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 2), Padding = new Thickness(4, 6, 8, 6) };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto") };

            // A non-playable row passes a null path, so its button gets no click handler.
            var play = BuildBeatPlayControl(playing, playable, playable ? beatPath : null, author, 36);
            play.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(play, 0); grid.Children.Add(play);

            var rk = new TextBlock { Text = rank.ToString(), Foreground = RrBrush(110, 110, 102), FontWeight = FontWeight.Bold, FontSize = 11.5, MinWidth = 16, TextAlignment = Avalonia.Media.TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            Grid.SetColumn(rk, 1); grid.Children.Add(rk);

            var av = new Grid { Width = 26, Height = 26, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center, ClipToBounds = false };
            // The current user is passed as null for cosmetics and name colour, and gets no
            // profile card attached.
            av.Children.Add(Controls.Avatars.BuildWithCosmetics(display, hex, pfp, IsMe(author) ? null : author, 26));
            if (!IsMe(author)) Controls.ProfileCard.AttachUser(av, () => (author, display, hex, false));
            Grid.SetColumn(av, 2); grid.Children.Add(av);

            var nm = new TextBlock { Text = display, Foreground = Controls.Avatars.ResolveNameBrush(IsMe(author) ? null : author, RrBrush(236,236,228)), FontWeight = FontWeight.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            Grid.SetColumn(nm, 3); grid.Children.Add(nm);

            // Formats the score with a sign and a colour. For example, 3 becomes "+3 pts" in
            // green, -2 becomes "-2 pts" in red, and 0 becomes "0 pts" in grey.
            var sc = new TextBlock { Text = votes == 0 ? "0 pts" : $"{(votes > 0 ? "+" : "")}{votes} pts", Foreground = votes > 0 ? RrBrush(68,183,127) : votes < 0 ? RrBrush(229,107,91) : RrBrush(133,133,123), FontWeight = FontWeight.Bold, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(sc, 4); grid.Children.Add(sc);

            rowBg.Child = grid;
            return rowBg;
        }

        /// <summary>
        /// Returns the Top, Glow, Bot and Num colours for a podium place. Ranks 1 and 2 have their
        /// own sets, and every other rank, including 3, zero and negatives, uses the third set.
        /// </summary>
        private static (Color Top, Color Glow, Color Bot, Color Num) RrTier(int rank) => rank switch
        {
            1 => (Color.FromRgb(255, 206, 84),  Color.FromRgb(243, 203, 85),  Color.FromRgb(155, 116, 28),  Color.FromRgb(42, 32, 2)),
            2 => (Color.FromRgb(218, 223, 230), Color.FromRgb(222, 227, 234), Color.FromRgb(139, 146, 156), Color.FromRgb(34, 38, 43)),
            _ => (Color.FromRgb(212, 140, 74),  Color.FromRgb(212, 140, 74),  Color.FromRgb(124, 78, 38),   Color.FromRgb(42, 27, 11))
        };
    }
}
