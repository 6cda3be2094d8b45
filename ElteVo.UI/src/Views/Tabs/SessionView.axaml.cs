using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.UI.Helpers;
using ElteVo.Services.PluginBridge;
using ElteVo.Services.SignalR;
using ElteVo.Services.SignalR.Payloads;
using ElteVo.Services.Voice;
using ElteVo.UI.Services;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.FL;
using ElteVo.Services.SignalR;
using FendeNor.Engine.Models;

namespace ElteVo.UI.Views.Tabs;

public partial class SessionView : UserControl, ITabOverlayPrewarm
{
	// ---- ElteVo Bridge plugin status card ---------------------
	//
	// Shows how many plugin bridge instances are connected. Clicking
	// the row sends test notes through the bridge.
	private EventHandler? _pluginInstancesHandler;

	/// <summary>
	/// Subscribes to bridge InstancesChanged and wires the status
	/// row's click handler.
	/// </summary>
	private void WireFlPluginStatus()
	{
		try
		{
			var bridge = PluginBridgeServer.Instance;
			// Kept in a field so the same delegate can later be removed from InstancesChanged; the
			// post moves the status refresh onto the UI thread because it touches controls.
			_pluginInstancesHandler = delegate
			{
				Dispatcher.UIThread.Post(UpdateFlPluginStatusUi);
			};
			bridge.InstancesChanged += _pluginInstancesHandler;

			FlPluginStatusRow.PointerReleased += async (_, _) =>
			{
				if (!bridge.IsAnyBridgeConnected)
				{
					FlPluginStatusText.Text = "Waiting for plugin…";
					return;
				}
				FlPluginStatusText.Text = "Sending test notes…";
				// A failed send is swallowed; the refresh below then overwrites "Sending test
				// notes…" with the real connection count.
				try { await bridge.SendTestNotesAsync(); }
				catch { }
				UpdateFlPluginStatusUi();
			};

			UpdateFlPluginStatusUi();
		}
		catch (Exception ex)
		{
			AppLogger.Trace($"[SessionView] plugin status wiring failed: {ex.Message}");
		}
	}

	private void UpdateFlPluginStatusUi()
	{
		try
		{
			int count = PluginBridgeServer.Instance.BridgeInstances.Count;
			bool connected = count > 0;

			FlPluginStatusDot.Fill = new SolidColorBrush(
				connected ? Color.FromRgb(111, 213, 138) : Color.FromRgb(128, 128, 128));

			FlPluginStatusText.Text = count switch
			{
				0 => "Not connected",
				1 => "Connected · 1 instance",
				_ => $"Connected · {count} instances"
			};
			RefreshPluginLinkRows();
		}
		catch { }
	}

	// ---- Plugin ⇄ slot linking -----------------------------------
	//
	// Each connected VST instance shows one small dropdown listing
	// the filled session slots. Picking one links that instance to
	// the selected slot. "(not linked)" clears the link for that
	// instance.

	// Selectable slot names, parallel to VoiceManager slots 0..3.
	private readonly string[] _linkSlotUserIds = new string[4];
	private readonly string[] _linkSlotUserNames = { "Slot 1", "Slot 2", "Slot 3", "Slot 4" };
	private bool _suppressLinkEvents;

	private void RefreshPluginLinkRows()
	{
		try
		{
			// Ordered by connection time so the numbering stays stable across refreshes.
			var instances = PluginBridgeServer.Instance.BridgeInstances
				.OrderBy(i => i.ConnectedAtUtc)
				.ToList();

			FlPluginLinksPanel.IsVisible = instances.Count > 0;

			FlPluginLinksItems.Children.Clear();
			// The old rows are cleared before this return, so no stale rows remain when the last
			// instance disconnects.
			if (instances.Count == 0) return;

			// n counts every instance, so a renamed instance still uses up a number; the third
			// instance is "Bridge 3" even if the second is named.
			int n = 1;
			foreach (var inst in instances)
			{
				var labelText = $"ElteVo Bridge {n}";
				if (!string.IsNullOrWhiteSpace(inst.DisplayName) &&
					!inst.DisplayName.Equals("ElteVo Bridge", StringComparison.OrdinalIgnoreCase))
				{
					labelText = inst.DisplayName;
				}
				FlPluginLinksItems.Children.Add(BuildPluginLinkRow(labelText, inst.InstanceId));
				n++;
			}
		}
		catch (Exception ex)
		{
			AppLogger.Trace("[SessionView] plugin link refresh failed: " + ex.Message);
		}
	}

