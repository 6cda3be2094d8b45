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

/// <summary>Waits on the UI thread for a view to reach a state, running its queued jobs meanwhile.</summary>
internal static class UiWait
{
    public static async Task Until(Func<bool> done, string what)
    {
        for (int i = 0; i < 200; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (done()) return;
            await Task.Delay(50);
        }
        Xunit.Assert.Fail("Timed out waiting for " + what);
    }
}

/// <summary>Input the headless tests raise on a control, as a user's click would.</summary>
internal static class UiInput
{
    public static void Click(Avalonia.Controls.Button b) =>
        b.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>A mouse button released over <paramref name="c"/>: the end of a click on a control that is not a button.</summary>
    public static void Release(Avalonia.Controls.Control c, Avalonia.Controls.Window window, Avalonia.Input.MouseButton button = Avalonia.Input.MouseButton.Left) =>
        c.RaiseEvent(new Avalonia.Input.PointerReleasedEventArgs(c, new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), Avalonia.Input.PointerType.Mouse, true), window,
            new Point(1, 1), 0, new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.None,
                button == Avalonia.Input.MouseButton.Right ? Avalonia.Input.PointerUpdateKind.RightButtonReleased : Avalonia.Input.PointerUpdateKind.LeftButtonReleased),
            Avalonia.Input.KeyModifiers.None, button));
}
