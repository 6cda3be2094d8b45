/*
 * Builds the render phase of the roulette game inside GamesView. It shows a list of kit sounds
 * that play a preview on click or can be dragged out as files, and an upload card where the player
 * picks an audio file and submits it. Submitting registers the local beat, uploads it through the
 * chat file service and broadcasts a "beat" round message. Peers' beats arrive through
 * DownloadBeat, which caches each file on disk and registers it with AddBeat. The builders append
 * controls to RoulettePhaseHost, and state changes rebuild the phase through BuildRoulettePhaseUI
 * only while the matching phase is current.
 */
using ArmDot.Client;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElteVo.UI.Services;
using FendeNor.Engine.Diagnostics;
using ElteVo;
using ElteVo.Services.SignalRService;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElteVo.UI.Views.Tabs;

public partial class GamesView : UserControl, ITabOverlayPrewarm
{
    #region Roulette state

    /// <summary>
    /// Lists _rrAllSounds in their own order, then appends each name from _rrKitOrder that has no
    /// case-insensitive match already in the list, so a sound named in both appears once.
    /// </summary>
    private void BuildKitDragList()
    {
        var names = new List<string>(_rrAllSounds);
        foreach (var extra in _rrKitOrder)
            if (!names.Exists(n => string.Equals(n, extra, StringComparison.OrdinalIgnoreCase))) names.Add(extra);
        // With no names at all, only a waiting note is shown and the closing hint is skipped.
        if (names.Count == 0)
        {
            RoulettePhaseHost.Children.Add(RrMuted("Waiting for the kit…"));
            return;
        }

        foreach (var name in names)
        {
            // A row is live only when a non-empty local path is recorded for the name; otherwise
            // it gets a "receiving…" tag and no pointer handlers.
            bool have = _rrKitFiles.TryGetValue(name, out var path) && !string.IsNullOrEmpty(path);
            // The idle brush is the hover colour with zero alpha, so the 140 ms BrushTransition
            // fades opacity rather than shifting hue.
            var rowIdleBg = new SolidColorBrush(Color.FromArgb(0, 26, 26, 26));
            var row = new Border
            {
                Background = rowIdleBg, CornerRadius = new Avalonia.CornerRadius(6), Padding = new Avalonia.Thickness(10, 0, 8, 0), Height = 40,
                Cursor = have ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow),
                Transitions = new Transitions { new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(140) } },
            };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var label = new TextBlock { Text = name, Foreground = have ? RrBrush(220, 220, 210) : RrBrush(112, 112, 104), FontWeight = FontWeight.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            if (have)
            {
                var icon = BuildGripIcon();
                icon.Opacity = 0;
                icon.Transitions = new Transitions { new DoubleTransition { Property = Avalonia.Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(140) } };
                Grid.SetColumn(icon, 1);
                grid.Children.Add(icon);
                row.PointerEntered += (_, _) => { row.Background = RrBrush(26, 26, 26); icon.Opacity = 1; };
                row.PointerExited += (_, _) => { row.Background = rowIdleBg; icon.Opacity = 0; };
                var path2 = path;
                // Drag state shared by the row's handlers: a left press arms the drag and keeps
                // the origin and the press event args that DoDragDropAsync needs.
                bool dragArmed = false; Avalonia.Point dragOrigin = default; Avalonia.Input.PointerPressedEventArgs pressArgs = null;
                row.PointerPressed += (_, e) => { if (e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) { dragOrigin = e.GetPosition(null); dragArmed = true; pressArgs = e; } };
                // A release while still armed means the pointer never moved far enough to start a
                // drag, so it counts as a click and plays the preview.
                row.PointerReleased += (_, _) => { if (dragArmed) { dragArmed = false; PlayKitPreview(path2); } };
                row.PointerMoved += async (_, e) =>
                {
                    if (!dragArmed || pressArgs == null) return;
                    var p = e.GetPosition(null);
                    // A drag starts only once the pointer moves 6 pixels or more on either axis; a
                    // move of (5, 5) stays a click, while (6, 0) starts a drag.
                    if (Math.Abs(p.X - dragOrigin.X) < 6 && Math.Abs(p.Y - dragOrigin.Y) < 6) return;
                    // Disarming before the first await stops later move events from starting a
                    // second drag and stops the release from also playing the preview.
                    dragArmed = false;
                    var press = pressArgs; pressArgs = null;
                    try
                    {
                        // If the file is gone or cannot be resolved as a storage item, the drag
                        // ends without notice.
                        if (!File.Exists(path2)) return;
                        var top = TopLevel.GetTopLevel(this);
                        var file = top?.StorageProvider != null ? await top.StorageProvider.TryGetFileFromPathAsync(new Uri(path2)) : null;
                        if (file == null) return;
                        var transfer = new Avalonia.Input.DataTransfer();
                        transfer.Add(Avalonia.Input.DataTransferItem.CreateFile(file));
                        // The flag stays set for the whole drag and is cleared in finally, even
                        // when the drag throws.
                        InboundDragWatch.SuppressOutbound = true;
                        try { await Avalonia.Input.DragDrop.DoDragDropAsync(press, transfer, Avalonia.Input.DragDropEffects.Copy); }
                        finally { InboundDragWatch.SuppressOutbound = false; }
                    }
                    catch (Exception ex) { AppLogger.Trace("[Roulette] kit drag failed: " + ex.Message); }
                };
            }
            else
            {
                var wait = new TextBlock { Text = "receiving…", Foreground = RrBrush(133, 133, 123), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(wait, 1);
                grid.Children.Add(wait);
            }
            row.Child = grid;
            RoulettePhaseHost.Children.Add(row);
        }

        RoulettePhaseHost.Children.Add(RrMuted("Drag each sound straight into your DAW. Use only these sounds."));
    }

