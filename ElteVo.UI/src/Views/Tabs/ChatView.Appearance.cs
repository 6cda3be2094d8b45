using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;

namespace ElteVo.UI.Views.Tabs;

// Chat appearance (Pro): per-peer bubble colours, background colour or image, bubble patterns and
// their opacity. The menu rows (PeerColorMenu in ChatView.PeerColorMenu.cs) let only Pro users act; the
// choices are kept per peer in the overlay settings.
public partial class ChatView : UserControl
{
    private const string AppearanceSettingsKey = "ChatAppearance";
    private const double DefaultPatternOpacity = 0.3;
    private static bool _chatAppearanceLoaded;

    internal static string ToHexColor(Color c)
        => c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    private static void LoadChatAppearance()
    {
        lock (_chatAppearanceLock)
        {
            if (_chatAppearanceLoaded) return;
            _chatAppearanceLoaded = true;
            try
            {
                var json = OverlaySettings.GetString(AppearanceSettingsKey, "");
                if (string.IsNullOrWhiteSpace(json)) return;
                var saved = JsonSerializer.Deserialize<Dictionary<string, ChatAppearanceOverride>>(json);
                if (saved == null) return;
                foreach (var kv in saved)
                    if (kv.Value != null) _chatAppearanceByPeer[kv.Key] = kv.Value;
            }
            catch (Exception ex) { UiLog.Add("Chat appearance load failed: " + ex.Message); }
        }
    }

    private static void SaveChatAppearance()
    {
        string json;
        lock (_chatAppearanceLock)
            json = JsonSerializer.Serialize(_chatAppearanceByPeer);
        try { OverlaySettings.SetString(AppearanceSettingsKey, json); }
        catch (Exception ex) { UiLog.Add("Chat appearance save failed: " + ex.Message); }
    }

    private static void SetOverride(string peer, Action<ChatAppearanceOverride> change)
    {
        if (string.IsNullOrEmpty(peer)) return;
        lock (_chatAppearanceLock)
        {
            if (!_chatAppearanceByPeer.TryGetValue(peer, out var ov))
                _chatAppearanceByPeer[peer] = ov = new ChatAppearanceOverride();
            change(ov);
        }
        SaveChatAppearance();
    }

    private ChatAppearanceOverride? CurrentOverride()
    {
        if (_partnerName.Length == 0) return null;
        lock (_chatAppearanceLock)
            return _chatAppearanceByPeer.TryGetValue(_partnerName, out var ov) ? ov : null;
    }

    private void SetBubblePattern(string peer, bool mine, string? key)
        => SetOverride(peer, ov => { if (mine) ov.MyBubblePattern = key; else ov.TheirBubblePattern = key; });

    private void SetBubblePatternOpacity(string peer, double opacity)
        => SetOverride(peer, ov => ov.PatternOpacity = Math.Clamp(opacity, 0, 1));

    private Color ResolveBubbleColor(bool mine, Color fallback)
    {
        var hex = mine ? CurrentOverride()?.MyBubble : CurrentOverride()?.TheirBubble;
        return !string.IsNullOrEmpty(hex) && Color.TryParse(hex, out var c) ? c : fallback;
    }

    private string? ResolveBubblePattern(bool mine)
    {
        var key = mine ? CurrentOverride()?.MyBubblePattern : CurrentOverride()?.TheirBubblePattern;
        return string.IsNullOrEmpty(key) ? null : key;
    }

    private double ResolvePatternOpacity() => CurrentOverride()?.PatternOpacity ?? DefaultPatternOpacity;

    private void ApplyChatBackgroundOverride()
    {
        var ov = CurrentOverride();
        IBrush bg = DefaultChatBg;
        if (!string.IsNullOrEmpty(ov?.BackgroundImage) && File.Exists(ov.BackgroundImage))
        {
            try
            {
                if (!_chatBgBrushCache.TryGetValue(ov.BackgroundImage, out var brush))
                {
                    brush = new ImageBrush(new Bitmap(ov.BackgroundImage)) { Stretch = Stretch.UniformToFill };
                    _chatBgBrushCache[ov.BackgroundImage] = brush;
                }
                bg = brush;
            }
            catch (Exception ex) { UiLog.Add("Chat background image failed: " + ex.Message); }
        }
        else if (!string.IsNullOrEmpty(ov?.Background) && Color.TryParse(ov.Background, out var c))
        {
            bg = new SolidColorBrush(c);
        }
        Background = bg;
    }

