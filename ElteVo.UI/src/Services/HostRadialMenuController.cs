using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Views;
using ElteVo.Utils;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Services;

namespace ElteVo.UI.Services;

/// <summary>
/// The host's radial menu while hosting: its trigger is the binding saved in Settings
/// ("RadialMenuBinding": "key:VK" or "mouse:1|2", default Insert), and Right Shift while
/// "RightShiftMenuToggleEnabled" is on. A global OS hook is the OS's part and this program has
/// none, so the binding opens the menu when pressed in one of the program's own windows. The
/// slices act on the live host: input block, host audio, host mouse priority, privacy guard, the
/// mouse-control allow-list, kick all, end session and quick chat.
/// </summary>
internal static partial class HostRadialMenuController
{
    private const string DefaultBinding = "key:45";

    private static Func<FLStudioHostService?>? _host;
    private static IDisposable? _keyHook, _pointerHook;
    private static HostRadialMenuWindow? _window;
    /// <summary>The privacy guard is switched on at every stream start.</summary>
    private static bool _privacy = true;

    internal static bool IsInstalled => _host != null;
    /// <summary>The menu on screen, if any.</summary>
    internal static HostRadialMenuWindow? OpenWindow => _window;

    /// <summary>Arms the trigger for the host service <paramref name="host"/> returns. Any thread.</summary>
    internal static void Install(Func<FLStudioHostService?> host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _privacy = true;
        try { host()?.InputService?.SetMouseControlAllowlist(LoadAllowlist()); } catch { }
        OnUi(HookTrigger);
    }

    /// <summary>Disarms the trigger and closes an open menu. Any thread.</summary>
    public static void Uninstall()
    {
        _host = null;
        OnUi(() =>
        {
            _keyHook?.Dispose();
            _pointerHook?.Dispose();
            _keyHook = _pointerHook = null;
            var w = _window;
            _window = null;
            w?.RequestClose();
        });
    }

    private static void OnUi(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }

    // ── trigger ─────────────────────────────────────────────────────────────

    private static void HookTrigger()
    {
        if (_keyHook != null || _host is null) return;
        _keyHook = InputElement.KeyDownEvent.AddClassHandler<TopLevel>(OnAnyKeyDown, RoutingStrategies.Tunnel);
        _pointerHook = InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(OnAnyPointerPressed, RoutingStrategies.Tunnel);
    }

    /// <summary>The saved binding as (isMouse, code): a virtual-key code or a side button 1/2.</summary>
    internal static (bool Mouse, int Code) ReadBinding()
    {
        var raw = OverlaySettings.GetString("RadialMenuBinding", DefaultBinding) ?? DefaultBinding;
        var parts = raw.Split(':');
        if (parts.Length == 2 && int.TryParse(parts[1], out var code))
        {
            if (parts[0] == "mouse" && code is 1 or 2) return (true, code);
            if (parts[0] == "key") return (false, code);
        }
        return (false, 0x2D);
    }

    /// <summary>
    /// Push-to-talk ("You transmit only while your key is held"): the saved binding held down in any
    /// of the program's windows opens the mic. Called once at startup.
    /// </summary>
    internal static void HookPushToTalk()
    {
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>((_, e) => PushToTalk((false, ViewerWindow.KeyToVk(e.Key) ?? -1), true), RoutingStrategies.Tunnel, true);
        InputElement.KeyUpEvent.AddClassHandler<TopLevel>((_, e) => PushToTalk((false, ViewerWindow.KeyToVk(e.Key) ?? -1), false), RoutingStrategies.Tunnel, true);
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>((t, e) => PushToTalk((true, e.GetCurrentPoint(t).Properties.PointerUpdateKind switch
            { PointerUpdateKind.XButton1Pressed => 1, PointerUpdateKind.XButton2Pressed => 2, _ => 0 }), true), RoutingStrategies.Tunnel, true);
        InputElement.PointerReleasedEvent.AddClassHandler<TopLevel>((_, e) => PushToTalk((true, e.InitialPressMouseButton switch
            { MouseButton.XButton1 => 1, MouseButton.XButton2 => 2, _ => 0 }), false), RoutingStrategies.Tunnel, true);
    }

    private static void PushToTalk((bool Mouse, int Code) input, bool held)
    {
        if (input == ReadBinding()) ElteVo.Services.Voice.VoiceManager.Instance.Capture.SetPushToTalkHeld(held);
    }

    private static void OnAnyKeyDown(TopLevel top, KeyEventArgs e)
    {
        if (_host is null || e.Handled) return;
        var (mouse, code) = ReadBinding();
        bool rightShift = e.Key == Key.RightShift && OverlaySettings.GetBool("RightShiftMenuToggleEnabled", true);
        if (!rightShift && (mouse || ViewerWindow.KeyToVk(e.Key) != code)) return;
        // Typing in a text box never opens the menu (letters can be bound).
        if (top.FocusManager?.GetFocusedElement() is TextBox && top is not HostRadialMenuWindow) return;
        e.Handled = true;
        var anchor = top.PointToScreen(new Point(top.Bounds.Width / 2, top.Bounds.Height / 2));
        Toggle(anchor);
    }

