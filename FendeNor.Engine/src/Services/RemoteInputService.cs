using System.Buffers.Binary;
using System.Collections.Concurrent;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Input;
using FendeNor.Engine.Input.MultiCursor;
using FendeNor.Engine.Input.WindowRouting;
using FendeNor.Engine.Models;
using FendeNor.Engine.Network;

namespace FendeNor.Engine.Services;

/// <summary>What counts as the host using their own mouse/keyboard (which pauses viewer input for a moment).</summary>
public enum HostCooldownTrigger
{
    /// <summary>Any host pointer movement or click.</summary>
    Movement = 0,
    /// <summary>Only host clicks.</summary>
    Click = 1,
    /// <summary>Movement, clicks or key presses.</summary>
    AnyInput = 2,
}

/// <summary>One viewer input message, as parsed from the message channel.</summary>
public readonly struct RemoteInputEvent
{
    public enum InputKind : byte { Move, Button, Wheel, Key }

    public InputKind Kind { get; init; }
    public float NormX { get; init; }
    public float NormY { get; init; }
    /// <summary>0 left, 1 right, 2 middle.</summary>
    public byte Button { get; init; }
    public bool Down { get; init; }
    public short WheelDelta { get; init; }
    /// <summary>Windows virtual-key code (the wire format).</summary>
    public ushort KeyCode { get; init; }

    public bool HasPosition => Kind != InputKind.Key;

    internal static RemoteInputEvent? TryParse(byte[] m)
    {
        if (m.Length == 0) return null;
        switch (m[0])
        {
            case StreamMessages.PointerMove when m.Length >= 9:
                return new RemoteInputEvent { Kind = InputKind.Move, NormX = ReadUnitFloat(m, 1), NormY = ReadUnitFloat(m, 5) };
            case StreamMessages.PointerButton when m.Length >= 11:
                return new RemoteInputEvent { Kind = InputKind.Button, Button = m[1], Down = m[2] != 0, NormX = ReadUnitFloat(m, 3), NormY = ReadUnitFloat(m, 7) };
            case StreamMessages.PointerWheel when m.Length >= 11:
                return new RemoteInputEvent { Kind = InputKind.Wheel, WheelDelta = BinaryPrimitives.ReadInt16LittleEndian(m.AsSpan(1)), NormX = ReadUnitFloat(m, 3), NormY = ReadUnitFloat(m, 7) };
            case StreamMessages.Key when m.Length >= 4:
                return new RemoteInputEvent { Kind = InputKind.Key, KeyCode = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(1)), Down = m[3] != 0 };
            default:
                return null;
        }
    }

    private static float ReadUnitFloat(byte[] m, int at)
    {
        float v = BinaryPrimitives.ReadSingleLittleEndian(m.AsSpan(at));
        return float.IsFinite(v) ? Math.Clamp(v, 0f, 1f) : 0f;
    }
}

/// <summary>
/// Performs viewer pointer and key input on the host desktop (Linux: XTest on the X display),
/// after the window router, the host's input block and the host-priority cooldown have had their
/// say. Also keeps the viewer cursor table and polls the DAW's windows for routing.
/// Multi-cursor (separate cursors inside FL Studio) needs Windows and stays inactive elsewhere.
/// </summary>
public sealed class RemoteInputService : IDisposable
{
    private static readonly TimeSpan WindowPoll = TimeSpan.FromSeconds(2);

    private readonly Func<(int X, int Y, int W, int H)> _captureRegion;
    private readonly BlockingCollection<(string Viewer, RemoteInputEvent Event)> _queue = new(256);
    private readonly ConcurrentDictionary<string, ViewerCursor> _cursors = new();
    private readonly ConcurrentDictionary<string, byte> _previewOutlines = new();
    private CancellationTokenSource? _cts;
    private Thread? _worker;
    private long _cooldownUntilTicks;

