using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.LogicalTree;
using ElteVo.StandIn;
using ElteVo.Storage;
using ElteVo.UI.Views.Tabs;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using static ElteVo.Tests.Projects.UiInput;

namespace ElteVo.Tests.Games;

[Collection(GamesHubCollection.Name)]
public class RouletteRoundTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(RouletteRoundTests).Assembly);

    private sealed record Msg(string Kind, string From, JsonElement Payload);

    /// <summary>
    /// Loopback TCP relay in front of the stand-in, so a test can cut the app's connection the way
    /// a network drop does (reset, no close handshake) while the server keeps running.
    /// </summary>
    private sealed class DropRelay : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly List<TcpClient> _open = new();
        private readonly Uri _target;
        public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

        public DropRelay(string targetUrl)
        {
            _target = new Uri(targetUrl);
            _listener.Start();
            _ = AcceptLoop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient inbound;
                try { inbound = await _listener.AcceptTcpClientAsync(); } catch { return; }
                var outbound = new TcpClient();
                await outbound.ConnectAsync(_target.Host, _target.Port);
                lock (_open) { _open.Add(inbound); _open.Add(outbound); }
                _ = Pump(inbound, outbound);
                _ = Pump(outbound, inbound);
            }
        }

        private static async Task Pump(TcpClient from, TcpClient to)
        {
            try { await from.GetStream().CopyToAsync(to.GetStream()); } catch { }
            try { to.Client.Shutdown(SocketShutdown.Send); } catch { }
        }

        public void CutAll()
        {
            lock (_open)
            {
                foreach (var c in _open)
                {
                    try { c.Client.LingerState = new LingerOption(true, 0); c.Close(); } catch { }
                }
                _open.Clear();
            }
        }

        public void Dispose() { _listener.Stop(); CutAll(); }
    }

    private static byte[] Wav()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + 800); w.Write("WAVEfmt "u8.ToArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(800); w.Write(new byte[800]);
        return ms.ToArray();
    }

    /// <summary>A chat-file upload as another user's client makes it; returns the file id.</summary>
    private static async Task<string> UploadAsync(string serverUrl, string token, string name)
    {
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/api/chatfiles")
        {
            Content = new MultipartFormDataContent { { new ByteArrayContent(Wav()), "file", name } },
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var up = JsonDocument.Parse(await (await http.SendAsync(req)).Content.ReadAsStringAsync()).RootElement;
        return up.GetProperty("fileId").GetString()!;
    }

    private static ConcurrentQueue<Msg> Record(HubConnection hub)
    {
        var seen = new ConcurrentQueue<Msg>();
        hub.On<JsonElement>("GameLobbyMessage", m => seen.Enqueue(new Msg(
            m.GetProperty("kind").GetString()!, m.GetProperty("fromUsername").GetString()!,
            JsonDocument.Parse(m.GetProperty("payload").GetString()!).RootElement.Clone())));
        return seen;
    }

    private static async Task Until(Func<bool> cond, int ms, string what)
    {
        for (var waited = 0; !cond(); waited += 25)
        {
            if (waited > ms) throw new TimeoutException("waited " + ms + " ms for " + what);
            await Task.Delay(25);
        }
    }

    private static IEnumerable<T> All<T>(Control root) where T : class => root.GetLogicalDescendants().OfType<T>();

    private static Button? ButtonIn(Control root, string text) =>
        All<Button>(root).FirstOrDefault(b => b.Content as string == text);

    /// <summary>Opens the Games tab in a window and presses Beat Roulette, which shows the lobby browser.</summary>
    private static (GamesView View, Window Window, StackPanel LobbyList) OpenBrowser()
    {
        var view = new GamesView();
        var window = new Window { Width = 560, Height = 900, Content = view };
        window.Show();
        Click(view.FindControl<Button>("StartRouletteButton")!);
        return (view, window, view.FindControl<StackPanel>("LobbyListHost")!);
    }

    /// <summary>
    /// Alice's view browses, creates a lobby with the form's defaults (untimed upload; 808, Kick,
    /// Hihat, Snare, Keys; 15 min), Bob joins and Alice starts it once two players are in.
    /// </summary>
    private static async Task<(GamesView View, Window Window, string LobbyId)> StartHostedRoundAsync(HubConnection bob)
    {
        var (view, window, lobbyList) = OpenBrowser();
        await Until(() => All<TextBlock>(lobbyList).Any(t => t.Text!.StartsWith("No open lobbies")), 5000, "empty lobby list");
        Click(view.FindControl<Button>("CreateGameButton")!);
        Click(view.FindControl<Button>("CreateGameConfirmButton")!);
        await Until(() => ButtonIn(lobbyList, "Start game") != null, 5000, "the lobby room");
        Assert.False(ButtonIn(lobbyList, "Start game")!.IsEnabled);

        var listed = await bob.InvokeAsync<JsonElement>("SubscribeGameLobbies", "roulette");
        var lobbyId = listed[0].GetProperty("id").GetString()!;
        Assert.True((await bob.InvokeAsync<JsonElement>("JoinGameLobby", lobbyId)).GetProperty("success").GetBoolean());
        await Until(() => ButtonIn(lobbyList, "Start game")?.IsEnabled == true, 5000, "a second player");
        Click(ButtonIn(lobbyList, "Start game")!);
        return (view, window, lobbyId);
    }

    /// <summary>A round as <see cref="StartHostedRoundAsync"/> starts it; Bob's phase message moves it straight to the bounce, where Alice's view drops and submits a beat.</summary>
    private static async Task<(GamesView View, Window Window, string LobbyId)> SubmitInRenderAsync(HubConnection bob)
    {
        var (view, window, lobbyId) = await StartHostedRoundAsync(bob);
        var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;
        await Until(() => phaseSub.Text == "Get ready", 5000, "the intro");
        await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "phase", "{\"phase\":2,\"secs\":120,\"beat\":15}");
        await Until(() => phaseSub.Text == "Bounce & drop your beat", 5000, "the render phase");
        var mine = Path.Combine(TestEnv.DataHome, "roulette-beats", "alice-beat.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(mine)!);
        File.WriteAllBytes(mine, Wav());
        Assert.True(view.TryHandleRouletteUploadDrop(new[] { mine }));
        Click(ButtonIn(view.FindControl<StackPanel>("RoulettePhaseHost")!, "Submit")!);
        return (view, window, lobbyId);
    }

    [Fact]
    public async Task Host_runs_intro_and_upload_shares_the_kit_and_resumes_after_a_drop()
    {
        await using var srv = await StandInServer.StartAsync();
        using var relay = new DropRelay(srv.Url);
        var aliceId = await GamesHub.SignInAppAsync(srv.Url, "alice", hubUrl: relay.Url);
        var (bob, bobId, bobToken) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        var seen = Record(bob);
        Msg[] From(string kind) => seen.Where(m => m.Kind == kind && m.From == "alice").ToArray();
        var sounds = Path.Combine(TestEnv.DataHome, "roulette-sounds");
        Directory.CreateDirectory(sounds);

        try
        {
            await Session.Dispatch(async () =>
            {
                var (view, window, lobbyId) = await StartHostedRoundAsync(bob);
                var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;
                var phaseHost = view.FindControl<StackPanel>("RoulettePhaseHost")!;
                var countdown = view.FindControl<TextBlock>("RouletteCountdown")!;

                // The start reaches the round engine: intro with its 10 s clock, then the upload.
                await Until(() => phaseSub.Text == "Get ready", 5000, "the intro");
                Assert.Equal("0:10", countdown.Text);
                await Until(() => phaseSub.Text == "Upload your sounds", 15000, "the upload phase");
                Assert.False(countdown.IsVisible);   // untimed upload

                // Bob shares his Snare; Alice's view fetches it into the lobby's kit folder.
                var fileId = await UploadAsync(srv.Url, bobToken, "snare.wav");
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "sound",
                    JsonSerializer.Serialize(new { slot = "Snare", owner = bobId, fileId, name = "snare.wav" }));
                var kitFile = Path.Combine(AppPaths.Root, "GameKit", lobbyId, "Snare_" + fileId + ".wav");
                await Until(() => File.Exists(kitFile), 5000, "Bob's kit sound on disk");

                // Alice (player 0) uploads her three kit sounds: 808, Hihat, Keys.
                foreach (var slot in new[] { "808", "Hihat", "Keys" })
                {
                    var file = Path.Combine(sounds, slot + ".wav");
                    File.WriteAllBytes(file, Wav());
                    await Until(() => All<TextBlock>(phaseHost).Any(t => t.Text == slot), 5000, "the " + slot + " card");
                    Assert.True(view.TryHandleRouletteUploadDrop(new[] { file }));
                    await Until(() => (ButtonIn(phaseHost, "Next") ?? ButtonIn(phaseHost, "Finish"))?.IsEnabled == true, 5000, slot + " upload");
                    Click((ButtonIn(phaseHost, "Next") ?? ButtonIn(phaseHost, "Finish"))!);
                    await Until(() => From("sound").Any(m => m.Payload.GetProperty("slot").GetString() == slot), 5000, slot + " shared");
                }
                await Until(() => All<TextBlock>(phaseHost).Any(t => t.Text == "Your sounds are in"), 5000, "the waiting card");
                await Until(() => From("uploaded").Length > 0, 5000, "uploaded message");

                // The network drops mid-upload phase; the app reconnects, rejoins and replays the journal.
                phaseSub.Text = "(before the drop)";
                relay.CutAll();
                await Until(() => phaseSub.Text != "(before the drop)", 15000, "the resume");
                Assert.Equal("Upload your sounds", phaseSub.Text);
                Assert.False(countdown.IsVisible);
                Assert.Contains(All<TextBlock>(phaseHost), t => t.Text == "Your sounds are in");

                // Bob's sounds are in too: the host opens the 15 s grace for everyone.
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "uploaded", "{}");
                await Until(() => From("grace").Length > 0, 5000, "grace message");
                Assert.True(countdown.IsVisible);

                // A late joiner asks for the state; the leader answers with a targeted catch-up.
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "resync", "{\"spec\":false}");
                await Until(() => From("syncto").Length > 0, 5000, "catch-up");
                await Until(() => From("sync").Length > 0, 7000, "heartbeat");

                Click(view.FindControl<Button>("RouletteLeaveButton")!);
                window.Close();
                return true;
            }, CancellationToken.None);

            // What the host's view sent carries the keys its receivers read.
            var phases = From("phase").Select(m => m.Payload).ToList();
            Assert.Equal(5, phases[0].GetProperty("phase").GetInt32());          // Intro
            Assert.Equal(10, phases[0].GetProperty("secs").GetInt32());
            Assert.Equal(15, phases[0].GetProperty("beat").GetInt32());
            Assert.Equal(0, phases[1].GetProperty("phase").GetInt32());          // Upload
            foreach (var s in From("sound").Select(m => m.Payload))
            {
                Assert.Equal(aliceId, s.GetProperty("owner").GetString());
                Assert.False(string.IsNullOrEmpty(s.GetProperty("fileId").GetString()));
                Assert.EndsWith(".wav", s.GetProperty("name").GetString());
            }
            Assert.Equal(15, From("grace")[0].Payload.GetProperty("secs").GetInt32());
            var to = From("syncto")[0].Payload;
            Assert.Equal("bob", to.GetProperty("target").GetString());
            Assert.Equal(0, to.GetProperty("phase").GetInt32());
            Assert.True(to.GetProperty("secs").GetInt32() > 0);
            Assert.Equal(15, to.GetProperty("beat").GetInt32());
            Assert.Equal(new[] { "808", "Hihat", "Keys", "Snare" },
                to.GetProperty("kit").EnumerateArray().Select(k => k.GetProperty("slot").GetString()).OrderBy(x => x, StringComparer.Ordinal));
            Assert.All(to.GetProperty("kit").EnumerateArray(), k => Assert.False(string.IsNullOrEmpty(k.GetProperty("fileId").GetString())));
            var beat = From("sync")[0].Payload;
            foreach (var key in new[] { "seq", "phase", "secs", "beat", "grace", "vi" })
                Assert.True(beat.TryGetProperty(key, out _), "sync lacks " + key);
        }
        finally
        {
            await GamesHub.SignOutAppAsync(bob);
        }
    }

    [Fact]
    public async Task Host_submits_a_beat_votes_and_sends_the_results_that_bring_progression()
    {
        await using var srv = await StandInServer.StartAsync();
        var aliceId = await GamesHub.SignInAppAsync(srv.Url, "alice");
        var (bob, bobId, bobToken) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        var seen = Record(bob);
        Msg[] From(string kind) => seen.Where(m => m.Kind == kind && m.From == "alice").ToArray();
        var progression = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        bob.On<JsonElement>("RoundProgression", p => progression.TrySetResult(p));

        try
        {
            await Session.Dispatch(async () =>
            {
                var (view, window, lobbyId) = await SubmitInRenderAsync(bob);
                var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;
                var phaseHost = view.FindControl<StackPanel>("RoulettePhaseHost")!;
                await Until(() => From("beat").Length > 0, 5000, "Alice's beat message");

                // Bob's beat arrives: it is fetched, and with every beat in the host moves to the vote.
                var fileId = await UploadAsync(srv.Url, bobToken, "bob-beat.wav");
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "beat",
                    JsonSerializer.Serialize(new { owner = bobId, fileId, name = "bob-beat.wav" }));
                await Until(() => phaseSub.Text == "Vote for the best beat", 5000, "the vote");
                await Until(() => From("votebeat").Length > 0, 5000, "the vote cursor");
                Assert.True(File.Exists(Path.Combine(AppPaths.Root, "GameBeats", lobbyId, "bob_" + fileId + ".wav")));

                // On Bob's beat Alice upvotes; Bob downvotes Alice's.
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "votebeat", "{\"index\":1,\"secs\":30,\"order\":[\"alice\",\"bob\"]}");
                await Until(() => All<TextBlock>(phaseHost).Any(t => t.Text == "Upvote"), 5000, "the vote buttons");
                var upvote = All<TextBlock>(phaseHost).First(t => t.Text == "Upvote");
                window.UpdateLayout();
                var at = upvote.TranslatePoint(new Avalonia.Point(4, 4), window)!.Value;
                window.MouseDown(at, Avalonia.Input.MouseButton.Left);
                window.MouseUp(at, Avalonia.Input.MouseButton.Left);
                await Until(() => From("beatvote").Length > 0, 5000, "Alice's vote");
                Assert.Contains(All<TextBlock>(phaseHost), t => t.Text == "You upvoted this beat");
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "beatvote", "{\"author\":\"alice\",\"dir\":-1}");

                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "phase", "{\"phase\":4,\"secs\":0,\"beat\":15}");
                await Until(() => phaseSub.Text == "Results", 5000, "the results");
                Assert.Contains(All<TextBlock>(phaseHost), t => t.Text == "+1 pts");
                Assert.Contains(All<TextBlock>(phaseHost), t => t.Text == "-1 pts");
                // The podium's confetti cannons fire a little after the winner lands.
                await Until(() => All<Avalonia.Controls.Shapes.Rectangle>(phaseHost).Count() > 40, 5000, "confetti");

                Click(view.FindControl<Button>("RouletteLeaveButton")!);
                window.Close();
                return true;
            }, CancellationToken.None);

            var beat = From("beat")[0].Payload;
            Assert.Equal(aliceId, beat.GetProperty("owner").GetString());
            Assert.False(string.IsNullOrEmpty(beat.GetProperty("fileId").GetString()));
            var cursor = From("votebeat")[0].Payload;
            Assert.Equal(0, cursor.GetProperty("index").GetInt32());
            Assert.Equal(30, cursor.GetProperty("secs").GetInt32());
            Assert.Equal(new[] { "alice", "bob" }, cursor.GetProperty("order").EnumerateArray().Select(e => e.GetString()));
            var vote = From("beatvote")[0].Payload;
            Assert.Equal("bob", vote.GetProperty("author").GetString());
            Assert.Equal(1, vote.GetProperty("dir").GetInt32());

            // The host's results come back as progression for both players, Bob first.
            var results = (await progression.Task.WaitAsync(TimeSpan.FromSeconds(5))).GetProperty("results").EnumerateArray().ToList();
            Assert.Equal(new[] { "bob", "alice" }, results.Select(r => r.GetProperty("username").GetString()));
            Assert.All(results, r => Assert.True(r.GetProperty("xpGained").GetInt32() > 0));
        }
        finally
        {
            await GamesHub.SignOutAppAsync(bob);
        }
    }

    [Fact]
    public async Task A_player_who_drops_during_render_keeps_the_seat_and_the_round_waits_for_him()
    {
        await using var srv = await StandInServer.StartAsync();
        await GamesHub.SignInAppAsync(srv.Url, "alice");
        var (bob, bobId, _) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        HubConnection? bobAgain = null;
        try
        {
            await Session.Dispatch(async () =>
            {
                var (view, window, lobbyId) = await SubmitInRenderAsync(bob);
                var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;

                // Bob's program closes and starts again within the grace time, then asks the leader for the state.
                await bob.DisposeAsync();
                await Until(() => { lock (srv.Store.Gate) return !srv.Store.IsConnected(bobId); }, 5000, "bob gone");
                (bobAgain, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
                var seen = Record(bobAgain);
                await bobAgain.InvokeAsync("SendGameLobbyMessage", lobbyId, "resync", "{\"spec\":false}");
                await Until(() => seen.Any(m => m.Kind == "syncto" && m.From == "alice"), 5000, "catch-up");

                // Alice's beat alone did not end the render: the round still waits for Bob's.
                Assert.Equal(2, seen.First(m => m.Kind == "syncto").Payload.GetProperty("phase").GetInt32());
                Assert.Equal("Bounce & drop your beat", phaseSub.Text);

                Click(view.FindControl<Button>("RouletteLeaveButton")!);
                window.Close();
                return true;
            }, CancellationToken.None);
        }
        finally
        {
            await GamesHub.SignOutAppAsync(bobAgain ?? bob);
        }
    }

    [Fact]
    public async Task A_running_lobby_in_the_list_can_be_watched_and_the_spectator_follows_the_phases()
    {
        await using var srv = await StandInServer.StartAsync();
        await GamesHub.SignInAppAsync(srv.Url, "alice");
        var (bob, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        var (carol, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "carol");
        try
        {
            await Session.Dispatch(async () =>
            {
                var (view, window, lobbyList) = OpenBrowser();
                var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;
                var phaseHost = view.FindControl<StackPanel>("RoulettePhaseHost")!;
                await Until(() => All<TextBlock>(lobbyList).Any(t => t.Text!.StartsWith("No open lobbies")), 5000, "empty lobby list");

                // Bob's lobby appears in the open list with Join and Watch.
                var created = await bob.InvokeAsync<JsonElement>("CreateGameLobby", "roulette", "bob's game", 4, 10, "Kick,Snare", false, true, false, true);
                var lobbyId = created.GetProperty("lobby").GetProperty("id").GetString()!;
                await Until(() => ButtonIn(lobbyList, "Join") != null, 5000, "Bob's lobby in the list");
                Assert.Contains(All<TextBlock>(lobbyList), t => t.Text == "bob's game");
                Assert.NotNull(ButtonIn(lobbyList, "Watch"));

                // Once it runs, the row only offers Watch; watching enters the round as a spectator.
                await carol.InvokeAsync<JsonElement>("JoinGameLobby", lobbyId);
                Assert.True(await bob.InvokeAsync<bool>("StartGameLobby", lobbyId));
                await Until(() => All<TextBlock>(lobbyList).Any(t => t.Text!.EndsWith("in round")), 5000, "the running lobby");
                Assert.Null(ButtonIn(lobbyList, "Join"));
                Click(ButtonIn(lobbyList, "Watch")!);
                await Until(() => view.FindControl<Grid>("RouletteRoundView")!.IsVisible, 5000, "the round view");

                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "phase", "{\"phase\":0,\"secs\":60,\"beat\":10}");
                await Until(() => phaseSub.Text == "Upload your sounds", 5000, "the upload phase");
                Assert.Contains(All<TextBlock>(phaseHost), t => t.Text == "SPECTATING");
                Assert.Contains(All<TextBlock>(phaseHost), t => t.Text == "Players are picking their sounds");
                Assert.False(view.TryHandleRouletteUploadDrop(new[] { "x.wav" }));

                Click(view.FindControl<Button>("RouletteLeaveButton")!);
                window.Close();
                return true;
            }, CancellationToken.None);
        }
        finally
        {
            await GamesHub.SignOutAppAsync(bob, carol);
        }
    }

    /// <summary>
    /// Bob hosts (raw hub) with Kick and Snare and no upload timer; <paramref name="playersFirst"/>
    /// join and <paramref name="watchers"/> watch before Alice joins from her view's list, so
    /// Alice comes after them in the round's player order. Bob then starts the round.
    /// </summary>
    private static async Task<(GamesView View, Window Window, string LobbyId)> JoinBobsRoundAsync(
        HubConnection bob, HubConnection[] playersFirst, HubConnection[] watchers)
    {
        var (view, window, lobbyList) = OpenBrowser();
        await Until(() => All<TextBlock>(lobbyList).Any(t => t.Text!.StartsWith("No open lobbies")), 5000, "empty lobby list");
        var created = await bob.InvokeAsync<JsonElement>("CreateGameLobby", "roulette", "bob's game", 8, 10, "Kick,Snare", false, false, false, true);
        var lobbyId = created.GetProperty("lobby").GetProperty("id").GetString()!;
        foreach (var p in playersFirst)
            Assert.True((await p.InvokeAsync<JsonElement>("JoinGameLobby", lobbyId)).GetProperty("success").GetBoolean());
        foreach (var w in watchers)
            Assert.True((await w.InvokeAsync<JsonElement>("SpectateGameLobby", lobbyId)).GetProperty("success").GetBoolean());
        await Until(() => ButtonIn(lobbyList, "Join") != null, 5000, "Bob's lobby in the list");
        Click(ButtonIn(lobbyList, "Join")!);
        await Until(() => All<TextBlock>(lobbyList).Any(t => t.Text == "alice"), 5000, "the lobby room");
        Assert.True(await bob.InvokeAsync<bool>("StartGameLobby", lobbyId));
        await Until(() => view.FindControl<TextBlock>("RoulettePhaseSub")!.Text == "Get ready", 5000, "the intro");
        return (view, window, lobbyId);
    }

    [Fact]
    public async Task When_the_host_leaves_the_first_remaining_player_drives_the_phases()
    {
        await using var srv = await StandInServer.StartAsync();
        await GamesHub.SignInAppAsync(srv.Url, "alice");
        var (bob, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        var (carol, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "carol");
        var (dave, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "dave");
        var seen = Record(dave);
        Msg[] FromAlice(string kind) => seen.Where(m => m.Kind == kind && m.From == "alice").ToArray();
        try
        {
            await Session.Dispatch(async () =>
            {
                // Players in order: bob (host), carol, alice; dave watches.
                var (view, window, lobbyId) = await JoinBobsRoundAsync(bob, new[] { carol }, new[] { dave });
                var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;
                var countdown = view.FindControl<TextBlock>("RouletteCountdown")!;

                // A follower runs the phase on the leader's clock, not its own default (10 min here).
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "phase", "{\"phase\":1,\"secs\":2,\"beat\":10}");
                await Until(() => phaseSub.Text == "Make your beat", 5000, "the produce phase");
                Assert.Equal("0:02", countdown.Text);

                // The host leaves: carol comes before alice, so alice's clock runs out and she waits.
                await bob.InvokeAsync("LeaveGameLobby", lobbyId);
                await Until(() => countdown.Text == "0:00", 5000, "the produce clock at zero");
                await Task.Delay(5000);      // past the 4 s hold after the alarm
                Assert.Equal("Make your beat", phaseSub.Text);
                Assert.Empty(FromAlice("phase"));

                // Carol leaves too: alice is first now and moves the stalled phase on for everyone.
                await carol.InvokeAsync("LeaveGameLobby", lobbyId);
                await Until(() => phaseSub.Text == "Bounce & drop your beat", 5000, "the render phase");
                await Until(() => FromAlice("phase").Length > 0, 5000, "alice's phase message");

                Click(view.FindControl<Button>("RouletteLeaveButton")!);
                window.Close();
                return true;
            }, CancellationToken.None);

            var phase = FromAlice("phase")[0].Payload;
            Assert.Equal(2, phase.GetProperty("phase").GetInt32());
            Assert.Equal(120, phase.GetProperty("secs").GetInt32());
            Assert.Equal(10, phase.GetProperty("beat").GetInt32());
        }
        finally
        {
            await GamesHub.SignOutAppAsync(bob, carol, dave);
        }
    }

    [Fact]
    public async Task Votes_of_players_and_spectators_tally_into_the_results_ranking()
    {
        await using var srv = await StandInServer.StartAsync();
        await GamesHub.SignInAppAsync(srv.Url, "alice");
        var (bob, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        var (carol, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "carol");
        var (dave, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "dave");
        var (erin, _, _) = await StandInSignIn.RawHubAsync(srv.Url, "erin");
        try
        {
            await Session.Dispatch(async () =>
            {
                // Players in order: bob, carol, dave, alice; erin watches.
                var (view, window, lobbyId) = await JoinBobsRoundAsync(bob, new[] { carol, dave }, new[] { erin });
                var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;
                var phaseHost = view.FindControl<StackPanel>("RoulettePhaseHost")!;
                Task Send(HubConnection who, string kind, string json) => who.InvokeAsync("SendGameLobbyMessage", lobbyId, kind, json);

                await Send(bob, "phase", "{\"phase\":2,\"secs\":120,\"beat\":10}");
                await Until(() => phaseSub.Text == "Bounce & drop your beat", 5000, "the render phase");
                // Dave submits first, then carol and bob; alice submits nothing.
                await Send(dave, "beat", "{}");
                await Send(carol, "beat", "{}");
                await Send(bob, "beat", "{}");

                await Send(bob, "beatvote", "{\"author\":\"carol\",\"dir\":1}");
                await Send(dave, "beatvote", "{\"author\":\"carol\",\"dir\":1}");
                await Send(carol, "beatvote", "{\"author\":\"bob\",\"dir\":1}");
                await Send(dave, "beatvote", "{\"author\":\"bob\",\"dir\":1}");
                await Send(dave, "beatvote", "{\"author\":\"bob\",\"dir\":0}");                      // taken back
                await Send(bob, "beatvote", "{\"author\":\"dave\",\"dir\":-1}");
                await Send(bob, "beatvote", "{\"author\":\"dave\",\"dir\":1}");                      // changed: counts once
                await Send(erin, "beatvote", "{\"author\":\"dave\",\"dir\":1}");                     // a spectator's vote counts
                await Send(carol, "beatvote", "{\"voter\":\"bob\",\"author\":\"dave\",\"dir\":1}"); // in another's name: dropped
                await Send(bob, "phase", "{\"phase\":4,\"secs\":0,\"beat\":10}");
                await Until(() => phaseSub.Text == "Results", 5000, "the results");

                // carol +2 and dave +2 tie: the roster order puts carol first although dave submitted
                // first; bob +1; alice, without a beat, is not ranked.
                string[] Rows() => All<TextBlock>(phaseHost).Where(t => t.Text!.EndsWith(" pts")).Select(t =>
                {
                    var row = (Grid)t.Parent!;
                    string Col(int c) => row.Children.OfType<TextBlock>().First(x => Grid.GetColumn(x) == c).Text!;
                    return Col(1) + " " + Col(3) + " " + t.Text;
                }).ToArray();
                var expected = new[] { "1 carol +2 pts", "2 dave +2 pts", "3 bob +1 pts" };
                await Until(() => Rows().SequenceEqual(expected), 5000, "the ranking " + string.Join(", ", expected));

                Click(view.FindControl<Button>("RouletteLeaveButton")!);
                window.Close();
                return true;
            }, CancellationToken.None);
        }
        finally
        {
            await GamesHub.SignOutAppAsync(bob, carol, dave, erin);
        }
    }

    [Fact]
    public async Task After_a_restart_a_rejoined_player_has_its_own_kit_sounds_again()
    {
        await using var srv = await StandInServer.StartAsync();
        await GamesHub.SignInAppAsync(srv.Url, "alice");
        var (bob, bobId, bobToken) = await StandInSignIn.RawHubAsync(srv.Url, "bob");
        var seen = Record(bob);
        var sounds = Path.Combine(TestEnv.DataHome, "roulette-restart");
        Directory.CreateDirectory(sounds);
        try
        {
            string lobbyId = "", snareId = "";
            await Session.Dispatch(async () =>
            {
                // Players: bob, alice; the kit deals Kick to bob and Snare to alice.
                (GamesView view, Window window, lobbyId) = await JoinBobsRoundAsync(bob, Array.Empty<HubConnection>(), Array.Empty<HubConnection>());
                var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;
                var phaseHost = view.FindControl<StackPanel>("RoulettePhaseHost")!;
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "phase", "{\"phase\":0,\"secs\":0,\"beat\":10}");
                await Until(() => All<TextBlock>(phaseHost).Any(t => t.Text == "Snare"), 5000, "alice's Snare card");
                var snare = Path.Combine(sounds, "snare.wav");
                File.WriteAllBytes(snare, Wav());
                Assert.True(view.TryHandleRouletteUploadDrop(new[] { snare }));
                await Until(() => ButtonIn(phaseHost, "Finish")?.IsEnabled == true, 5000, "the Snare upload");
                Click(ButtonIn(phaseHost, "Finish")!);
                await Until(() => seen.Any(m => m.Kind == "sound" && m.From == "alice"), 5000, "alice's sound message");
                snareId = seen.First(m => m.Kind == "sound" && m.From == "alice").Payload.GetProperty("fileId").GetString()!;

                var kickId = await UploadAsync(srv.Url, bobToken, "kick.wav");
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "sound",
                    JsonSerializer.Serialize(new { slot = "Kick", owner = bobId, fileId = kickId, name = "kick.wav" }));
                await bob.InvokeAsync("SendGameLobbyMessage", lobbyId, "phase", "{\"phase\":1,\"secs\":600,\"beat\":10}");
                await Until(() => phaseSub.Text == "Make your beat" && All<TextBlock>(phaseHost).Any(t => t.Text == "Kick")
                    && !All<TextBlock>(phaseHost).Any(t => t.Text == "receiving…"), 5000, "the full kit");

                // The app stops without leaving: the connection drops and this view is gone.
                await ElteVo.Services.SignalRService.SignalRService.Instance.DisconnectAsync();
                Click(view.FindControl<Button>("RouletteLeaveButton")!);   // the leave cannot reach the server now
                window.Close();
                return true;
            }, CancellationToken.None);

            // Started again: signed in, the Games tab lists the running round with Rejoin.
            await GamesHub.SignInAppAsync(srv.Url, "alice");
            await Session.Dispatch(async () =>
            {
                var (view, window, lobbyList) = OpenBrowser();
                var phaseSub = view.FindControl<TextBlock>("RoulettePhaseSub")!;
                var phaseHost = view.FindControl<StackPanel>("RoulettePhaseHost")!;
                await Until(() => ButtonIn(lobbyList, "Rejoin") != null, 5000, "the Rejoin row");
                Click(ButtonIn(lobbyList, "Rejoin")!);

                // The journal brings back the produce phase and the whole kit, alice's own Snare too.
                await Until(() => phaseSub.Text == "Make your beat", 5000, "the resumed produce phase");
                await Until(() => All<TextBlock>(phaseHost).Any(t => t.Text == "Snare")
                    && !All<TextBlock>(phaseHost).Any(t => t.Text == "receiving…"), 5000, "the kit without 'receiving…'");
                Assert.True(File.Exists(Path.Combine(AppPaths.Root, "GameKit", lobbyId, "Snare_" + snareId + ".wav")));

                Click(view.FindControl<Button>("RouletteLeaveButton")!);
                window.Close();
                return true;
            }, CancellationToken.None);
        }
        finally
        {
            await GamesHub.SignOutAppAsync(bob);
        }
    }
}
