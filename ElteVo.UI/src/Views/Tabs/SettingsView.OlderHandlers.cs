using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using ElteVo.UI.Controls;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using FendeNor.Engine.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace ElteVo.UI.Views.Tabs
{
    public partial class SettingsView : UserControl
    {
        private static readonly double[] TabX = { 0, 90, 180 };

        private static readonly (string Label, int Kbps, int FrameMs)[] VoiceQualityPresets =
        {
            ("Voice · 32 kbps · 10 ms", 32, 10),
            ("Balanced · 64 kbps · 10 ms", 64, 10),
            ("High · 128 kbps · 10 ms", 128, 10),
            ("Studio · 256 kbps · 10 ms", 256, 10),
            ("Ultra · 510 kbps · 10 ms", 510, 10),
        };

        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)

        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }


            var nameScope = this.FindNameScope();
            GeneralTab = nameScope?.Find<Button>("GeneralTab");
            AudioTab = nameScope?.Find<Button>("AudioTab");
            AccountTab = nameScope?.Find<Button>("AccountTab");
            TabIndicator = nameScope?.Find<Border>("TabIndicator");
            GeneralContainer = nameScope?.Find<ScrollViewer>("GeneralContainer");
            DawTargetComboBox = nameScope?.Find<ComboBox>("DawTargetComboBox");
            RightShiftDesc = nameScope?.Find<TextBlock>("RightShiftDesc");
            RightShiftToggle = nameScope?.Find<CheckBox>("RightShiftToggle");
            RadialMenuBindButton = nameScope?.Find<Button>("RadialMenuBindButton");
            IndependentAppDesc = nameScope?.Find<TextBlock>("IndependentAppDesc");
            IndependentAppToggle = nameScope?.Find<CheckBox>("IndependentAppToggle");
            HardwareEncodingDesc = nameScope?.Find<TextBlock>("HardwareEncodingDesc");
            HardwareEncodingToggle = nameScope?.Find<CheckBox>("HardwareEncodingToggle");
            Chroma444Desc = nameScope?.Find<TextBlock>("Chroma444Desc");
            Chroma444Toggle = nameScope?.Find<CheckBox>("Chroma444Toggle");
            NativePresenterDesc = nameScope?.Find<TextBlock>("NativePresenterDesc");
            NativePresenterToggle = nameScope?.Find<CheckBox>("NativePresenterToggle");
            ForceSwRenderDesc = nameScope?.Find<TextBlock>("ForceSwRenderDesc");
            ForceSoftwareRenderingToggle = nameScope?.Find<CheckBox>("ForceSoftwareRenderingToggle");
            FfmpegStatusText = nameScope?.Find<TextBlock>("FfmpegStatusText");
            CheckFfmpegButton = nameScope?.Find<Button>("CheckFfmpegButton");
            MultiCursorV2Desc = nameScope?.Find<TextBlock>("MultiCursorV2Desc");
            MultiCursorV2Toggle = nameScope?.Find<CheckBox>("MultiCursorV2Toggle");
            MultiCursorV2Status = nameScope?.Find<TextBlock>("MultiCursorV2Status");
            CursorIndicatorsToggle = nameScope?.Find<CheckBox>("CursorIndicatorsToggle");
            ViewerCooldownHoldSlider = nameScope?.Find<Slider>("ViewerCooldownHoldSlider");
            ViewerCooldownHoldValueLabel = nameScope?.Find<TextBlock>("ViewerCooldownHoldValueLabel");
            ViewerCooldownCountdownSlider = nameScope?.Find<Slider>("ViewerCooldownCountdownSlider");
            ViewerCooldownCountdownValueLabel = nameScope?.Find<TextBlock>("ViewerCooldownCountdownValueLabel");
            HostMousePriorityDesc = nameScope?.Find<TextBlock>("HostMousePriorityDesc");
            HostMousePriorityToggle = nameScope?.Find<CheckBox>("HostMousePriorityToggle");
            CooldownTriggerComboBox = nameScope?.Find<ComboBox>("CooldownTriggerComboBox");
            AudioFileDropDesc = nameScope?.Find<TextBlock>("AudioFileDropDesc");
            AudioFileDropToggle = nameScope?.Find<CheckBox>("AudioFileDropToggle");
            OnlineListDesc = nameScope?.Find<TextBlock>("OnlineListDesc");
            OnlineListToggle = nameScope?.Find<CheckBox>("OnlineListToggle");
            InvisibleCursorDesc = nameScope?.Find<TextBlock>("InvisibleCursorDesc");
            InvisibleCursorToggle = nameScope?.Find<CheckBox>("InvisibleCursorToggle");
            P2PRegionComboBox = nameScope?.Find<ComboBox>("P2PRegionComboBox");
            AutoSelectRegionDesc = nameScope?.Find<TextBlock>("AutoSelectRegionDesc");
            AutoSelectRegionToggle = nameScope?.Find<CheckBox>("AutoSelectRegionToggle");
            ShowProjectsFolderDesc = nameScope?.Find<TextBlock>("ShowProjectsFolderDesc");
            ShowProjectsFolderToggle = nameScope?.Find<CheckBox>("ShowProjectsFolderToggle");
            VstInstallPathBox = nameScope?.Find<TextBox>("VstInstallPathBox");
            VstInstallPathBrowseBtn = nameScope?.Find<Button>("VstInstallPathBrowseBtn");
            DeveloperModeDesc = nameScope?.Find<TextBlock>("DeveloperModeDesc");
            DeveloperModeToggle = nameScope?.Find<CheckBox>("DeveloperModeToggle");
            CrossOsDesc = nameScope?.Find<TextBlock>("CrossOsDesc");
            CrossOsToggle = nameScope?.Find<CheckBox>("CrossOsToggle");
            SendBugReportButton = nameScope?.Find<Button>("SendBugReportButton");
            RunConnectionTestButton = nameScope?.Find<Button>("RunConnectionTestButton");
            AudioContainer = nameScope?.Find<ScrollViewer>("AudioContainer");
            RemoteMidiDesc = nameScope?.Find<TextBlock>("RemoteMidiDesc");
            RemoteMidiToggle = nameScope?.Find<CheckBox>("RemoteMidiToggle");
            RemoteMidiInputComboBox = nameScope?.Find<ComboBox>("RemoteMidiInputComboBox");
            RemoteMidiHintLabel = nameScope?.Find<TextBlock>("RemoteMidiHintLabel");
            VoiceEnabledDesc = nameScope?.Find<TextBlock>("VoiceEnabledDesc");
            VoiceEnabledToggle = nameScope?.Find<CheckBox>("VoiceEnabledToggle");
            VoiceInputDeviceComboBox = nameScope?.Find<ComboBox>("VoiceInputDeviceComboBox");
            VoiceOutputDeviceComboBox = nameScope?.Find<ComboBox>("VoiceOutputDeviceComboBox");
            VoiceSelfMonitorButton = nameScope?.Find<Button>("VoiceSelfMonitorButton");
            VoiceInputMeterHost = nameScope?.Find<Grid>("VoiceInputMeterHost");
            VoiceInputGainValueLabel = nameScope?.Find<TextBlock>("VoiceInputGainValueLabel");
            VoiceInputGainSlider = nameScope?.Find<Slider>("VoiceInputGainSlider");
            VoiceNoiseDesc = nameScope?.Find<TextBlock>("VoiceNoiseDesc");
            VoiceNoiseSuppressionToggle = nameScope?.Find<CheckBox>("VoiceNoiseSuppressionToggle");
            VoiceCompressorDesc = nameScope?.Find<TextBlock>("VoiceCompressorDesc");
            VoiceCompressorGrLabel = nameScope?.Find<TextBlock>("VoiceCompressorGrLabel");
            VoiceCompressorToggle = nameScope?.Find<CheckBox>("VoiceCompressorToggle");
            VoicePttDesc = nameScope?.Find<TextBlock>("VoicePttDesc");
            VoicePushToTalkToggle = nameScope?.Find<CheckBox>("VoicePushToTalkToggle");
            VoiceQualityValueLabel = nameScope?.Find<TextBlock>("VoiceQualityValueLabel");
            VoiceQualitySlider = nameScope?.Find<Slider>("VoiceQualitySlider");
            AccountContainer = nameScope?.Find<ScrollViewer>("AccountContainer");
            AvatarFrameHost = nameScope?.Find<Grid>("AvatarFrameHost");
            AvatarHoverHost = nameScope?.Find<Grid>("AvatarHoverHost");
            UserAvatar = nameScope?.Find<Avalonia.Controls.Shapes.Ellipse>("UserAvatar");
            UserAvatarInitialText = nameScope?.Find<TextBlock>("UserAvatarInitialText");
            ChangeProfilePictureButton = nameScope?.Find<Button>("ChangeProfilePictureButton");
            PresenceStatusDot = nameScope?.Find<Avalonia.Controls.Shapes.Ellipse>("PresenceStatusDot");
            PresenceStatusDndInner = nameScope?.Find<Avalonia.Controls.Shapes.Rectangle>("PresenceStatusDndInner");
            AvatarHoverVeil = nameScope?.Find<Grid>("AvatarHoverVeil");
            UsernameLabel = nameScope?.Find<TextBlock>("UsernameLabel");
            AccountBadgeRow = nameScope?.Find<StackPanel>("AccountBadgeRow");
            SubscriptionLabel = nameScope?.Find<TextBlock>("SubscriptionLabel");
            AccountRankHost = nameScope?.Find<StackPanel>("AccountRankHost");
            PresenceHighlight = nameScope?.Find<Border>("PresenceHighlight");
            PresencePillRow = nameScope?.Find<StackPanel>("PresencePillRow");
            PresenceOptOnline = nameScope?.Find<Border>("PresenceOptOnline");
            PresenceOptOnlineText = nameScope?.Find<TextBlock>("PresenceOptOnlineText");
            PresenceOptOffline = nameScope?.Find<Border>("PresenceOptOffline");
            PresenceOptOfflineText = nameScope?.Find<TextBlock>("PresenceOptOfflineText");
            PresenceOptDnd = nameScope?.Find<Border>("PresenceOptDnd");
            PresenceOptDndText = nameScope?.Find<TextBlock>("PresenceOptDndText");
            EmailLabel = nameScope?.Find<TextBlock>("EmailLabel");
            OpenActivatePopupButton = nameScope?.Find<Button>("OpenActivatePopupButton");
            CloudStorageSubtitle = nameScope?.Find<TextBlock>("CloudStorageSubtitle");
            CloudQuotaUsedLabel = nameScope?.Find<TextBlock>("CloudQuotaUsedLabel");
            CloudQuotaTierLabel = nameScope?.Find<TextBlock>("CloudQuotaTierLabel");
            CloudQuotaBar = nameScope?.Find<Border>("CloudQuotaBar");
            CloudStorageFileCountLabel = nameScope?.Find<TextBlock>("CloudStorageFileCountLabel");
            CloudStorageRefreshButton = nameScope?.Find<Button>("CloudStorageRefreshButton");
            CloudStorageFilesList = nameScope?.Find<StackPanel>("CloudStorageFilesList");
            AccountLogoutButton = nameScope?.Find<Button>("AccountLogoutButton");
        }

        /// <summary>Queue an Account card refresh on the UI thread.</summary>
        private void PostAccountCardRefresh()
        {
            Dispatcher.UIThread.Post(RefreshAccountCard);
        }

        /// <summary>
        /// Browse for the VST3 install folder. The picked path is persisted and
        /// re-synced immediately.
        /// </summary>
        private async void OnBrowseVstInstallPathClick(object? sender, RoutedEventArgs e)
        {
            var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storageProvider is null) return;

            var folders = await storageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Pick the VST3 folder where ElteVo should install its plugins",
                AllowMultiple = false,
            });
            var folder = folders.FirstOrDefault();
            var chosenPath = folder?.TryGetLocalPath();
            if (string.IsNullOrEmpty(chosenPath)) return;

            VstInstaller.SetPathAndResync(chosenPath);
            VstInstallPathBox!.Text = chosenPath;
            UiLog.Add("VST3 install folder: " + chosenPath);
        }

        /// <summary>
        /// "Keep ElteVo open as an independent app."
        /// Persisted via <see cref="OverlaySettings.SetIndependentApp"/>.
        /// </summary>
        private void OnIndependentAppToggled(object? sender, RoutedEventArgs e)
        {
            OverlaySettings.SetIndependentApp(IndependentAppToggle.IsChecked == true);
        }

        private void OnDeveloperModeToggled(object? sender, RoutedEventArgs e)
        {
            var on = DeveloperModeToggle.IsChecked == true;
            UiLog.Add($"Developer mode {(on ? "enabled" : "disabled")}");
            DevConsole.SetEnabled(on);
            DeveloperModeChanged?.Invoke(on);
        }

        /// <summary>
        /// Cross-OS control — separate setting for remote input injection across
        /// operating systems.
        /// </summary>
        private void OnCrossOsToggled(object? sender, RoutedEventArgs e)
        {
            MacRemoteInputInjector.CrossOsEnabled = CrossOsToggle.IsChecked == true;
        }

        private void OnHardwareEncodingToggled(object? sender, RoutedEventArgs e)
        {
            StreamingCoordinator.ApplyHardwareEncodingSetting(HardwareEncodingToggle.IsChecked == true);
        }

        /// <summary>
        /// On → 4:4:4 chroma (no chroma subsampling). Off → the classic 4:2:0 stream.
        /// </summary>
        private void OnChroma444Toggled(object? sender, RoutedEventArgs e)
        {
            StreamingCoordinator.ApplyChroma444Setting(Chroma444Toggle.IsChecked == true);
        }

        /// <summary>
        /// On → the frame is drawn by the native presenter; Off → the universal path.
        /// </summary>
        private void OnNativePresenterToggled(object? sender, RoutedEventArgs e)
        {
            WriteNativePresentEnabled(NativePresenterToggle.IsChecked == true);
        }


        private void OnRadialRebindClick(object? sender, RoutedEventArgs e)
        {
            BeginRadialRebind();
        }

        private void OnAutoSelectRegionToggled(object? sender, RoutedEventArgs e)
        {
            UpdateP2PRegionPickerEnabledState();
        }

        /// <summary>
        /// Enables / disables the manual region <see cref="P2PRegionComboBox"/>
        /// based on the auto-select toggle. OFF → the user may pick a
        /// specific region. ON → the picker is greyed out.
        /// </summary>
        private void UpdateP2PRegionPickerEnabledState()
        {
            var autoOn = AutoSelectRegionToggle.IsChecked == true;
            P2PRegionComboBox.IsEnabled = !autoOn;
        }

        private void OnP2PRegionSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            var region = P2PRegionComboBox.SelectedIndex switch
            {
                1 => "Europe",
                2 => "Asia",
                3 => "Americas",
                4 => "Oceania",
                _ => (string?)null,
            };

            OverlaySettings.SetString("PreferredP2PRegion", region);
        }

        /// <summary>
        /// Persist the cooldown trigger choice as the ComboBox index. No selection
        /// falls back to index 0.
        /// </summary>
        private void OnCooldownTriggerSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            var idx = Math.Max(0, CooldownTriggerComboBox.SelectedIndex);
            OverlaySettings.SetInt("HostCooldownTrigger", idx);
        }

        private void OnViewerCooldownHoldSliderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property != RangeBase.ValueProperty) return;
            ViewerCooldownHoldValueLabel.Text = $"{(int)ViewerCooldownHoldSlider.Value} ms";
            DebouncedSave(
                "ViewerCooldownHoldMs",
                (int)ViewerCooldownHoldSlider.Value);
        }

        private void OnViewerCooldownCountdownSliderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property != RangeBase.ValueProperty) return;
            ViewerCooldownCountdownValueLabel.Text = $"{(int)ViewerCooldownCountdownSlider.Value} ms";
            DebouncedSave(
                "ViewerCooldownCountdownMs",
                (int)ViewerCooldownCountdownSlider.Value);
        }

        private void OnRemoteMidiInputSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (RemoteMidiInputComboBox.SelectedItem is string name)
                OverlaySettings.SetString("RemoteMidiInputDeviceName", name);
        }

        private void OnAvatarPointerEntered(object? sender, PointerEventArgs e)
        {
            AvatarHoverVeil.Opacity = 1;
        }

        private void OnAvatarPointerExited(object? sender, PointerEventArgs e)
        {
            AvatarHoverVeil.Opacity = 0;
        }

        private void OnCheckFfmpegClick(object? sender, RoutedEventArgs e)
        {
            FfmpegPopup.Show(FfmpegStatusText);
        }

        private void OnMultiCursorV2StatusChanged(string packageId)
        {
            Dispatcher.UIThread.Post(RefreshMultiCursorV2Status);
        }

        /// <summary>Hide the nearest Grid ancestor of the anchor (the modal host).</summary>
        internal static void CloseAnchoredModalHost(Control? anchor)
        {
            var current = anchor;
            while (current != null && current is not Grid)
                current = current.Parent as Control;

            if (current is not null)
                current.IsVisible = false;
        }
    }
}
