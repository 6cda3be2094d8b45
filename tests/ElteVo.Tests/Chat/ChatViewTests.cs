using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Views.Tabs;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using static ElteVo.Tests.Projects.UiInput;
using static ElteVo.Tests.Projects.UiWait;

namespace ElteVo.Tests.Chat;

/// <summary>The chat job through ChatView as the program joins it, against the stand-in server.</summary>
[Collection("SignalRService.Instance")]
public class ChatViewTests
{
    // Looked up when a test runs (this collection runs alone), not in a static initializer that
    // may run beside another class starting the same session.
    private static HeadlessUnitTestSession Session =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ChatViewTests).Assembly);

    /// <summary>The text of each message bubble on screen, top to bottom.</summary>
    private static List<string> Bubbles(ChatView view) =>
        view.FindControl<StackPanel>("MessagesPanel")!.Children.OfType<StackPanel>()
            .Where(p => p.Tag is string t && t.StartsWith("msg:"))
            .Select(p => string.Concat(p.GetLogicalDescendants().OfType<TextBlock>()
                .Select(tb => tb.Inlines is { Count: > 0 } inl ? string.Concat(inl.OfType<Run>().Select(r => r.Text)) : tb.Text)
                .Where(s => !string.IsNullOrEmpty(s)).Take(1)))
            .ToList();

    [Fact]
    public async Task Friend_message_shows_decrypted_my_reply_shows_once_despite_the_echo_hidden_chat_notifies_unless_muted_and_history_restores_all()
    {
        await using var pair = await ChatPair.StartAsync();
        await Session.Dispatch(async () =>
        {
            var (view, window) = OpenChat(pair.Alice);

            await pair.AliceSends("hello bob");
            await Until(() => Bubbles(view).Contains("hello bob"), "Alice's message in Bob's chat");

            view.FindControl<TextBox>("ComposerBox")!.Text = "hi alice";
            Click(view.FindControl<Button>("ChatSendButton")!);
            await Until(() => pair.FirstFromBob() != null, "Bob's reply at Alice");
            var reply = pair.FirstFromBob()!;
            Assert.Equal("hi alice", (await pair.AliceStore.DecryptDetailedAsync(pair.Bob, reply.Body)).plaintext);
            // The server pushes the reply back to Bob as well; the view drops that echo.
            await ChatPair.Slot(pair.BobGot, reply.MessageId).Task.WaitAsync(TimeSpan.FromSeconds(10));
            await Task.Delay(200);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(new[] { "hello bob", "hi alice" }, Bubbles(view));

            // Hidden chat: a new message raises "Message from …", unless the conversation is muted.
            var toasts = new List<string>();
            Action<ElteVo.UI.NotificationToastForm> onToast = t => toasts.Add(t.Title + ": " + t.Description);
            ElteVo.Utils.NotificationManager.NotificationRaised += onToast;
            try
            {
                view.IsVisible = false;
                await pair.AliceSends("still there?");
                await Until(() => toasts.Count > 0, "the notification");
                Assert.Equal(new[] { "Message from " + pair.Alice + ": still there?" }, toasts);
                ElteVo.UI.Services.ChatMute.Toggle(pair.Alice);
                var muted = await pair.AliceSends("muted now");
                await ChatPair.Slot(pair.BobGot, muted).Task.WaitAsync(TimeSpan.FromSeconds(10));
                await Task.Delay(200);
                Dispatcher.UIThread.RunJobs();
                Assert.Single(toasts);
                view.IsVisible = true;
            }
            finally { ElteVo.Utils.NotificationManager.NotificationRaised -= onToast; }

            // A fresh view (as after the next sign-in) loads the stored history.
            var again = new ChatView();
            window.Content = again;
            again.SetPartner(pair.Alice, "#3B82F6", "Online");
            await Until(() => Bubbles(again).Count == 4, "history");
            Assert.Equal(new[] { "hello bob", "hi alice", "still there?", "muted now" }, Bubbles(again));
            again.UnsubscribeHub();
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Chat_appearance_is_pro_only_a_free_user_gets_the_pro_notice_and_nothing_changes()
    {
        ElteVo.Program.CurrentUser = new CurrentUserData { Id = "u1", Username = "me", SubscriptionTier = 0 };
        var raised = new List<string>();
        Action<ElteVo.UI.NotificationToastForm> onToast = t => raised.Add(t.Title);
        ElteVo.Utils.NotificationManager.NotificationRaised += onToast;
        try
        {
            await Session.Dispatch(() =>
            {
                var (view, window) = OpenChat("friend" + Guid.NewGuid().ToString("N")[..6]);
                var before = view.Background;

                // Right-click on the chat header opens the appearance menu.
                window.MouseDown(new Point(240, 26), MouseButton.Right);
                window.MouseUp(new Point(240, 26), MouseButton.Right);
                Dispatcher.UIThread.RunJobs();
                var row = window.GetVisualDescendants().OfType<TextBlock>()
                    .Concat(OverlayLayer.GetOverlayLayer(window)?.GetVisualDescendants().OfType<TextBlock>() ?? Enumerable.Empty<TextBlock>())
                    .First(t => t.Text == "Background colour");
                var rowBorder = (Border)row.Parent!;
                Assert.True(rowBorder.Opacity < 1);
                Release(rowBorder, window);
                Dispatcher.UIThread.RunJobs();

                Assert.Contains("Pro feature", raised);
                Assert.Same(before, view.Background);
                view.UnsubscribeHub();
                window.Close();
                return true;
            }, CancellationToken.None);
        }
        finally
        {
            ElteVo.Utils.NotificationManager.NotificationRaised -= onToast;
            ElteVo.Program.CurrentUser = null;
        }
    }

    [Fact]
    public async Task Invite_card_from_a_friend_joins_their_session_on_accept()
    {
        await using var pair = await ChatPair.StartAsync();
        var accepted = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pair.AliceHub.On<JsonElement>("CollaborationInviteAccepted", a => accepted.TrySetResult(a));
        await Session.Dispatch(async () =>
        {
            var (view, window) = OpenChat(pair.Alice);

            // Alice invites from her chat: the hub invite, then the card body (what PostInviteCardToChat sends).
            Assert.True(await pair.AliceHub.InvokeAsync<bool>("SendCollaborationInvite", pair.Bob, "Collaboration", "Join my session", 1920, 1080));
            Assert.True(await pair.AliceHub.InvokeAsync<bool>("SendChatMessage", pair.Bob, "flinvite||" + pair.Alice, Guid.NewGuid().ToString("N")));
            TextBlock? join = null;
            await Until(() => (join = view.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == "Join")) != null, "the invite card");

            var button = (Border)join!.Parent!;
            Release(button, window);
            var a = await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(pair.Bob, a.GetProperty("acceptedByUsername").GetString());
            await Until(() => view.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Joined"), "the joined row");
            view.UnsubscribeHub();
            window.Close();
            return true;
        }, CancellationToken.None);
    }
    [Fact]
    public async Task Attachment_with_a_blocked_extension_is_refused_with_a_notice_while_an_audio_file_is_staged()
    {
        string dir = Path.Combine(TestEnv.DataHome, "attach-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "setup.EXE"), wav = Path.Combine(dir, "beat.wav");
        File.WriteAllBytes(exe, new byte[] { 0x4D, 0x5A });
        File.WriteAllBytes(wav, new byte[] { 1, 2, 3 });
        await Session.Dispatch(() =>
        {
            var (view, window) = OpenChat("friend" + Guid.NewGuid().ToString("N")[..6]);
            // The path every picker, drop and paste takes into the pending row.
            var add = typeof(ChatView).GetMethod("AddPendingAttachment", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            add.Invoke(view, new object[] { exe });
            add.Invoke(view, new object[] { wav });
            Dispatcher.UIThread.RunJobs();

            var texts = view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("setup.EXE is an executable or script and can't be sent.", texts);
            var pending = view.FindControl<StackPanel>("PendingAttachmentsPanel")!;
            Assert.Single(pending.Children);
            var chipTexts = pending.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("beat.wav", chipTexts);
            Assert.DoesNotContain("setup.EXE", chipTexts);
            view.UnsubscribeHub();
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Invite_card_past_the_live_window_without_a_live_invite_shows_as_session_ended_a_fresh_one_as_a_join_banner()
    {
        await using var pair = await ChatPair.StartAsync();
        // A card Alice posted long ago (its invite long gone on the server): backdated in the stand-in's store.
        string oldId = Guid.NewGuid().ToString("N");
        Assert.True(await pair.AliceHub.InvokeAsync<bool>("SendChatMessage", pair.Bob, "flinvite||" + pair.Alice, oldId));
        // Its live push (stamped now) reaches Bob before the chat opens, so only the backdated history copy can show.
        await ChatPair.Slot(pair.BobGot, oldId).Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Session.Dispatch(async () =>
        {
            // ChatView's statics (brushes among them) belong to the UI thread, so it is read here.
            var store = pair.Server.Store;
            lock (store.Gate)
                store.Chats.Values.SelectMany(c => c).Single(m => m.MessageId == oldId).SentAtUnixMs -=
                    (long)(ChatView.InviteLiveWindow + TimeSpan.FromMinutes(5)).TotalMilliseconds;
            var (view, window) = OpenChat(pair.Alice);
            List<string?> Texts() => view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

            await Until(() => Texts().Any(t => t?.StartsWith("Session ended") == true), "the expired card as a session-ended line");
            Assert.DoesNotContain("Join", Texts());

            // A card just posted shows as a banner even before any live invite is known.
            Assert.True(await pair.AliceHub.InvokeAsync<bool>("SendChatMessage", pair.Bob, "flinvite||" + pair.Alice, Guid.NewGuid().ToString("N")));
            await Until(() => Texts().Contains("Join"), "the fresh card's Join banner");
            Assert.Single(Texts(), t => t?.StartsWith("Session ended") == true);
            view.UnsubscribeHub();
            window.Close();
            return true;
        }, CancellationToken.None);
    }
    [Fact]
    public async Task A_friend_whose_profile_is_cached_before_cosmetics_resolve_rebuilds_an_avatar_a_bounded_number_of_times()
    {
        await using var pair = await ChatPair.StartAsync();
        // The profile is in the client's cache first (the friends list or a profile card fetched it).
        Assert.NotNull(await SignalRService.Instance.GetUserProfileAsync(pair.Alice));
        Assert.True(await Session.Dispatch(async () =>
        {
            // Each resolve rebuilds the avatar, as the chat header does with its panel.
            int builds = 0;
            void Build()
            {
                if (++builds > 20) return;
                ElteVo.UI.Controls.Avatars.BuildWithCosmetics(pair.Alice, "#3B82F6", null, pair.Alice, 24, false, Build);
            }
            Build();
            await Task.Delay(1500);
            Assert.InRange(builds, 1, 3);
            return true;
        }, CancellationToken.None));
    }

    [Fact]
    public async Task A_peer_whose_profile_and_cosmetics_are_cached_shows_the_profile_picture_once_prefetched()
    {
        await using var pair = await ChatPair.StartAsync();
        const string picture = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        Assert.True((await pair.AliceHub.InvokeAsync<JsonElement>("UploadProfilePicture", picture)).GetProperty("success").GetBoolean());
        // A profile card left Alice's profile and cosmetics in the client's caches.
        Assert.NotNull(await SignalRService.Instance.GetUserProfileAsync(pair.Alice));
        await ElteVo.Services.Cosmetics.CosmeticsManager.PullPeerAsync(pair.Alice, u => SignalRService.Instance.GetCosmeticsForAsync(u));
        Assert.True(await Session.Dispatch(async () =>
        {
            // The Online tab prefetches whoever it lists, then draws each row.
            ElteVo.UI.Controls.Avatars.PrefetchProfiles(new[] { pair.Alice });
            await Until(() => ElteVo.UI.Controls.Avatars.Resolve(pair.Alice).Pfp == picture, "the profile picture");
            return true;
        }, CancellationToken.None));
    }

    /// <summary>The chat with <paramref name="partner"/> open in a shown window, as the Friends tab opens it.</summary>
    private static (ChatView View, Window Window) OpenChat(string partner)
    {
        var view = new ChatView();
        var window = new Window { Width = 480, Height = 700, Content = view };
        window.Show();
        view.SetPartner(partner, "#3B82F6", "Online");
        return (view, window);
    }

    /// <summary>Right-clicks the bubble of message <paramref name="id"/> and presses the menu row <paramref name="label"/>.
    /// A panel rebuilt as a name or avatar resolves takes the open menu with the old bubble, so it is asked again.</summary>
    private static async Task MenuAction(ChatView view, Window window, string id, string label)
    {
        TextBlock? item = null;
        for (int tries = 0; item == null; tries++)
        {
            if (tries == 40) Assert.Fail("no menu row " + label);
            if (tries > 0) await Task.Delay(50);
            var outer = view.FindControl<StackPanel>("MessagesPanel")!.Children.OfType<StackPanel>().Single(p => Equals(p.Tag, "msg:" + id));
            var row = outer.Children.OfType<Panel>().Single(c => Equals(c.Tag, "row"));
            var bubble = row.Children.OfType<Border>().Last();
            Release(bubble, window, MouseButton.Right);
            Dispatcher.UIThread.RunJobs();
            item = window.GetVisualDescendants().OfType<TextBlock>()
                .Concat(OverlayLayer.GetOverlayLayer(window)?.GetVisualDescendants().OfType<TextBlock>() ?? Enumerable.Empty<TextBlock>())
                .Concat(window.GetVisualDescendants().OfType<PopupRoot>().SelectMany(r => r.GetVisualDescendants().OfType<TextBlock>()))
                .LastOrDefault(t => t.Text == label && TopLevel.GetTopLevel(t) != null);
        }
        var menuRow = item.GetVisualAncestors().OfType<Panel>().First(p => p.Children.Count > 1);
        menuRow.RaiseEvent(new PointerPressedEventArgs(menuRow, new Pointer(4, PointerType.Mouse, true), window,
            new Point(1, 1), 0, new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public async Task Reply_heart_and_delete_from_the_bubble_menu_reach_the_friend()
    {
        await using var pair = await ChatPair.StartAsync();
        var reacted = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var deleted = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pair.AliceHub.On<JsonElement>("ChatReactionChanged", d => reacted.TrySetResult(d));
        pair.AliceHub.On<JsonElement>("ChatMessageDeleted", d => deleted.TrySetResult(d));
        await Session.Dispatch(async () =>
        {
            var (view, window) = OpenChat(pair.Alice);
            var idea = await pair.AliceSends("first idea");
            await Until(() => Bubbles(view).Contains("first idea"), "Alice's message");

            // Reply: the composer sends the answer, and Bob's bubble carries the quote of Alice's line.
            await MenuAction(view, window, idea, "Reply");
            view.FindControl<TextBox>("ComposerBox")!.Text = "love it";
            Click(view.FindControl<Button>("ChatSendButton")!);
            await Until(() => pair.FirstFromBob() != null, "Bob's reply at Alice");
            var reply = pair.FirstFromBob()!;
            Assert.Equal("love it", (await pair.AliceStore.DecryptDetailedAsync(pair.Bob, reply.Body)).plaintext);
            var quoted = view.FindControl<StackPanel>("MessagesPanel")!.Children.OfType<StackPanel>().Single(p => Equals(p.Tag, "msg:" + reply.MessageId));
            var quoteTexts = quoted.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains(pair.Alice, quoteTexts);
            Assert.Contains("first idea", quoteTexts);

            // Heart on Alice's message.
            await MenuAction(view, window, idea, "Add heart");
            var r = await reacted.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(idea, r.GetProperty("messageId").GetString());
            Assert.True(r.GetProperty("isAdd").GetBoolean());
            Assert.Equal(pair.Bob, r.GetProperty("fromUsername").GetString());

            // Delete Bob's own reply: gone on his screen and the delete reaches Alice.
            await MenuAction(view, window, reply.MessageId, "Delete");
            Assert.Equal(reply.MessageId, (await deleted.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("messageId").GetString());
            Assert.Equal(new[] { "first idea" }, Bubbles(view));
            view.UnsubscribeHub();
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Typing_shows_the_friends_dots_and_my_keystrokes_reach_the_friend()
    {
        await using var pair = await ChatPair.StartAsync();
        var typing = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pair.AliceHub.On<JsonElement>("ChatTypingChanged", d => { if (d.GetProperty("isTyping").GetBoolean()) typing.TrySetResult(d); });
        await Session.Dispatch(async () =>
        {
            var (view, window) = OpenChat(pair.Alice);
            var dots = view.FindControl<Border>("TypingIndicatorHost")!;
            Assert.False(dots.IsVisible);

            await pair.AliceHub.InvokeAsync("SendChatTyping", pair.Bob, true);
            await Until(() => dots.IsVisible, "Alice's typing dots");
            await pair.AliceHub.InvokeAsync("SendChatTyping", pair.Bob, false);
            await Until(() => !dots.IsVisible, "the dots gone when Alice stops");

            view.FindControl<TextBox>("ComposerBox")!.Text = "h";
            var t = await typing.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(pair.Bob, t.GetProperty("fromUsername").GetString());
            Assert.Equal(pair.Alice, t.GetProperty("toUsername").GetString());
            view.UnsubscribeHub();
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Attached_image_uploads_reaches_the_friend_as_an_encrypted_file_link_and_its_tile_opens_the_lightbox()
    {
        await using var pair = await ChatPair.StartAsync();
        string png = Path.Combine(TestEnv.DataHome, "pic-" + Guid.NewGuid().ToString("N")[..6] + ".png");
        using (var bmp = new SkiaSharp.SKBitmap(64, 48))
        {
            bmp.Erase(SkiaSharp.SKColors.OrangeRed);
            using var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(png, data.ToArray());
        }
        await Session.Dispatch(async () =>
        {
            var (view, window) = OpenChat(pair.Alice);
            typeof(ChatView).GetMethod("AddPendingAttachment", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(view, new object[] { png });
            Click(view.FindControl<Button>("ChatSendButton")!);

            // Alice gets the link to the uploaded file, sealed for her.
            await Until(() => pair.FirstFromBob() != null, "the file link at Alice");
            var sent = pair.FirstFromBob()!;
            Assert.StartsWith("{\"v\":2", sent.Body);
            var link = (await pair.AliceStore.DecryptDetailedAsync(pair.Bob, sent.Body)).plaintext!;
            Assert.StartsWith("flc-chatfile://", link);
            Assert.EndsWith("?name=" + Path.GetFileName(png), link);

            // Bob's bubble is an image tile filled from the download; a click opens the lightbox on it.
            Image? shown = null;
            await Until(() => (shown = view.FindControl<StackPanel>("MessagesPanel")!.Children.OfType<StackPanel>()
                .Where(p => Equals(p.Tag, "msg:" + sent.MessageId))
                .SelectMany(p => p.GetVisualDescendants().OfType<Image>())
                .FirstOrDefault(i => i.Source != null)) != null, "the image tile");
            Release(shown!, window);
            var open = typeof(ElteVo.UI.Controls.Lightbox).GetField("_open", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
            await Until(() => open.GetValue(null) is Window { IsVisible: true }, "the lightbox");
            var box = (Window)open.GetValue(null)!;
            Assert.Same(shown.Source, box.GetVisualDescendants().OfType<Image>().Single().Source);
            box.Close();
            view.UnsubscribeHub();
            window.Close();
            return true;
        }, CancellationToken.None);
    }
}
