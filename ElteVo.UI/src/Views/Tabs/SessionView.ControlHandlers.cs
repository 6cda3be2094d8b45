/*
 * Handles the session tab's controls: the diagnostics popup, the audio compression toggle and
 * bitrate slider, the Pro upgrade button and plugin launcher updates, plus a helper that draws
 * one-pixel lines. The diagnostics popup is rebuilt on each press and closed on release, so it
 * stays visible only while held. Compression and bitrate values are saved to OverlaySettings only
 * for users with an active Pro subscription. Handlers return early while _suppressToggleEvents is
 * set.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using ElteVo.UI.Services;

namespace ElteVo.UI.Views.Tabs;

/// <summary>
/// Session tab: room participants, voice controls, the stream settings popup
/// and the session diagnostics popup.
/// </summary>
public partial class SessionView : UserControl, ITabOverlayPrewarm
{
    private static readonly IBrush VoiceLiveBrush = new SolidColorBrush(Color.Parse("#D2D2C8"));
    private static readonly IBrush VoiceMutedBrush = new SolidColorBrush(Color.Parse("#A32E31"));
    private static readonly IBrush VoiceSlashBrush = new SolidColorBrush(Color.Parse("#ED4245"));
    // Popup tabs underline geometry (px)
    private static readonly double[] PopupTabX = { 0, 62 };
    private static readonly double[] PopupTabW = { 58, 52 };
    /// <summary>
    /// Entries line up by index across PopupTabX, PopupTabW and these labels: index 0 is Stream at
    /// x 0 with width 58, and index 1 is Input at x 62 with width 52.
    /// </summary>
    private static readonly string[] PopupTabLabels = { "Stream", "Input" };

    private void OnSessionInfoPress(object sender, Avalonia.Input.PointerEventArgs e)
    {
        SessionInfoGlyph.Foreground = new SolidColorBrush(Color.Parse("#D2D2C8"));
        SessionDiagContent.Children.Clear();
        Avalonia.Media.SolidColorBrush gray = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#9A9A92"));
        string roomCode = _fm?.CurrentRoomCode;
        // A null manager or an empty room code both lead to the "No active session." text.
        if (roomCode != null && roomCode.Length > 0)
        {
            // Counts only participants with valid data, and Math.Max shows at least 1, so zero
            // valid peers still reads "1 in session".
            int peers = System.Linq.Enumerable.Count<ElteVo.Models.SessionParticipant>(_fm.SessionParticipants, (ElteVo.Models.SessionParticipant p) => p.HasValidData());
            SessionDiagContent.Children.Add(new Avalonia.Controls.TextBlock
            {
                Text = $"Room {roomCode} - {(_fm.IsRoomHost ? "host" : "guest")}, {System.Math.Max(peers, 1)} in session",
                Foreground = gray,
                FontSize = 11
            });
        }
        else
        {
            SessionDiagContent.Children.Add(new Avalonia.Controls.TextBlock
            {
                Text = "No active session.",
                Foreground = gray,
                FontSize = 11
            });
        }
        SessionDiagPopup.IsOpen = true;
    }

    private void OnSessionInfoRelease(object sender, Avalonia.Input.PointerEventArgs e)
    {
        SessionInfoGlyph.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8C8C84"));
        SessionDiagPopup.IsOpen = false;
    }

    private void OnAudioCompressionChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_suppressToggleEvents)
            return;

        if (ElteVo.Program.CurrentUser?.HasActiveProSubscription() == true)
        {
            ElteVo.UI.Services.OverlaySettings.SetBool(
                "CompressAudioEnabled",
                CompressAudioToggle.IsChecked == true);
        }

        // Runs for non-Pro users too, so the UI is resynced even when the toggle was not saved.
        SyncAudioCompressionUi();
    }

    private void OnBitrateSliderChanged(object sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // The slider raises this for every property change, and only Value changes are handled.
        if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty || _suppressToggleEvents)
            return;
        // Rounds first, then clamps to 96..510, so 520.4 becomes 510 and 95.6 rounds to 96.
        int kbps = System.Math.Clamp((int)System.Math.Round(AudioBitrateSlider.Value), 96, 510);
        // The label is updated only while compression is on, but the value can still be saved for
        // Pro users.
        if (CompressAudioToggle.IsChecked == true)
            AudioBitrateValueLabel.Text = kbps + " kbps";
        if (ElteVo.Program.CurrentUser?.HasActiveProSubscription() == true)
            ElteVo.UI.Services.OverlaySettings.SetInt("AudioCompressBitrateKbps", kbps);
    }

    private async void OnUpgradeProClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ElteVo.UI.Services.ProUpgradeLauncherService.OpenAsync();
    }

    private void OnFlPluginLaunchersChanged(object sender, System.EventArgs e)
    {
        // Posting runs the status update on the UI thread, whichever thread raised the event.
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateFlPluginStatusUi);
    }

    /// <summary>
    /// Returns a 1 px tall Border of width w at Canvas position (x, y); Color.Parse throws if hex
    /// is not a valid colour.
    /// </summary>
    internal static Avalonia.Controls.Border MakeLine(double w, string hex, double x, double y)
    {
        return new Avalonia.Controls.Border
        {
            Width = w,
            Height = 1,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(hex)),
            [Avalonia.Controls.Canvas.LeftProperty] = x,
            [Avalonia.Controls.Canvas.TopProperty] = y
        };
    }
}
