/*
 * Subscribes once to the engine's toast events and mirrors each toast onto one shared ToastWindow,
 * which is created on first use. A raised toast plays the sound at once on the raising thread. It
 * then posts to the UI thread to build the button actions, pick a glyph, icon and accent by type,
 * show the item, record it in _map and reposition the window. A closed toast posts a removal from
 * _map and closes the shown item, so _map is only touched on the UI thread.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.UI.Views;
using ElteVo.UI;
using ElteVo.Utils;

using ElteVo.UI.Diagnostics;

using ArmDot.Client;
namespace ElteVo.UI.Services;

/// <summary>
/// Bridges ElteVo.Utils.NotificationManager (the engine's non-blocking
/// toast queue) onto the frameless ToastWindow. A shared ToastWindow host
/// for the whole app.
/// </summary>
[HideStrings, ObfuscateControlFlow]
internal static class NotificationHost
{
    /// <summary>
    /// Created on the first Window() call and reused for every later toast; never reset.
    /// </summary>
    private static ToastWindow? _window;
    /// <summary>
    /// Links each engine toast to its shown item so OnClosed can close the right one.
    /// </summary>
    private static readonly Dictionary<NotificationToastForm, ToastItem> _map = new();
    private static bool _installed;

    private static readonly IBrush AccentYellow = new SolidColorBrush(Color.Parse("#FFE765"));
    private static readonly IBrush AccentRed = new SolidColorBrush(Color.Parse("#E03131"));

    public static void Install()
    {
        // Without this guard a second Install would subscribe both handlers again and show every
        // toast twice.
        if (_installed) return; // exactly once
        _installed = true;
        NotificationManager.NotificationRaised += OnRaised;
        NotificationManager.NotificationClosed += OnClosed;
    }

    private static ToastWindow Window()
    {
        if (_window != null) return _window;
        _window = new ToastWindow();
        PositionOverHost(_window);
        return _window;
    }

    private static void OnRaised(NotificationToastForm toast)
    {
        NotificationSound.Play();
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var accent = AccentFor(toast.Type);
                var actions = new List<ToastAction>();
                foreach (var b in toast.Buttons)
                {
                    var label = b.Text;
                    // Each button reports its own label back to the engine toast, and any button
                    // press closes the item.
                    actions.Add(new ToastAction(label, () => toast.RaiseButtonClicked(label), closesToast: true, isPrimary: IsPrimaryButton(label), accent: accent));
                }
                // A value of zero or less passes null instead of a duration.
                var autoClose = toast.AutoCloseSeconds > 0 ? (TimeSpan?)TimeSpan.FromSeconds(toast.AutoCloseSeconds) : null;
                var item = Window().Show(
                    toast.Title,
                    string.IsNullOrEmpty(toast.Description) ? null : toast.Description,
                    GlyphFor(toast.Type),
                    IconAssetFor(toast.Type),
                    accent,
                    autoClose,
                    actions.ToArray());
                // Raising the same toast again replaces its entry, so OnClosed then closes only
                // the latest item.
                _map[toast] = item;
                // Placement is recomputed on every show, so it follows the host rectangle or
                // screen as they are now.
                PositionOverHost(Window());
            }
            catch (Exception ex) { UiLog.Add($"Toast show failed: {ex.Message}"); }
        });
    }

    private static void OnClosed(NotificationToastForm toast)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Nothing happens if the toast has no entry, for example because showing it failed.
            if (_map.Remove(toast, out var item))
            {
                try { item.Close(); } catch { }
            }
        });
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "ok" is not treated as primary.
    /// </summary>
    private static bool IsPrimaryButton(string text) =>
        string.Equals(text, "OK", StringComparison.Ordinal)
        || string.Equals(text, "Accept", StringComparison.Ordinal)
        || string.Equals(text, "Retry", StringComparison.Ordinal);

    private static string GlyphFor(NotificationToastForm.NotificationType type) => type switch
    {
        NotificationToastForm.NotificationType.Success => "✓",
        NotificationToastForm.NotificationType.Warning => "!",
        NotificationToastForm.NotificationType.Error => "×",
        _ => "i",
    };

    private static string IconAssetFor(NotificationToastForm.NotificationType type) => type switch
    {
        NotificationToastForm.NotificationType.Success => "check-line",
        NotificationToastForm.NotificationType.Warning => "alert-line",
        NotificationToastForm.NotificationType.Error => "close-circle-line",
        _ => "information-line",
    };

    /// <summary>
    /// Only Error gets red; every other type, including unknown ones, gets yellow.
    /// </summary>
    private static IBrush AccentFor(NotificationToastForm.NotificationType type) => type switch
    {
        NotificationToastForm.NotificationType.Error => AccentRed,
        _ => AccentYellow,
    };

    /// <summary>
    /// Places the toast window at the top-left corner of FL's area, or of
    /// the shell's screen when FL's area is unknown.
    /// </summary>
    private static void PositionOverHost(ToastWindow w)
    {
        try
        {
            var shell = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as OverlayShellWindow;

            // Prefer FL's tracked rectangle; otherwise use the screen the
            // shell is on, then the primary screen, then the first screen.
            var flRect = shell?.TrackedFlPixelRect;
            PixelRect wa;
            if (flRect.HasValue && flRect.Value.Width > 0 && flRect.Value.Height > 0)
            {
                wa = flRect.Value;
            }
            else
            {
                var screen = (shell != null ? w.Screens?.ScreenFromWindow(shell) : null)
                             ?? w.Screens?.Primary
                             ?? (w.Screens?.All.Count > 0 ? w.Screens.All[0] : null);
                if (screen == null) return;
                wa = screen.WorkingArea;
            }

            // The rectangle is in physical pixels; Width/MaxHeight are in
            // device-independent units, so divide by the screen scaling.
            var scaling = w.Screens?.ScreenFromPoint(new PixelPoint(wa.X, wa.Y))?.Scaling ?? 1.0;
            // Keeps the divisions below from producing infinity or negative sizes.
            if (scaling <= 0) scaling = 1.0;
            var deviceWidth = wa.Width / scaling;
            // Example: 1920 px at scaling 1.5 gives 1280 units, cap 1244, 32% share 409.6, so
            // width is 380; a 600 px area at scaling 1.0 gives 220.
            var widthCap = Math.Max(220, deviceWidth - 36);
            var maxWidth = Math.Max(220, deviceWidth * 0.32);
            w.Width = Math.Min(380, Math.Min(widthCap, maxWidth));

            var margin = 18;
            // Example: 1080 px at scaling 1.5 gives 720 units, minus 36 for margins, so MaxHeight
            // is 684.
            w.MaxHeight = Math.Max(120, wa.Height / scaling - margin * 2);
            // Position is in physical pixels, so the margin is scaled back up: 18 at 1.5 gives 27
            // px.
            int marginPx = (int)Math.Round(margin * scaling);
            w.Position = new PixelPoint(wa.X + marginPx, wa.Y + marginPx);
        }
        catch { }
    }
}