    public RemoteInputService(Func<(int X, int Y, int W, int H)> captureRegion)
    {
        _captureRegion = captureRegion;
        WindowRouter = new WindowRouter(captureRegion);
    }

    public sealed class ViewerCursor
    {
        public bool IsHost { get; init; }
        public string ViewerId { get; init; } = "";
        public string Username { get; set; } = "";
        public byte ColorIndex { get; set; }
        public float NormX { get; set; }
        public float NormY { get; set; }
    }

    public WindowRouter WindowRouter { get; }

    public event Action<string>? MultiCursorActivated;
    public event Action<string>? MultiCursorDeactivated;
    public event Action<string, int, FlMultiCursorService.CursorShape?>? ViewerCursorShapeChanged;
    internal event Action<List<DawWindow>>? DawWindowsChanged;
    /// <summary>The host's own input started a cooldown: hold, then countdown (raised on the input thread).</summary>
    internal event Action<TimeSpan, TimeSpan>? HostCooldownStarted;
    /// <summary>Raised for each viewer event that passed every check and was performed.</summary>
    internal event Action<string, RemoteInputEvent, RoutedInput>? InputInjected;

    internal Func<string, byte>? ColorForViewer { get; set; }
    internal Func<string, string>? NameForViewer { get; set; }

    public bool IsMultiCursorRequested { get; private set; }
    public bool IsMultiCursorActive => false;
    public string MultiCursorStatus => !IsMultiCursorRequested ? "Off"
        : FlMultiCursorService.IsSupported ? "Multi-cursor backend not available in this build" : "Not supported on this OS";
    public bool CursorIndicatorsEnabled { get; private set; } = true;
    public bool InputBlocked { get; private set; }
    public bool HostMousePriorityEnabled { get; private set; }
    public HostCooldownTrigger CooldownTrigger { get; private set; }
    /// <summary>After the host's last input viewers wait the hold, then the countdown, before their input counts again.</summary>
    public (TimeSpan Hold, TimeSpan Countdown) HostCooldown { get; private set; } = (TimeSpan.FromMilliseconds(700), TimeSpan.FromMilliseconds(1500));
    public bool TouchModeEnabled { get; private set; }
    /// <summary>True while viewer input is paused because the host just used their own input.</summary>
    public bool HostCooldownActive => Environment.TickCount64 < Interlocked.Read(ref _cooldownUntilTicks);
    /// <summary>Windows the host previews an outline on, with the colour index.</summary>
    public IReadOnlyDictionary<string, byte> PreviewOutlines => _previewOutlines;
    public string Status { get; private set; } = "Not started";

    public void SetMultiCursorEnabled(bool enabled)
    {
        IsMultiCursorRequested = enabled;
        AppLogger.Info("RemoteInput", $"Multi-cursor {(enabled ? "requested" : "off")}: {MultiCursorStatus}.");
    }

    public void SetCursorIndicatorsEnabled(bool enabled) => CursorIndicatorsEnabled = enabled;
    public void SetInputBlocked(bool blocked) => InputBlocked = blocked;
    public void SetHostMousePriorityEnabled(bool enabled) => HostMousePriorityEnabled = enabled;
    public void SetHostCooldownTrigger(HostCooldownTrigger trigger) => CooldownTrigger = trigger;
    public void SetHostCooldown(int holdMs, int countdownMs) => HostCooldown = (TimeSpan.FromMilliseconds(holdMs), TimeSpan.FromMilliseconds(countdownMs));

