using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using static ElteVo.Tests.Friends.FriendsKit;
using SignalRService = ElteVo.Services.SignalRService.SignalRService;

namespace ElteVo.Tests.Friends;

[Collection("SignalRService")]
public class FriendsFlowTests
{
    private readonly SharedServer _shared;
    public FriendsFlowTests(SharedServer shared) => _shared = shared;

    [Fact]
    public async Task Request_sent_through_the_manager_and_accepted_by_the_other_client_makes_an_online_friend()
    {
        var srv = _shared.Server;
        string alice = Name("alice"), bob = Name("bob");
        await using var bobHub = await SignInRawAsync(srv, bob);
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        bobHub.On<JsonElement>("FriendRequestReceived", d => received.TrySetResult(d));
        await using var me = await SignInClientAsync(srv, alice);

        Assert.True(await me.Friends.SendFriendRequestAsync(bob));
        var push = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var requestId = push.GetProperty("id").GetString()!;
        // The outgoing row carries the server's id, not the "pending:" placeholder.
        Assert.Equal(requestId, Assert.Single(me.Friends.GetOutgoingRequests()).Id);

        Assert.True(await bobHub.InvokeAsync<bool>("AcceptFriendRequest", requestId));

        // The accept push reaches the manager through the bridge: friend online, request gone.
        await Until(() => me.Friends.Friends.Any(f => f.Username == bob && f.IsOnline));
        Assert.Empty(me.Friends.GetOutgoingRequests());
    }

    [Fact]
    public async Task Appear_offline_is_seen_by_the_friend_and_do_not_disturb_stays_online()
    {
        var srv = _shared.Server;
        string alice = Name("alice"), bob = Name("bob");
        await using var bobHub = await SignInRawAsync(srv, bob);
        await using var me = await SignInClientAsync(srv, alice);
        await BefriendAsync(me, bobHub);
        var bobItem = () => me.Friends.Friends.Single(f => f.Username == bob);
        Assert.True(bobItem().IsOnline);

        // The friend goes invisible: FriendStatusChanged -> bridge -> manager.
        Assert.True(await bobHub.InvokeAsync<bool>("SetUserStatus", 1));
        await Until(() => !bobItem().IsOnline);
        Assert.Equal("Offline", bobItem().Status);

        // Do not disturb still counts as online for friends, and the status itself reaches them.
        var dnd = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<ElteVo.Services.SignalRService.UserStatusChangedEventArgs> onStatus = (_, e) =>
        {
            if (e.Username == bob) dnd.TrySetResult(e.Status);
        };
        SignalRService.Instance.UserStatusChanged += onStatus;
        Assert.True(await bobHub.InvokeAsync<bool>("SetUserStatus", 2));
        await Until(() => bobItem().IsOnline);
        Assert.Equal(2, await dnd.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        SignalRService.Instance.UserStatusChanged -= onStatus;

        // Our own change, as the Settings presence pills send it, reaches the friend.
        var seen = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        bobHub.On<JsonElement>("FriendStatusChanged", d =>
        {
            if (d.GetProperty("friendUsername").GetString() == alice) seen.TrySetResult(d);
        });
        Assert.True(await SignalRService.Instance.SetUserStatusAsync(1));
        var status = await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(status.GetProperty("isOnline").GetBoolean());
        Assert.Equal(1, await SignalRService.Instance.GetUserStatusAsync());
    }
}
