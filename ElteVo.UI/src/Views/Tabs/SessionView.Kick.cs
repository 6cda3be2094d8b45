using ElteVo.Services.SignalRService;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Views.Tabs;

public partial class SessionView
{
    /// <summary>
    /// Host only: asks the backend to remove <paramref name="p"/> from the current session (the
    /// session id is the room code). The backend revokes that viewer's stream access and pushes the
    /// new roster, which refreshes the slots; a refusal or failure is shown as a toast.
    /// </summary>
    private async Task KickParticipantAsync(Participant p)
    {
        string? room = _fm?.CurrentRoomCode;
        if (string.IsNullOrEmpty(room) || string.IsNullOrEmpty(p.UserId)) return;
        bool kicked = false;
        try
        {
            kicked = await SignalRService.Instance.KickFromSessionAsync(room, p.UserId);
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[SessionView] kick failed: " + ex.Message);
        }
        if (!kicked)
        {
            try { ElteVo.Utils.NotificationManager.Warning("Session", "Could not remove " + p.Name + " from the session."); }
            catch { }
        }
    }
}
