using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using ElteVo.Services;
using ElteVo.Services.SignalRService;
using ElteVo.Tests.Friends;
using ElteVo.UI.Services;
using FendeNor.Engine.Models;
using FendeNor.Engine.Network;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElteVo.Tests.Session;

[Collection(SignedInCollection.Name)]
public class StreamAuthorisationTests
{
    private readonly SignedInFixture _f;
    public StreamAuthorisationTests(SignedInFixture f) => _f = f;

    [Fact]
    public async Task Stream_settings_are_clamped_to_the_tier_by_the_server()
    {
        await _f.SignInAppAsync("tierfree");
        var svc = SignalRService.Instance;

        // Outside a live session there is nothing to approve.
        Assert.Equal(-1, (await svc.RequestStreamQualityForTierAsync(2, 3)).quality);

        Assert.False(string.IsNullOrEmpty(await svc.CreateSoloSessionAsync()));
        Assert.Equal((0, 0, false), await svc.RequestStreamQualityForTierAsync(2, 3));

        _f.Server.Store.SetPro("tierfree", true);
        Assert.Equal((2, 1, true), await svc.RequestStreamQualityForTierAsync(2, 1));
        await svc.LeaveCollaborationSessionAsync();
    }

    [Fact]
    public async Task A_refused_capability_stops_the_host_stream_before_it_starts()
    {
        var (other, _) = await _f.OtherUserAsync("sessionowner");
        await using var _o = other;
        var foreignSession = await other.InvokeAsync<string>("CreateSoloSession");
        var me = await _f.SignInAppAsync("outsider");

        var sis = new StreamingIntegrationService(SignalRService.Instance.GetHubConnection()!, foreignSession, me, "outsider",
            isHost: true, streamingTier: StreamingTier.Basic, hostUserId: me,
            sharedQuality: StreamQuality.QHD, sharedFps: StreamFps.Fps120);
        var errors = new List<string>();
        bool started = false;
        sis.ErrorOccurred += errors.Add;
        sis.StreamStarted += () => started = true;

        await sis.InitializeAsHostAsync();

        Assert.Equal(new[] { "Could not authorize stream with the server." }, errors);
        Assert.Null(sis.HostService);
        Assert.False(started);
        sis.Dispose();
    }

    [Fact]
    public async Task A_host_whose_capability_is_refused_does_not_go_live()
    {
        await _f.SignInAppAsync("refusedhost");
        var refused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<ElteVo.UI.NotificationToastForm> onToast = t =>
        {
            if (t.Description == "Could not authorize stream with the server.") refused.TrySetResult();
        };
        ElteVo.Utils.NotificationManager.NotificationRaised += onToast;
        _f.Server.Store.CapabilityGrants = 0;
        try
        {
            StreamingCoordinator.EnsureInitialized();
            var sid = await SignalRService.Instance.CreateSoloSessionAsync();

            string? Streamer() { lock (_f.Server.Store.Gate) return _f.Server.Store.Sessions[sid!].StreamerId; }

            // The refusal is told; then the host either lets the service go or goes live anyway.
            await refused.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await FriendsKit.Until(() => !StreamingCoordinator.IsHosting || Streamer() != null);
            Assert.Null(Streamer());
        }
        finally
        {
            ElteVo.Utils.NotificationManager.NotificationRaised -= onToast;
            _f.Server.Store.CapabilityGrants = int.MaxValue;
            await SignalRService.Instance.LeaveCollaborationSessionAsync();
        }
    }

    [Fact]
    public async Task Kicking_a_viewer_revokes_its_stream_and_takes_it_off_the_host_roster()
    {
        var (host, hostId) = await _f.OtherUserAsync("kickhost");
        var (guest, guestId) = await _f.OtherUserAsync("kickguest");
        var (stayer, stayerId) = await _f.OtherUserAsync("kickstayer");
        await using var _h = host;
        await using var _g = guest;
        await using var _s = stayer;
        var sid = await host.InvokeAsync<string>("CreateSoloSession");
        Assert.True(await guest.InvokeAsync<bool>("JoinRoom", sid));
        Assert.True(await stayer.InvokeAsync<bool>("JoinRoom", sid));

        using var hostAuth = new StreamAuthHandler(host, sid, hostId, isHost: true);
        using var guestAuth = new StreamAuthHandler(guest, sid, guestId, isHost: false);
        using var stayerAuth = new StreamAuthHandler(stayer, sid, stayerId, isHost: false);
        var revoked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var stayerRevoked = false;
        guestAuth.Revoked += r => revoked.TrySetResult(r);
        stayerAuth.Revoked += _ => stayerRevoked = true;
        await hostAuth.InitializeAsync();
        await guestAuth.InitializeAsync();
        await stayerAuth.InitializeAsync();
        Assert.True(hostAuth.IsAuthorized(guestId));
        var rosterChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        hostAuth.RosterChanged += () => rosterChanged.TrySetResult();

        Assert.True(await host.InvokeAsync<bool>("KickFromSession", sid, guestId));

        Assert.Equal("kicked_by_host", await revoked.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await rosterChanged.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(hostAuth.IsAuthorized(guestId));
        Assert.True(hostAuth.IsAuthorized(stayerId));
        Assert.False(stayerRevoked);
    }

    [Fact]
    public async Task A_browser_offer_relayed_by_the_stand_in_is_answered_with_the_hosts_stream_and_the_viewer_is_listed()
    {
        await _f.SignInAppAsync("watchhost");
        using var server = new PublicWatchServer();
        Assert.True((await server.StartAsync(CancellationToken.None)).Ok);
        Assert.True(await SignalRService.Instance.RegisterWatchLinkAsync(server.Token));
        // The coordinator's own offer handler with this server as its running link
        // (StartPublicWatchAsync itself needs a capturing host).
        var current = typeof(StreamingCoordinator).GetField("_publicWatch", BindingFlags.Static | BindingFlags.NonPublic)!;
        current.SetValue(null, server);
        try
        {
            typeof(StreamingCoordinator).GetMethod("EnsureWatchSignalingHooked", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
            using var http = new HttpClient();
            var offer = await http.PostAsJsonAsync($"{_f.Server.Url}/api/watch/{server.Token}/offer", new { name = "Browser viewer", sdp = "v=0" });
            Assert.Equal(HttpStatusCode.OK, offer.StatusCode);
            var answer = JsonDocument.Parse(await offer.Content.ReadAsStringAsync()).RootElement.GetProperty("answer").GetString()!;

            using var stream = await http.GetAsync(answer, HttpCompletionOption.ResponseHeadersRead);
            Assert.Equal("multipart/x-mixed-replace", stream.Content.Headers.ContentType!.MediaType);
            Assert.Equal(new[] { "Browser viewer" }, server.WatcherNames);
        }
        finally { current.SetValue(null, null); }
    }
}
