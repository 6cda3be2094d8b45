namespace FendeNor.Engine.Input.WindowRouting;

/// <summary>How viewer input is tied to DAW windows.</summary>
public enum WindowRoutingMode : byte
{
    /// <summary>No routing: input goes wherever the pointer is.</summary>
    Off = 0,
    /// <summary>Viewers act in their assigned windows; unassigned windows are open to all.</summary>
    Assigned = 1,
    /// <summary>Viewers act only in windows assigned to them.</summary>
    Strict = 2,
}

/// <summary>What the host's dispatch loop does with one viewer input message.</summary>
public enum RouteAction
{
    /// <summary>Perform the input.</summary>
    Inject = 0,
    /// <summary>Discard the input.</summary>
    Drop = 1,
}

/// <summary>Why a message got its <see cref="RouteAction"/> (diagnostic logging).</summary>
public enum RouteDecision
{
    /// <summary>Routing is off; input passes through untouched.</summary>
    RoutingOff = 0,
    /// <summary>Routed to a window the viewer may use.</summary>
    Routed,
    /// <summary>The target window belongs to another viewer.</summary>
    OwnedByOther,
    /// <summary>The host blocked this viewer from the target window.</summary>
    Excluded,
    /// <summary>Strict mode and the viewer owns no window under the pointer.</summary>
    NotAssigned,
    /// <summary>No DAW window under the pointer.</summary>
    NoWindow,
}
