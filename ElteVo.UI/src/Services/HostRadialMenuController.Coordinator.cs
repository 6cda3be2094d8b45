namespace ElteVo.UI.Services;

internal static partial class HostRadialMenuController
{
    /// <summary>Arms the menu for the host StreamingCoordinator is running (called once hosting is live).</summary>
    public static void Install() => Install(() => StreamingCoordinator.CurrentHostService);
}
