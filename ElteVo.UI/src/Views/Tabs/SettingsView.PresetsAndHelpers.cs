using Avalonia.Controls;
using Avalonia.Threading;

namespace ElteVo.UI.Views.Tabs
{
    /// <summary>
    /// The members the built pieces use that only SettingsView.OlderHandlers.cs held (that piece stays out
    /// of the build: it carries a pasted copy of the generated InitializeComponent and handlers that
    /// repeat the constructor's wiring), plus the row hiding of AdaptForPlatform.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>Left edge of each tab, in tab order; the indicator sits 21 px into it.</summary>
        private static readonly double[] TabX = { 0, 90, 180 };

        private static readonly (string Label, int Kbps, int FrameMs)[] VoiceQualityPresets =
        {
            ("Voice · 32 kbps · 10 ms", 32, 10),
            ("Balanced · 64 kbps · 10 ms", 64, 10),
            ("High · 128 kbps · 10 ms", 128, 10),
            ("Studio · 256 kbps · 10 ms", 256, 10),
            ("Ultra · 510 kbps · 10 ms", 510, 10),
        };

        /// <summary>The manual region picker is only usable while auto-select is off.</summary>
        private void EvalP2P()
        {
            P2PRegionComboBox.IsEnabled = AutoSelectRegionToggle.IsChecked != true;
        }

        /// <summary>The coordinator raises this off the UI thread.</summary>
        private void OnMultiCursorStateChanged(string reason)
        {
            Dispatcher.UIThread.Post(RefreshMultiCursorV2Status);
        }

        /// <summary>
        /// Hides the whole setting row (the nearest "settingRow" container) that holds the control,
        /// so its title and description go with it. A control outside any row is hidden alone.
        /// </summary>
        private static void HideRow(Control control)
        {
            Control? current = control;
            while (current != null && !current.Classes.Contains("settingRow"))
                current = current.Parent as Control;
            (current ?? control).IsVisible = false;
        }
    }
}
