/*
 * Builds and drives parts of the settings screen: rows for the cloud file list, the tab switcher,
 * the presence picker, voice device and quality controls, and the microphone test toggle. A file
 * row deletes through the chat file service, then reloads the whole list. Choosing a presence
 * updates shared `_presence`, repaints the selector, and sends the status to the server only when
 * logged in. Device combos are filled from the capture and output services, with index 0 reserved
 * for the system default. Changes are passed to `VoiceManager`.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Controls;
using ElteVo.Services.Voice;
using ElteVo.UI.Services;
using ElteVo.UI.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteVo.UI.Views.Tabs
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Returns a bordered row: file name and size/date on the left, a delete button on the
        /// right. The `fileId` is captured by the delete handler, so each row deletes only its own
        /// file.
        /// </summary>
        private Control BuildCloudFileRow(string fileId, long size, DateTime modifiedUtc)
        {
            // Ids longer than 24 characters keep the first 12 and last 8 around "...", so a
            // 30-character id shows as 23 characters.
            var name = fileId.Length <= 24 ? fileId : fileId[..12] + "..." + fileId[^8..];

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = name,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 210)),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // `DateTime.MinValue` means no known date, so only the size is shown; otherwise the
            // UTC time is shown as a local date.
            info.Children.Add(new TextBlock
            {
                Text = modifiedUtc == DateTime.MinValue
                    ? FmtBytes(size)
                    : $"{FmtBytes(size)}  ·  {modifiedUtc.ToLocalTime():MMM d, yyyy}",
                Foreground = new SolidColorBrush(Color.FromRgb(114, 114, 106)),
                FontSize = 10,
                Margin = new Thickness(0, 1, 0, 0)
            });

            var trash = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M 4,5 L 16,5 M 7,5 L 7,3 L 13,3 L 13,5 M 5,5 L 6,17 L 14,17 L 15,5 M 9,8 L 9,14 M 11,8 L 11,14"),
                Stroke = new SolidColorBrush(Color.FromRgb(150, 152, 157)),
                StrokeThickness = 1.4,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = 16,
                Height = 16,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            // A `Border` with a hand cursor and pointer handlers serves as the button instead of a
            // `Button` control.
            var deleteBtn = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = trash,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            ToolTip.SetTip(deleteBtn, "Delete file");
            // Hand-rolled hover feedback: swap the styles directly.
            deleteBtn.PointerEntered += (_, _) =>
            {
                // Alpha 51 of 255 gives a roughly 20% tint of the same red used for the icon
                // stroke.
                deleteBtn.Background = new SolidColorBrush(Color.FromArgb(51, 237, 66, 69));
                trash.Stroke = new SolidColorBrush(Color.FromRgb(237, 66, 69));
            };
            deleteBtn.PointerExited += (_, _) =>
            {
                // Restores exactly the colors set at construction, so the hover look leaves no
                // trace.
                deleteBtn.Background = Brushes.Transparent;
                trash.Stroke = new SolidColorBrush(Color.FromRgb(150, 152, 157));
            };
            // Per-row flag, captured by the closure, that blocks a second delete while the first
            // is still awaiting.
            var deleting = false;
            deleteBtn.PointerReleased += async (_, e) =>
            {
                // Acts only on release of the left button, so right or middle clicks do nothing.
                if (deleting || e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left) return;
                deleting = true;
                deleteBtn.IsHitTestVisible = false;
                deleteBtn.Opacity = 0.4;
                try
                {
                    // On success the list is reloaded and the handler returns without re-enabling
                    // this button.
                    if (await ElteVo.Program.ChatFiles.DeleteAsync(fileId))
                    {
                        await RefreshCloudStorageAsync();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    UI.Diagnostics.UiLog.Add($"Cloud file delete failed: {ex.Message}");
                }
                // Reached when the delete returns false or throws; the button becomes clickable
                // and opaque again so the user can retry.
                deleteBtn.IsHitTestVisible = true;
                deleteBtn.Opacity = 1;
                deleting = false;
            };

            // The star column takes the remaining width so long names trim, while the auto column
            // keeps the button at its natural size on the right.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);
            Grid.SetColumn(deleteBtn, 1);
            grid.Children.Add(deleteBtn);

            return new Border
            {
                Padding = new Thickness(4, 6, 4, 6),
                BorderBrush = new SolidColorBrush(Color.FromRgb(31, 31, 34)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid
            };
        }

        /// <summary>
        /// Keeps `desc` showing `onText` or `offText` to match the checkbox. Null or indeterminate
        /// `IsChecked` counts as off.
        /// </summary>
        private static void WireToggleDesc(CheckBox toggle, TextBlock desc, string onText, string offText)
        {
            void Update() => desc.Text = toggle.IsChecked == true ? onText : offText;
            toggle.IsCheckedChanged += (_, _) => Update();
            // The first call sets the text for the initial state, before any change event fires.
            Update();
        }

        /// <summary>
        /// Tab buttons carry their index as a string `Tag`; a missing tag reads as 0. Clicking the
        /// active tab does nothing.
        /// </summary>
        private void Tab_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn == _activeTab) return;
            // The previous index comes from the old active tab, or 0 when none is set yet, and is
            // only used to pick the swipe direction.
            var prevIdx = int.Parse(_activeTab?.Tag as string ?? "0");
            _activeTab?.Classes.Remove("active");
            btn.Classes.Add("active");
            _activeTab = btn;
            var idx = int.Parse(btn.Tag as string ?? "0");
            // Moves the indicator under the chosen tab, using a fixed 21 offset plus that tab's
            // entry in `TabX`.
            Canvas.SetLeft(TabIndicator, 21 + TabX[idx]);
            GeneralContainer.IsVisible = idx == 0;
            AudioContainer.IsVisible = idx == 1;
            AccountContainer.IsVisible = idx == 2;
            Control content = idx == 1 ? AudioContainer : idx == 2 ? AccountContainer : GeneralContainer;
            // Moving from tab 0 to 2 swipes with 1; moving from 2 to 0 swipes with -1.
            Tx.SwipeIn(content, idx > prevIdx ? 1 : -1);
        }

        /// <summary>
        /// Goes through `Tab_Click` so visibility, the indicator and the animation match a real
        /// click. It does nothing if that tab is already active.
        /// </summary>
        internal void SelectTabForShot(int idx)
        {
            var btn = idx == 1 ? AudioTab : idx == 2 ? AccountTab : GeneralTab;
            Tab_Click(btn, new RoutedEventArgs());
        }

        private void PresenceOptOnline_Click(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
            => SetPresence(Presence.Online);

        private void PresenceOptOffline_Click(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
            => SetPresence(Presence.Offline);

        private void PresenceOptDnd_Click(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
            => SetPresence(Presence.Dnd);

        /// <summary>
        /// Local state and visuals change first, so the picker responds even when offline. The
        /// server call is fire-and-forget with the enum's integer value.
        /// </summary>
        private void SetPresence(Presence p)
        {
            _presence = p;
            RepaintPresenceSelectorRings();
            if (Services.CoreBootstrap.IsLoggedIn) _ = SignalRService.Instance.SetUserStatusAsync((int)p);
        }

        private void RepaintPresenceSelectorRings()
        {
            PaintPresenceLabel(PresenceOptOnlineText, _presence == Presence.Online);
            PaintPresenceLabel(PresenceOptOfflineText, _presence == Presence.Offline);
            PaintPresenceLabel(PresenceOptDndText, _presence == Presence.Dnd);
            // Any value other than `Online` or `Offline` falls through to the DND pill, matching
            // the red dot below.
            var selected = _presence switch
            {
                Presence.Online => PresenceOptOnline,
                Presence.Offline => PresenceOptOffline,
                _ => PresenceOptDnd
            };
            MovePresenceHighlight(selected);
            PresenceStatusDot.Fill = new SolidColorBrush(_presence switch
            {
                Presence.Online => Color.Parse("#43B581"),
                Presence.Offline => Color.Parse("#747F8D"),
                _ => Color.Parse("#ED4A4A")
            }, 1);
            // The inner DND mark appears only for `Dnd`; the other states show just the colored
            // dot.
            PresenceStatusDndInner.IsVisible = _presence == Presence.Dnd;
        }

        private static void PaintPresenceLabel(TextBlock label, bool selected)
            => label.Foreground = new SolidColorBrush(Color.Parse(selected ? "#EDEDE3" : "#8A8A80"), 1);

        /// <summary>
        /// Before layout, the pill's bounds are zero, so the call reposts itself at `Loaded`
        /// priority. Attempt 0 through 11 each repost, giving 12 retries before it gives up
        /// silently.
        /// </summary>
        private void MovePresenceHighlight(Border pill, int attempt = 0)
        {
            if (PresenceHighlight == null) return;
            var b = pill.Bounds;
            if (b.Width <= 0 || b.Height <= 0)
            {
                if (attempt < 12) Dispatcher.UIThread.Post(() => MovePresenceHighlight(pill, attempt + 1), DispatcherPriority.Loaded);
                return;
            }
            // Vertical position and height are set on every placement; only the horizontal move is
            // animated or snapped.
            Canvas.SetTop(PresenceHighlight, b.Y);
            PresenceHighlight.Height = b.Height;
            // Zero width means the highlight has never been placed.
            if (PresenceHighlight.Width <= 0)
            {
                // First placement: snap into position without animating across from the left.
                var saved = PresenceHighlight.Transitions;
                // With transitions removed, the first placement jumps straight to the pill.
                PresenceHighlight.Transitions = null;
                Canvas.SetLeft(PresenceHighlight, b.X);
                PresenceHighlight.Width = b.Width;
                // Transitions are restored at `Background` priority, after the pending position
                // change is handled, so later moves animate again.
                Dispatcher.UIThread.Post(() => { if (PresenceHighlight != null) PresenceHighlight.Transitions = saved; }, DispatcherPriority.Background);
                return;
            }
            Canvas.SetLeft(PresenceHighlight, b.X);
            PresenceHighlight.Width = b.Width;
        }

        /// <summary>
        /// Entry 0 of each combo is the system default. A saved name that is null or not in the
        /// list falls back to 0.
        /// </summary>
        private void PopulateVoiceDeviceCombos(VoiceManager vm)
        {
            try
            {
                var wasapiInputs = VoiceCaptureService.ListInputDevices();
                var inputNames = new List<string> { "Default input device" };
                inputNames.AddRange(wasapiInputs.Select(d => d.DisplayName));
                VoiceInputDeviceComboBox.ItemsSource = inputNames;
                var savedInput = vm.Settings.InputDeviceName;
                var inputIdx = savedInput != null ? inputNames.IndexOf(savedInput) : -1;
                VoiceInputDeviceComboBox.SelectedIndex = inputIdx >= 0 ? inputIdx : 0;
                // The handler is attached after the initial `SelectedIndex` is set, so restoring
                // the saved choice does not call `SetInputDevice`. Index 0, or -1 when nothing is
                // selected, passes null for the default device.
                VoiceInputDeviceComboBox.SelectionChanged += (_, _) =>
                {
                    var i = VoiceInputDeviceComboBox.SelectedIndex;
                    vm.SetInputDevice(i <= 0 ? null : (VoiceInputDeviceComboBox.SelectedItem as string));
                };
            }
            catch (Exception ex)
            {
                // When listing fails, the combo keeps only the default entry and no selection
                // handler is attached.
                UI.Diagnostics.UiLog.Add("Voice input device enumeration failed: " + ex.Message);
                VoiceInputDeviceComboBox.ItemsSource = new[] { "Default input device" };
                VoiceInputDeviceComboBox.SelectedIndex = 0;
            }
            try
            {
                // Same scheme as the input combo, for playback devices and `SetOutputDevice`.
                var wasapiOutputs = VoiceOutputService.ListOutputDevices();
                var outputNames = new List<string> { "Default output device" };
                outputNames.AddRange(wasapiOutputs.Select(d => d.DisplayName));
                VoiceOutputDeviceComboBox.ItemsSource = outputNames;
                var savedOutput = vm.Settings.OutputDeviceName;
                var outputIdx = savedOutput != null ? outputNames.IndexOf(savedOutput) : -1;
                VoiceOutputDeviceComboBox.SelectedIndex = outputIdx >= 0 ? outputIdx : 0;
                VoiceOutputDeviceComboBox.SelectionChanged += (_, _) =>
                {
                    var i = VoiceOutputDeviceComboBox.SelectedIndex;
                    vm.SetOutputDevice(i <= 0 ? null : (VoiceOutputDeviceComboBox.SelectedItem as string));
                };
            }
            catch (Exception ex)
            {
                UI.Diagnostics.UiLog.Add("Voice output device enumeration failed: " + ex.Message);
                VoiceOutputDeviceComboBox.ItemsSource = new[] { "Default output device" };
                VoiceOutputDeviceComboBox.SelectedIndex = 0;
            }
        }

        private void UpdateVoiceQualityLabels()
        {
            // The slider value is truncated and clamped into the preset range. With 5 presets, 7.6
            // becomes 7, then 4.
            var idx = Math.Clamp((int)VoiceQualitySlider.Value, 0, VoiceQualityPresets.Length - 1);
            var (label, kbps, frameMs) = VoiceQualityPresets[idx];
            VoiceQualityValueLabel.Text = label;
            // Only the tooltip text depends on this threshold: 96 kbps or more is labelled CELT,
            // so 64 kbps reads as SILK.
            var codec = kbps >= 96 ? "Music codec (CELT)" : "VoIP codec (SILK)";
            ToolTip.SetTip(VoiceQualitySlider, $"{kbps} kbps · {frameMs} ms · {codec} · 32-bit float capture");
        }

        private void VoiceSelfMonitor_Click(object? sender, RoutedEventArgs e)
        {
            // The button's look and text flip before the `VoiceManager` call, so they change even
            // if enabling self-monitor throws.
            _micTestRunning = !_micTestRunning;
            // When starting, "secondary" is removed and "primary" added; when stopping, the
            // reverse.
            VoiceSelfMonitorButton.Classes.Remove(_micTestRunning ? "secondary" : "primary");
            VoiceSelfMonitorButton.Classes.Add(_micTestRunning ? "primary" : "secondary");
            VoiceSelfMonitorButton.Content = _micTestRunning ? "Stop test" : "Test microphone";
            try { VoiceManager.Instance.SelfMonitorEnabled = _micTestRunning; }
            catch (Exception ex) { UI.Diagnostics.UiLog.Add("Mic self-monitor failed: " + ex.Message); }
            // Stopping resets the input meter to silence; the null check covers a meter that was
            // never created.
            if (!_micTestRunning) _voiceInputMeter?.SetLevel(0f);
        }

        /// <summary>
        /// Raises `ActivateLicenseRequested`; with no subscriber, nothing happens.
        /// </summary>
        private void OpenActivatePopup_Click(object? sender, RoutedEventArgs e)
            => ActivateLicenseRequested?.Invoke();
    }
}
