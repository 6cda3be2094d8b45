/*
 * Builds the settings panel: the constructor loads each control from stored settings, the
 * streaming coordinator or the voice manager, then attaches handlers that write changes back or
 * apply them live. For most controls the stored value is assigned before the change handler is
 * attached, so loading the panel does not save or apply anything. Combo boxes map between list
 * positions and stored strings in both directions, and sliders show their value in a label as they
 * move. The fields _activeTab and _voiceInputMeter hold the tab shown first and the input level
 * meter. While the view is in the visual tree, it listens to multi-cursor state events from the
 * coordinator, and RefreshMultiCursorV2Status builds the status line from the toggle and the
 * coordinator flags.
 */
using System;
using ElteVo.Services.Voice;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using FendeNor.Engine.Encoding.Amf;
using FendeNor.Engine.Input;
using FendeNor.Engine.Models;
using FendeNor.Engine.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ArmDot.Client;
using ElteVo.UI.Controls;

namespace ElteVo.UI.Views.Tabs
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Does all the wiring in one pass, section by section; the order inside each section
        /// matters because an assignment made after a handler is attached raises that handler.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
            // Has to come after InitializeComponent, because GeneralTab is a named control created
            // by it.
            _activeTab = GeneralTab;
            // Cosmetics changed - refresh the account card.
            Avatars.LocalCosmeticsChanged += () => Dispatcher.UIThread.Post(RefreshAccountCard);

            // DAW target - the selection is saved.
            var dawProfiles = DawProfiles.All;
            // The items are display names in the same order as dawProfiles, so a combo index is
            // also an index into dawProfiles, both when loading and when saving.
            DawTargetComboBox.ItemsSource = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(dawProfiles, p => p.DisplayName));
            // Stays 0, the first profile, when the saved key matches no profile or reading it
            // throws. Keys are compared case-insensitively, so a saved key that differs only in
            // letter case still matches.
            int dawIndex = 0;
            try
            {
                string current = DawTargetSettings.SelectedKey;
                for (int i = 0; i < dawProfiles.Count; i++)
                {
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(dawProfiles[i].Key, current))
                    {
                        dawIndex = i;
                        break;
                    }
                }
            }
            catch
            {
            }

            // Set before SelectionChanged is attached, so the initial selection is neither saved
            // nor logged.
            DawTargetComboBox.SelectedIndex = dawIndex;
            DawTargetComboBox.SelectionChanged += (_, __) =>
            {
                int selected = DawTargetComboBox.SelectedIndex;
                // SelectedIndex is -1 when nothing is selected; that case and any index past the
                // list are ignored.
                if (selected >= 0 && selected < dawProfiles.Count)
                {
                    // A failed save is swallowed, and the log line below is still written.
                    try
                    {
                        DawTargetSettings.Save(dawProfiles[selected].Key);
                    }
                    catch
                    {
                    }

                    UiLog.Add($"DAW target: {dawProfiles[selected].DisplayName}");
                }
            };
            // The order of these five names must match both region switches below: index 0 "Auto"
            // stands for no stored region.
            P2PRegionComboBox.ItemsSource = new[] { "Auto", "Europe", "Asia", "Americas", "Oceania" };

            // ── VST3 install folder ──
            VstInstallPathBox.Text = Services.VstInstaller.CurrentPath;
            VstInstallPathBrowseBtn.Click += async (_, __) =>
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // Returns without doing anything if the view has no top level or storage provider
                // to open a picker with.
                if (topLevel?.StorageProvider is not { } picker) return;
                var folders = await picker.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Pick the VST3 folder where ElteVo should install its plugins",
                    AllowMultiple = false,
                });
                // An empty result (the picker was cancelled) or a folder with no local path gives
                // null, and the return below leaves the current install path unchanged.
                var picked = System.Linq.Enumerable.FirstOrDefault(folders)?.TryGetLocalPath();
                if (string.IsNullOrEmpty(picked)) return;

                // The new path is stored and the plugins are resynced before the text box shows
                // it.
                Services.VstInstaller.SetPathAndResync(picked);
                VstInstallPathBox.Text = picked;
                UiLog.Add($"VST3 install folder: {picked}");
            };

            // ── Toggle + description wiring ──

            WireToggleDesc(RightShiftToggle, RightShiftDesc,
                "Right Shift opens the menu.",
                "Right Shift does nothing.");
            // WireToggleDesc is given the toggle, its description text and the sentences to show
            // when it is on and when it is off.
            WireToggleDesc(IndependentAppToggle, IndependentAppDesc,
                "Its own window. Restart to apply.",
                "Opens together with your DAW. Restart to apply.");
            // Assigned before the handler below is attached, so loading the stored value does not
            // call SetIndependentApp.
            IndependentAppToggle.IsChecked = OverlaySettings.IndependentAppEnabled;
            IndependentAppToggle.IsCheckedChanged += (_, __) =>
                OverlaySettings.SetIndependentApp(IndependentAppToggle.IsChecked == true);
            WireToggleDesc(HardwareEncodingToggle, HardwareEncodingDesc,
                "On the graphics card.",
                "On the CPU.");
            WireToggleDesc(NativePresenterToggle, NativePresenterDesc,
                "Newer renderer. Lower latency, fixes first-frame freezes.",
                "Standard renderer.");
            WireToggleDesc(ForceSoftwareRenderingToggle, ForceSwRenderDesc,
                "On the CPU. Restart to apply.",
                "On your graphics card. Restart to apply.");
            WireToggleDesc(MultiCursorV2Toggle, MultiCursorV2Desc,
                "Everyone gets their own pointer. Experimental.",
                "Everyone shares one pointer and takes turns.");
            WireToggleDesc(HostMousePriorityToggle, HostMousePriorityDesc,
                "Viewers pause briefly while you're active, so you don't fight the cursor.",
                "You and viewers share control freely.");
            WireToggleDesc(AudioFileDropToggle, AudioFileDropDesc,
                "Viewers can drop audio or MIDI onto the stream to import.",
                "Viewers can't drop files onto the stream.");
            WireToggleDesc(OnlineListToggle, OnlineListDesc,
                "Other producers can find you and send a request.",
                "Hidden. Only your friends can see you.");
            WireToggleDesc(InvisibleCursorToggle, InvisibleCursorDesc,
                "Cursors are hidden from OBS and screenshots.",
                "Cursors show in OBS and screenshots.");
            WireToggleDesc(AutoSelectRegionToggle, AutoSelectRegionDesc,
                "Picks the closest server for you.",
                "You choose the region above.");
            WireToggleDesc(ShowProjectsFolderToggle, ShowProjectsFolderDesc,
                "Projects folder shows in Explorer.",
                "Projects folder hidden. Your files stay.");
            WireToggleDesc(DeveloperModeToggle, DeveloperModeDesc,
                "Logs tab and extra diagnostics.",
                "Hidden, for normal use.");

            WireToggleDesc(CrossOsToggle, CrossOsDesc,
                "Ctrl acts as Cmd on a Mac host.",
                "Keys pass through literally.");
            // Besides logging, it switches the developer console and raises DeveloperModeChanged
            // with the new state for any subscriber.
            DeveloperModeToggle.IsCheckedChanged += (_, __) =>
            {
                bool devOn = DeveloperModeToggle.IsChecked == true;
                UiLog.Add($"Developer mode {(devOn ? "enabled" : "disabled")}");
                DevConsole.SetEnabled(devOn);
                DeveloperModeChanged?.Invoke(devOn);
            };

            // ── Toggle persistence (bind to key, default) ──

            BindToggle(RightShiftToggle, "RightShiftMenuToggleEnabled", true);
            // BindToggle takes the settings key and the default used when nothing is stored under
            // that key.
            BindToggle(ForceSoftwareRenderingToggle, "ForceSoftwareRendering", false);
            // The multi-cursor toggle is not bound to a settings key; its state is read from and
            // written to StreamingCoordinator.
            WireMultiCursorV2();
            BindToggle(HostMousePriorityToggle, "HostMousePriorityEnabled", true);
            BindToggle(AudioFileDropToggle, "AudioFileDropEnabled", true);
            // All three host-input toggles (mouse priority, file drop and invisible cursor) call
            // the same ApplyHostInputSettingsLive, so each change reaches the streaming
            // coordinator right away.
            HostMousePriorityToggle.IsCheckedChanged += (_, __) => StreamingCoordinator.ApplyHostInputSettingsLive();
            AudioFileDropToggle.IsCheckedChanged += (_, __) => StreamingCoordinator.ApplyHostInputSettingsLive();
            BindToggle(InvisibleCursorToggle, "InvisibleCursorInStreams", true);
            InvisibleCursorToggle.IsCheckedChanged += (_, __) => StreamingCoordinator.ApplyHostInputSettingsLive();
            WireOnlineListVisibility();
            BindToggle(ShowProjectsFolderToggle, "ShowProjectsFolder", true);
            ShowProjectsFolderToggle.IsCheckedChanged += (_, __) => ProjectsView.ApplyFolderVisibility();
            BindToggle(DeveloperModeToggle, "DeveloperMode", false);
            BindToggle(AutoSelectRegionToggle, "AutoSelectP2PRegion", true);

            BindToggle(CrossOsToggle, "CrossOsInputEnabled", true);
            // The injector gets the stored value once at load, using the same key and default as
            // BindToggle; the handler below keeps it in step after that.
            MacRemoteInputInjector.CrossOsEnabled =
                OverlaySettings.GetBool("CrossOsInputEnabled", true);
            CrossOsToggle.IsCheckedChanged += (_, __) => MacRemoteInputInjector.CrossOsEnabled =
                CrossOsToggle.IsChecked == true;

            // Runs before UseHardwareEncoding is bound, so the toggle is read only after the
            // coordinator has resolved its encoder preference.
            StreamingCoordinator.EnsureEncoderPreferenceResolved();
            BindToggle(HardwareEncodingToggle, "UseHardwareEncoding", true);

            HardwareEncodingToggle.IsCheckedChanged += (_, __) =>
                StreamingCoordinator.ApplyHardwareEncodingSetting(HardwareEncodingToggle.IsChecked == true);

            // 4:4:4 chroma - full color streaming.
            BindToggle(Chroma444Toggle, "UseChroma444", false);
            Chroma444Toggle.IsCheckedChanged += (_, __) =>
                StreamingCoordinator.ApplyChroma444Setting(Chroma444Toggle.IsChecked == true);
            WireToggleDesc(Chroma444Toggle, Chroma444Desc,
                "Full color. NVIDIA host and viewers only.",
                "Standard color (4:2:0). Best compatibility and lowest bandwidth.");

            // ── Native Presenter ──
            NativePresenterToggle.IsChecked = ReadNativePresentEnabled();
            NativePresenterToggle.IsCheckedChanged += (_, __) =>
            {
                WriteNativePresentEnabled(NativePresenterToggle.IsChecked == true);
            };

            // ── Radial menu bind ──

            RadialMenuBindButton.Content = DescribeBinding(OverlaySettings.GetString("RadialMenuBinding", "key:45"));
            RadialMenuBindButton.Click += (_, __) => BeginRadialRebind();

            // ── P2P region ──

            string savedRegion = OverlaySettings.GetString("PreferredP2PRegion", null);
            // A null or unknown saved region falls through to 0, "Auto". For example, "Asia"
            // selects index 2.
            P2PRegionComboBox.SelectedIndex = savedRegion switch
            {
                "Europe" => 1,
                "Asia" => 2,
                "Americas" => 3,
                "Oceania" => 4,
                _ => 0
            };
            // Runs once for the loaded state, and again whenever the auto-select toggle changes.
            EvalP2P();
            AutoSelectRegionToggle.IsCheckedChanged += (_, __) => EvalP2P();
            P2PRegionComboBox.SelectionChanged += (_, __) =>
            {
                // This is the reverse of the load mapping: "Auto" (0) or no selection (-1) stores
                // null, which clears the preference, so the next load shows Auto.
                string picked = P2PRegionComboBox.SelectedIndex switch
                {
                    1 => "Europe",
                    2 => "Asia",
                    3 => "Americas",
                    4 => "Oceania",
                    _ => null
                };
                OverlaySettings.SetString("PreferredP2PRegion", picked);
            };

            // ── Cooldown ──

            CooldownTriggerComboBox.SelectedIndex = Math.Clamp(OverlaySettings.GetInt("HostCooldownTrigger", 0), 0, 2);
            // Math.Max turns -1 (no selection) into 0 before saving. The load side clamps the
            // stored value to 0..2, so a stored 5 shows as 2.
            CooldownTriggerComboBox.SelectionChanged += (_, __) =>
                OverlaySettings.SetInt("HostCooldownTrigger", Math.Max(0, CooldownTriggerComboBox.SelectedIndex));

            // The defaults are 700 ms and 1500 ms. The values are assigned before the
            // PropertyChanged handlers are attached, so loading does not start a save.
            ViewerCooldownHoldSlider.Value = OverlaySettings.GetInt("ViewerCooldownHoldMs", 700);
            ViewerCooldownCountdownSlider.Value = OverlaySettings.GetInt("ViewerCooldownCountdownMs", 1500);
            ViewerCooldownHoldValueLabel.Text = $"{(int)ViewerCooldownHoldSlider.Value} ms";
            ViewerCooldownCountdownValueLabel.Text = $"{(int)ViewerCooldownCountdownSlider.Value} ms";

            // PropertyChanged fires for every property of the slider, so anything other than Value
            // is ignored. The label updates on each step, while the stored value goes through
            // DebouncedSave.
            ViewerCooldownHoldSlider.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                ViewerCooldownHoldValueLabel.Text = $"{(int)ViewerCooldownHoldSlider.Value} ms";
                DebouncedSave("ViewerCooldownHoldMs", (int)ViewerCooldownHoldSlider.Value);
            };
            ViewerCooldownCountdownSlider.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                ViewerCooldownCountdownValueLabel.Text = $"{(int)ViewerCooldownCountdownSlider.Value} ms";
                DebouncedSave("ViewerCooldownCountdownMs", (int)ViewerCooldownCountdownSlider.Value);
            };

            // ── Connectivity (remote MIDI / voice) ──

            WireToggleDesc(RemoteMidiToggle, RemoteMidiDesc,
                "A viewer's MIDI keyboard plays on your host.",
                "Viewer MIDI isn't forwarded.");
            WireToggleDesc(VoiceEnabledToggle, VoiceEnabledDesc,
                "Your voice goes to others in the session.",
                "Your mic is off.");
            WireToggleDesc(VoicePushToTalkToggle, VoicePttDesc,
                "You transmit only while your key is held.",
                "Your mic is always live.");
            WireToggleDesc(VoiceNoiseSuppressionToggle, VoiceNoiseDesc,
                "Fans, hum and room tone are filtered out of your mic.",
                "Sends your mic unfiltered.");
            WireToggleDesc(VoiceCompressorToggle, VoiceCompressorDesc,
                "Evens out your voice level - louder quiet parts, tamed peaks.",
                "Raw mic dynamics (compress in your DAW instead).");

            BindToggle(RemoteMidiToggle, "RemoteMidiEnabled", true);

            // One shared voice manager: each voice toggle is loaded from vm.Settings and then
            // calls the matching vm setter.
            var vm = VoiceManager.Instance;
            VoiceEnabledToggle.IsChecked = vm.Settings.MicEnabled;
            VoiceEnabledToggle.IsCheckedChanged += (_, __) =>
                vm.SetMicEnabled(VoiceEnabledToggle.IsChecked == true);
            // The Session tab's mic button turns the same mic on and off; the toggle follows it.
            vm.MicEnabledChanged += on => Dispatcher.UIThread.Post(() => VoiceEnabledToggle.IsChecked = on);
            VoicePushToTalkToggle.IsChecked = vm.Settings.PushToTalk;
            VoicePushToTalkToggle.IsCheckedChanged += (_, __) =>
                vm.SetPushToTalk(VoicePushToTalkToggle.IsChecked == true);
            VoiceNoiseSuppressionToggle.IsChecked = vm.Settings.NoiseSuppression;
            VoiceNoiseSuppressionToggle.IsCheckedChanged += (_, __) =>
                vm.SetNoiseSuppression(VoiceNoiseSuppressionToggle.IsChecked == true);
            VoiceCompressorToggle.IsChecked = vm.Settings.Compressor;
            VoiceCompressorToggle.IsCheckedChanged += (_, __) =>
                vm.SetCompressor(VoiceCompressorToggle.IsChecked == true);

            try
            {
                // If no MIDI inputs are found, the combo shows a single "ElteVo Bridge" entry
                // instead.
                var midiInputs = RemoteMidiInputRelay.GetAvailableInputDevices();
                string[] cmbItems = midiInputs.Count > 0
                    ? System.Linq.Enumerable.ToArray(midiInputs)
                    : new[] { "ElteVo Bridge" };
                RemoteMidiInputComboBox.ItemsSource = cmbItems;
                string remoteMidiSaved = OverlaySettings.GetString("RemoteMidiInputDeviceName", null);
                // The saved name is matched by exact string. If that device is no longer in the
                // list, IndexOf returns -1 and the first entry is selected.
                int remoteMidiIdx = remoteMidiSaved != null ? Array.IndexOf(cmbItems, remoteMidiSaved) : -1;
                RemoteMidiInputComboBox.SelectedIndex = remoteMidiIdx >= 0 ? remoteMidiIdx : 0;
                RemoteMidiInputComboBox.SelectionChanged += (_, __) =>
                {
                    // Stores the item's display string as the device name.
                    if (RemoteMidiInputComboBox.SelectedItem is string deviceId)
                        OverlaySettings.SetString("RemoteMidiInputDeviceName", deviceId);
                };
            }
            catch
            {
                // Any failure while listing devices or restoring the selection leaves the single
                // fallback entry selected.
                RemoteMidiInputComboBox.ItemsSource = new[] { "ElteVo Bridge" };
                RemoteMidiInputComboBox.SelectedIndex = 0;
            }

            PopulateVoiceDeviceCombos(vm);

            // Quality - a 5-step preset; maps onto the voice manager's bitrate + complexity.
            int presetIdx = vm.Settings.QualityBitrateKbps switch
            {
                <= 32 => 0, <= 64 => 1, <= 128 => 2, <= 256 => 3, _ => 4,
            };
            // The bitrate is bucketed into one of the five slider steps: 96 kbps is above 64 and
            // at most 128, so it gives step 2; 300 kbps gives step 4.
            VoiceQualitySlider.Value = presetIdx;
            // Gain is stored as a factor and shown as a percent limited to 0..200: a gain of 1.25
            // shows as 125, and 3.0 is clamped to 200.
            VoiceInputGainSlider.Value = Math.Clamp((int)Math.Round(vm.Settings.InputGain * 100f), 0, 200);
            UpdateVoiceQualityLabels();
            VoiceInputGainValueLabel.Text = $"{(int)VoiceInputGainSlider.Value}%";
            VoiceQualitySlider.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                // The slider value is clamped to the array bounds before indexing; Item2 and Item3
                // of the chosen preset go to SetQualityPreset.
                var preset = VoiceQualityPresets[Math.Clamp((int)VoiceQualitySlider.Value, 0, VoiceQualityPresets.Length - 1)];
                vm.SetQualityPreset(preset.Item2, preset.Item3);
                UpdateVoiceQualityLabels();
            };
            VoiceInputGainSlider.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                VoiceInputGainValueLabel.Text = $"{(int)VoiceInputGainSlider.Value}%";
                // Dividing by 100 reverses the load conversion: 150% becomes a gain of 1.5.
                vm.SetInputGain((float)(VoiceInputGainSlider.Value / 100.0));
            };

            // Own input level meter, updated from the voice manager's level event.
            _voiceInputMeter = new LevelMeter();
            // The meter is created in code and added to its host panel, and it is kept in
            // _voiceInputMeter for the level updates below.
            VoiceInputMeterHost.Children.Add(_voiceInputMeter);
            // The meter and the label are controls, so each level update is posted to the UI
            // thread.
            vm.LocalLevelChanged += level => Dispatcher.UIThread.Post(() =>
            {
                _voiceInputMeter?.SetLevel(level);
                // Gain reduction readout only when the compressor is actually squashing something audible.
                float gr = vm.CompressorGainReductionDb;
                // The label is blank when the compressor toggle is off or the reduction is below
                // 0.5 dB. A value of 3.2 shows as "-3 dB", because F0 rounds to a whole number.
                VoiceCompressorGrLabel.Text = VoiceCompressorToggle.IsChecked == true && gr >= 0.5f ? $"-{gr:F0} dB" : "";
            });

            // ── Avatar hover veil (starts faded) ──

            AvatarHoverHost.PointerEntered += (_, __) => AvatarHoverVeil.Opacity = 1;
            // The veil is shown only while the pointer is over the avatar area.
            AvatarHoverHost.PointerExited += (_, __) => AvatarHoverVeil.Opacity = 0;

            // ── Presence state selector rings (host fallback) ──

            RepaintPresenceSelectorRings();

            // ── Account ──

            WireAccountSection();

            // ── Utility buttons ──

            SendBugReportButton.Click += (_, __) => BugReportPopup.Show();
            // Each utility button opens its popup; the FFmpeg popup also gets the status text
            // block.
            RunConnectionTestButton.Click += (_, __) => ConnectionTestPopup.Show();
            CheckFfmpegButton.Click += (_, __) => FfmpegPopup.Show(FfmpegStatusText);

            // Reflect current state - in its own try so a failure can't blank the whole panel.
            try
            {
                // Counts as ready if the libraries are on disk or already loaded; if the check
                // throws, the status text keeps its default.
                bool ffmpegReady = FFmpegRuntime.DllsPresentOnDisk() || FFmpegRuntime.IsLoaded;
                FfmpegStatusText.Text = ffmpegReady
                    ? "Installed. Hardware video encoding is ready."
                    : "Not installed. Click to download the video components.";
            }
            catch
            {
            }

            // Called last, after every control has been loaded and wired.
            AdaptForPlatform();
        }

        // ── Multi-cursor V2 pills + help ──────────────────────────────────────

        private void WireMultiCursorV2()
        {
            // Loaded from the coordinator, then the status line is set to match before any handler
            // exists.
            MultiCursorV2Toggle.IsChecked = Services.StreamingCoordinator.MultiCursorEnabled;
            RefreshMultiCursorV2Status();

            MultiCursorV2Toggle.IsCheckedChanged += (_, __) =>
            {
                Services.StreamingCoordinator.SetMultiCursorEnabled(
                    MultiCursorV2Toggle.IsChecked == true);
                RefreshMultiCursorV2Status();
            };
            // This toggle also refreshes the status line, although the text depends only on the
            // multi-cursor toggle and the coordinator flags.
            CursorIndicatorsToggle.IsChecked = Services.StreamingCoordinator.CursorIndicatorsEnabled;
            CursorIndicatorsToggle.IsCheckedChanged += (_, __) =>
            {
                Services.StreamingCoordinator.SetCursorIndicatorsEnabled(
                    CursorIndicatorsToggle.IsChecked == true);
                RefreshMultiCursorV2Status();
            };

            // React to live state changes without polling.
            AttachedToVisualTree += (_, __) =>
            {
                // The handler is added on each attach and removed on each detach, so the
                // coordinator's static event does not keep calling a view that has left the tree.
                // The toggle is re-read because the state may have changed while the view was
                // detached.
                Services.StreamingCoordinator.MultiCursorStateChanged += OnMultiCursorStateChanged;
                MultiCursorV2Toggle.IsChecked = Services.StreamingCoordinator.MultiCursorEnabled;
                RefreshMultiCursorV2Status();
            };
            DetachedFromVisualTree += (_, __) =>
            {
                // Removal failures are ignored, so detaching cannot throw.
                try { Services.StreamingCoordinator.MultiCursorStateChanged -= OnMultiCursorStateChanged; }
                catch { }
            };
        }

        /// <summary>
        /// Hidden while the toggle is off. When it is on, the text follows a fixed order: active
        /// comes first, then idle with no session, and otherwise "Not active: " followed by the
        /// coordinator's status and a period.
        /// </summary>
        private void RefreshMultiCursorV2Status()
        {
            try
            {
                // Reads the toggle rather than the coordinator, so the line appears as soon as the
                // user switches it on.
                bool enabled = MultiCursorV2Toggle.IsChecked == true;
                MultiCursorV2Status.IsVisible = enabled;
                if (!enabled) return;
                MultiCursorV2Status.Text = Services.StreamingCoordinator.MultiCursorActive
                    ? "Active in your DAW now."
                    : Services.StreamingCoordinator.MultiCursorIdleNoSession
                        ? "Starts when you go live."
                        : "Not active: " + Services.StreamingCoordinator.MultiCursorStatus + ".";
            }
            catch { }
        }
    }
}
