namespace FendeNor.Engine.Services;

/// <summary>Turns a capture start failure into advice the user can act on.</summary>
public static class ScreenCaptureSupportHelper
{
    public static bool TryBuildUserGuidance(Exception ex, out string guidance)
    {
        guidance = "";
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is ScreenCaptureUnavailableException)
            {
                guidance = OperatingSystem.IsLinux()
                    ? "Screen capture needs an X display. Start ElteVo inside an X session (DISPLAY set), with libX11 installed.\n\nDetail: " + e.Message
                    : "Screen capture is not available on this system.\n\nDetail: " + e.Message;
                return true;
            }
        }
        return false;
    }
}
