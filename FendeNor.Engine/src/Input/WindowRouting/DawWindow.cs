namespace FendeNor.Engine.Input.WindowRouting;

/// <summary>Kind of a DAW window, from its title/class.</summary>
public enum DawWindowKind
{
    Other = 0,
    Main,
    Playlist,
    PianoRoll,
    Mixer,
    ChannelRack,
    Browser,
    Plugin,
}

/// <summary>One top-level DAW window the host can route viewer input to.</summary>
public sealed class DawWindow
{
    /// <summary>Stable id of the window for the session (routing map key).</summary>
    public string Id { get; init; } = "";

    /// <summary>Native window handle (hWnd / X window id); zero when unknown.</summary>
    public nint Handle { get; init; }

    public DawWindowKind Kind { get; init; }

    /// <summary>Window title as the OS reports it.</summary>
    public string Title { get; init; } = "";

    /// <summary>Window rectangle in screen pixels.</summary>
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>Title when there is one, else the kind's name.</summary>
    public string DisplayName() => string.IsNullOrWhiteSpace(Title) ? Kind.ToString() : Title.Trim();
}
