namespace FendeNor.Engine.Input.WindowRouting;

/// <summary>
/// Which viewer owns which DAW window, who is kept out of which window, the routing mode and
/// whether several viewers may act at once. Thread-safe.
/// </summary>
public sealed class WindowRoutingMap
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _owners = new(StringComparer.Ordinal);            // window → viewer
    private readonly HashSet<(string Viewer, string Window)> _excluded = new();
    private List<DawWindow> _windows = new();

    public WindowRoutingMode Mode { get; private set; } = WindowRoutingMode.Off;
    public bool ConcurrentInput { get; private set; } = true;

    public void SetMode(WindowRoutingMode mode) => Mode = mode is >= WindowRoutingMode.Off and <= WindowRoutingMode.Strict ? mode : WindowRoutingMode.Off;
    public void SetConcurrentInput(bool enabled) => ConcurrentInput = enabled;

    public List<DawWindow> GetWindows()
    {
        lock (_gate) return new List<DawWindow>(_windows);
    }

    /// <summary>Replaces the window list; owners and exclusions of windows that are gone are dropped.</summary>
    internal void SetWindows(List<DawWindow> windows)
    {
        lock (_gate)
        {
            _windows = new List<DawWindow>(windows);
            var live = windows.Select(w => w.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var id in _owners.Keys.Where(id => !live.Contains(id)).ToList()) _owners.Remove(id);
            _excluded.RemoveWhere(e => !live.Contains(e.Window));
        }
    }

    public string? GetOwner(string windowId)
    {
        lock (_gate) return _owners.TryGetValue(windowId, out var v) ? v : null;
    }

    public void Assign(string viewerId, string windowId)
    {
        if (string.IsNullOrEmpty(viewerId) || string.IsNullOrEmpty(windowId)) return;
        lock (_gate)
        {
            _owners[windowId] = viewerId;
            // An owner is never kept out of its own window.
            _excluded.Remove((viewerId, windowId));
        }
    }

    public void UnassignWindow(string windowId)
    {
        lock (_gate) _owners.Remove(windowId);
    }

    /// <summary>Flips the "don't touch" entry; returns true when the viewer is now excluded.</summary>
    public bool ToggleExclusion(string viewerId, string windowId)
    {
        lock (_gate)
        {
            if (_excluded.Remove((viewerId, windowId))) return false;
            _excluded.Add((viewerId, windowId));
            if (_owners.TryGetValue(windowId, out var owner) && owner == viewerId) _owners.Remove(windowId);
            return true;
        }
    }

    public bool IsExcluded(string viewerId, string windowId)
    {
        lock (_gate) return _excluded.Contains((viewerId, windowId));
    }

    /// <summary>Drops everything a viewer held (it left).</summary>
    internal void RemoveViewer(string viewerId)
    {
        lock (_gate)
        {
            foreach (var id in _owners.Where(kv => kv.Value == viewerId).Select(kv => kv.Key).ToList()) _owners.Remove(id);
            _excluded.RemoveWhere(e => e.Viewer == viewerId);
        }
    }
}
