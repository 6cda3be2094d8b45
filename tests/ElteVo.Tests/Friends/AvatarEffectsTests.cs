using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using ElteVo.Services.Cosmetics;
using ElteVo.UI.Controls;
using Xunit;

namespace ElteVo.Tests.Friends;

public class AvatarEffectsTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(AvatarEffectsTests).Assembly);

    [Fact]
    public async Task Every_catalog_effect_builds_and_the_keyframe_effects_animate_on_screen()
    {
        var (layers, pulse, sweat) = await Session.Dispatch(async () =>
        {
            var row = new WrapPanel();
            var window = new Window { Width = 900, Height = 900, Content = row };
            window.Show();
            var counts = new Dictionary<string, int>();
            var grids = new Dictionary<string, Grid>();
            foreach (var item in CosmeticsManager.Catalog.Where(c => c.Kind == CosmeticKind.PfpEffect))
            {
                var grid = new Grid { Width = 48, Height = 48 };
                row.Children.Add(grid);
                Avatars.AddPfpEffectPreview(grid, item.Meta["type"], 48);
                counts[item.Id] = grid.Children.Count;
                grids[item.Id] = grid;
            }
            // Wait (bounded) for the effect timers to tick; other headless tests share this thread.
            bool Ticked(string id) => grids[id].Children[0].RenderTransform is Avalonia.Media.Transformation.TransformOperations;
            for (var i = 0; i < 100 && !(Ticked("fx-pulse") && Ticked("fx-sweat")); i++) await Task.Delay(50);
            // Pulse runs its key frames with no easing; sweat adds them after AnimFor returns.
            // Either way a tick replaces the layer's transform with the sampled scale/translate.
            var pulseTransform = grids["fx-pulse"].Children[0].RenderTransform;
            var sweatTransform = grids["fx-sweat"].Children[0].RenderTransform;
            window.Close();
            return (counts, pulseTransform, sweatTransform);
        }, CancellationToken.None);

        // "breathe" animates the avatar itself; every other effect adds its own layers.
        Assert.All(layers.Where(l => l.Key != "fx-breathe"), l => Assert.True(l.Value > 0, l.Key + " added nothing"));
        Assert.IsType<Avalonia.Media.Transformation.TransformOperations>(pulse);
        Assert.IsType<Avalonia.Media.Transformation.TransformOperations>(sweat);
    }
}
