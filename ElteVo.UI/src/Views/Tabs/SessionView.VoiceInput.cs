using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.Core;
using ElteVo.Core.Models;
using ElteVo.Core.Theme;

namespace ElteVo.UI.Views.Tabs;

public partial class SessionView
{
    /// <summary>
    /// Main body of the Input tab: effect picker, input gain, noise suppression and a mic
    /// self-test with a live level meter.
    ///
    /// Everything here is plain form chrome, so it is built straight in code rather than in XAML.
    /// </summary>
    private void BuildVoiceInputTab()
    {
        var voice = ElteVo.Services.Voice.VoiceManager.Instance;
        VoiceInputPanel.Children.Clear();

        var unlocked = ElteVo.Services.Voice.VoiceManager.VoiceEffectsUnlocked;

        // The voice changer is a Pro feature. It stays visible on Free (so the feature is
        // discoverable and the control doesn't vanish), just locked, with only "none"
        // selectable.
        VoiceInputPanel.Children.Add(SectionLabel("Voice changer"));
        VoiceInputPanel.Children.Add(Hint(unlocked
            ? "Changes how you sound to everyone in the session."
            : "Pro feature. Everyone in the session hears the effect you pick."));

        _fxCombo = new ComboBox { Height = 36, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var fx in ElteVo.Services.Voice.VoiceEffects.Catalog)
        {
            _fxCombo.Items.Add(new ComboBoxItem
            {
                Content = fx.Name,
                Tag = fx.Id,
                IsEnabled = unlocked || fx.Id == "none",
            });
        }
        // Selection is synced before SelectionChanged is hooked, so showing the stored effect
        // doesn't write it back to the voice manager.
        SyncFxCombo();
        _fxCombo.SelectionChanged += (_, _) =>
        {
            // Items without a string Tag, or a cleared selection, leave the effect unchanged.
            if (_fxCombo.SelectedItem is ComboBoxItem { Tag: string id })
                voice.VoiceEffectId = id;
        };
        VoiceInputPanel.Children.Add(_fxCombo);

        if (!unlocked)
            VoiceInputPanel.Children.Add(Hint("Upgrade to Pro to use the voice changer."));

        // ── Input gain ─────────────────────────────────────────────
        VoiceInputPanel.Children.Add(SectionLabel("Input gain"));

        var gain = new Slider
        {
            Minimum = 0,
            Maximum = 200,
            Value = Math.Clamp(voice.Settings.InputGain * 100, 0, 200),
            Height = 28,
        };
        var gainValue = Hint($"{gain.Value:F0}%");
        gain.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every slider property; only value changes should update
            // the label and the gain.
            if (e.Property != Slider.ValueProperty) return;
            gainValue.Text = $"{gain.Value:F0}%";
            // The percentage is converted back to a multiplier, for example 75 becomes 0.75.
            voice.SetInputGain((float)(gain.Value / 100.0));
        };
        VoiceInputPanel.Children.Add(gain);
        VoiceInputPanel.Children.Add(gainValue);

        // ── Noise suppression ──────────────────────────────────────
        var ns = new CheckBox { Classes = { "PillToggle" }, IsChecked = voice.Settings.NoiseSuppression };
        ns.IsCheckedChanged += (_, _) => voice.SetNoiseSuppression(ns.IsChecked == true);
        VoiceInputPanel.Children.Add(Row("Noise suppression", "Filters fans, hum and room tone.", ns));

        // ── Self-test ──────────────────────────────────────────────
        VoiceInputPanel.Children.Add(SectionLabel("Test your microphone"));
        VoiceInputPanel.Children.Add(Hint("Plays your mic back to you, with the effect applied. Nobody else hears this."));

