namespace ElteVo.UI.Views.Tabs;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Channels;
using ElteVo.UI.Controls;
using ElteVo.UI.Services;
using ElteVo.Services.SignalRService;
using FendeNor.Engine;
using FendeNor.Engine.Diagnostics;

/// <summary>
/// Games tab. The left column shows a searchable "Beat Roulette" card that leads into the lobby
/// browser; the roulette round itself handles sound uploads and beat submissions by drag-and-drop,
/// a drop overlay, a floating upload timer, and a clean teardown when the round ends.
/// </summary>
public partial class GamesView : UserControl, ITabOverlayPrewarm
{
    private static readonly string[] CreateGameSoundOptions =
        { "808", "Kick", "Hihat", "Open hat", "Snare", "Clap", "Perc", "Keys", "Melody", "Strings", "Synth", "FX" };

    /// <summary>File extensions accepted when dropping sounds or beats onto the roulette round.</summary>
    private static readonly HashSet<string> RrAudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".wav", ".mp3", ".flac", ".ogg", ".m4a", ".aif", ".aiff", ".wma", ".opus", ".aac" };

    /// <summary>
    /// The overlay is only wanted for a player, not a spectator, while the round view is really on
    /// screen. In the Upload phase that means sounds are still waiting to upload and _rrUpIndex is
    /// inside _rrMySounds. In the Render phase it means no beat has gone in yet.
    /// </summary>
    private bool RrWantsDropOverlay =>
        _rrActive && !_rrIsSpectator && RouletteRoundView.IsVisible && IsEffectivelyVisible &&
        ((_rrPhase == RrPhase.Upload && !_rrUpAllDone && _rrMySounds.Count > 0 && _rrUpIndex < _rrMySounds.Count) ||
         (_rrPhase == RrPhase.Render && !_rrSubmitted));

    /// <summary>Just the grey download glyph (done = sage check). No tinted circle, no border, no backing.</summary>
    private Control RrDropGlyph(bool done, double size = 46)
    {
        var dl = new Avalonia.Controls.Shapes.Path
        {
            Stroke = done ? RrBrush(108, 207, 158) : RrBrush(233, 234, 236),
            StrokeThickness = done ? 2 : 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse(done ? "M5 12.5 L10 17.5 L19 6.5" : "M12 4 L12 14 M8 10.5 L12 14.6 L16 10.5 M5 18.6 L19 18.6"),
        };
        Viewbox vb = new()
        {
            Width = size,
            Height = size,
            Child = new Canvas { Width = 24, Height = 24, Children = { dl } },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        return vb;
    }

    /// <summary>Shows the drop overlay once per appearance, fading its opacity in over 150ms.</summary>
    internal void ShowRouletteDropOverlay()
    {
        // _rrDropOverlayShown keeps repeated drag-enter and hover events from re-running the show
        // and restarting the fade.
        if (_rrDropOverlayShown || !RrWantsDropOverlay) return;
        RouletteDropHint.Text = _rrPhase == RrPhase.Render ? "Drop your bounced beat to submit it" : "Drop your sound to upload it";
        _rrDropOverlayShown = true;
        // The opacity transition is set fresh on every show. PlayRouletteDropConfirm sets Opacity
        // by hand each frame, and those writes would otherwise go through whatever transition was
        // left from before.
        RouletteDropOverlay.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(150) } };
        DropScrim.Show(RouletteDropOverlay);
    }

    internal void HideRouletteDropOverlay()
    {
        _rrDropOverlayShown = false;
        DropScrim.Hide(RouletteDropOverlay);
    }

    /// <summary>Successful roulette drop feedback: the overlay fades out and its content scales down over 190ms,
    /// then the overlay is hidden and the scale reset.</summary>
    internal void PlayRouletteDropConfirm()
    {
        // The flag is cleared before the visibility check, so the next drag can show the overlay
        // again even when this confirm returns early.
        _rrDropOverlayShown = false;
        if (!RouletteDropOverlay.IsVisible) return;
        var st = new Avalonia.Media.ScaleTransform(1, 1);
        RouletteDropContent.RenderTransform = st;
        RrTween(190, p =>
        {
            // At p=1 the scale reaches 0.72 and the opacity 0. QuadIn keeps the start slow and the
            // end fast.
            double s = 1 - 0.28 * QuadIn(p);
            st.ScaleX = s; st.ScaleY = s;
            RouletteDropOverlay.Opacity = 1 - QuadIn(p);
        }, () =>
        {
            // On finish the overlay ends hidden and transparent and the shared transform goes back
            // to 1. That way the next ShowRouletteDropOverlay starts from a clean state.
            RouletteDropOverlay.IsVisible = false;
            RouletteDropOverlay.Opacity = 0;
            st.ScaleX = 1; st.ScaleY = 1;
        });
    }

    /// <summary>Shows the floating countdown timer, creating it on first use.</summary>
    private void ShowFloatingTimer()
    {
        try
        {
            // The timer is built lazily and reused until CloseFloatingTimer sets it to null. Any
            // failure here is only traced, so the round keeps running without the timer.
            _rrFloatTimer ??= new RouletteFloatingTimer();
            _rrFloatTimer.SetTime(RrFmt(_rrSecondsLeft), false, true);
        }
        catch (Exception ex) { AppLogger.Trace("[Roulette] floating timer show failed: " + ex.Message); }
    }

    private void CloseFloatingTimer()
    {
        // Close errors are swallowed and the field is cleared anyway, so a broken timer is never
        // reused.
        try { _rrFloatTimer?.Close(); } catch { }
        _rrFloatTimer = null;
    }

    /// <summary>Leave/end: local audio is stopped first so the round's music can never play on past it;
    /// then the lobby is left and the lobby shell resets.</summary>
    private void EndRouletteRound()
    {
        try
        {
            // _rrActive is cleared first, so that timer or audio callbacks that are still queued
            // see the round as over.
            _rrActive = false;
            StopRrTimer();
            StopSyncHeartbeat();
            CancelRrAudioTimers();
            CloseFloatingTimer();
            try { _rrPreviewPlayer.Stop(); } catch { }
            try { _rrBeatPlayer.Stop(); } catch { }
            _rrBeatPlaying = false;
            _rrPlayingAuthor = null;
            StopWaveProgress();
            _rrWaveBars = null;
            RouletteSfx.StopAll();
            // The suppression flag is reset here so sound effects in the next round are not muted.
            RouletteSfx.Suppressed = false;
            _rrReplaying = false;
            _rrIsSpectator = false;
            _rrSpectators.Clear();
            _rrGone.Clear();
            // The lobby id is copied and then cleared before leaving, so a second call has nothing
            // left to leave. The leave call is not awaited, and exceptions from it are dropped.
            string? lid = _rrLobbyId;
            _rrLobbyId = null;
            if (!string.IsNullOrEmpty(lid))
            {
                try { SignalRService.Instance.LeaveGameLobbyAsync(lid); } catch { }
            }
            // The overlay flag is reset along with the scrim, so a later round can show it again.
            HideRouletteDropOverlay();
            ExitLobbyShell();
        }
        catch (Exception ex) { AppLogger.Trace("[Roulette] End failed: " + ex.Message); }
    }

    private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        string query = SearchBox.Text?.Trim() ?? "";
        // An empty or whitespace query shows the card. Otherwise the card shows on a
        // case-insensitive substring match against the title.
        RouletteCard.IsVisible = query.Length == 0 || (RouletteTitleText.Text ?? "").Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void RouletteCard_PointerEntered(object? sender, PointerEventArgs e)
    {
        SetCoverTransitions(TimeSpan.FromMilliseconds(280), TimeSpan.FromMilliseconds(60));
        RouletteCover.RenderTransform = TransformOperations.Parse("scale(1.07)");
        RouletteCover.Opacity = 1;
    }

    private void RouletteCard_PointerExited(object? sender, PointerEventArgs e)
    {
        SetCoverTransitions(TimeSpan.FromMilliseconds(340), TimeSpan.FromMilliseconds(40));
        RouletteCover.RenderTransform = TransformOperations.Parse("scale(1)");
        RouletteCover.Opacity = 0.92;
    }

