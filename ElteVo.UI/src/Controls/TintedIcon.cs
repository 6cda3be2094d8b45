using System;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ElteVo.UI.Controls;

/// <summary>
/// A monochrome icon: the bundled PNG avares://ElteVo.UI/Assets/Icons/{Icon}.png is used only as an
/// opacity mask, and the shape it lets through is filled with <see cref="Tint"/>. One bitmap per
/// icon name is loaded and shared; a name with no asset draws nothing.
/// </summary>
public class TintedIcon : Control
{
    public static readonly StyledProperty<string?> IconProperty =
        AvaloniaProperty.Register<TintedIcon, string?>(nameof(Icon));

    public static readonly StyledProperty<IBrush?> TintProperty =
        AvaloniaProperty.Register<TintedIcon, IBrush?>(nameof(Tint));

    private static readonly ConcurrentDictionary<string, Bitmap?> Cache = new(StringComparer.Ordinal);

    static TintedIcon()
    {
        AffectsRender<TintedIcon>(IconProperty, TintProperty);
    }

    /// <summary>Asset name without extension, e.g. "settings-3-line".</summary>
    public string? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public IBrush? Tint
    {
        get => GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var tint = Tint;
        var bitmap = Load(Icon);
        var bounds = new Rect(Bounds.Size);
        if (tint == null || bitmap == null || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        var mask = new ImageBrush(bitmap) { Stretch = Stretch.Uniform };
        using (context.PushOpacityMask(mask, bounds))
            context.FillRectangle(tint, bounds);
    }

    private static Bitmap? Load(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return Cache.GetOrAdd(name, static n =>
        {
            try
            {
                var uri = new Uri($"avares://ElteVo.UI/Assets/Icons/{n}.png");
                if (!AssetLoader.Exists(uri))
                    return null;
                using var stream = AssetLoader.Open(uri);
                return new Bitmap(stream);
            }
            catch
            {
                return null;
            }
        });
    }
}
