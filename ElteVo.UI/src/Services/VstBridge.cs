using System;
using System.Collections.Concurrent;
using ElteVo.Services.MidiControllers;
using ElteVo.Services.PluginBridge;
using ElteVo.Services.Voice;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Services;

namespace ElteVo.UI.Services;

/// <summary>
/// Glue between the session and the "ElteVo Bridge" plug-ins inside the DAW (through
/// <see cref="PluginBridgeServer"/>): keeps the bridge listening, and while hosting sends each
/// viewer's relayed MIDI to the plug-in instance linked to that viewer's slot; controller layouts
/// (the viewer's own and the ones viewers send) go to the connected plug-ins.
/// </summary>
internal static class VstBridge
{
    private static readonly object Gate = new();
    private static FLStudioHostService? _host;
    private static readonly ConcurrentDictionary<string, string> ViewerLayouts = new();

    /// <summary>Starts the bridge's pipe listener (idempotent).</summary>
    public static void EnsureStarted()
    {
        try { _ = PluginBridgeServer.Instance; }
        catch (Exception ex) { AppLogger.Warn("VstBridge", "Plug-in bridge could not start: " + ex.Message); }
    }

    /// <summary>After sign-in: the bridge listens from now on.</summary>
    public static void OnAuthenticated() => EnsureStarted();

    public static void AttachHost(FLStudioHostService? host)
    {
        DetachHost();
        if (host is null) return;
        EnsureStarted();
        lock (Gate)
        {
            _host = host;
            host.RemoteMidiReceived += OnRemoteMidi;
            host.ControllerLayoutReceived += OnControllerLayout;
        }
    }

    public static void DetachHost()
    {
        lock (Gate)
        {
            if (_host is { } h)
            {
                h.RemoteMidiReceived -= OnRemoteMidi;
                h.ControllerLayoutReceived -= OnControllerLayout;
            }
            _host = null;
        }
        ViewerLayouts.Clear();
    }

    /// <summary>A viewer's MIDI goes to the plug-in instance of that viewer's slot (none linked: dropped).</summary>
    private static void OnRemoteMidi(string viewerId, byte status, byte data1, byte data2)
    {
        var vm = VoiceManager.Instance;
        var slot = vm.SlotForUserId(viewerId);
        var instance = slot is { } s ? vm.GetSlotInstance(s) : null;
        if (string.IsNullOrEmpty(instance)) return;
        PluginBridgeServer.Instance.SendMidi(instance, status, data1, data2);
    }

    private static void OnControllerLayout(string viewerId, string json)
    {
        ViewerLayouts[viewerId] = json;
        PluginBridgeServer.Instance.SendControllerLayout(json);
    }

    /// <summary>Tells the local plug-ins the layout of this user's chosen MIDI controller.</summary>
    public static void BroadcastLocalControllerLayout()
    {
        var device = OverlaySettings.GetString("RemoteMidiInputDeviceName");
        if (string.IsNullOrWhiteSpace(device)) return;
        try { PluginBridgeServer.Instance.SendControllerLayout(MidiControllerProfiles.MatchByName(device).ToJson()); }
        catch (Exception ex) { AppLogger.Trace("[VstBridge] controller layout not sent: " + ex.Message); }
    }
}
