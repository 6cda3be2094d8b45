using System.Text.Json;
using ElteVo.Services.SignalRService;
using ElteVo.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElteVo.Tests.Games;

/// <summary>
/// Tests that drive the process-wide SignalRService and ELTEVO_SERVER_URL run alone, one after another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class GamesHubCollection
{
    public const string Name = "Games hub (SignalRService singleton)";
}

/// <summary>Sign-in through the stand-in's OAuth pages, for the app's SignalRService or a raw hub connection.</summary>
internal static class GamesHub
{
    /// <summary>Points the app at <paramref name="hubUrl"/> (the server when null) and signs it in as <paramref name="username"/>.</summary>
    public static Task<string> SignInAppAsync(string serverUrl, string username, string? hubUrl = null)
    {
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", hubUrl ?? serverUrl);
        return StandInSignIn.SignInAppAsync(serverUrl, username);
    }

    /// <summary>Closes the other users' hubs, then signs the app out.</summary>
    public static async Task SignOutAppAsync(params HubConnection[] others)
    {
        foreach (var hub in others) await hub.DisposeAsync();
        await SignalRService.Instance.DisconnectAsync();
        ElteVo.Program.CurrentUser = null;
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", null);
    }
}

[Collection(GamesHubCollection.Name)]
public class GameLobbyTests
{
    [Fact]
    public async Task Browse_create_join_spectate_and_start_needs_two_players()
    {
        await using var srv = await StandInServer.StartAsync();
        var svc = SignalRService.Instance;
        await GamesHub.SignInAppAsync(srv.Url, "alice");
        var (bob, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        var (carol, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "carol");
        var bobLists = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        bob.On<JsonElement>("GameLobbyListChanged", l => { if (l.GetArrayLength() > 0) bobLists.TrySetResult(l); });
        var twoMembers = new TaskCompletionSource<GameLobbyState>(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = new TaskCompletionSource<GameLobbyStartedInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<GameLobbyState> onState = s => { if (s.Members.Count == 2) twoMembers.TrySetResult(s); };
        Action<GameLobbyStartedInfo> onStarted = i => started.TrySetResult(i);
        svc.GameLobbyStateChanged += onState;
        svc.GameLobbyStarted += onStarted;
        try
        {
            // Bob browses the (empty) list; Alice creates a lobby and it shows up in Bob's list.
            var empty = await bob.InvokeAsync<JsonElement>("SubscribeGameLobbies", "roulette");
            Assert.Equal(0, empty.GetArrayLength());
            var created = await svc.CreateGameLobbyAsync("roulette", "alice's game", 4, 12, "808,Kick,Snare", false, false, true, true);
            Assert.True(created?.Success);
            var lobby = created!.Lobby!;
            Assert.Equal("alice", lobby.HostUsername);
            var listed = (await bobLists.Task.WaitAsync(TimeSpan.FromSeconds(5)))[0];
            Assert.Equal(lobby.Id, listed.GetProperty("id").GetString());
            Assert.Equal(4, listed.GetProperty("maxPlayers").GetInt32());

            // Alone the host cannot start.
            Assert.False(await svc.StartGameLobbyAsync(lobby.Id));

            var join = await bob.InvokeAsync<JsonElement>("JoinGameLobby", lobby.Id);
            Assert.True(join.GetProperty("success").GetBoolean());
            var state = await twoMembers.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { "alice", "bob" }, state.Members.Select(m => m.Username));

            // Carol watches; a player cannot also spectate.
            var spec = await carol.InvokeAsync<JsonElement>("SpectateGameLobby", lobby.Id);
            Assert.True(spec.GetProperty("success").GetBoolean());
            Assert.False(spec.GetProperty("started").GetBoolean());
            Assert.Equal("already_playing", (await svc.SpectateGameLobbyAsync(lobby.Id))?.Reason);

            Assert.True(await svc.StartGameLobbyAsync(lobby.Id));
            var info = await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { "alice", "bob" }, info.Players);
            Assert.Equal(new[] { "carol" }, info.Spectators);
            Assert.Equal(new[] { "808", "Kick", "Snare" }, info.Sounds);
            Assert.Equal(12, info.RoundMinutes);
            Assert.True(info.AnonVoting);
            Assert.False(info.Resume);
        }
        finally
        {
            svc.GameLobbyStateChanged -= onState;
            svc.GameLobbyStarted -= onStarted;
            await GamesHub.SignOutAppAsync(bob, carol);
        }
    }
}