#if GAMESVIEW_V1_LOBBY_HANDLERS
    // Earlier version of the two lobby-browser handlers, kept out of the build: GamesView.LobbyRoom.cs
    // holds the copies the lobby browser fits (Back leaves the room or closes the browser; Play
    // opens the browser). This Back only tears down a round, which RouletteLeaveButton already
    // does, and this Play asks to start a lobby before any lobby is open.
    private void LobbyBackButton_Click(object? sender, RoutedEventArgs e)
    {
        // During a round, Back runs the full teardown, which already ends in ExitLobbyShell.
        if (_rrActive)
        {
            EndRouletteRound();
            return;
        }
        ExitLobbyShell();
    }

    private void StartRouletteButton_Click(object? sender, RoutedEventArgs e)
    {
        StartLobbyAsync();
    }
#endif

    private void RouletteReadyButton_Click(object? sender, RoutedEventArgs e)
    {
        RouletteReadyButton_Click();
    }

    private void RouletteReadyButton_PointerEntered(object? sender, PointerEventArgs e)
    {
        RouletteReadyButton.RenderTransform = TransformOperations.Parse("translateX(2px) scale(1.05)");
    }

    private void RouletteReadyButton_PointerExited(object? sender, PointerEventArgs e)
    {
        RouletteReadyButton.RenderTransform = TransformOperations.Parse("translateX(0px) scale(1)");
    }

    private void OnSignalRReconnected(object? sender, EventArgs e)
    {
        // Reconnect events can arrive off the UI thread, so the rejoin is marshalled onto it.
        Dispatcher.UIThread.Post(() =>
        {
            RrAutoRejoinAfterReconnectAsync();
        }, default);
    }

    private void GamesView_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // These handlers are subscribed on attach and removed on detach, so a detached view never
        // receives drop or hover events.
        WindowsFileDrop.Dropped += OnRouletteWindowsFilesDropped;
        InboundDragWatch.HoverChanged += OnRouletteInboundDragHover;
        RefreshGameCatalogAsync();
    }

    private void GamesView_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        WindowsFileDrop.Dropped -= OnRouletteWindowsFilesDropped;
        InboundDragWatch.HoverChanged -= OnRouletteInboundDragHover;
        // The overlay is hidden on detach, since no DragLeave will arrive after that.
        HideRouletteDropOverlay();
    }

    private void GamesView_DragEnter(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer.Contains(DataFormat.File))
        {
            ShowRouletteDropOverlay();
        }
    }

    private void GamesView_DragLeave(object? sender, DragEventArgs e)
    {
        HideRouletteDropOverlay();
    }

    private void GamesView_Drop(object? sender, DragEventArgs e)
    {
        try
        {
            IStorageItem[]? items = e.DataTransfer.TryGetFiles();
            if (items == null)
            {
                HideRouletteDropOverlay();
                return;
            }
            // Items with no local path are skipped, because only file-system paths can be
            // uploaded.
            string[] paths = items
                .Select(f => f.TryGetLocalPath())
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p!)
                .ToArray();
            // If the round handler accepts the drop, its own confirm animation takes over the
            // overlay. Every other case, including an exception, hides the overlay.
            if (paths.Length != 0 && TryHandleRouletteUploadDrop(paths)) return;
            HideRouletteDropOverlay();
        }
        catch
        {
            HideRouletteDropOverlay();
        }
    }

    /// <summary>Vertical bounce offset at time t (ms): rises to -26, drops to +8, settles at 0.</summary>
    internal static double RrBounceOffset(double t)
    {
        // Three segments over 990ms: 0 to 460 eases up to -26, 460 to 700 falls 34 to +8, 700 to
        // 990 eases back to 0. At t=460 the first two meet at -26, and at t=700 the next two meet
        // at +8, so the curve has no jumps. Past 990 the last segment keeps running, so callers
        // are expected to stop at 990.
        if (t <= 460) return 0 + -26 * CubicOut(t / 460);
        if (t <= 700) return -26 + 34 * QuadIn((t - 460) / 240);
        return 8 + -8 * CubicOut((t - 700) / 290);
    }

    /// <summary>Opacity for the bounce at time t (ms): fades from 0.25 to 1 over the first 460ms.</summary>
    internal static double RrBounceOpacity(double t)
    {
        // Written as !(t <= 460) so that a NaN t also returns full opacity.
        if (!(t <= 460)) return 1;
        return 0.25 + 0.75 * CubicOut(t / 460);
    }

    private void RouletteSoundDropZone_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        BrowseForSoundAsync();
    }

    private void RouletteUploadNextButton_Click(object? sender, RoutedEventArgs e)
    {
        RrUploadNext();
    }

    private void RouletteBeatDropZone_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        BrowseForBeatAsync();
    }

    private void RouletteSubmitBeatButton_Click(object? sender, RoutedEventArgs e)
    {
        RrSubmitBeat();
    }
}
