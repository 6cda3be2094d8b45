using FendeNor.Engine.Input.WindowRouting;
using Xunit;

namespace ElteVo.Tests.Engine;

public class WindowRouterTests
{
    private static WindowRouter Router()
    {
        var router = new WindowRouter(() => (0, 0, 1000, 1000));
        router.Map.SetWindows(new List<DawWindow>
        {
            new() { Id = "mixer", Handle = 11, Kind = DawWindowKind.Mixer, Left = 0, Top = 0, Width = 500, Height = 500 },
            new() { Id = "roll", Handle = 12, Kind = DawWindowKind.PianoRoll, Left = 500, Top = 0, Width = 500, Height = 500 },
        });
        return router;
    }

    [Fact]
    public void Assigned_and_strict_modes_keep_viewers_to_their_windows()
    {
        var router = Router();
        Assert.Equal(RouteDecision.RoutingOff, router.Route("bob", 0.75f, 0.25f).Decision);

        router.Map.SetMode(WindowRoutingMode.Assigned);
        router.Map.Assign("ann", "roll");
        var own = router.Route("ann", 0.75f, 0.25f);
        Assert.True(own.HasOwnedWindow);
        Assert.Equal((750, 250, 0.5f), (own.ScreenX, own.ScreenY, own.NormX));
        Assert.Equal(RouteDecision.OwnedByOther, router.Route("bob", 0.75f, 0.25f).Decision);
        Assert.True(router.Route("bob", 0.25f, 0.25f).Inject);   // unowned window is open
        Assert.True(router.Route("bob", 0.5f, 0.9f).Inject);     // no window under the pointer

        Assert.True(router.Map.ToggleExclusion("bob", "mixer"));
        Assert.Equal(RouteDecision.Excluded, router.Route("bob", 0.25f, 0.25f).Decision);

        router.Map.SetMode(WindowRoutingMode.Strict);
        Assert.Equal(RouteDecision.NotAssigned, router.Route("cy", 0.25f, 0.25f).Decision);
        Assert.Equal(RouteDecision.NoWindow, router.Route("ann", 0.5f, 0.9f).Decision);
        Assert.True(router.Route("ann", 0.75f, 0.25f).Inject);
    }

    [Fact]
    public void Without_concurrent_input_a_second_viewer_waits_for_its_turn()
    {
        var router = Router();
        router.Map.SetConcurrentInput(false);
        Assert.True(router.Route("ann", 0.1f, 0.1f).Inject);
        Assert.False(router.Route("bob", 0.1f, 0.1f).Inject);
        Assert.True(router.Route("ann", 0.2f, 0.2f).Inject);
    }
}
