using System.Diagnostics;

namespace ElteVo.UI.Services;

/// <summary>
/// Opens the plans page in the browser, where a user upgrades to Pro. Nothing is bought or
/// unlocked in the app itself.
/// </summary>
internal static class ProUpgradeLauncherService
{
    private const string PricingUrl = "https://studio-link.example/pricing";

    public static Task OpenAsync()
    {
        try { Process.Start(new ProcessStartInfo(PricingUrl) { UseShellExecute = true }); }
        catch { /* No browser could be started; there is nothing else to open. */ }
        return Task.CompletedTask;
    }
}
