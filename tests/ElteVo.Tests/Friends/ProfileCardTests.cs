using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using ElteVo.UI.Views.Tabs;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using static ElteVo.Tests.Projects.UiInput;
using static ElteVo.Tests.Friends.FriendsKit;
using static ElteVo.Tests.Projects.UiWait;

namespace ElteVo.Tests.Friends;

/// <summary>The profile job: a friend's avatar in the Friends tab opens the profile card with the server's progression.</summary>
[Collection("SignalRService")]
public class ProfileCardTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ProfileCardTests).Assembly);

    private readonly SharedServer _shared;
    public ProfileCardTests(SharedServer shared) => _shared = shared;

    [Fact]
    public async Task Friend_avatar_opens_the_profile_card_with_rank_level_xp_and_roulette_stats_from_the_server()
    {
        var srv = _shared.Server;
        string alice = Name("alice"), bob = Name("bob");
        await using var bobHub = await SignInRawAsync(srv, bob);
        // Set before anyone looks bob up, so no client holds an older copy of his profile.
        lock (srv.Store.Gate)
        {
            var u = srv.Store.FindUser(bob)!;
            u.Elo = 1320;
            u.Xp = 250;
            u.RouletteWins = 3;
            u.RoulettePlayed = 5;
            u.Bio = "808s all day";
        }
        await using var me = await SignInClientAsync(srv, alice);
        await BefriendAsync(me, bobHub);
        var p = await bobHub.InvokeAsync<JsonElement>("GetUserProfile", bob, true);
        long floor = p.GetProperty("levelXpFloor").GetInt64(), ceil = p.GetProperty("levelXpCeil").GetInt64();
        string rank = p.GetProperty("rank").GetString() + " " + p.GetProperty("rankDivision").GetInt32();
        int level = p.GetProperty("level").GetInt32();

        await Session.Dispatch(async () =>
        {
            var view = new FriendsView();
            var window = new Window { Width = 480, Height = 720, Content = view };
            window.Show();
            List<string?> Card() => (OverlayLayer.GetOverlayLayer(window)?.GetVisualDescendants() ?? Enumerable.Empty<Visual>())
                .Concat(window.GetVisualDescendants())
                .OfType<TextBlock>().Select(t => t.Text).ToList();
            // The card opens at once and fills in from the server's profile. The list redraws as
            // avatars resolve (which closes a card opened from the old row), so the click goes to
            // the row on screen.
            Border? clicked = null;
            await Until(() =>
            {
                var row = view.FriendsListItems.Children.OfType<Border>().FirstOrDefault(b => (string?)b.Tag == "friend:" + bob);
                if (row != null && row != clicked && ((Visual)row).IsAttachedToVisualTree())
                {
                    clicked = row;
                    var avatar = ((Canvas)row.Child!).Children[0];
                    Release(avatar, window);
                }
                return Card().Contains("808s all day");
            }, "the card filled from the server");
            var card = Card();
            Assert.Contains(rank, card);
            Assert.Contains("1320 elo", card);
            Assert.Contains($"Level {level}", card);
            Assert.Contains($"{250 - floor} / {ceil - floor} XP", card);
            Assert.Contains("Beat Roulette: 3 wins of 5 played (60%)", card);
            window.Close();
            return true;
        }, CancellationToken.None);
    }
}
