namespace FendeNor.Engine.Input.WindowRouting;

/// <summary>
/// Decides, per viewer pointer message, whether and where it is performed: Off passes everything;
/// Assigned lets viewers act in their own windows and in unowned ones; Strict only in their own.
/// Windows owned by someone else, or that the host kept the viewer out of, drop the input.
/// </summary>
public sealed class WindowRouter
{
    /// <summary>When concurrent input is off, another viewer's input is refused for this long after the last one.</summary>
    public static readonly TimeSpan ExclusiveHold = TimeSpan.FromMilliseconds(600);

    private readonly Func<(int X, int Y, int W, int H)> _captureRegion;
    private readonly object _gate = new();
    private string? _activeViewer;
    private long _activeUntilTicks;

    public WindowRouter(Func<(int X, int Y, int W, int H)> captureRegion)
    {
        _captureRegion = captureRegion;
    }

    public WindowRoutingMap Map { get; } = new();

    /// <summary>Routes a pointer at (nx, ny), 0..1 of the captured area, from <paramref name="viewerId"/>.</summary>
    public RoutedInput Route(string viewerId, float nx, float ny)
    {
        var (rx, ry, rw, rh) = _captureRegion();
        int sx = rx + Math.Min(Math.Max(0, rw - 1), (int)(Math.Clamp(nx, 0f, 1f) * rw));
        int sy = ry + Math.Min(Math.Max(0, rh - 1), (int)(Math.Clamp(ny, 0f, 1f) * rh));

        if (!Map.ConcurrentInput && !TakeTurn(viewerId))
            return new RoutedInput { Action = RouteAction.Drop, Decision = RouteDecision.OwnedByOther, ScreenX = sx, ScreenY = sy };

        var mode = Map.Mode;
        if (mode == WindowRoutingMode.Off)
            return new RoutedInput { Action = RouteAction.Inject, Decision = RouteDecision.RoutingOff, NormX = nx, NormY = ny, ScreenX = sx, ScreenY = sy };

        // Topmost window under the point: the list is kept in stacking order, bottom first.
        var windows = Map.GetWindows();
        DawWindow? hit = null;
        for (int i = windows.Count - 1; i >= 0; i--)
        {
            var w = windows[i];
            if (sx >= w.Left && sx < w.Left + w.Width && sy >= w.Top && sy < w.Top + w.Height) { hit = w; break; }
        }

        if (hit is null)
        {
            return mode == WindowRoutingMode.Strict
                ? new RoutedInput { Action = RouteAction.Drop, Decision = RouteDecision.NoWindow, ScreenX = sx, ScreenY = sy }
                : new RoutedInput { Action = RouteAction.Inject, Decision = RouteDecision.NoWindow, NormX = nx, NormY = ny, ScreenX = sx, ScreenY = sy };
        }

        var decision = RouteDecision.Routed;
        if (Map.IsExcluded(viewerId, hit.Id)) decision = RouteDecision.Excluded;
        else
        {
            var owner = Map.GetOwner(hit.Id);
            if (owner != null && owner != viewerId) decision = RouteDecision.OwnedByOther;
            else if (owner == null && mode == WindowRoutingMode.Strict) decision = RouteDecision.NotAssigned;
        }

        float wx = hit.Width > 0 ? (sx - hit.Left) / (float)hit.Width : 0f;
        float wy = hit.Height > 0 ? (sy - hit.Top) / (float)hit.Height : 0f;
        return new RoutedInput
        {
            Action = decision == RouteDecision.Routed ? RouteAction.Inject : RouteAction.Drop,
            Decision = decision,
            Window = hit,
            NormX = wx,
            NormY = wy,
            ScreenX = sx,
            ScreenY = sy,
        };
    }

    /// <summary>With concurrent input off, one viewer acts at a time; the turn passes after a short idle.</summary>
    private bool TakeTurn(string viewerId)
    {
        long now = Environment.TickCount64;
        lock (_gate)
        {
            if (_activeViewer != null && _activeViewer != viewerId && now < _activeUntilTicks) return false;
            _activeViewer = viewerId;
            _activeUntilTicks = now + (long)ExclusiveHold.TotalMilliseconds;
            return true;
        }
    }
}
