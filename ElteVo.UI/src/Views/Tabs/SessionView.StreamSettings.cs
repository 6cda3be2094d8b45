/*
 * Drives the stream-settings popup of the session view: a switch for the public watch link, and a
 * window-targeting section with a three-stop mode control, a concurrent toggle and one row per DAW
 * window. The handlers change state on StreamingCoordinator and then redraw from it.
 * RefreshWindowRouting is the shared redraw path: it sets the status, segment styles, thumb
 * position and hint, then rebuilds the window list through RebuildWindowRoutingList. Each row is
 * built from the coordinator's owner, block and viewer data plus the local preview colour map, and
 * its owner and block chips pass changes back, with block choices ending in another refresh. A
 * busy flag lets only one public-link start or stop run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using FendeNor.Engine.Input.WindowRouting;
using ElteVo.UI.Services;

namespace ElteVo.UI.Views.Tabs;

/// <summary>
/// Everything behind the cog that opens stream controls: the public watch
/// link, and window targeting (off, assigned, or strict).
/// </summary>
public partial class SessionView
{
    // A slot springs in (scale + fade) while its name fades in beside it.
    private static void AnimateSlotIn(Control slot, Control name)
    {
        // Transitions are cleared first so the start values below (scale 0.55, opacity 0) apply at
        // once instead of animating from whatever the slot showed before.
        slot.RenderTransformOrigin = RelativePoint.Center;
        slot.Transitions = null;
        slot.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(0.55)");
        slot.Opacity = 0;
        name.Opacity = 0;

        // Posted at Background priority so the start values take effect before the transitions are
        // attached; setting the targets in the same pass would jump straight to them.
        Dispatcher.UIThread.Post(() =>
        {
            // The Canvas.Left transitions do nothing in the spring itself; they make any later
            // change of position slide over 320 ms instead of jumping.
            slot.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(360),
                    Easing = new Avalonia.Animation.Easings.BackEaseOut(),
                },
                new DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(240),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                },
                new DoubleTransition
                {
                    Property = Canvas.LeftProperty,
                    Duration = TimeSpan.FromMilliseconds(320),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                },
            };
            name.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(240),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                },
                new DoubleTransition
                {
                    Property = Canvas.LeftProperty,
                    Duration = TimeSpan.FromMilliseconds(320),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                },
            };
            // With the transitions in place these targets animate: scale 0.55 to 1 over 360 ms
            // with a slight overshoot from BackEaseOut, and both opacities 0 to 1 over 240 ms.
            slot.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
            slot.Opacity = 1;
            name.Opacity = 1;
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Sets the popup to an explicit open or closed state, while the cog button below flips
    /// whatever _streamSettingsOpen currently holds.
    /// </summary>
    internal void ShotStreamSettings(bool open) => AnimateStreamSettingsPopup(open);

    private void StreamSettingsButton_Click(object? sender, RoutedEventArgs e)
        => AnimateStreamSettingsPopup(!_streamSettingsOpen);

    // Public link. One row toggles the link on and off. The panel under it
    // carries the URL and the hint.
    private async void PublicLinkRow_Pressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses that arrive while a start or stop is still awaiting are dropped, so two requests
        // never overlap.
        if (_publicLinkBusy) return;
        _publicLinkBusy = true;
        try
        {
            // The row acts as a toggle: a running public link is stopped, otherwise one is
            // started.
            if (StreamingCoordinator.IsPublicWatchRunning)
            {
                // The first argument is kept true while stopping, so the row stays marked on until
                // the stop has finished.
                UpdatePublicLinkRow(true, "Stopping...");
                await StreamingCoordinator.StopPublicWatchAsync();
                PublicLinkPanel.IsVisible = false;
                // The URL text is emptied, which also makes the copy button do nothing until a new
                // link exists.
                PublicLinkText.Text = "";
                UpdatePublicLinkRow(false, "Off");
                return;
            }

            // The wording depends only on IsHosting: "Starting..." when already hosting, "Going
            // live..." otherwise.
            UpdatePublicLinkRow(false,
                StreamingCoordinator.IsHosting ? "Starting..." : "Going live...");
            var result = await StreamingCoordinator.StartPublicWatchAsync();
            // A null result and a result with Ok false are both treated as failure; the panel is
            // still shown so the hint can carry the message.
            if (result == null || !result.Ok)
            {
                UpdatePublicLinkRow(false, "Failed");
                PublicLinkPanel.IsVisible = true;
                PublicLinkText.Text = "";
                // Uses the result's message when there is one, else a fixed fallback.
                SetPublicLinkHint(result?.Message ?? "Could not start the public link.", "#ED4245");
                return;
            }

            UpdatePublicLinkRow(true, "Live");
            PublicLinkText.Text = result.Link ?? "";
            PublicLinkPanel.IsVisible = true;
            SetPublicLinkHint("Anyone with this link can watch in their browser. Copied to clipboard.", "#23A55A");
            // The link is copied after it is on screen, so it stays visible to copy by hand if the
            // clipboard is missing.
            await CopyToClipboardAsync(result.Link ?? "");
        }
        catch (Exception ex)
        {
            // Any exception from the start or stop lands here and its message becomes the hint.
            UpdatePublicLinkRow(false, "Error");
            PublicLinkPanel.IsVisible = true;
            SetPublicLinkHint(ex.Message, "#ED4245");
        }
        finally
        {
            // Cleared in finally so a failure or exception never leaves the row stuck and ignoring
            // presses.
            _publicLinkBusy = false;
        }
    }

    private async void PublicLinkCopy_Click(object? sender, RoutedEventArgs e)
    {
        var link = PublicLinkText.Text;
        // Nothing is copied while no link is shown, for example after a stop or a failed start.
        if (string.IsNullOrEmpty(link)) return;
        await CopyToClipboardAsync(link);
        SetPublicLinkHint("Copied to clipboard.", "#23A55A");
    }

    private async Task CopyToClipboardAsync(string text)
    {
        try
        {
            // GetTopLevel yields null when the view is not attached to a window; then there is no
            // clipboard and nothing is copied.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null) await clipboard.SetTextAsync(text);
        }
        catch
        {
            // No clipboard, nothing to do — the link stays on screen.
        }
    }

    // Window targeting. One control with three stops. Assigned and Strict
    // reveal the concurrent control.

    private void WindowRoutingModeOff_Click(object? sender, PointerPressedEventArgs e)
        => SetWindowRoutingMode(FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Off);

    /// <summary>
    /// All three stops share one setter, so every mode change follows the same clear, set and
    /// redraw order.
    /// </summary>
    private void WindowRoutingModeAssigned_Click(object? sender, PointerPressedEventArgs e)
        => SetWindowRoutingMode(FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Assigned);

    private void WindowRoutingModeStrict_Click(object? sender, PointerPressedEventArgs e)
        => SetWindowRoutingMode(FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Strict);

    private void SetWindowRoutingMode(FendeNor.Engine.Input.WindowRouting.WindowRoutingMode mode)
    {
        // Turning routing off closes any open previews.
        if (mode == FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Off) ClearAllPreviews();
        // Previews are cleared before the coordinator changes mode, and the redraw comes last so
        // it reads the new mode.
        StreamingCoordinator.SetWindowRoutingMode(mode);
        RefreshWindowRouting();
    }

    private void WindowRoutingConcurrent_Click(object? sender, PointerPressedEventArgs e)
    {
        // Flips the coordinator's current concurrent value rather than a local copy, so the UI
        // cannot drift from it.
        StreamingCoordinator.SetWindowRoutingConcurrent(!StreamingCoordinator.WindowRoutingConcurrent);
        RefreshWindowRouting();
    }

    private void RefreshWindowRouting()
    {
        // Redraws the whole section from coordinator state alone, which lets it be called after
        // any change, in any order.
        try
        {
            var mode = StreamingCoordinator.WindowRoutingMode;
            // Assigned and Strict both count as on; only Off greys the dot and hides the
            // concurrent toggle.
            var on = mode != FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Off;

            // Any mode other than Assigned and Strict falls to the Off text, matching the Off hint
            // and thumb stop below.
            WindowRoutingStatusText.Text = mode switch
            {
                FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Assigned => "Assigned",
                FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Strict => "Strict",
                _ => "Off",
            };
            WindowRoutingStatusDot.Fill = new SolidColorBrush(
                Color.Parse(on ? "#23A55A" : "#5A5A5A"));

            // Exactly one of the three segments gets the selected style, because the mode equals
            // only one of them.
            StyleSegment(ModeSegOff, mode == FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Off);
            StyleSegment(ModeSegAssigned, mode == FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Assigned);
            StyleSegment(ModeSegStrict, mode == FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Strict);
            SlideModeThumb(mode);

            var concurrent = StreamingCoordinator.WindowRoutingConcurrent;
            // The concurrent toggle is hidden in Off, but its dot and text are still updated so
            // they are current when it shows again.
            ConcurrentToggle.IsVisible = on;
            ConcurrentDot.Fill = new SolidColorBrush(
                Color.Parse(concurrent ? "#23A55A" : "#5A5A5A"));
            ConcurrentStateText.Text = concurrent ? "on" : "off";

            WindowRoutingHint.Text = mode switch
            {
                FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Assigned =>
                    "Each person is locked to the window you give them.",
                FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Strict =>
                    "Only assigned people can click, and only in their own window.",
                _ => "Everyone shares the whole window.",
            };

            // The list is rebuilt last, after the mode and status are set.
            RebuildWindowRoutingList();
        }
        catch
        {
        }
    }

    // Weight and ink mark the picked segment.
    private static void StyleSegment(Border seg, bool selected)
    {
        // A segment whose child is not a TextBlock is left unstyled.
        if (seg.Child is not TextBlock t) return;
        t.Foreground = new SolidColorBrush(Color.Parse(selected ? "#E8E8E2" : "#8C8C84"));
        t.FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal;
    }

    // The sliding pill that marks the picked mode.
    private void SlideModeThumb(FendeNor.Engine.Input.WindowRouting.WindowRoutingMode mode)
    {
        // Maps the mode to a stop index, 0 to 2; unknown modes take stop 0, the same place as Off.
        int stop = mode switch
        {
            FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Assigned => 1,
            FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Strict => 2,
            _ => 0,
        };

        // Transitions are attached after the first placement, so the pill
        // does not slide in when it is first shown.
        var target = TransformOperations.Parse($"translateX({stop * ModeSegmentWidth}px)");
        // On the first call the pill is placed with no transition attached, so it appears in
        // place; every later call animates over 190 ms. Example: with a segment width of 60,
        // Strict gives stop 2 and a shift of 120 px.
        if (!_modeThumbArmed)
        {
            ModeThumb.RenderTransform = target;
            ModeThumb.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(190),
                    Easing = new CubicEaseOut(),
                },
            };
            _modeThumbArmed = true;
        }
        else
        {
            ModeThumb.RenderTransform = target;
        }
    }

    /// <summary>
    /// Always clears first, so each rebuild starts from an empty list.
    /// </summary>
    private void RebuildWindowRoutingList()
    {
        WindowRoutingList.Children.Clear();
        // Without hosting the list holds only a muted hint, in any mode.
        if (!StreamingCoordinator.IsHosting)
        {
            WindowRoutingList.Children.Add(MutedLine("Go live to see your DAW windows."));
            return;
        }
        // In Off the list stays empty while hosting.
        if (StreamingCoordinator.WindowRoutingMode == FendeNor.Engine.Input.WindowRouting.WindowRoutingMode.Off) return;

        var windows = StreamingCoordinator.GetDawWindows();
        var viewers = StreamingCoordinator.GetControllableViewers();
        // With no windows, the message differs by platform: macOS gets a not-available note and
        // other systems a prompt to open a DAW panel.
        if (windows.Count == 0)
        {
            WindowRoutingList.Children.Add(MutedLine(
                OperatingSystem.IsMacOS()
                    ? "Window control is not available on macOS yet."
                    : "No DAW windows found yet. Open a panel or a plugin in your DAW."));
            return;
        }

        // Previews of windows that are gone are dropped.
        PrunePreviews(windows);

        foreach (var w in windows)
            WindowRoutingList.Children.Add(BuildWindowRow(w, viewers));
    }

    private Border BuildWindowRow(
        FendeNor.Engine.Input.WindowRouting.DawWindow w,
        List<(string Id, string Username, byte Color)> viewers)
    {
        // The owner is looked up by id among the controllable viewers with ordinal matching.
        var windowId = w.Id;
        var ownerId = StreamingCoordinator.GetWindowOwner(windowId);
        var owner = viewers.FirstOrDefault(v => string.Equals(v.Id, ownerId, StringComparison.Ordinal));
        // When nothing matches, FirstOrDefault returns the default tuple whose Id is null, so
        // hasOwner needs both a stored owner id and a matching viewer. Example: the owner is "v1"
        // but v1 is not in the viewer list, so the row shows "Assign" and no owner colour.
        var hasOwner = ownerId != null && owner.Id != null;

        // The accent is the owner's colour, else the previewing colour, else grey.
        var previewing = _previewColors.TryGetValue(windowId, out var previewRing);
        // An owner's colour wins over a preview colour; a row that is neither owned nor previewed
        // gets the plain grey bar.
        var accent = hasOwner
            ? Color.FromUInt32(StreamingCoordinator.ViewerColorArgb(owner.Color))
            : previewing
                ? Color.FromUInt32(StreamingCoordinator.ViewerColorArgb(previewRing))
                : Color.Parse("#333333");

        // Despite its name this is the thin accent bar at the left of the row, not the row itself.
        var row = new Border
        {
            Width = 4,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(accent),
            Margin = new Avalonia.Thickness(0, 4, 10, 4),
        };

        var name = new TextBlock
        {
            Text = w.DisplayName(),
            Foreground = new SolidColorBrush(Color.Parse("#E4E4DE")),
            FontSize = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };

        // Name and kind sit together on the left.
        var kindChip = KindChip(w.Kind);
        // The kind chip is added only when the window's kind has a label, so some rows show the
        // name alone.
        var leftInfo = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        leftInfo.Children.Add(name);
        if (kindChip != null) leftInfo.Children.Add(kindChip);

        var ownerChip = BuildOwnerPill(windowId, owner, hasOwner, viewers);
        var blockChip = BuildBlockChip(windowId, viewers);

        var chipsRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        chipsRow.Children.Add(blockChip);
        chipsRow.Children.Add(ownerChip);

        // Three columns: the accent bar in Auto, the name and kind filling the middle, and the
        // chips in Auto at the right.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Avalonia.Thickness(10, 0, 8, 0),
        };
        content.Children.Add(row);
        Grid.SetColumn(leftInfo, 1);
        content.Children.Add(leftInfo);
        Grid.SetColumn(chipsRow, 2);
        content.Children.Add(chipsRow);

        // A previewed row gets a lighter fill and a border in the previewing colour; otherwise its
        // border is transparent.
        var rowBorder = new Border
        {
            Background = new SolidColorBrush(Color.Parse(previewing ? "#1A1A1A" : "#141414")),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Avalonia.Thickness(1),
            BorderBrush = new SolidColorBrush(previewing
                ? Color.FromUInt32(StreamingCoordinator.ViewerColorArgb(previewRing))
                : Colors.Transparent),
            Height = 38,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content,
        };
        // Pressing the row toggles the window's preview.
        rowBorder.PointerPressed += (_, _) => TogglePreview(windowId);
        return rowBorder;
    }

    // Who is driving this window: a swatch in that viewer's own colour and the
    // name, or "Assign" when nobody is.
    private Border BuildOwnerPill(string windowId, (string Id, string Username, byte Color) owner,
        bool hasOwner, List<(string Id, string Username, byte Color)> viewers)
    {
        // Holds an optional colour swatch and the owner's name or "Assign".
        var content = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // The swatch appears only with a resolved owner, in the same colour as the row's accent
        // bar.
        if (hasOwner)
        {
            content.Children.Add(new Ellipse
            {
                Width = 8,
                Height = 8,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Fill = new SolidColorBrush(Color.FromUInt32(StreamingCoordinator.ViewerColorArgb(owner.Color))),
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = hasOwner ? owner.Username : "Assign",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse(hasOwner ? "#D2D2C8" : "#7A7A72")),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });

        // The 64 minimum width keeps pills the same size whether they show "Assign" or a short
        // name.
        var chip = new Border
        {
            Background = new SolidColorBrush(hasOwner ? Color.Parse("#1E1E1E") : Colors.Transparent),
            BorderBrush = new SolidColorBrush(Color.Parse(hasOwner ? "#2A2A2A" : "#242424")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Avalonia.Thickness(8, 3),
            MinWidth = 64,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = content,
        };

        // The press is handled here so the row's own press does not fire.
        chip.PointerEntered += (_, _) => chip.Background = new SolidColorBrush(Color.Parse("#262626"));
        // The restored background uses hasOwner as it was when the row was built; the list is
        // rebuilt on refresh, so it does not go stale across changes.
        chip.PointerExited += (_, _) => chip.Background = new SolidColorBrush(hasOwner ? Color.Parse("#1E1E1E") : Colors.Transparent);
        chip.PointerPressed += (_, e) =>
        {
            // Marking the press handled keeps the row's preview toggle from also firing.
            e.Handled = true;
            CycleWindowOwner(windowId, viewers);
        };
        return chip;
    }

    // Which viewers may not use this window. It is its own column, apart
    // from the owner pill.
    private Border BuildBlockChip(string windowId,
        List<(string Id, string Username, byte Color)> viewers)
    {
        // The chip shows a count when any viewer is blocked here, for example "Blocked 2",
        // otherwise the plain "Block" label.
        var blocked = StreamingCoordinator.BlockedCountForWindow(windowId);
        var blockedHere = blocked > 0;
        var chip = new Border
        {
            Background = new SolidColorBrush(blockedHere ? Color.Parse("#2A1618") : Colors.Transparent),
            BorderBrush = new SolidColorBrush(Color.Parse(blockedHere ? "#4A2326" : "#242424")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Avalonia.Thickness(8, 3),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = blockedHere ? $"Blocked {blocked}" : "Block",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse(blockedHere ? "#ED4245" : "#7A7A72")),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            },
        };
        // The tooltip tells the host that blocked viewers keep seeing the window.
        ToolTip.SetTip(chip, "Stop chosen people using this window. They can still see it, and their clicks land nowhere.");
        chip.PointerPressed += (_, e) =>
        {
            // Handled so the press opens the picker without toggling the row's preview.
            e.Handled = true;
            // The callback builds the picker contents; each choice is run through afterClose.
            TogglePicker(chip, async afterClose =>
            {
                // Only viewers whose Color byte is below 8 are listed, each paired with whether
                // they are blocked from this window right now.
                var blocks = viewers
                    .Where(v => v.Color < 8)
                    .Select(v => (v.Id, v.Username, v.Color, StreamingCoordinator.ViewerWindowBlocked(v.Id, windowId)))
                    .ToList();
                // With no such viewers the callback returns before building any list.
                if (blocks.Count == 0) return;

                // Rows are added to the panel returned here, one per listed viewer.
                var opts = PickerList.Put(chip, "#231414", pick: false, multi: false);
                foreach (var (id, username, viewerColor, isBlocked) in blocks)
                {
                    var dot = new Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Fill = new SolidColorBrush(Color.FromUInt32(StreamingCoordinator.ViewerColorArgb(viewerColor))),
                    };
                    var label = new TextBlock
                    {
                        Text = username,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.Parse("#E4E4DE")),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    };
                    // The state text and row fill reflect each viewer's block state when the
                    // picker was built.
                    var state = new TextBlock
                    {
                        Text = isBlocked ? "Blocked" : "Allowed",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.Parse(isBlocked ? "#ED4245" : "#7A7A72")),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    };

                    // Same three-column layout as the window row: dot, name filling the middle,
                    // state on the right.
                    var line = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    };
                    Grid.SetColumn(label, 1);
                    Grid.SetColumn(state, 2);
                    line.Children.Add(dot);
                    line.Children.Add(label);
                    line.Children.Add(state);

                    var row = new Border
                    {
                        Background = new SolidColorBrush(isBlocked ? Color.Parse("#2A1618") : Colors.Transparent),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Avalonia.Thickness(6, 4),
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Child = line,
                    };
                    row.PointerEntered += (_, _) => row.Background = new SolidColorBrush(Color.Parse("#262626"));
                    // Hover out restores the fill for the state captured when the picker was
                    // built.
                    row.PointerExited += (_, _) => row.Background = new SolidColorBrush(isBlocked ? Color.Parse("#2A1618") : Colors.Transparent);
                    // Handled so the press stays inside the picker.
                    row.PointerPressed += async (_, ev) =>
                    {
                        ev.Handled = true;
                        // The change is handed to afterClose and awaited rather than run directly.
                        await afterClose(() =>
                        {
                            // Flips the state captured at build time: a blocked viewer is
                            // unblocked and an allowed one is blocked.
                            if (isBlocked) StreamingCoordinator.UnblockViewerFromWindow(id, windowId);
                            else StreamingCoordinator.BlockViewerFromWindow(id, windowId);
                            // The refresh rebuilds every row, so the block count and colours match
                            // the new state.
                            RefreshWindowRouting();
                        });
                    };
                    opts.Children.Add(row);
                }
            });
        };
        return chip;
    }

    private static Border? KindChip(FendeNor.Engine.Input.WindowRouting.DawWindowKind kind)
    {
        // Only the listed kinds get a label; any other kind maps to null.
        var label = kind switch
        {
            FendeNor.Engine.Input.WindowRouting.DawWindowKind.PianoRoll => "Piano roll",
            FendeNor.Engine.Input.WindowRouting.DawWindowKind.Playlist => "Playlist",
            FendeNor.Engine.Input.WindowRouting.DawWindowKind.Mixer => "Mixer",
            FendeNor.Engine.Input.WindowRouting.DawWindowKind.ChannelRack => "Channels",
            FendeNor.Engine.Input.WindowRouting.DawWindowKind.Browser => "Browser",
            FendeNor.Engine.Input.WindowRouting.DawWindowKind.Plugin => "Plugin",
            FendeNor.Engine.Input.WindowRouting.DawWindowKind.Main => "Main",
            _ => null,
        };
        // A null return tells BuildWindowRow to leave the chip out.
        if (label == null) return null;
        // No border; the fill alone separates it.
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#232323")),
            CornerRadius = new CornerRadius(3),
            Padding = new Avalonia.Thickness(6, 1),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 9.5,
                Foreground = new SolidColorBrush(Color.Parse("#8C8C84")),
            },
        };
    }
}
