using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Views.Tabs;
using Xunit;

namespace ElteVo.Tests.Chat;

/// <summary>The chat job through ChatView as the program joins it, against the stand-in server.</summary>
[Collection("SignalRService.Instance")]
public class ChatViewTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ChatViewTests).Assembly);

    /// <summary>The text of each message bubble on screen, top to bottom.</summary>
    private static List<string> Bubbles(ChatView view) =>
        view.FindControl<StackPanel>("MessagesPanel")!.Children.OfType<StackPanel>()
            .Where(p => p.Tag is string t && t.StartsWith("msg:"))
            .Select(p => string.Concat(p.GetLogicalDescendants().OfType<TextBlock>()
                .Select(tb => tb.Inlines is { Count: > 0 } inl ? string.Concat(inl.OfType<Run>().Select(r => r.Text)) : tb.Text)
                .Where(s => !string.IsNullOrEmpty(s)).Take(1)))
            .ToList();

    private static async Task Until(Func<bool> done, string what)
    {
        for (int i = 0; i < 200; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (done()) return;
            await Task.Delay(50);
        }
        Assert.Fail("Timed out waiting for " + what);
    }

    [Fact]
    public async Task Friend_message_shows_decrypted_my_reply_shows_once_despite_the_echo_and_history_restores_both()
    {
        await using var pair = await ChatPair.StartAsync();
        await Session.Dispatch(async () =>
        {
            var view = new ChatView();
            var window = new Window { Width = 480, Height = 700, Content = view };
            window.Show();
            view.SetPartner(pair.Alice, "#3B82F6", "Online");

            await pair.AliceSends("hello bob");
            await Until(() => Bubbles(view).Contains("hello bob"), "Alice's message in Bob's chat");

            view.FindControl<TextBox>("ComposerBox")!.Text = "hi alice";
            view.FindControl<Button>("ChatSendButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => !pair.AliceGot.IsEmpty, "Bob's reply at Alice");
            var reply = await pair.AliceGot.Values.First().Task;
            Assert.Equal("hi alice", (await pair.AliceStore.DecryptDetailedAsync(pair.Bob, reply.Body)).plaintext);
            // The server pushes the reply back to Bob as well; the view drops that echo.
            await ChatPair.Within(ChatPair.Slot(pair.BobGot, reply.MessageId).Task);
            await Task.Delay(200);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(new[] { "hello bob", "hi alice" }, Bubbles(view));

            // A fresh view (as after the next sign-in) loads the stored history.
            var again = new ChatView();
            window.Content = again;
            again.SetPartner(pair.Alice, "#3B82F6", "Online");
            await Until(() => Bubbles(again).Count == 2, "history");
            Assert.Equal(new[] { "hello bob", "hi alice" }, Bubbles(again));
            window.Close();
        }, CancellationToken.None);
    }
}
