using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using ElteVo.Security;
using ElteVo.UI.Services;
using ElteVo.UI.Views;
using ElteVo.Tests.Projects;
using Xunit;

namespace ElteVo.Tests.Boot;

[Collection("SignalRService.Instance")]
public class ShellBanTests
{
    [Fact]
    public async Task Ban_mid_session_brings_back_the_sign_in_layer_with_the_reason()
    {
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ShellBanTests).Assembly);
        await session.Dispatch(async () =>
        {
            var shell = new OverlayShellWindow();
            var auth = shell.FindControl<Control>("AuthLayer")!;
            var error = shell.FindControl<TextBlock>("LoginErrorText")!;
            try
            {
                auth.IsVisible = false; // as after a completed sign-in
                ClientBanDetector.OnBanned("Spamming the lobby");
                await UiWait.Until(() => auth.IsVisible && error.Text == "Spamming the lobby", "the ban on the sign-in panel");
                Assert.True(auth.IsVisible);
                Assert.Equal("Spamming the lobby", error.Text);
            }
            finally
            {
                shell.Close();
                ClientBanDetector.BanUiHandler = null;
                SecurityManager.CheckLocalBanAfterLogin(); // clears the ban marker
            }
            return true; // a value-returning lambda, so Dispatch awaits the whole body
        }, CancellationToken.None);
    }
}