    /// <summary>
    /// Tiling brush of a pattern: a built-in key (hot-linked image, fetched once) or a local image
    /// path. Null until the image is ready; the open chat is rebuilt when it is.
    /// </summary>
    private IBrush? BuildPatternBrush(string key, double opacity)
    {
        if (_patternBitmapCache.TryGetValue(key, out var bmp))
            return new ImageBrush(bmp)
            {
                Opacity = opacity,
                Stretch = Stretch.UniformToFill,
                TileMode = TileMode.Tile,
                DestinationRect = new RelativeRect(0, 0, 160, 160, RelativeUnit.Absolute),
            };

        lock (_patternDecodeInFlight)
            if (!_patternDecodeInFlight.Add(key)) return null;
        _ = Task.Run(async () =>
        {
            try
            {
                string? path = key;
                if (BuiltInPatternUrls.TryGetValue(key, out var url))
                {
                    Task<string> download;
                    lock (_patternDownloadLock)
                    {
                        if (!_patternDownloadTasks.TryGetValue(key, out download!))
                            _patternDownloadTasks[key] = download = DownloadPatternAsync(key, url);
                    }
                    path = await download.ConfigureAwait(false);
                }
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                await using var fs = File.OpenRead(path);
                _patternBitmapCache[key] = Bitmap.DecodeToWidth(fs, 320, BitmapInterpolationMode.HighQuality);
                RequestMessagesRebuild();
            }
            catch (Exception ex) { UiLog.Add("Chat pattern load failed (" + key + "): " + ex.Message); }
            finally
            {
                lock (_patternDecodeInFlight) _patternDecodeInFlight.Remove(key);
            }
        });
        return null;
    }