    /// <summary>
    /// Draws two columns of three dots on a 10 by 16 canvas scaled into a 12 by 18 Viewbox; hit
    /// testing is off so pointer events reach the row beneath.
    /// </summary>
    private Control BuildGripIcon()
    {
        var grip = RrBrush(154, 154, 160);
        var canvas = new Canvas { Width = 10, Height = 16 };
        void Dot(double x, double y)
        {
            var d = new Avalonia.Controls.Shapes.Ellipse { Width = 2.6, Height = 2.6, Fill = grip };
            Canvas.SetLeft(d, x); Canvas.SetTop(d, y);
            canvas.Children.Add(d);
        }
        foreach (var cx in new[] { 1.5, 6.0 })
            foreach (var cy in new[] { 2.5, 6.7, 10.9 })
                Dot(cx, cy);
        return new Viewbox { Width = 12, Height = 18, Child = canvas, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
    }

    /// <summary>
    /// Slides the card up 18 px with a quadratic ease-in while fading it out over 170 ms, then
    /// passes then to RrTween as its completion. With no card, or if setup throws, then runs at
    /// once instead.
    /// </summary>
    private void AnimateUploadCardOut(Action then)
    {
        var card = _rrUpCard;
        if (card == null) { then(); return; }
        try
        {
            var tx = new TranslateTransform();
            card.RenderTransform = tx;
            RrTween(170, p => { tx.Y = -18 * QuadIn(p); card.Opacity = 1 - p; }, then);
        }
        catch { then(); }
    }

    /// <summary>
    /// Starts the card 16 px low and invisible, then eases it up over 220 ms; the 1.1 factor makes
    /// opacity reach 1 at about p = 0.91.
    /// </summary>
    private void AnimateUploadCardIn()
    {
        var card = _rrUpCard;
        if (card == null) return;
        try
        {
            var tx = new TranslateTransform { Y = 16 };
            card.RenderTransform = tx; card.Opacity = 0;
            RrTween(220, p => { tx.Y = 16 * (1 - CubicOut(p)); card.Opacity = Math.Min(1, p * 1.1); }, null);
        }
        catch { }
    }

    /// <summary>
    /// After submission only a static confirmation is shown. Before that, the drop area shows the
    /// chosen file's name or a prompt, and Submit is enabled only once a file is set.
    /// </summary>
    private void BuildRenderUpload()
    {
        if (_rrSubmitted)
        {
            var done = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 40, 0, 0) };
            done.Children.Add(RrDropGlyph(true, 56));
            done.Children.Add(new TextBlock { Text = "Beat submitted", Foreground = RrBrush(236, 236, 228), FontWeight = FontWeight.Bold, FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 12, 0, 0) });
            done.Children.Add(new TextBlock { Text = "Waiting for the others to finish…", Foreground = RrBrush(133, 133, 123), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            RoulettePhaseHost.Children.Add(done);
            return;
        }

        var card = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 18, 0, 0) };

        card.Children.Add(new TextBlock { Text = "BOUNCE YOUR BEAT", Foreground = RrBrush(126, 126, 118), FontWeight = FontWeight.Bold, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 0, 16) });

        var drop = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        drop.Cursor = new Cursor(StandardCursorType.Hand);
        // A transparent background makes the whole panel hit-testable, not just its glyph and
        // text.
        drop.Background = Brushes.Transparent;
        drop.Children.Add(RrDropGlyph(_rrUploaded, 66));
        drop.Children.Add(new TextBlock { Text = _rrUploaded ? (Path.GetFileName(_rrUploadedFile) ?? "Beat ready") : "Drag & drop your beat", Foreground = _rrUploaded ? RrBrush(108, 207, 158) : RrBrush(242, 243, 245), FontWeight = FontWeight.SemiBold, FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Avalonia.Thickness(0, 14, 0, 0), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 320 });
        drop.Children.Add(new TextBlock { Text = _rrUploaded ? "Press Submit to send it in" : "Drop it anywhere in this tab · or click to browse · audio only", Foreground = RrBrush(154, 154, 160), FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Margin = new Avalonia.Thickness(0, 6, 0, 0) });
        // Fire-and-forget; BrowseForBeatAsync catches its own exceptions.
        drop.PointerReleased += (_, _) => { _ = BrowseForBeatAsync(); };
        card.Children.Add(drop);

        var submit = new Button { Content = "Submit", Height = 36, MinWidth = 140, Margin = new Avalonia.Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, FontWeight = FontWeight.Bold, FontSize = 12.5, IsEnabled = _rrUploaded };
        submit.Classes.Add("go");
        submit.Click += (_, _) => RrSubmitBeat();
        card.Children.Add(submit);

        RoulettePhaseHost.Children.Add(card);
    }

    /// <summary>
    /// The picker is limited to five audio extensions. A pick without a local path is ignored, and
    /// any failure is swallowed.
    /// </summary>
    private async Task BrowseForBeatAsync()
    {
        try
        {
            var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (sp == null) return;
            var picked = await sp.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Choose your rendered beat",
                AllowMultiple = false,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Audio files") { Patterns = new[] { "*.wav", "*.mp3", "*.flac", "*.ogg", "*.m4a" } } }
            });
            var path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
            if (!string.IsNullOrEmpty(path)) SetUploadedBeat(path);
        }
        catch { }
    }

    /// <summary>
    /// A non-audio path is rejected with a sound and a log line. An accepted path replaces any
    /// earlier choice, and the UI is rebuilt only in the Render phase so no other phase is redrawn.
    /// </summary>
    private void SetUploadedBeat(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (!RrIsAudioFile(path))
        {
            RouletteSfx.PlayOneShot("Downvoted.wav", 0.9);
            ElteVo.UI.Diagnostics.UiLog.Add("Audio files only - drop your rendered beat as a WAV / MP3 / FLAC.");
            return;
        }
        _rrUploadedFile = path;
        _rrUploaded = true;
        RouletteSfx.PlayOneShot("sucessfuluploadsound.wav", 0.85);
        if (_rrPhase == RrPhase.Render) BuildRoulettePhaseUI();
    }

    /// <summary>
    /// The submitted flag is set before the upload starts, so repeated clicks during the upload do
    /// nothing. UploadAndShareBeat is async void and runs on in the background, so
    /// MaybeAdvanceOnAllSubmitted is called without waiting for it.
    /// </summary>
    private void RrSubmitBeat()
    {
        if (!_rrUploaded || _rrSubmitted) return;
        if (string.IsNullOrEmpty(_rrUploadedFile)) return;
        _rrSubmitted = true;
        RouletteSfx.PlayOneShot("sucessfuluploadsound.wav", 0.85);
        UploadAndShareBeat(_rrUploadedFile);
        if (_rrPhase == RrPhase.Render) BuildRoulettePhaseUI();
        MaybeAdvanceOnAllSubmitted();
    }

    /// <summary>
    /// Calls from other threads are re-posted to the UI thread. A later beat from the same author
    /// overwrites the stored path, and the view is rebuilt only during an active Vote phase.
    /// </summary>
    private void AddBeat(string author, string localPath)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => AddBeat(author, localPath)); return; }
        if (string.IsNullOrEmpty(author)) return;
        _rrBeatFiles[author] = localPath;
        _rrSubmittedPlayers.Add(author);
        if (_rrActive && _rrPhase == RrPhase.Vote) BuildRoulettePhaseUI();
    }

    /// <summary>
    /// The local beat is registered with its local path before the upload, so it is listed without
    /// waiting on the network. An upload counts as a success only with no error and a file id; then
    /// the reference is stored and, inside a lobby, a "beat" message is sent. On failure the error
    /// is only logged and the beat stays marked as submitted.
    /// </summary>
    private async void UploadAndShareBeat(string localPath)
    {
        try
        {
            var me = MeName;
            if (!string.IsNullOrEmpty(me)) AddBeat(me, localPath);
            var up = await Program.ChatFiles.UploadAsync(localPath);
            if (up != null && string.IsNullOrEmpty(up.Error) && !string.IsNullOrEmpty(up.FileId))
            {
                var ownerId = ElteVo.Services.SignalRService.SignalRService.Instance.CurrentUserId ?? "";
                if (!string.IsNullOrEmpty(me)) _rrBeatRefs[me] = (ownerId, up.FileId, Path.GetFileName(localPath));
                if (!string.IsNullOrEmpty(_rrLobbyId))
                    SendRoundMessage("beat", new { nick = me, owner = ownerId, fileId = up.FileId, name = Path.GetFileName(localPath), size = up.Size });
            }
            else AppLogger.Trace("[Roulette] beat upload failed: " + (up?.Error ?? "no result"));
        }
        catch (Exception ex) { AppLogger.Trace("[Roulette] UploadAndShareBeat failed: " + ex.Message); }
    }

    /// <summary>
    /// Names the cache file from the author and the file id, replacing each character that is not a
    /// letter or digit with '_' (the id also keeps hyphens). For example, author "DJ K", id "ab-1"
    /// and name "x.mp3" give "DJ_K_ab-1.mp3". A missing or unknown extension falls back to .wav.
    /// </summary>
    private async void DownloadBeat(string author, string ownerId, string fileId, string name)
    {
        try
        {
            if (string.IsNullOrEmpty(fileId) || string.IsNullOrEmpty(ownerId)) return;
            var ext = Path.GetExtension(name);
            if (string.IsNullOrEmpty(ext) || !RrAudioExtensions.Contains(ext)) ext = ".wav";
            var safe = new string((author ?? "beat").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            var idPart = new string(fileId.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
            var dest = Path.Combine(RrBeatDir(), safe + "_" + idPart + ext);
            // A file already cached under that name is reused without downloading it again.
            if (!File.Exists(dest))
            {
                var ok = await Program.ChatFiles.DownloadAsync(ownerId, fileId, dest);
                if (!ok) { AppLogger.Trace("[Roulette] beat download failed (" + author + ")"); return; }
            }
            // A null author becomes an empty string, which AddBeat then ignores, so such a
            // download is cached but not listed.
            AddBeat(author ?? "", dest);
        }
        catch (Exception ex) { AppLogger.Trace("[Roulette] DownloadBeat failed: " + ex.Message); }
    }

    #endregion

    /// <summary>
    /// Slides the phase host in from 34 px to the right with a cubic ease-out over 240 ms while
    /// fading in. The 1.2 factor reaches full opacity at about p = 0.83, and the completion sets
    /// opacity to exactly 1.
    /// </summary>
    private void AnimatePhaseContentIn()
    {
        try
        {
            var tx = new TranslateTransform { X = 34 };
            RoulettePhaseHost.RenderTransform = tx;
            RoulettePhaseHost.Opacity = 0;
            RrTween(240, p => { tx.X = 34 * (1 - CubicOut(p)); RoulettePhaseHost.Opacity = Math.Min(1, p * 1.2); }, () =>
            { RoulettePhaseHost.Opacity = 1; });
        }
        catch { }
    }

    /// <summary>
    /// Section heading in the roulette style with a 10 px bottom gap.
    /// </summary>
    private TextBlock RrHeader(string text)
    {
        return new TextBlock { Text = text, Foreground = RrBrush(220, 220, 210), FontWeight = FontWeight.Bold, FontSize = 13, Margin = new Avalonia.Thickness(0, 0, 0, 10) };
    }
}