    private volatile HashSet<string> _controlAllowlist = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Usernames allowed to control the mouse and keys; empty = every viewer may.</summary>
    public void SetMouseControlAllowlist(IEnumerable<string> usernames)
        => _controlAllowlist = new HashSet<string>(usernames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    public void SetTouchModeEnabled(bool enabled) => TouchModeEnabled = enabled;

    public void SetPreviewOutline(string windowId, byte? colorIndex)
    {
        if (colorIndex is { } c) _previewOutlines[windowId] = c; else _previewOutlines.TryRemove(windowId, out _);
    }

    public void ClearPreviewOutlines() => _previewOutlines.Clear();

    public IReadOnlyDictionary<string, ViewerCursor> GetViewerCursors() => new Dictionary<string, ViewerCursor>(_cursors);

    /// <summary>Cursor images come from the multi-cursor backend, which is not active here.</summary>
    public bool TryGetCursorShape(int cursorId, out FlMultiCursorService.CursorShape? shape)
    {
        shape = null;
        return false;
    }

    internal void RemoveViewer(string viewerId)
    {
        _cursors.TryRemove(viewerId, out _);
        WindowRouter.Map.RemoveViewer(viewerId);
    }

    /// <summary>Queues one viewer event for the input thread (dropped when the queue is full).</summary>
    internal void Handle(string viewerId, RemoteInputEvent e)
    {
        if (e.HasPosition)
        {
            var c = _cursors.GetOrAdd(viewerId, id => new ViewerCursor { ViewerId = id });
            c.NormX = e.NormX;
            c.NormY = e.NormY;
            c.Username = NameForViewer?.Invoke(viewerId) ?? viewerId;
            c.ColorIndex = ColorForViewer?.Invoke(viewerId) ?? 0;
        }
        _queue.TryAdd((viewerId, e));
    }

    /// <summary>Checks one event against block, cooldown and routing; the route when it may be performed.</summary>
    internal RoutedInput? Decide(string viewerId, RemoteInputEvent e, (float X, float Y) lastPointer)
    {
        if (InputBlocked || (HostMousePriorityEnabled && HostCooldownActive)) return null;
        var allowed = _controlAllowlist;
        if (allowed.Count > 0 && !allowed.Contains(NameForViewer?.Invoke(viewerId) ?? viewerId)) return null;
        var (nx, ny) = e.HasPosition ? (e.NormX, e.NormY) : lastPointer;
        var route = WindowRouter.Route(viewerId, nx, ny);
        return route.Inject ? route : null;
    }

    internal void Start(CancellationToken ct)
    {
        if (_worker != null) return;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        _worker = new Thread(() => Run(token)) { IsBackground = true, Name = "RemoteInput" };
        _worker.Start();
    }

    private void Run(CancellationToken ct)
    {
        using var desktop = X11Desktop.TryOpen(out var error);
        Status = desktop != null ? "Injecting through XTest" : "Input injection unavailable: " + error;
        AppLogger.Info("RemoteInput", Status + ".");

        var lastPointer = new Dictionary<string, (float, float)>();
        var heldKeys = new HashSet<byte>();
        (int X, int Y) injectedAt = (-1, -1);
        (int X, int Y, uint Mask)? lastHost = null;
        long nextWindowPoll = 0;
        List<DawWindow>? lastWindows = null;
        string titleNeedle = (DawTargetSettings.ActiveProfile ?? DawProfiles.FlStudio).TitleContains;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (desktop != null && Environment.TickCount64 >= nextWindowPoll)
                {
                    nextWindowPoll = Environment.TickCount64 + (long)WindowPoll.TotalMilliseconds;
                    var windows = desktop.ListWindows(titleNeedle);
                    if (lastWindows == null || !SameWindows(windows, lastWindows))
                    {
                        lastWindows = windows;
                        WindowRouter.Map.SetWindows(windows);
                        DawWindowsChanged?.Invoke(windows);
                    }
                }

                if (desktop != null && HostMousePriorityEnabled)
                {
                    var p = desktop.QueryPointer();
                    if (lastHost is { } prev && IsHostActivity(prev, p, injectedAt, desktop, heldKeys)) StartHostCooldown();
                    lastHost = p;
                }

                if (!_queue.TryTake(out var item, 50, ct)) continue;
                var (viewer, e) = item;
                var last = lastPointer.TryGetValue(viewer, out var lp) ? lp : (0.5f, 0.5f);
                if (e.HasPosition) lastPointer[viewer] = (e.NormX, e.NormY);
                var route = Decide(viewer, e, last);
                if (route is not { } r) continue;

                if (desktop != null)
                {
                    Perform(desktop, e, r, heldKeys);
                    if (e.HasPosition) injectedAt = (r.ScreenX, r.ScreenY);
                    if (lastHost is { } h) lastHost = (r.ScreenX, r.ScreenY, desktop.QueryPointer().Mask);
                }
                InputInjected?.Invoke(viewer, e, r);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                AppLogger.Trace("[RemoteInput] " + ex.Message);
            }
        }

