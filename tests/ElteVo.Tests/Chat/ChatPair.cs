using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ElteVo.Services.SignalRService;
using ElteVo.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ElteVo.Tests.Chat;

/// <summary>
/// Two friends on the in-process stand-in server: Bob signed in through the program's own
/// SignalRService and ChatCrypto (the one signed-in user of this process), Alice as a plain hub
/// client with her own identity and ratchet store.
/// </summary>
internal sealed class ChatPair : IAsyncDisposable
{

    /// <summary>
    /// One stand-in for every pair of the run: SignalRService.Instance is one per process, so the
    /// pairs run one at a time against it.
    /// </summary>
    private static readonly Lazy<Task<RunningServer>> SharedServer = new(() => StandInServer.StartAsync());

    public RunningServer Server { get; private set; } = null!;
    public string Alice { get; }
    public string Bob { get; }
    public HubConnection AliceHub { get; private set; } = null!;
    public RatchetSessionStore AliceStore { get; private set; } = null!;
    /// <summary>Chat pushes Bob's SignalRService raised, by message id.</summary>
    public ConcurrentDictionary<string, TaskCompletionSource<ChatMessageData>> BobGot { get; } = new();
    public ConcurrentDictionary<string, TaskCompletionSource<ChatMessageData>> AliceGot { get; } = new();

    /// <summary>The first message from Bob that reached Alice, or null before one has.</summary>
    public ChatMessageData? FirstFromBob() => AliceGot.Values.Where(t => t.Task.IsCompleted)
        .Select(t => t.Task.Result).FirstOrDefault(m => m.FromUsername == Bob);

    private string? _oldUrl;
    private ECDiffieHellman? _aliceKey;

    private ChatPair()
    {
        string tag = Guid.NewGuid().ToString("N")[..8];
        Alice = "alice" + tag;
        Bob = "bob" + tag;
    }

    public static TaskCompletionSource<ChatMessageData> Slot(ConcurrentDictionary<string, TaskCompletionSource<ChatMessageData>> map, string id)
        => map.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));

    private void OnBobMessage(object? sender, ChatMessageReceivedEventArgs e) => Slot(BobGot, e.Message.MessageId).TrySetResult(e.Message);

    public static async Task<ChatPair> StartAsync()
    {
        var p = new ChatPair();
        p.Server = await SharedServer.Value;
        p._oldUrl = Environment.GetEnvironmentVariable("ELTEVO_SERVER_URL");
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", p.Server.Url);
        var svc = SignalRService.Instance;
        svc.ChatMessageReceived += p.OnBobMessage;

        await StandInSignIn.SignInAppAsync(p.Server.Url, p.Bob);
        Assert.True(await ChatCrypto.PublishIdentityAsync());

        p.AliceHub = (await StandInSignIn.RawHubAsync(p.Server.Url, p.Alice)).Hub;
        p.AliceHub.On<ChatMessageData>("ChatMessageReceived", m => Slot(p.AliceGot, m.MessageId).TrySetResult(m));
        p._aliceKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        Assert.True(await p.AliceHub.InvokeAsync<bool>("PublishIdentityKey", Convert.ToBase64String(p._aliceKey.ExportSubjectPublicKeyInfo())));
        var hub = p.AliceHub;
        p.AliceStore = new RatchetSessionStore(p.Alice, p._aliceKey.ExportPkcs8PrivateKey(),
            Path.Combine(TestEnv.DataHome, "chat-" + p.Alice), peer => hub.InvokeAsync<string?>("GetIdentityKey", peer));

        // Friends by mutual request.
        await p.AliceHub.InvokeAsync<JsonElement>("SendFriendRequest", p.Bob);
        Assert.True((await svc.SendFriendRequestAsync(p.Alice)).success);
        return p;
    }

    /// <summary>Alice encrypts for Bob and sends; returns the message id.</summary>
    public async Task<string> AliceSends(string text)
    {
        var id = Guid.NewGuid().ToString("N");
        var body = await AliceStore.EncryptAsync(Bob, text);
        Assert.StartsWith("{\"v\":2", body);
        Assert.True(await AliceHub.InvokeAsync<bool>("SendChatMessage", Bob, body, id));
        return id;
    }

    public async ValueTask DisposeAsync()
    {
        var svc = SignalRService.Instance;
        svc.ChatMessageReceived -= OnBobMessage;
        await svc.DisconnectAsync();
        ElteVo.Program.CurrentUser = null;
        RatchetSessionManager.ResetCache();
        if (AliceHub != null) await AliceHub.DisposeAsync();
        _aliceKey?.Dispose();
        Environment.SetEnvironmentVariable("ELTEVO_SERVER_URL", _oldUrl);
    }
}

/// <summary>
/// Tests that sign in through the one SignalRService.Instance (and the headless chat views that
/// listen to it) run one at a time, and not beside other collections: a UI test's per-test app
/// reset must not meet another test's dispatcher work.
/// </summary>
[CollectionDefinition("SignalRService.Instance", DisableParallelization = true)]
public class SignalRServiceCollection { }