    private static async Task<string> DownloadPatternAsync(string key, string url)
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "flc-chatpatterns");
        Directory.CreateDirectory(dir);
        var dest = System.IO.Path.Combine(dir, key + System.IO.Path.GetExtension(new Uri(url).AbsolutePath));
        if (File.Exists(dest) && new FileInfo(dest).Length > 0) return dest;
        var bytes = await _urlImageHttp.GetByteArrayAsync(url).ConfigureAwait(false);
        await File.WriteAllBytesAsync(dest, bytes).ConfigureAwait(false);
        return dest;
    }

    private void ShowChatAppearanceMenu()
    {
        if (_partnerName.Length == 0) return;
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        var menu = new PeerColorMenu
        {
            view = this,
            isPro = ElteVo.Program.CurrentUser?.HasActiveProSubscription() ?? false,
            flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = stack },
            peer = _partnerName,
        };
        menu.flyout.FlyoutPresenterClasses.Add("chatmenu");
        stack.Children.Add(new TextBlock
        {
            Text = menu.isPro ? "Chat appearance" : "Chat appearance · Pro",
            Foreground = DividerBrush,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(10, 4, 10, 4),
        });
        stack.Children.Add(menu.CreateMenuRow("My bubble colour", menu.PickMyBubbleColor));
        stack.Children.Add(menu.CreateMenuRow("Their bubble colour", menu.PickTheirBubbleColor));
        stack.Children.Add(menu.CreateMenuRow("Background colour", menu.PickBackgroundColor));
        stack.Children.Add(menu.CreateMenuRow("Background image…", menu.PickBackgroundImage));
        stack.Children.Add(menu.CreateMenuRow("My bubble pattern", () => ShowPatternPicker(menu.peer, true, menu.PickMyBubblePattern)));
        stack.Children.Add(menu.CreateMenuRow("Their bubble pattern", () => ShowPatternPicker(menu.peer, false, null)));
        stack.Children.Add(menu.CreateMenuRow("Reset to default", menu.ResetAppearance));
        menu.flyout.ShowAt(_header);
    }

    /// <summary>The built-in patterns, "None", a custom image (own bubbles) and the opacity slider.</summary>
    private void ShowPatternPicker(string peer, bool mine, Action? pickCustom)
    {
        var root = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, Margin = new Thickness(4) };
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = root };
        flyout.FlyoutPresenterClasses.Add("chatmenu");
        var grid = new UniformGrid { Columns = 4 };
        void AddOption(string? key, Control face, string tip)
        {
            var cell = new Border
            {
                Width = 44, Height = 44, Margin = new Thickness(3),
                CornerRadius = new CornerRadius(4), ClipToBounds = true,
                BorderBrush = new SolidColorBrush(Color.Parse("#3A3A3D")), BorderThickness = new Thickness(1),
                Background = BubbleBrush, Cursor = new Cursor(StandardCursorType.Hand), Child = face,
            };
            ToolTip.SetTip(cell, tip);
            var option = new BubblePatternOption { owner = this, peer = peer, mine = mine, patternKey = key!, parentFlyout = flyout };
            cell.PointerReleased += option.OnPointerReleased;
            grid.Children.Add(cell);
        }
        AddOption(null, new TextBlock { Text = "None", FontSize = 10, Foreground = MenuLabelBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, "No pattern");
        foreach (var key in BuiltInPatternKeys)
            AddOption(key, new Border { Background = BuildPatternBrush(key, 1) ?? BubbleBrush }, key);
        root.Children.Add(grid);
        if (pickCustom != null)
        {
            var custom = new Button { Content = "Custom image…", HorizontalAlignment = HorizontalAlignment.Stretch };
            custom.Click += (_, _) => { flyout.Hide(); pickCustom(); };
            root.Children.Add(custom);
        }
        root.Children.Add(new TextBlock { Text = "Pattern opacity", Foreground = MenuLabelBrush, FontSize = 11.5 });
        double current;
        lock (_chatAppearanceLock)
            current = _chatAppearanceByPeer.TryGetValue(peer, out var ov) ? ov.PatternOpacity ?? DefaultPatternOpacity : DefaultPatternOpacity;
        var slider = new Slider { Minimum = 0.05, Maximum = 1, Value = current, Width = 200 };
        var opacity = new PatternOpacityState { owner = this, peer = peer, slider = slider };
        slider.ValueChanged += opacity.OnSliderValueChanged;
        root.Children.Add(slider);
        flyout.ShowAt(_header);
    }

    private void ShowColorGridPicker(Action<Color> onPicked)
    {
        var grid = new UniformGrid { Columns = 7, Margin = new Thickness(4) };
        var picker = new ColorGridPickerState
        {
            onPicked = onPicked,
            idleStroke = new SolidColorBrush(Color.Parse("#2A2A2D")),
            flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = grid },
        };
        picker.flyout.FlyoutPresenterClasses.Add("chatmenu");
        foreach (var hex in ChatPalette)
        {
            var color = Color.Parse(hex);
            var swatch = new Border
            {
                Width = 22, Height = 22, Margin = new Thickness(3),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(color),
                BorderBrush = picker.idleStroke, BorderThickness = new Thickness(1.5),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            var state = new ColorSwatchState { swatch = swatch, captured = color, picker = picker };
            swatch.PointerEntered += state.OnSwatchPointerEntered;
            swatch.PointerExited += state.OnSwatchPointerExited;
            swatch.PointerReleased += state.OnSwatchPointerReleased;
            grid.Children.Add(swatch);
        }
        picker.flyout.ShowAt(_header);
    }

    private async void PickImageThen(Action<string> onPicked)
    {
        try
        {
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (provider == null) return;
            var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose an image",
                AllowMultiple = false,
                FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
            });
            var path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
            if (!string.IsNullOrEmpty(path)) onPicked(path);
        }
        catch (Exception ex) { UiLog.Add("Chat image pick failed: " + ex.Message); }
    }
}
