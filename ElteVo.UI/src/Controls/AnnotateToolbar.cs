/*
 * Builds a dark horizontal toolbar with three tool glyphs and a group of laser variants that shows
 * only while a laser tool is active. A left-click release on any glyph goes through Select. Select
 * stores Current, remembers the last laser kind in _laserKind, repaints through Refresh and raises
 * ToolChanged. Tool and Laser fill the _tools and _lasers dictionaries during construction, and
 * Refresh reads both, so the constructor calls Refresh last to paint the starting LaserLine state.
 */
using ArmDot.Client;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FendeNor.Engine.Network;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElteVo.UI.Controls;

/// <summary>The broadcast's annotation toolbar. Tap a tool to select it; the laser is the one tool
/// with variants, so choosing it opens its kinds inline to the right of its icon (Trail/Dot).
/// The chosen tool is reported through ToolChanged.</summary>
[HideStrings]
internal sealed class AnnotateToolbar : Border
{
    /// <summary>
    /// Raised after every Select with the new Current; an exception thrown by a handler is
    /// swallowed and does not undo the selection.
    /// </summary>
    public event Action<AnnotationProtocol.Tool>? ToolChanged;

    /// <summary>
    /// Main-row glyphs keyed by tool; the LaserLine key stands for the single laser icon, whichever
    /// variant is active.
    /// </summary>
    private readonly Dictionary<AnnotationProtocol.Tool, Border> _tools = new();
    /// <summary>
    /// Variant glyphs keyed by kind: LaserLine for Trail, LaserDot for Dot.
    /// </summary>
    private readonly Dictionary<AnnotationProtocol.Tool, Border> _lasers = new();
    private readonly Border _laserGroup;

    public AnnotationProtocol.Tool Current { get; private set; } =
        AnnotationProtocol.Tool.LaserLine;

    /// <summary>
    /// Remembered so that tapping the main laser icon brings back the last variant; it starts as
    /// Trail.
    /// </summary>
    private AnnotationProtocol.Tool _laserKind = AnnotationProtocol.Tool.LaserLine;


    // Icon paths in a 24-unit viewBox.
    public const string PencilIcon = "M12.9 6.858l4.242 4.243L7.242 21H3v-4.243l9.9-9.9zm1.414-1.414l2.121-2.122a1 1 0 0 1 1.415 0l2.828 2.829a1 1 0 0 1 0 1.414l-2.121 2.121-4.243-4.242z";
    private const string LaserIcon =
        "M12 2a1 1 0 0 1 1 1v3a1 1 0 0 1-2 0V3a1 1 0 0 1 1-1zm0 14a4 4 0 1 1 0-8 4 4 0 0 1 0 8zm0 2a1 1 0 0 1 1 1v3a1 1 0 0 1-2 0v-3a1 1 0 0 1 1-1zM2 12a1 1 0 0 1 1-1h3a1 1 0 0 1 0 2H3a1 1 0 0 1-1-1zm16 0a1 1 0 0 1 1-1h3a1 1 0 0 1 0 2h-3a1 1 0 0 1-1-1z";
    private const string EraserIcon =
        "M8.586 8.858l4.95 4.95 3.535-3.536-4.95-4.95-3.535 3.536zM14.95 15.222L9.293 20.88H21v2H6.464l-3.95-3.95a1 1 0 0 1 0-1.414L14.243 6.03a1 1 0 0 1 1.414 0l5.657 5.657a1 1 0 0 1 0 1.414l-7.364 7.364-1.414-1.414 2.414-2.414z";
    private const string TrailIcon = "M3.515 18.364l14.85-14.85 2.12 2.122-14.848 14.85z";
    private const string DotIcon = "M12 8a4 4 0 1 1 0 8 4 4 0 0 1 0-8z"; // a filled circle

    // The app's dark palette.
    private static readonly Color BarBg = Color.FromArgb(230, 20, 20, 20);
    /// <summary>
    /// BarBg's alpha of 230 lets content behind the bar show faintly; this colour also draws the
    /// separator before the laser group.
    /// </summary>
    private static readonly Color BarBorder = Color.FromRgb(33, 33, 33);
    private static readonly Color IconIdle = Color.FromRgb(180, 180, 170);
    private static readonly Color IconOn = Color.FromRgb(255, 255, 255);
    private static readonly Color SelectedBg = Color.FromRgb(46, 46, 51);

