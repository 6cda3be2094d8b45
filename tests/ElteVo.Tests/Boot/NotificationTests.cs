using ElteVo.UI;
using ElteVo.Utils;
using Xunit;

namespace ElteVo.Tests.Boot;

public class NotificationTests
{
    [Fact]
    public void Button_click_runs_its_action_and_closes_the_toast_once()
    {
        NotificationToastForm? raised = null;
        int closed = 0, accepted = 0;
        void OnRaised(NotificationToastForm t) { if (t.Title == "Invite") raised = t; }
        void OnClosed(NotificationToastForm t) { if (t == raised) closed++; }
        NotificationManager.NotificationRaised += OnRaised;
        NotificationManager.NotificationClosed += OnClosed;
        try
        {
            NotificationManager.Info("Invite", "TestUser invited you.",
                [new("Accept", () => accepted++), new("Decline", () => { })], 0);

            Assert.NotNull(raised);
            Assert.Equal(NotificationToastForm.NotificationType.Info, raised!.Type);
            Assert.Equal(["Accept", "Decline"], raised.Buttons.Select(b => b.Text));
            raised.RaiseButtonClicked("Accept");
            raised.RaiseButtonClicked("Accept");
            Assert.Equal(2, accepted);
            Assert.Equal(1, closed);
        }
        finally
        {
            NotificationManager.NotificationRaised -= OnRaised;
            NotificationManager.NotificationClosed -= OnClosed;
        }
    }

    [Fact]
    public async Task Timed_toast_closes_by_itself_and_sticky_one_does_not()
    {
        var closed = new List<string>();
        void OnClosed(NotificationToastForm t) { lock (closed) closed.Add(t.Title); }
        NotificationManager.NotificationClosed += OnClosed;
        try
        {
            NotificationManager.Success("timed", "closes", null, 1);
            NotificationManager.Error("sticky", "stays", null, 0);
            for (int i = 0; i < 100 && !closed.Contains("timed"); i++) await Task.Delay(100);
            lock (closed)
            {
                Assert.Contains("timed", closed);
                Assert.DoesNotContain("sticky", closed);
            }
        }
        finally { NotificationManager.NotificationClosed -= OnClosed; }
    }
}
