using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(ElteVo.Tests.Projects.HeadlessTestApp))]

namespace ElteVo.Tests.Projects;

/// <summary>
/// Minimal Avalonia app for headless UI tests. The Fluent theme gives templated controls such as
/// ScrollViewer their content presenters, so views lay out and take pointer input.
/// </summary>
public class HeadlessTestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The app's own theme: its resources (Accent, CardBg) and classes (panelCard, smallIcon...).
        Styles.Add(new ElteVo.UI.Themes.FlcTheme());
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Waits for a state; on the UI thread it runs the queued jobs meanwhile.</summary>
internal static class UiWait
{
    public static async Task Until(Func<bool> done, string what)
    {
        for (int i = 0; i < 200; i++)
        {
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (done()) return;
            await Task.Delay(50);
        }
        Xunit.Assert.Fail("Timed out waiting for " + what);
    }
}
