using System;
using Avalonia.Threading;
using ElteVo.UI.Views;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Network;

namespace ElteVo.UI.Services;

/// <summary>
/// The host's session quick chat: lines typed in the quick-chat window go to every viewer over the
/// stream's message channel (viewers show them on their stream window). Attached while hosting.
/// </summary>
internal static class SessionChat
{
    private static StreamBroadcaster? _broadcaster;
    private static MinecraftChatWindow? _window;

    public static void AttachHost(StreamBroadcaster? broadcaster) => _broadcaster = broadcaster;

    public static void DetachHost()
    {
        _broadcaster = null;
        var w = _window;
        _window = null;
        if (w is null) return;
        if (Dispatcher.UIThread.CheckAccess()) w.Close();
        else Dispatcher.UIThread.Post(w.Close);
    }

    /// <summary>The quick-chat window on screen, if any.</summary>
    internal static MinecraftChatWindow? OpenWindow => _window;

    /// <summary>Sends one line to every viewer as the signed-in user; false when not hosting.</summary>
    public static bool Send(string text)
    {
        var b = _broadcaster;
        if (b is null || string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            b.BroadcastChat(ElteVo.Program.CurrentUser?.Username ?? "Host", text);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[SessionChat] send failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Opens the quick-chat window (or brings the open one forward). UI thread.</summary>
    public static MinecraftChatWindow Open()
    {
        if (_window is { } open)
        {
            open.Activate();
            return open;
        }
        var w = new MinecraftChatWindow();
        w.SendTextRequested += text =>
        {
            if (Send(text)) w.AppendMessage("You", text, true);
            else w.AppendMessage("ElteVo", "Not hosting a stream - the message was not sent.", false);
        };
        w.Closed += (_, _) => { if (ReferenceEquals(_window, w)) _window = null; };
        _window = w;
        w.PositionBottomLeftOfDaw();
        w.Show();
        return w;
    }
}