        // Never leave a key stuck down on the host.
        if (desktop != null)
            foreach (var code in heldKeys) try { desktop.KeyByCode(code, false); } catch { }
    }

    /// <summary>The host used their own input: viewer input pauses for the hold plus the countdown from now.</summary>
    internal void StartHostCooldown()
    {
        bool wasActive = HostCooldownActive;
        var (hold, countdown) = HostCooldown;
        Interlocked.Exchange(ref _cooldownUntilTicks, Environment.TickCount64 + (long)(hold + countdown).TotalMilliseconds);
        if (!wasActive) HostCooldownStarted?.Invoke(hold, countdown);
    }

    private bool IsHostActivity((int X, int Y, uint Mask) prev, (int X, int Y, uint Mask) now, (int X, int Y) injectedAt,
        X11Desktop desktop, HashSet<byte> heldKeys)
    {
        bool moved = (now.X != prev.X || now.Y != prev.Y) && (Math.Abs(now.X - injectedAt.X) > 1 || Math.Abs(now.Y - injectedAt.Y) > 1);
        bool clicked = (now.Mask & ~prev.Mask & 0x1F00) != 0;
        return CooldownTrigger switch
        {
            HostCooldownTrigger.Click => clicked,
            HostCooldownTrigger.AnyInput => moved || clicked || desktop.AnyKeyDown(heldKeys),
            _ => moved || clicked,
        };
    }

    private static void Perform(X11Desktop d, RemoteInputEvent e, RoutedInput r, HashSet<byte> heldKeys)
    {
        switch (e.Kind)
        {
            case RemoteInputEvent.InputKind.Move:
                d.MovePointer(r.ScreenX, r.ScreenY);
                break;
            case RemoteInputEvent.InputKind.Button:
                d.MovePointer(r.ScreenX, r.ScreenY);
                d.Button(e.Button switch { 1 => 3u, 2 => 2u, _ => 1u }, e.Down);
                break;
            case RemoteInputEvent.InputKind.Wheel:
                d.MovePointer(r.ScreenX, r.ScreenY);
                // One X wheel click per 120 units (a Windows notch), at least one.
                int clicks = Math.Max(1, Math.Abs(e.WheelDelta) / 120);
                uint button = e.WheelDelta > 0 ? 4u : 5u;
                for (int i = 0; i < clicks; i++) { d.Button(button, true); d.Button(button, false); }
                break;
            case RemoteInputEvent.InputKind.Key:
                var sym = VirtualKeys.ToKeysym(e.KeyCode);
                if (sym == 0) break;
                byte code = d.Key(sym, e.Down);
                if (code != 0) { if (e.Down) heldKeys.Add(code); else heldKeys.Remove(code); }
                break;
        }
    }

    private static bool SameWindows(List<DawWindow> a, List<DawWindow> b)
        => a.Count == b.Count && a.Zip(b).All(p => p.First.Id == p.Second.Id && p.First.Title == p.Second.Title
            && p.First.Left == p.Second.Left && p.First.Top == p.Second.Top && p.First.Width == p.Second.Width && p.First.Height == p.Second.Height);

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        if (_worker != null && _worker != Thread.CurrentThread) _worker.Join(1000);
    }
}
