using System;
using System.Threading.Tasks;
using ElteVo.UI;

namespace ElteVo.Utils;

/// <summary>
/// Raises toast notifications from any thread. Each call builds a <see cref="NotificationToastForm"/>,
/// raises <see cref="NotificationRaised"/>, and raises <see cref="NotificationClosed"/> after the
/// auto-close time (0 = sticky) or when one of its buttons is clicked.
/// </summary>
public static class NotificationManager
{
    public static event Action<NotificationToastForm>? NotificationRaised;
    public static event Action<NotificationToastForm>? NotificationClosed;

    public static void Info(string title, string description, NotificationToastForm.NotificationButton[]? buttons = null, int autoCloseSeconds = 3) =>
        Raise(NotificationToastForm.NotificationType.Info, title, description, buttons, autoCloseSeconds);

    public static void Success(string title, string description, NotificationToastForm.NotificationButton[]? buttons = null, int autoCloseSeconds = 3) =>
        Raise(NotificationToastForm.NotificationType.Success, title, description, buttons, autoCloseSeconds);

    public static void Warning(string title, string description, NotificationToastForm.NotificationButton[]? buttons = null, int autoCloseSeconds = 3) =>
        Raise(NotificationToastForm.NotificationType.Warning, title, description, buttons, autoCloseSeconds);

    public static void Error(string title, string description, NotificationToastForm.NotificationButton[]? buttons = null, int autoCloseSeconds = 3) =>
        Raise(NotificationToastForm.NotificationType.Error, title, description, buttons, autoCloseSeconds);

    private static void Raise(NotificationToastForm.NotificationType type, string title, string description,
        NotificationToastForm.NotificationButton[]? buttons, int autoCloseSeconds)
    {
        var toast = new NotificationToastForm(type, title, description, buttons, autoCloseSeconds);
        NotificationRaised?.Invoke(toast);
        if (autoCloseSeconds > 0)
            _ = Task.Delay(TimeSpan.FromSeconds(autoCloseSeconds)).ContinueWith(_ => Close(toast));
    }

    /// <summary>Closes a toast once; later calls for the same toast do nothing.</summary>
    public static void Close(NotificationToastForm toast)
    {
        if (toast.MarkClosed()) NotificationClosed?.Invoke(toast);
    }
}
