namespace ElteVo.UI.Services;

internal static partial class ClientBanDetector
{
    private static bool _started;

    /// <summary>Subscribes once to the hub's AccountBanned push; call at start-up.</summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        global::ElteVo.Services.SignalRService.SignalRService.Instance.AccountBanned += reason => OnBanned(reason);
    }
}