    private static void OnAnyPointerPressed(TopLevel top, PointerPressedEventArgs e)
    {
        if (_host is null) return;
        var (mouse, code) = ReadBinding();
        if (!mouse) return;
        var props = e.GetCurrentPoint(top).Properties;
        if (!(code == 1 ? props.IsXButton1Pressed : props.IsXButton2Pressed)) return;
        e.Handled = true;
        Toggle(top.PointToScreen(e.GetPosition(top)));
    }

    /// <summary>Opens the menu at <paramref name="anchor"/>, or closes the open one.</summary>
    internal static HostRadialMenuWindow? Toggle(PixelPoint? anchor)
    {
        if (_window is { } open)
        {
            open.RequestClose();
            return null;
        }
        var host = _host;
        if (host is null) return null;
        var w = new HostRadialMenuWindow();
        Wire(w, host);
        if (anchor is { } a) w.ConfigurePlacement(a);
        w.MenuClosed += () => { if (ReferenceEquals(_window, w)) _window = null; };
        w.Closed += (_, _) => { if (ReferenceEquals(_window, w)) _window = null; };
        _window = w;
        w.Show();
        return w;
    }

    // ── slices ──────────────────────────────────────────────────────────────

    /// <summary>Seeds the menu with the live state and points its slices at the host's paths.</summary>
    internal static void Wire(HostRadialMenuWindow w, Func<FLStudioHostService?> host)
    {
        var input = host()?.InputService;
        w.SetInitialState(
            input?.InputBlocked ?? OverlaySettings.GetBool("BlockInputEnabled", false),
            !OverlaySettings.GetBool("ShareAudioEnabled", true),
            input?.HostMousePriorityEnabled ?? OverlaySettings.GetBool("HostMousePriorityEnabled", true),
            _privacy);
        w.SetEndSessionEnabled(!string.IsNullOrEmpty(ElteVo.Program.FriendsManager?.CurrentRoomCode));
        w.SetControlRoster(OtherParticipants().Select(p => p.Username).ToList(), LoadAllowlist());

        w.OnBlockInputChanged = on =>
        {
            OverlaySettings.SetBool("BlockInputEnabled", on);
            host()?.InputService?.SetInputBlocked(on);
        };
        w.OnAudioMutedChanged = muted =>
        {
            OverlaySettings.SetBool("ShareAudioEnabled", !muted);
            host()?.SetAudioEnabled(!muted);
        };
        w.OnHostPriorityChanged = on =>
        {
            OverlaySettings.SetBool("HostMousePriorityEnabled", on);
            host()?.InputService?.SetHostMousePriorityEnabled(on);
        };
        w.OnPrivacyModeChanged = on =>
        {
            _privacy = on;
            host()?.SetPrivacyGuardEnabled(on);
        };
        w.OnMouseControlAllowlistChanged = list =>
        {
            OverlaySettings.SetString("MouseControlAllowlist", string.Join(",", list));
            host()?.InputService?.SetMouseControlAllowlist(list);
        };
        w.OnKickAll = () => _ = KickAllAsync();
        w.OnEndSession = () => _ = EndSessionAsync();
        w.OnQuickChatOpen = () => SessionChat.Open();
    }

    private static IEnumerable<ElteVo.Models.SessionParticipant> OtherParticipants()
        => (ElteVo.Program.FriendsManager?.SessionParticipants ?? (IReadOnlyList<ElteVo.Models.SessionParticipant>)Array.Empty<ElteVo.Models.SessionParticipant>())
            .Where(p => !p.IsCurrentUser && p.HasValidData());

    private static List<string> LoadAllowlist()
        => (OverlaySettings.GetString("MouseControlAllowlist", "") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Removes every other member from the session (the backend revokes their stream access).</summary>
    internal static async Task KickAllAsync()
    {
        var room = ElteVo.Program.FriendsManager?.CurrentRoomCode;
        if (string.IsNullOrEmpty(room)) return;
        var failed = new List<string>();
        foreach (var p in OtherParticipants().ToList())
        {
            bool ok = false;
            try { ok = await SignalRService.Instance.KickFromSessionAsync(room, p.UserId); }
            catch (Exception ex) { AppLogger.Trace("[RadialMenu] kick failed: " + ex.Message); }
            if (!ok) failed.Add(p.GetDisplayName());
        }
        if (failed.Count > 0)
            Dispatcher.UIThread.Post(() =>
            {
                try { NotificationManager.Warning("Session", "Could not remove " + string.Join(", ", failed) + " from the session."); }
                catch { }
            });
    }

    /// <summary>Ends the session for this host: leaves the collab session and the room (as the Leave button does).</summary>
    internal static async Task EndSessionAsync()
    {
        try { await SignalRService.Instance.LeaveCollaborationSessionAsync(); }
        catch (Exception ex) { AppLogger.Trace("[RadialMenu] leave session failed: " + ex.Message); }
        try
        {
            var fm = ElteVo.Program.FriendsManager;
            if (fm != null) await fm.LeaveSessionAsync();
        }
        catch (Exception ex) { AppLogger.Trace("[RadialMenu] leave room failed: " + ex.Message); }
    }
}
