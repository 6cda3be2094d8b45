using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.Services.Cosmetics;
using ElteVo.Services.SignalRService;

namespace ElteVo.UI.Controls;

/// <summary>
/// The Edit-profile popup (centred card over the shell): the own picture with a change button,
/// and the frame, effect and name-colour pickers over <see cref="CosmeticsManager.Catalog"/>.
/// Every pick is applied to <see cref="CosmeticsManager.MySelection"/>, pushed to the server
/// (with the disk copy) and repainted on every avatar through
/// <see cref="Avatars.RaiseLocalCosmeticsChanged"/>.
/// </summary>
public static partial class CosmeticsEditor
{
    private const double CardWidth = 470;
    private const double PreviewSize = 72;
    private const double SwatchSize = 40;
    private static readonly IBrush Selected = new SolidColorBrush(Color.FromRgb(0xFF, 0xE7, 0x65));
    private static readonly IBrush Unselected = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
    private static readonly IBrush TileBg = new SolidColorBrush(Color.FromRgb(0x1B, 0x1B, 0x1B));
    private static readonly IBrush Label = new SolidColorBrush(Color.FromRgb(0xD2, 0xD2, 0xC8));
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x82));

    private static bool _open;

    /// <summary>Opens the editor over the main window; a second call while it is open does nothing.</summary>
    public static void Show()
    {
        if (_open) return;
        var modal = SettingsModal.Open(CardWidth);
        if (modal == null) return;
        var (body, close) = modal.Value;
        _open = true;

        void Refresh() => Dispatcher.UIThread.Post(() => Fill(body, close));
        Action repaint = Refresh;
        Avatars.LocalCosmeticsChanged += repaint;
        // The modal's close removes the card; that ends this editor too.
        body.DetachedFromVisualTree += (_, _) =>
        {
            Avatars.LocalCosmeticsChanged -= repaint;
            _open = false;
        };
        Fill(body, close);
    }

    private static void Fill(StackPanel body, Action close)
    {
        body.Children.Clear();
        body.Spacing = 10;
        var sel = CosmeticsManager.MySelection;
        var me = ElteVo.Program.CurrentUser;
        string name = me?.Username ?? "You";
        var (_, color, pfp) = Avatars.Resolve(name);
        if (!string.IsNullOrEmpty(me?.ProfilePic)) pfp = me!.ProfilePic;

        body.Children.Add(SettingsModal.Heading("Edit profile"));
        body.Children.Add(SettingsModal.SubText("Your picture, frame, effect and name colour. Everyone sees what you pick."));

        // Preview: the own avatar exactly as others see it.
        var preview = Avatars.BuildWithCosmetics(name, color, pfp, null!, PreviewSize);
        var nameText = new TextBlock
        {
            Text = name,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = Avatars.ResolveNameBrush(null!, Label),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var change = SettingsModal.ActionButton("Change picture", primary: false, minWidth: 120);
        change.Click += (_, _) => ChangePicture(change);
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(0, 6, 0, 4),
            Children =
            {
                preview,
                new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { nameText, change } },
            },
        });

        var pickers = new StackPanel { Spacing = 8 };

        // One row of tiles per kind: "none" first, then every catalog item of that kind.
        void AddPicker(string title, CosmeticKind kind, string? picked, Action<CosmeticsSelection, string?> set,
            Func<CosmeticItem, bool, Action, Control> tile)
        {
            pickers.Children.Add(Section(title));
            var row = new WrapPanel();
            row.Children.Add(NoneTile(picked == null, () => Apply(s => set(s, null))));
            foreach (var item in CosmeticsManager.Catalog.Where(c => c.Kind == kind))
                row.Children.Add(tile(item, IsPicked(picked, item), () => Apply(s => set(s, item.Id))));
            pickers.Children.Add(row);
        }

        AddPicker("FRAME", CosmeticKind.PfpFrame, sel.PfpFrame, (s, id) => s.PfpFrame = id,
            (item, on, pick) => Tile(item, on, FrameSwatch(item), pick));
        AddPicker("EFFECT", CosmeticKind.PfpEffect, sel.PfpEffect, (s, id) => s.PfpEffect = id,
            (item, on, pick) => Tile(item, on, EffectSwatch(item), pick));
        AddPicker("NAME COLOUR", CosmeticKind.NameEffect, sel.NameEffect, (s, id) => s.NameEffect = id, NameChip);

        if (me?.HasBetaBadge == true)
        {
            var hide = new CheckBox { Content = "Hide my beta badge", IsChecked = sel.HideBetaBadge, Margin = new Thickness(0, 6, 0, 0) };
            hide.IsCheckedChanged += (_, _) => Apply(s => s.HideBetaBadge = hide.IsChecked == true);
            pickers.Children.Add(hide);
        }

        body.Children.Add(new ScrollViewer
        {
            MaxHeight = 380,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = pickers,
        });

        var done = SettingsModal.ActionButton("Done", primary: true);
        done.Click += (_, _) => close();
        var row = SettingsModal.ButtonRow();
        row.Children.Add(done);
        body.Children.Add(row);
    }

    /// <summary>Applies a pick: saved, pushed to the server and repainted everywhere.</summary>
    private static void Apply(Action<CosmeticsSelection> change)
    {
        change(CosmeticsManager.MySelection);
        _ = CosmeticsManager.PushMyToServerAsync(json => SignalRService.Instance.SetCosmeticsAsync(json));
        Avatars.RaiseLocalCosmeticsChanged();
    }

    private static bool IsPicked(string? picked, CosmeticItem item)
        => string.Equals(picked, item.Id, StringComparison.OrdinalIgnoreCase);

    private static TextBlock Section(string text) => new()
    {
        Text = text,
        FontSize = 10.5,
        FontWeight = FontWeight.Bold,
        Foreground = Muted,
        Margin = new Thickness(2, 8, 0, 2),
    };

    private static Control FrameSwatch(CosmeticItem item)
    {
        var ring = Avatars.MetaBrush(item);
        return new Avalonia.Controls.Shapes.Ellipse
        {
            Width = SwatchSize - 10,
            Height = SwatchSize - 10,
            Fill = TileBg,
            Stroke = ring ?? Unselected,
            StrokeThickness = 3,
        };
    }

    private static Control EffectSwatch(CosmeticItem item)
    {
        double s = SwatchSize - 10;
        var grid = new Grid { Width = s, Height = s, ClipToBounds = false };
        grid.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = s, Height = s, Fill = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x40)) });
        if (item.Meta.TryGetValue("type", out var type)) Avatars.AddPfpEffectPreview(grid, type, s);
        return grid;
    }

    private static Control Tile(CosmeticItem item, bool picked, Control swatch, Action onPick)
    {
        var tile = Pickable(item.Id, picked, onPick, new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new Border { Width = SwatchSize, Height = SwatchSize, Child = swatch, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock
                {
                    Text = item.DisplayName,
                    FontSize = 9.5,
                    Foreground = picked ? Label : Muted,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        });
        tile.Width = SwatchSize + 16;
        tile.Padding = new Thickness(4, 6, 4, 4);
        ToolTip.SetTip(tile, item.DisplayName);
        return tile;
    }

    private static Control NoneTile(bool picked, Action onPick)
    {
        var tile = Pickable("none", picked, onPick, new TextBlock
        {
            Text = "None",
            FontSize = 10.5,
            Foreground = picked ? Label : Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        tile.Width = SwatchSize + 16;
        tile.Height = SwatchSize + 28;
        return tile;
    }

    private static Control NameChip(CosmeticItem item, bool picked, Action onPick)
    {
        var brush = Avatars.MetaBrush(item) ?? Label;
        var chip = Pickable(item.Id, picked, onPick,
            new TextBlock { Text = item.DisplayName, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = brush });
        chip.Padding = new Thickness(10, 6);
        return chip;
    }

    /// <summary>The frame every choice sits in: the picked one has the accent edge, and a left click on another picks it.</summary>
    private static Border Pickable(string tag, bool picked, Action onPick, Control child)
    {
        var frame = new Border
        {
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(6),
            Background = TileBg,
            BorderBrush = picked ? Selected : Unselected,
            BorderThickness = new Thickness(picked ? 2 : 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = tag,
            Child = child,
        };
        frame.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left || picked) return;
            onPick();
        };
        return frame;
    }
}