	private Control BuildPluginLinkRow(string pluginLabel, string instanceId)
	{
		var row = new Grid { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
		row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
		row.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));

		var label = new TextBlock
		{
			Text = pluginLabel,
			Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xD2)),
			FontSize = 12,
			FontWeight = Avalonia.Media.FontWeight.SemiBold,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
		};
		Grid.SetColumn(label, 0);
		row.Children.Add(label);

		var combo = new ComboBox
		{
			Height = 26,
			FontSize = 11,
			Tag = instanceId,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
		};
		ToolTip.SetTip(combo, "Link this VST instance to a session user. " +
			"That user's voice and MIDI go to this plugin.");

		// Build the dropdown entries: not-linked + one per filled slot.
		var items = new List<ComboBoxItem>
		{
			new ComboBoxItem { Content = "(not linked)", Tag = (int?)null }
		};
		int? selectedIndex = null;
		// If the instance appears in more than one slot, the highest matching slot wins as the
		// shown selection.
		for (int slot = 0; slot < 4; slot++)
		{
			// Find the slot this instance is currently linked to.
			if (string.Equals(VoiceManager.Instance.GetSlotInstance(slot), instanceId,
					StringComparison.OrdinalIgnoreCase))
			{
				selectedIndex = slot;
			}
		}
		// Filled slots only (an empty seat can't steal a link).
		int idx = 0;
		for (int slot = 0; slot < 4; slot++)
		{
			if (!string.IsNullOrEmpty(_linkSlotUserIds[slot]))
			{
				items.Add(new ComboBoxItem
				{
					Content = _linkSlotUserNames[slot],
					Tag = slot
				});
				if (selectedIndex == slot)
				{
					idx = items.Count - 1;
				}
			}
		}

		combo.ItemsSource = items;
		// SelectedIndex is set before SelectionChanged is attached, so building a row never
		// rewrites a link.
		combo.SelectedIndex = idx;
		// Every refresh clears and rebuilds the rows, so each combo gets this handler once and is
		// then dropped with its row.
		combo.SelectionChanged += PluginLinkCombo_SelectionChanged;
		Grid.SetColumn(combo, 1);
		row.Children.Add(combo);

		return row;
	}

	private void PluginLinkCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (_suppressLinkEvents) return;
		try
		{
			if (sender is not ComboBox combo) return;
			var instanceId = combo.Tag as string;
			// The combo's Tag holds the instance id set when the row was built; a combo without it
			// is ignored.
			if (string.IsNullOrEmpty(instanceId)) return;

			var item = combo.SelectedItem as ComboBoxItem;
			// The "(not linked)" entry carries a null Tag, so slot is null for it and for a
			// missing selection.
			var slot = item?.Tag as int?;

			var vm = VoiceManager.Instance;
			// Clear this instance from every other slot first …
			for (int s = 0; s < 4; s++)
			{
				if (string.Equals(vm.GetSlotInstance(s), instanceId,
						StringComparison.OrdinalIgnoreCase))
					vm.SetSlotInstance(s, null);
			}
			// … then attach it to the picked slot (or leave it
			// unattached when nothing was picked).
			if (slot != null)
				vm.SetSlotInstance(slot.Value, instanceId);
		}
		catch (Exception ex)
		{
			AppLogger.Trace("[SessionView] plugin link change failed: " + ex.Message);
		}
	}

	/// <summary>
	/// Updates the cached slot user ids and names that the link
	/// dropdowns read from, and rebuilds the link rows when anything
	/// changed. Slot names are sourced from the participant's name.
	/// </summary>
	private void UpdatePluginLinkSlotLabels(IReadOnlyList<Participant> participants)
	{
		bool changed = false;
		for (int i = 0; i < 4; i++)
		{
			// Only the first four participants map to slots; missing ones become empty slots named
			// "Slot N".
			Participant? p = i < participants.Count ? participants[i] : null;
			// An empty UserId is stored as null, so an empty-string id and a missing participant
			// both count as an empty seat in the dropdowns.
			string? userId = string.IsNullOrEmpty(p?.UserId) ? null : p!.UserId;
			string name = p == null || string.IsNullOrWhiteSpace(p.Name)
				? $"Slot {i + 1}"
				: p.Name;
			if (!string.Equals(_linkSlotUserIds[i], userId, StringComparison.Ordinal) ||
				!string.Equals(_linkSlotUserNames[i], name, StringComparison.Ordinal))
			{
				changed = true;
			}
			_linkSlotUserIds[i] = userId!;
			_linkSlotUserNames[i] = name;
		}
		// Rows are rebuilt only when an id or name really changed, so unchanged participant
		// updates don't reset open dropdowns.
		if (changed) RefreshPluginLinkRows();
	}

	// ---- Stream quality presets (Low / Good / High / Custom) --------
	//
	// Preset radios set both comboboxes and apply immediately.
	// Free users get Low only; the other presets are locked (greyed out)
	// until they subscribe, and custom selections are rejected by the server.
	private void RebuildStreamControlsForCurrentTier()
	{
		var tier = ElteVo.Program.CurrentUser?.GetStreamingTier() ?? StreamingTier.Free;

		StreamQualityComboBox.Items.Clear();
		foreach (var q in StreamingTierExtensions.GetAvailableQualities(tier))
			StreamQualityComboBox.Items.Add(q.GetDisplayName());
		if (StreamQualityComboBox.Items.Count > 0)
			StreamQualityComboBox.SelectedIndex = 0;

		StreamFpsComboBox.Items.Clear();
		foreach (var fps in StreamingTierExtensions.GetAvailableFpsOptions(tier))
			StreamFpsComboBox.Items.Add(fps.GetDisplayName());
		if (StreamFpsComboBox.Items.Count > 0)
			StreamFpsComboBox.SelectedIndex = 0;

		var isPro = ElteVo.Program.CurrentUser?.HasActiveProSubscription() ?? false;
		SetPresetEnabled(StreamPresetLow,    true);
		SetPresetEnabled(StreamPresetGood,   isPro);
		SetPresetEnabled(StreamPresetHigh,   isPro);
		SetPresetEnabled(StreamPresetCustom, isPro);

		// Free users are forced to Low with both combos disabled, whatever was selected before.
		if (!isPro)
		{
			StreamPresetLow.IsChecked = true;
			StreamQualityComboBox.IsEnabled = false;
			StreamFpsComboBox.IsEnabled = false;
		}

		// Show the upsell footer for free users.
		ProUpsellRow.IsVisible = !isPro;
	}

	private void ProUpsellRow_Pressed(object sender, PointerPressedEventArgs e)
	{
		try { Process.Start(new ProcessStartInfo("https://studio-link.example/pricing") { UseShellExecute = true }); }
		catch { /* Browser launch failed - ignore silently */ }
	}

	// Restore previously saved radio selection on popup re-open.
	private void RestoreSavedStreamSelection()
	{
		var isPro = ElteVo.Program.CurrentUser?.HasActiveProSubscription() ?? false;
		// Free users never get a saved Pro preset or index restored.
		if (!isPro) return;

		var savedPreset = OverlaySettings.GetString("StreamPreset", null);
		var savedQ = OverlaySettings.GetInt("StreamQualityIndex", -1);
		var savedFps = OverlaySettings.GetInt("StreamFpsIndex", -1);

		// With nothing saved, the defaults from RebuildStreamControlsForCurrentTier stay.
		if (string.IsNullOrEmpty(savedPreset) && savedQ < 0 && savedFps < 0) return;

		// Suppression stops the radio and combo handlers from re-saving and re-applying while
		// values are restored.
		_suppressToggleEvents = true;
		try
		{
			var rb = savedPreset switch
			{
				"Low"    => StreamPresetLow,
				"Good"   => StreamPresetGood,
				"High"   => StreamPresetHigh,
				"Custom" => StreamPresetCustom,
				_        => null,
			};
			// A saved preset whose radio is locked for the current tier is not checked.
			if (rb != null && rb.IsEnabled) rb.IsChecked = true;

			// Saved indices are range-checked because the tier may now list fewer options.
			if (savedQ >= 0 && savedQ < StreamQualityComboBox.Items.Count)
				StreamQualityComboBox.SelectedIndex = savedQ;
			if (savedFps >= 0 && savedFps < StreamFpsComboBox.Items.Count)
				StreamFpsComboBox.SelectedIndex = savedFps;
		}
		finally { _suppressToggleEvents = false; }
	}

	private void WireStreamSettingHandlers()
	{
		// Each preset maps to the same quality and fps index, e.g. Good → quality 1, fps 1; Custom
		// passes -1 as a marker and keeps the current combo values.
		StreamPresetLow.IsCheckedChanged    += (s, _) => OnPresetChecked(StreamPresetLow, 0, 0, "Low");
		StreamPresetGood.IsCheckedChanged   += (s, _) => OnPresetChecked(StreamPresetGood, 1, 1, "Good");
		StreamPresetHigh.IsCheckedChanged   += (s, _) => OnPresetChecked(StreamPresetHigh, 2, 2, "High");
		StreamPresetCustom.IsCheckedChanged += (s, _) => OnPresetChecked(StreamPresetCustom, -1, -1, "Custom");

		StreamQualityComboBox.SelectionChanged += OnStreamComboChanged;
		StreamFpsComboBox.SelectionChanged     += OnStreamComboChanged;

		ShareAudioToggle.IsChecked = OverlaySettings.GetBool("ShareAudioEnabled", true);
		BlockInputToggle.IsChecked = OverlaySettings.GetBool("BlockInputEnabled", false);
		ShareAudioToggle.IsCheckedChanged += (_, _) =>
		{
			if (_suppressToggleEvents) return;
			OverlaySettings.SetBool("ShareAudioEnabled", ShareAudioToggle.IsChecked ?? false);
			StreamingCoordinator.CurrentHostService?.SetAudioEnabled(ShareAudioToggle.IsChecked ?? false);
		};
		BlockInputToggle.IsCheckedChanged += (_, _) =>
		{
			if (_suppressToggleEvents) return;
			OverlaySettings.SetBool("BlockInputEnabled", BlockInputToggle.IsChecked ?? false);
			StreamingCoordinator.ApplyHostInputSettingsLive();
		};
	}

	private void OnPresetChecked(RadioButton rb, int q, int fps, string presetName)
	{
		// IsCheckedChanged also fires when a radio is unchecked; only the newly checked one acts.
		if (_suppressToggleEvents || !rb.IsChecked.GetValueOrDefault()) return;

		// Custom: user fiddles with the combos manually; we just record the choice.
		if (q < 0)
		{
			OverlaySettings.SetString("StreamPreset", "Custom");
			OverlaySettings.SetInt("StreamQualityIndex", StreamQualityComboBox.SelectedIndex);
			OverlaySettings.SetInt("StreamFpsIndex", StreamFpsComboBox.SelectedIndex);
			return;
		}

		// Set combos programmatically without re-firing their SelectionChanged.
		_suppressToggleEvents = true;
		try
		{
			// The index is applied only if the tier lists that many entries; a missing one leaves
			// the combo as it was while the preset indices are still applied and saved.
			if (StreamQualityComboBox.Items.Count > q)
				StreamQualityComboBox.SelectedIndex = q;
			if (StreamFpsComboBox.Items.Count > fps)
				StreamFpsComboBox.SelectedIndex = fps;
		}
		finally { _suppressToggleEvents = false; }

		ApplyStreamSelection(q, fps, presetName);
	}

	private void OnStreamComboChanged(object? sender, SelectionChangedEventArgs e)
	{
		// If the user hand-edits a combo, silently switch to Custom so
		// the preset radios stay truthful.
		if (_suppressToggleEvents) return;

		// Suppressed so unchecking the presets here doesn't run OnPresetChecked.
		_suppressToggleEvents = true;
		try
		{
			StreamPresetLow.IsChecked = false;
			StreamPresetGood.IsChecked = false;
			StreamPresetHigh.IsChecked = false;
			StreamPresetCustom.IsChecked = true;
		}
		finally { _suppressToggleEvents = false; }

		int q = StreamQualityComboBox.SelectedIndex;
		int fps = StreamFpsComboBox.SelectedIndex;
		// A combo with no selection (e.g. empty list) is not applied.
		if (q < 0 || fps < 0) return;
		ApplyStreamSelection(q, fps, "Custom");
	}

	private void ApplyStreamSelection(int q, int fps, string presetName)
	{
		OverlaySettings.SetString("StreamPreset", presetName);
		OverlaySettings.SetInt("StreamQualityIndex", q);
		OverlaySettings.SetInt("StreamFpsIndex", fps);

		StreamingCoordinator.ApplyLiveStreamSettings(q, fps);

		// Ask the server to record this tier choice. Fire-and-forget on a
		// background thread — we don't block the UI on a round-trip.
		// If the server rejects (e.g. Custom picked on Free), update the
		// combo to reflect what the server actually approved.
		_ = Task.Run(async () =>
		{
			try
			{
				var svc = ElteVo.Program.SignalRService;
				if (svc == null) return;
				var (approvedQ, approvedFps, _) = await svc.RequestStreamQualityForTierAsync(q, fps)
					.ConfigureAwait(false);
				// A negative approved quality means no room, so the local choice stays as it is.
				if (approvedQ < 0) return; // not in a room — ignore silently
				// Only when the server returned different values are settings, the live stream and
				// the combos overwritten with them.
				if (approvedQ != q || approvedFps != fps)
				{
					OverlaySettings.SetInt("StreamQualityIndex", approvedQ);
					OverlaySettings.SetInt("StreamFpsIndex", approvedFps);
					StreamingCoordinator.ApplyLiveStreamSettings(approvedQ, approvedFps);
					// The request runs on the thread pool, so combo changes must be posted to the
					// UI thread; suppression keeps them from turning the preset into Custom.
					Avalonia.Threading.Dispatcher.UIThread.Post(() =>
					{
						_suppressToggleEvents = true;
						try
						{
							if (approvedQ >= 0 && approvedQ < StreamQualityComboBox.Items.Count)
								StreamQualityComboBox.SelectedIndex = approvedQ;
							if (approvedFps >= 0 && approvedFps < StreamFpsComboBox.Items.Count)
								StreamFpsComboBox.SelectedIndex = approvedFps;
						}
						finally { _suppressToggleEvents = false; }
					});
				}
			}
			catch (Exception ex)
			{
				FendeNor.Engine.Diagnostics.AppLogger.Trace(
					"[SessionView] Stream quality server-check failed: " + ex.Message);
			}
		});
	}

	private static void SetPresetEnabled(RadioButton radio, bool enabled)
	{
		radio.IsEnabled = enabled;
		// The dimming relies on the tree Border → Canvas → RadioButton; in any other layout only
		// IsEnabled changes.
		if (radio.Parent is Canvas innerCanvas && innerCanvas.Parent is Border outerBorder)
			outerBorder.Opacity = enabled ? 1.0 : 0.45;
	}

	// Fires when the watch availability or this user's Watch state
	// changes. Updates the bottom session-controls row and the
	// Watch button's tooltip.
	private void OnWatchStateChanged(bool show, string streamerUsername, bool watching)
	{
		_watchStreamLive = show;
		UpdateSessionButtons();
		// The tooltip describes the button's next action — not the
		// current state.
		ToolTip.SetTip(StreamWatchButton, watching
			? "Stop watching"
			: show
				? "Watch " + streamerUsername + "'s stream"
				: "Watch the host's stream");
	}

	/// <summary>
	/// Centralizes button stacking + visibility for the session-
	/// controls row. Buttons are packed by index (their order in
	/// the visible sequence) rather than by a fixed index-to-slot
	/// mapping, so toggle order doesn't create trailing gaps.
	///
	/// Layout rules:
	///   - Frame is 390 px wide; center at x = 195.
	///   - Button width is 50 px, buttons sit FLUSH — no gap.
	///   - The visible row is centered on the center anchor.
	///   - Toggle order: Leave → Streaming → Mic.
	/// </summary>
	private void UpdateSessionButtons()
	{
		// With no _fm the user is treated as host, so the host-only toggles stay enabled.
		bool isHost = _fm?.IsRoomHost ?? true;
		bool isConnected = _inMultiSession;
		// The Watch button shows whenever a stream is live, and for
		// guests throughout a session.
		bool wantStreamWatch = _watchStreamLive || (_inMultiSession && !isHost);

		// Make sure every button carries the rest transitions so
		// position, transform and opacity changes animate.
		EnsureButtonTransitions(LeaveSessionButton);
		EnsureButtonTransitions(StreamWatchButton);
		EnsureButtonTransitions(VoiceMicButton);

		var visibleOrder = new List<Control>();
		if (isConnected) visibleOrder.Add(LeaveSessionButton);
		if (wantStreamWatch) visibleOrder.Add(StreamWatchButton);
		// The mic is always in the row, so the list is never empty and Count - 1 is never
		// negative.
		visibleOrder.Add(VoiceMicButton);

		// Lay visible buttons FLUSH in the session card frame.
		//   frameCenter = 195  (half of 390-px frame)
		//   buttons are placed left to right, 50 px apart, so the
		//   row sits visually centered regardless of which subset
		//   is visible.
		double frameCenter = 195;
		// The row is centered on 195: three buttons give 145, 195, 245; two give 170, 220; the mic
		// alone sits at 195.
		double startLeft = frameCenter - ((visibleOrder.Count - 1) * 50.0 / 2.0);
		for (int i = 0; i < visibleOrder.Count; i++)
		{
			// Hidden buttons keep their last Left, so they fade out in place rather than sliding.
			Canvas.SetLeft(visibleOrder[i], startLeft + (i * 50));
		}

		AnimateButtonVisibility(LeaveSessionButton, isConnected);
		AnimateButtonVisibility(StreamWatchButton, wantStreamWatch);
		// The settings gear is always shown in the session-controls row.
		StreamSettingsButton.IsVisible = true;

		// Host-only toggles get disabled for non-hosts but stay visible
		// so non-hosts can see the current state of the room's settings.
		ApplyPopupTabPermissions(isHost);
		// Disabled rather than hidden so guests still see the room's current settings.
		ShareAudioToggle.IsEnabled = isHost;
		BlockInputToggle.IsEnabled = isHost;
		ToolTip.SetTip(ShareAudioToggle, isHost ? null : "Only the host controls this.");
		ToolTip.SetTip(BlockInputToggle, isHost ? null : "Only the host controls this.");

		// Public watch link row — keep the link rows in sync with the
		// live tunnel state unless an operation on it is in progress.
		bool publicWatchRunning = StreamingCoordinator.IsPublicWatchRunning;
		// While a public-link operation is busy, the row is left alone so this refresh doesn't
		// overwrite its progress state.
		if (!_publicLinkBusy)
		{
			UpdatePublicLinkRow(publicWatchRunning, publicWatchRunning ? "Live" : "Off");
			if (!publicWatchRunning)
				PublicLinkPanel.IsVisible = false;
		}
	}

	// Rest transitions for the session-control buttons: position,
	// render transform and opacity.
	private static Avalonia.Animation.Transitions ButtonRestTransitions()
	{
		return new Avalonia.Animation.Transitions
		{
			new Avalonia.Animation.DoubleTransition
			{
				Property = Canvas.LeftProperty,
				Duration = TimeSpan.FromMilliseconds(320),
				Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
			},
			new Avalonia.Animation.TransformOperationsTransition
			{
				Property = Avalonia.Visual.RenderTransformProperty,
				Duration = TimeSpan.FromMilliseconds(140),
				Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
			},
			new Avalonia.Animation.DoubleTransition
			{
				Property = Avalonia.Visual.OpacityProperty,
				Duration = TimeSpan.FromMilliseconds(200),
				Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
			},
		};
	}

	// Installs the rest transitions unless the button already has
	// both a Canvas.Left transition and a transform transition.
	private static void EnsureButtonTransitions(Control button)
	{
		var existing = button.Transitions;
		// Transitions are kept only if both a Canvas.Left transition and a transform transition
		// exist; otherwise the whole set, opacity included, is replaced.
		if (existing != null &&
			existing.OfType<Avalonia.Animation.DoubleTransition>().Any(t => t.Property == Canvas.LeftProperty) &&
			existing.OfType<Avalonia.Animation.TransformOperationsTransition>().Any())
		{
			return;
		}
		// A fresh collection per button, because one Transitions instance is built for each
		// control here.
		button.Transitions = ButtonRestTransitions();
	}
}