        _selfTestButton = new Button
        {
            Classes = { "secondary" },
            Content = "Test microphone",
            Height = 30,
            FontSize = 11.0,
            Padding = new Thickness(14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _selfTestButton.Click += (_, _) =>
        {
            voice.SelfTestActive = !voice.SelfTestActive;
            // Stopping the test zeroes the meter so it doesn't freeze on the last level reported.
            if (!voice.SelfTestActive) _levelMeter?.SetLevel(0);
        };

        _levelMeter = new ElteVo.UI.Controls.LevelMeter { Margin = new Thickness(12, 0, 0, 0) };
        var testRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        Grid.SetColumn(_selfTestButton, 0);
        Grid.SetColumn(_levelMeter, 1);
        testRow.Children.Add(_selfTestButton);
        testRow.Children.Add(_levelMeter);
        VoiceInputPanel.Children.Add(testRow);

        // Rebuilding the tab replaces the meter but keeps this one handler. Subscribing again
        // would stack duplicate handlers on the singleton.
        if (_levelHandler == null)
        {
            // The handler reads _levelMeter at call time, so it always drives the meter from the
            // most recent build. The level comes from the capture thread, so it is posted to the UI thread.
            _levelHandler = level => Dispatcher.UIThread.Post(() => ApplyMeterLevel(level));
            voice.LocalLevelChanged += _levelHandler;
        }
    }

    /// <summary>Drive the local-outgoing meter; does nothing until the meter has been built.</summary>
    private void ApplyMeterLevel(float level)
    {
        _levelMeter?.SetLevel(level);
    }

    private void SyncFxCombo()
    {
        if (_fxCombo == null) return;
        var id = ElteVo.Services.Voice.VoiceManager.Instance.VoiceEffectId;
        foreach (var item in _fxCombo.Items)
        {
            if (item is ComboBoxItem cbi && cbi.Tag as string == id)
            {
                _fxCombo.SelectedItem = cbi;
                return;
            }
        }
        // If the stored id isn't in the catalog, the first item is shown; this assumes the catalog
        // is non-empty.
        _fxCombo.SelectedIndex = 0;
    }

    // ── Tiny form-chrome helpers ─────

    private static TextBlock SectionLabel(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.Parse("#D2D2C8")),
        FontSize = 12,
        FontWeight = FontWeight.Bold,
        Margin = new Thickness(0, 6, 0, 0),
    };

    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.Parse("#6E6E64")),
        FontSize = 11,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };

    /// <summary>Label + hint on the left, a control on the right.</summary>
    private static Control Row(string title, string desc, Control right)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(Color.Parse("#D2D2C8")),
            FontSize = 12,
            FontWeight = FontWeight.Bold,
        });
        left.Children.Add(Hint(desc));
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        right.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    // ── Mic button: visual state ──────────────────────────────────

    /// <summary>
    /// Apply the shared Mic/Unmute + Deafen icon, colour and tooltip.
    ///
    /// Shows exactly ONE icon in the button:
    ///   - the mic while you are hearing people,
    ///   - the headset while you are deaf,
    /// so deafening swaps the headset in where the mic was.
    /// </summary>
    private void ApplyVoiceButtonState()
    {
        var voice = ElteVo.Services.Voice.VoiceManager.Instance;
        var deafened = voice.Deafened;
        // Deafened implies muted even if the mic is enabled, so the slash and the local ring
        // follow deafen as well as mute.
        var muted = deafened || !voice.MicEnabled;

        SwapGlyph(VoiceMicBox, !deafened);
        SwapGlyph(VoiceHeadsetBox, deafened);

        VoiceMicGlyph.Fill = muted ? VoiceMutedBrush : VoiceLiveBrush;
        VoiceHeadsetGlyph.Fill = VoiceMutedBrush;   // deafened is always the crossed icon
        VoiceSlash.Stroke = VoiceSlashBrush;

        // Dash through the slash tracks its centre line exactly; full offset hides it, zero
        // (default) draws it straight across.
        VoiceSlash.StrokeDashOffset = muted ? 0 : SlashDashLength;

        ToolTip.SetTip(VoiceMicButton, deafened
            ? "Deafened  ·  right-click to turn sound back on"
            : (muted ? "Microphone muted  ·  right-click to deafen" : "Mute microphone  ·  right-click to deafen"));

        // A muted user can't be speaking, so slot 0 is cleared straight away rather than waiting
        // for a level event that may never arrive.
        if (muted)
            SetSlotSpeaking(0, false);
    }

    /// <summary>
    /// Fade and scale between the mic and headset icons.
    ///
    /// Exactly one shows at a time, so this is a cross fade: the incoming icon comes in while
    /// the outgoing one goes out at the same moment, rather than waiting for it to finish.
    ///
    /// Hiding is deferred until the fade has finished, and skipped if a newer swap has
    /// happened since.
    /// </summary>
    private void SwapGlyph(Visual box, bool show)
    {
        if (box is not Control control) return;

        // Null transitions mark the first call. Snapping here avoids animating in from the
        // control's default opacity and scale when the view first builds.
        if (control.Transitions == null)
        {
            // First call: snap to the state, then attach the transitions later swaps use.
            control.RenderTransformOrigin = RelativePoint.Center;
            control.Opacity = show ? 1 : 0;
            control.RenderTransform = Tx.Scale(show ? 1.0 : 0.72);
            control.IsVisible = show;

            control.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty,        Duration = TimeSpan.FromMilliseconds(GlyphSwapMs), Easing = new Avalonia.Animation.Easings.CubicEaseOut() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(GlyphSwapMs), Easing = new Avalonia.Animation.Easings.CubicEaseOut() },
            };
            return;
        }

        // Visibility must come back before the fade-in starts, or the opacity transition would run
        // on a hidden control and nothing would appear.
        if (show) control.IsVisible = true;

        // Opacity and scale always move together so the cross reads as one motion.
        control.Opacity = show ? 1 : 0;
        control.RenderTransform = Tx.Scale(show ? 1.0 : 0.72);

        if (!show)
        {
            // Bumping the counter only on hides means any later hide supersedes an earlier pending
            // one; the timer checks it so an older callback can't hide a box that a newer hide now
            // owns.
            var gen = ++_glyphSwapGeneration;
            DispatcherTimer.RunOnce(() =>
            {
                if (gen != _glyphSwapGeneration) return;   // a newer swap won
                // The timer waits 180 ms against a 160 ms fade. If the box was shown again in
                // between, its opacity is heading back to 1, so it stays visible.
                if (control.Opacity < 0.01) control.IsVisible = false;
            }, TimeSpan.FromMilliseconds(180));
        }
    }

    // ── Speaking indicators ───────────────────────────────────────

    private void OnUserSpeakingChanged(string userId, bool speaking)
    {
        // Look up the slot under the lock and touch the rings, both on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            int slot;
            // The lock guards _speakingSlots against UpdateSpeakingSlotMap. SetSlotSpeaking runs
            // after the lock is released, so no UI work happens while it is held.
            lock (_speakingSlots)
            {
                // Users who aren't mapped to a tile have no ring, so their events are dropped.
                if (!_speakingSlots.TryGetValue(userId, out slot))
                    return;
            }
            SetSlotSpeaking(slot, speaking);
        });
    }

    /// <summary>
    /// Eased halo drawn behind a person's tile: fades in and breathes out to 1.06, so a voice
    /// that goes quiet doesn't snap to nothing. It eases down rather than going straight to
    /// zero, so a pause in someone's speech doesn't make the halo pop out and back.
    /// </summary>
    private void SetSlotSpeaking(int slot, bool speaking)
    {
        var ring = slot switch
        {
            0 => Slot0Ring, 1 => Slot1Ring, 2 => Slot2Ring, 3 => Slot3Ring,
            _ => null,
        };
        // Slots outside 0 to 3 have no ring and are ignored.
        if (ring == null) return;

        // Transitions are attached once, on first use, and then reused for every later change.
        if (ring.Transitions == null)
        {
            ring.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty,        Duration = TimeSpan.FromMilliseconds(RingMs), Easing = new Avalonia.Animation.Easings.CubicEaseOut() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(RingMs), Easing = new Avalonia.Animation.Easings.CubicEaseOut() },
            };
        }
        ring.RenderTransformOrigin = RelativePoint.Center;
        ring.Opacity = speaking ? 1 : 0;
        // The ring grows 6% while someone is speaking and eases back to normal size when they
        // stop.
        ring.RenderTransform = Tx.Scale(speaking ? 1.06 : 1.0);
    }

    /// <summary>
    /// Re-map each tile's index to the userId now sitting in that slot, so the ring tracks the
    /// right person when tiles reshuffle. Empty slots are skipped.
    /// </summary>
    private void UpdateSpeakingSlotMap(IReadOnlyList<string> slotUserIds)
    {
        lock (_speakingSlots)
        {
            // The map is rebuilt from scratch, so anyone who left the tiles stops being matched.
            // If an id repeats, its last slot wins.
            _speakingSlots.Clear();
            // Only four ring slots exist, so any ids past the fourth are ignored.
            for (int i = 0; i < slotUserIds.Count && i < 4; i++)
            {
                var userId = slotUserIds[i];
                if (!string.IsNullOrEmpty(userId))
                    _speakingSlots[userId] = i;
            }
        }
    }
}
