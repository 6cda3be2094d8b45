using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElteVo.Services.SignalRService;
using Microsoft.AspNetCore.SignalR.Client;
using ElteVo.Tests.Session;
using ElteVo.UI.Views.Tabs;
using Xunit;
using static ElteVo.Tests.Projects.UiInput;
using static ElteVo.Tests.Projects.UiWait;

namespace ElteVo.Tests.Linkups;

/// <summary>The linkups job through LinkupsView as the program joins it, against the stand-in server.</summary>
[Collection(SignedInCollection.Name)]
public class LinkupsViewTests
{
    private readonly SignedInFixture _f;
    public LinkupsViewTests(SignedInFixture f) => _f = f;

    private static HeadlessUnitTestSession Session =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(LinkupsViewTests).Assembly);

    private static IEnumerable<T> Shown<T>(LinkupsView view) where T : Control =>
        view.GetLogicalDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

    private static bool Showing(LinkupsView view, string text) => Shown<TextBlock>(view).Any(t => t.Text == text);

    /// <summary>The shown button whose label (plain or inside its content) is <paramref name="label"/>.</summary>
    private static Button? ButtonFor(LinkupsView view, string label) => Shown<Button>(view).FirstOrDefault(b =>
        b.Content as string == label || (b.Content is Control c && c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == label)));

    private static async Task Press(LinkupsView view, string label)
    {
        Button? b = null;
        await Until(() => (b = ButtonFor(view, label)) is { IsEnabled: true }, "the " + label + " button");
        Click(b!);
    }

    [Fact]
    public async Task Search_matches_a_compatible_producer_a_pass_requeues_and_both_accepting_ends_the_match_step()
    {
        var (bob, _) = await _f.OtherUserAsync("lkbob");
        var (carol, _) = await _f.OtherUserAsync("lkcarol");
        await using var _b = bob;
        await using var _c = carol;
        await _f.SignInAppAsync("lkalice");
        var bobMatch = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var carolMatch = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        bob.On<JsonElement>("LinkupMatched", m => bobMatch.TrySetResult(m.GetProperty("matchId").GetString()!));
        carol.On<JsonElement>("LinkupMatched", m => carolMatch.TrySetResult(m.GetProperty("matchId").GetString()!));

        // Carol waits as a host in Drill; Bob is not searching yet.
        await carol.InvokeAsync("JoinLinkupQueue", "Drill", "beat", "Germany", "host");

        var ok = await Session.Dispatch(async () =>
        {
            var view = new LinkupsView();
            var window = new Window { Width = 700, Height = 700, Content = view };
            window.Show();

            // The wizard: landing → genre (Drill) → country → beats → role (no matter) → Search.
            await Press(view, "Find a collab");
            ComboBox? genre = null;
            await Until(() => (genre = Shown<ComboBox>(view).FirstOrDefault()) != null, "the genre page");
            genre!.SelectedItem = "Drill";
            await Press(view, "Next");
            await Until(() => Showing(view, "Where are you based?"), "the country page");
            await Press(view, "Next");
            await Until(() => Showing(view, "Beats or songs?"), "the intent page");
            await Press(view, "Next");
            await Until(() => Showing(view, "Host or viewer?"), "the role page");
            await Press(view, "Search");

            // Carol is the only one waiting, so she is the match.
            await Until(() => Showing(view, "lkcarol"), "Carol's name on the match card");
            Assert.True(Showing(view, "Want to collab?"));

            // Carol passes: Alice goes back to searching with the same choices.
            await carol.InvokeAsync("RespondLinkup", await carolMatch.Task, false);
            await Until(() => Showing(view, "They passed. Finding someone new…"), "the requeue text");

            // Bob joins as a viewer in Drill and is matched with the requeued Alice.
            await bob.InvokeAsync("JoinLinkupQueue", "Drill", "beat", "United States", "viewer");
            await Until(() => Showing(view, "lkbob"), "Bob's name on the match card");

            await Press(view, "Collab");
            await Until(() => Showing(view, "Waiting for them to accept…"), "Alice's waiting text");
            await bob.InvokeAsync("RespondLinkup", await bobMatch.Task, true);
            // The pair lands in one session, which ends the match step: the wizard offers a new search.
            await Until(() => ButtonFor(view, "Find a collab") is { IsEnabled: true }, "the landing after the session join");
            Assert.False(Showing(view, "Both in, connecting…"));

            window.Close();
            return true;
        }, CancellationToken.None);
        Assert.True(ok);
        await SignalRService.Instance.DisconnectAsync();
    }
}