    public AnnotateToolbar()
    {
        var main = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        main.Children.Add(Tool(AnnotationProtocol.Tool.Pen, PencilIcon, "Draw"));
        main.Children.Add(Tool(AnnotationProtocol.Tool.LaserLine, LaserIcon, "Laser pointer"));
        main.Children.Add(Tool(AnnotationProtocol.Tool.Eraser, EraserIcon, "Eraser"));

        // The laser's variants sit to the right of its own icon, behind a separator;
        // Pencil and Eraser have none.
        var laserKinds = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        laserKinds.Children.Add(Laser(AnnotationProtocol.Tool.LaserLine, TrailIcon, "Trail"));
        laserKinds.Children.Add(Laser(AnnotationProtocol.Tool.LaserDot, DotIcon, "Dot"));
        // The left-only border of width 1 draws the separator line between the main row and the
        // variants.
        _laserGroup = new Border
        {
            Child = laserKinds,
            BorderBrush = new SolidColorBrush(BarBorder),
            BorderThickness = new(1, 0, 0, 0),
            Padding = new(6, 0, 0, 0),
            Margin = new(6, 0, 0, 0)
        };

        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        strip.Children.Add(main);
        strip.Children.Add(_laserGroup);

        Background = new SolidColorBrush(BarBg);
        BorderBrush = new SolidColorBrush(BarBorder);
        BorderThickness = new Thickness(1);
        CornerRadius = new Avalonia.CornerRadius(8);
        Padding = new Thickness(5, 4, 5, 4);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        Child = strip;
        // Both Current and _laserKind start as LaserLine, so the laser icon and Trail are lit and
        // the group is visible.
        Refresh();
    }

    /// <summary>Selects a tool and raises ToolChanged.</summary>
    public void Select(AnnotationProtocol.Tool tool)
    {
        Current = tool;
        // Only laser kinds update _laserKind, so Pen or Eraser keeps the remembered variant: after
        // Dot, then Pen, the laser icon selects LaserDot again.
        if (tool is AnnotationProtocol.Tool.LaserLine or AnnotationProtocol.Tool.LaserDot) _laserKind = tool;
        Refresh();
        try { ToolChanged?.Invoke(Current); }
        catch { }
    }

    private Border Tool(AnnotationProtocol.Tool tool, string icon, string tip)
    {
        var b = Glyph(icon, tip);
        b.PointerReleased += (_, e) =>
        {
            // Right and middle button releases never change the tool.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            // Whichever Laser kind was last chosen, or Trail.
            Select(tool == AnnotationProtocol.Tool.LaserLine
                ? _laserKind
                : tool);
        };
        // Registering the glyph lets Refresh repaint it; a duplicate key would replace the earlier
        // glyph.
        _tools[tool] = b;
        return b;
    }

    private Border Laser(AnnotationProtocol.Tool kind, string icon, string tip)
    {
        var b = Glyph(icon, tip);
        b.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            _laserKind = kind;
            Select(kind);
        };
        _lasers[kind] = b;
        return b;
    }

    /// <summary>
    /// Each glyph is a 30×26 click area holding a 15-unit icon scaled uniformly from its 24-unit
    /// viewBox.
    /// </summary>
    private static Border Glyph(string icon, string tip)
    {
        // The Transparent background, unlike a null one, keeps the empty area around the icon
        // hit-testable for PointerReleased.
        var b = new Border
        {
            Width = 30, Height = 26, CornerRadius = new Avalonia.CornerRadius(5),
            Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Path
            {
                Fill = new SolidColorBrush(IconIdle), Width = 15, Height = 15, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Data = Geometry.Parse(icon)
            }
        };
        ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>Tint every glyph: lit on its own background when selected, faint when not. The laser
    /// group opens only while the laser is the active tool and follows its last-chosen kind.</summary>
    private void Refresh()
    {
        bool laserOn = Current is AnnotationProtocol.Tool.LaserLine or AnnotationProtocol.Tool.LaserDot;
        // The main laser icon is lit by laserOn rather than by equality, because Current always
        // holds a specific kind and never a generic laser.
        foreach (var (tool, b) in _tools)
            Paint(b, tool == AnnotationProtocol.Tool.LaserLine ? laserOn : Current == tool);
        // A variant is lit only when a laser is active and it matches _laserKind; with Pen
        // selected, neither is lit.
        foreach (var (kind, b) in _lasers)
            Paint(b, laserOn && _laserKind == kind);
        // Hiding the group collapses it in the strip, so the bar narrows when Pen or Eraser is
        // chosen.
        _laserGroup.IsVisible = laserOn;

        void Paint(Border i, bool on)
        {
            i.Background = on ? new SolidColorBrush(SelectedBg) : Brushes.Transparent;
            if (i.Child is Path p) p.Fill = new SolidColorBrush(on ? IconOn : IconIdle);
        }
    }
}
