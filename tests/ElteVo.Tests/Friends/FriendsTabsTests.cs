using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ElteVo.UI.Views.Tabs;
using ElteVo.UI;
using ElteVo.Utils;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using static ElteVo.Tests.Projects.UiInput;
using static ElteVo.Tests.Friends.FriendsKit;
using SignalRService = ElteVo.Services.SignalRService.SignalRService;

namespace ElteVo.Tests.Friends;

/// <summary>The Friends and Online tabs, headless, against the shared stand-in server.</summary>
[Collection("SignalRService")]
public class FriendsTabsTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(FriendsTabsTests).Assembly);

    private readonly SharedServer _shared;
    public FriendsTabsTests(SharedServer shared) => _shared = shared;

    /// <summary>Section headers and the rows of the given users, in list order (other rows left out).</summary>
    private static List<string> Lines(Panel list, params string[] names) =>
        list.Children.Select(c => c switch
            {
                TextBlock header => header.Text,
                Border row => row.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).FirstOrDefault(names.Contains),
                _ => null,
            })
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(s => s!)
            .ToList();

    [Fact]
    public async Task Friends_tab_shows_an_incoming_request_accepts_it_and_prompts_for_an_invite()
    {
        var srv = _shared.Server;
        string alice = Name("alice"), bob = Name("bob");
        await using var bobHub = await SignInRawAsync(srv, bob);
        var accepted = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        bobHub.On<JsonElement>("FriendRequestAccepted", d => accepted.TrySetResult(d));
        var inviteAccepted = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        bobHub.On<JsonElement>("CollaborationInviteAccepted", d => inviteAccepted.TrySetResult(d));
        await using var me = await SignInClientAsync(srv, alice);

        NotificationToastForm? prompt = null;
        Action<NotificationToastForm> onToast = t => { if (t.Title == "Session invite") prompt = t; };
        NotificationManager.NotificationRaised += onToast;
        try
        {
            var lines = await Session.Dispatch(async () =>
            {
                var view = new FriendsView();
                var window = new Window { Width = 480, Height = 720, Content = view };
                window.Show();

                var sent = await bobHub.InvokeAsync<JsonElement>("SendFriendRequest", alice);
                var requestId = sent.GetProperty("requestId").GetString()!;
                Button? accept = null;
                await Until(() => (accept = view.FriendsListItems.GetLogicalDescendants().OfType<Button>()
                    .FirstOrDefault(b => (string?)b.Tag == "accept:" + requestId)) != null);
                Assert.Equal(new[] { "INCOMING REQUESTS — 1", bob }, Lines(view.FriendsListItems, bob));

                Click(accept!);
                var push = await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal(alice, push.GetProperty("friendUsername").GetString());
                // The list reloads and bob moves under ONLINE; the request section is gone.
                await Until(() => view.FriendsListItems.Children.OfType<Border>().Any(b => (string?)b.Tag == "friend:" + bob));
                var result = Lines(view.FriendsListItems, bob);

                // A collaboration invite from bob raises the accept/decline prompt; Accept joins him.
                view.AttachInviteBridge(me.Bridge);
                Assert.True(await bobHub.InvokeAsync<bool>("SendCollaborationInvite", alice, "Collaboration", "Join my session", 0, 0));
                await Until(() => prompt != null);
                prompt!.RaiseButtonClicked("Accept");
                var joined = await inviteAccepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal(alice, joined.GetProperty("acceptedByUsername").GetString());

                window.Close();
                return result;
            }, CancellationToken.None);

            Assert.Equal(new[] { "ONLINE — 1", bob }, lines);
        }
        finally
        {
            NotificationManager.NotificationRaised -= onToast;
        }
    }

    [Fact]
    public async Task Online_tab_lists_nearest_first_keeps_its_list_when_throttled_and_sends_a_request()
    {
        var srv = _shared.Server;
        string mine = Name("oli"), near = Name("near"), far = Name("far");
        await using var nearHub = await SignInRawAsync(srv, near);
        await using var farHub = await SignInRawAsync(srv, far);
        var farGot = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        farHub.On<JsonElement>("FriendRequestReceived", d => farGot.TrySetResult(d));
        await using var me = await SignInClientAsync(srv, mine);
        lock (srv.Store.Gate)
        {
            srv.Store.FindUser(mine)!.Country = "DE";
            srv.Store.FindUser(near)!.Country = "DE";
        }
        // Opted out of the list: the view says so.
        Assert.True(await SignalRService.Instance.SetOnlineListVisibilityAsync(false));

        await Session.Dispatch(async () =>
        {
            var view = new OnlineView();
            var window = new Window { Width = 480, Height = 720, Content = view };
            window.Show();
            await Until(() => Lines(view.OnlineListItems, near, far).Count == 4);
            Assert.Equal(new[] { "IN YOUR COUNTRY", near, "FURTHER AWAY", far }, Lines(view.OnlineListItems, near, far));
            Assert.True(view.HiddenNotice.IsVisible);

            // Back on the tab within the server's throttle window: the answer is "throttled" and the
            // list stays as it was instead of emptying.
            window.Content = new TextBlock { Text = "another tab" };
            await Until(() => TopLevel.GetTopLevel(view) == null);
            window.Content = view;
            await Until(() => TopLevel.GetTopLevel(view) != null);
            await Task.Delay(500);
            Assert.Equal(new[] { "IN YOUR COUNTRY", near, "FURTHER AWAY", far }, Lines(view.OnlineListItems, near, far));
            Assert.True((await SignalRService.Instance.GetOnlineUsersAsync(60)).Throttled);

            // "+" on the far row sends the request through the friends manager and turns into "Request sent".
            var farRow = view.OnlineListItems.Children.OfType<Border>()
                .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == far));
            var add = farRow.GetLogicalDescendants().OfType<Button>().Single();
            Assert.True(add.IsEnabled);
            Click(add);
            var req = await farGot.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(mine, req.GetProperty("fromUsername").GetString());
            await Until(() => farRow.GetLogicalDescendants().OfType<Button>().All(b => !b.IsEnabled && ToolTip.GetTip(b) as string == "Request sent"));
            window.Close();
            return true; // a value makes Dispatch await the whole body (a void lambda would run as async void)
        }, CancellationToken.None);
    }
}
