using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElteVo.Tests.Voice;
using ElteVo.UI.Services;
using ElteVo.UI.Views;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Network;
using FendeNor.Engine.Services;
using Xunit;

namespace ElteVo.Tests.Viewer;

public class RadialMenuTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(RadialMenuTests).Assembly);

    [Fact]
    public async Task Saved_binding_opens_the_menu_only_while_hosting_and_its_slices_reach_the_host_paths()
    {
        // A real FLStudioHostService needs an X display to capture, so the host here is the link a
        // host broadcasts on; the input/audio toggles go to the saved host settings the stream applies.
        using var broadcaster = new StreamBroadcaster();
        using var viewer = new WebRtcTransport(false, null);
        var hostSide = broadcaster.CreateWebRtcViewerTransport("viewer1", Array.Empty<WebRtcIceServerConfig>());
        viewer.EnableVideoTrack(false, 60, new[] { VideoCodec.H264 });
        var linked = new TaskCompletionSource();
        broadcaster.ViewerLinked += _ => linked.TrySetResult();
        await hostSide.InitializeAsync();
        hostSide.AcceptAnswer(await viewer.AcceptOfferAsync(await hostSide.CreateOfferAsync()));
        await linked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var streamViewer = new StreamViewer(viewer);
        var chat = new TaskCompletionSource<(string, string)>();
        streamViewer.ChatReceived += (from, text) => chat.TrySetResult((from, text));

        OverlaySettings.SetString("RadialMenuBinding", "key:115");   // F4
        OverlaySettings.SetBool("BlockInputEnabled", false);
        OverlaySettings.SetBool("ShareAudioEnabled", true);
        try
        {
            Assert.True(await Session.Dispatch(async () =>
            {
                var daw = new Window { Width = 400, Height = 300 };
                daw.Show();
                daw.KeyPress(Key.F4, RawInputModifiers.None, PhysicalKey.F4, null);
                Assert.Null(HostRadialMenuController.OpenWindow);             // not hosting yet

                HostRadialMenuController.Install(() => null);
                SessionChat.AttachHost(broadcaster);
                daw.KeyPress(Key.Insert, RawInputModifiers.None, PhysicalKey.Insert, null);
                Assert.Null(HostRadialMenuController.OpenWindow);             // not the saved key
                daw.KeyPress(Key.F4, RawInputModifiers.None, PhysicalKey.F4, null);
                var menu = HostRadialMenuController.OpenWindow;
                Assert.NotNull(menu);

                menu!.OnBlockInputChanged!(true);
                menu.OnAudioMutedChanged!(true);
                menu.OnMouseControlAllowlistChanged!(new List<string> { "alice", "bob" });
                Assert.True(OverlaySettings.GetBool("BlockInputEnabled", false));
                Assert.False(OverlaySettings.GetBool("ShareAudioEnabled", true));
                Assert.Equal("alice,bob", OverlaySettings.GetString("MouseControlAllowlist"));

                // Quick chat: the line typed in the chat window reaches the watching viewer.
                menu.OnQuickChatOpen!();
                var chatWindow = Assert.IsType<MinecraftChatWindow>(SessionChat.OpenWindow);
                chatWindow.KeyTextInput("drop the hats");
                chatWindow.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
                Assert.Equal((ElteVo.Program.CurrentUser?.Username ?? "Host", "drop the hats"), await chat.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                chatWindow.Close();

                HostRadialMenuController.Uninstall();
                SessionChat.DetachHost();
                for (int i = 0; i < 100 && HostRadialMenuController.OpenWindow != null; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
                daw.KeyPress(Key.F4, RawInputModifiers.None, PhysicalKey.F4, null);
                Assert.Null(HostRadialMenuController.OpenWindow);
                daw.Close();
                return true;
            }, CancellationToken.None));
        }
        finally
        {
            OverlaySettings.SetBool("BlockInputEnabled", false);
            OverlaySettings.SetBool("ShareAudioEnabled", true);
            OverlaySettings.SetString("MouseControlAllowlist", "");
            OverlaySettings.SetString("RadialMenuBinding", "key:45");
        }
    }

    [Fact]
    public void Mouse_control_allow_list_lets_only_the_listed_viewers_drive_the_host()
    {
        using var input = new RemoteInputService(() => (0, 0, 1920, 1080)) { NameForViewer = id => id == "u1" ? "alice" : "bob" };
        var move = new RemoteInputEvent { Kind = RemoteInputEvent.InputKind.Move, NormX = 0.5f, NormY = 0.5f };
        Assert.NotNull(input.Decide("u2", move, (0, 0)));
        input.SetMouseControlAllowlist(new[] { "Alice" });
        Assert.NotNull(input.Decide("u1", move, (0, 0)));
        Assert.Null(input.Decide("u2", move, (0, 0)));
        input.SetMouseControlAllowlist(Array.Empty<string>());
        Assert.NotNull(input.Decide("u2", move, (0, 0)));
    }

    [Fact]
    public async Task Host_cooldown_hold_and_countdown_reach_the_viewer()
    {
        using var link = await Loopback.ConnectAsync();
        using var viewer = new StreamViewer(link.ViewerLink);
        var got = new TaskCompletionSource<(int, int)>();
        viewer.HostCooldownStarted += (hold, countdown) => got.TrySetResult((hold, countdown));
        using var input = new RemoteInputService(() => (0, 0, 1920, 1080));
        // Host side as FLStudioHostService joins it.
        input.HostCooldownStarted += (hold, countdown) => link.Host.SendMessage(StreamMessages.BuildHostCooldown(hold, countdown));
        input.SetHostCooldown(300, 2500);
        input.StartHostCooldown();
        Assert.Equal((300, 2500), await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
