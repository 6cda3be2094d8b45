using FendeNor.Engine.Input;

namespace FendeNor.Engine.Input.WindowRouting;

/// <summary>
/// The routed outcome of one viewer input message - everything the host
/// dispatch loop needs to act on it, computed once by
/// <see cref="WindowRouter.Route"/> before the message is performed.
/// <see cref="Action"/> says what to do; the pointer and window members are
/// meaningful only for <see cref="RouteAction.Inject"/>.
/// </summary>
public readonly struct RoutedInput
{
    /// <summary>What the host's dispatch loop should do with this message.</summary>
    public RouteAction Action { get; init; }

    /// <summary>The window-relative 0..1 pointer X - meaningful only when
    /// <see cref="Action"/> is <see cref="RouteAction.Inject"/>.</summary>
    public float NormX { get; init; }

    /// <summary>The window-relative 0..1 pointer Y - same rules as NormX.</summary>
    public float NormY { get; init; }

    /// <summary>Host absolute-device X at NormX/NormY, used for pointer
    /// injection.</summary>
    public int ScreenX { get; init; }

    /// <summary>Host absolute-device Y at NormX/NormY - same use as
    /// <see cref="ScreenX"/>.</summary>
    public int ScreenY { get; init; }

    /// <summary>The routed-to DAW window - meaningful only when
    /// <see cref="Action"/> is <see cref="RouteAction.Inject"/>; may be null
    /// when no window was chosen.</summary>
    public DawWindow Window { get; init; }

    /// <summary>The decision that produced this message's Action/Window,
    /// for diagnostic logging.</summary>
    public RouteDecision Decision { get; init; }

    /// <summary>True when <see cref="Action"/> is <see cref="RouteAction.Inject"/>.</summary>
    public bool Inject => Action == RouteAction.Inject;

    /// <summary>True when the message was routed to a window that has a
    /// non-zero hWnd the host can inject against.</summary>
    public bool HasOwnedWindow =>
        Decision == RouteDecision.Routed && Window is not null && Window.Handle != nint.Zero;
}
