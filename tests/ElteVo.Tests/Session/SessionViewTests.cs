using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using ElteVo.Managers;
using ElteVo.Services.SignalRService;
using ElteVo.Services.Voice;
using ElteVo.Tests.Friends;
using ElteVo.Tests.Voice;
using ElteVo.UI.Services;
using ElteVo.UI.Views.Tabs;
using FendeNor.Engine.Network;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using static ElteVo.Tests.Projects.UiWait;

namespace ElteVo.Tests.Session;

/// <summary>The Session tab through SessionView, the app signed in as a guest in a room the other user hosts.</summary>
[Collection(SignedInCollection.Name)]
public class SessionViewTests
{
    private readonly SignedInFixture _f;
    public SessionViewTests(SignedInFixture f) => _f = f;

    private static HeadlessUnitTestSession Session =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SessionViewTests).Assembly);

    private sealed record Room(HubConnection HostHub, string HostId, string HostName, string Code, FriendsKit.Client Guest)
        : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Guest.Friends.LeaveSessionAsync();
            await Guest.DisposeAsync();
            await HostHub.DisposeAsync();
        }
    }

    /// <summary>The other user hosts a session and the app joins it through its FriendsManager, as a guest.</summary>
    private async Task<Room> JoinAsGuestAsync(string tag)
    {
        var hostName = tag + "host" + Guid.NewGuid().ToString("N")[..6];
        var (hostHub, hostId) = await _f.OtherUserAsync(hostName);
        var code = await hostHub.InvokeAsync<string>("CreateSoloSession");
        var guest = await FriendsKit.SignInClientAsync(_f.Server, tag + "guest" + Guid.NewGuid().ToString("N")[..6]);
        Assert.True(await guest.Friends.JoinSessionRoomAsync(code));
        await FriendsKit.Until(() => guest.Friends.SessionParticipants.Count >= 2);
        Assert.Equal(2, guest.Friends.SessionParticipants.Count);
        return new Room(hostHub, hostId, hostName, code, guest);
    }

    [Fact]
    public async Task Both_members_show_named_the_info_line_counts_them_the_host_speaking_lights_its_halo_and_the_mic_button_mutes_and_deafens()
    {
        await using var room = await JoinAsGuestAsync("tab");
        var me = ElteVo.Program.CurrentUser!.Username;
        var voice = VoiceManager.Instance;

        // The host's voice reaches this guest over a viewer link.
        using var link = await Loopback.ConnectAsync();
        using var viewer = new StreamViewer(link.ViewerLink);
        voice.BindViewerTransport(viewer);
        try
        {
            Assert.True(await Session.Dispatch(async () =>
            {
                // Built with the roster already in place, as the program's tab is.
                var view = new SessionView();
                var window = new Window { Width = 480, Height = 700, Content = view };
                window.Show();
                await Until(() => view.Name1.Text == room.HostName, "the host's slot");
                Assert.Equal(me, view.Name0.Text);
                Assert.True(view.Slot0.IsVisible && view.Slot1.IsVisible && !view.Slot2.IsVisible);
                // Names are drawn in the slotName colour, readable on the dark card.
                var nameColour = Color.Parse("#D2D2C8");
                Assert.Equal(nameColour, Assert.IsAssignableFrom<ISolidColorBrush>(view.Name0.Foreground).Color);
                Assert.Equal(nameColour, Assert.IsAssignableFrom<ISolidColorBrush>(view.Name1.Foreground).Color);

                var info = view.SessionInfoButton.TranslatePoint(new Point(8, 8), window)!.Value;
                window.MouseMove(info);
                var line = Assert.IsType<TextBlock>(Assert.Single(view.SessionDiagContent.Children));
                Assert.Equal($"Room {room.Code} - guest, 2 in session", line.Text);

                var enc = new OpusVoiceEncoder();
                for (byte seq = 0; seq < 10; seq++)
                    link.Host.SendMessage(StreamMessages.BuildSpeakerVoice(room.HostId, enc.EncodeAlloc(VoiceTests.Sine(440, 960, seq * 960)), 20, seq));
                await Until(() => view.Slot1Ring.GetBaseValue(Visual.OpacityProperty).GetValueOrDefault() == 1, "the host's speaking halo");

                // Left click mutes and unmutes; right click deafens; a left click while deafened only undeafens.
                bool micWas = voice.MicEnabled;
                try
                {
                    var mic = view.VoiceMicButton.TranslatePoint(new Point(25, 25), window)!.Value;
                    window.MouseDown(mic, MouseButton.Left);
                    window.MouseUp(mic, MouseButton.Left);
                    Assert.Equal(!micWas, voice.MicEnabled);
                    window.MouseDown(mic, MouseButton.Right);
                    window.MouseUp(mic, MouseButton.Right);
                    Assert.True(voice.Deafened);
                    window.MouseDown(mic, MouseButton.Left);
                    window.MouseUp(mic, MouseButton.Left);
                    Assert.False(voice.Deafened);
                    Assert.Equal(!micWas, voice.MicEnabled);
                }
                finally
                {
                    voice.Deafened = false;
                    voice.SetMicEnabled(micWas);
                }
                window.Close();
                return true;
            }, CancellationToken.None));
        }
        finally
        {
            voice.BindViewerTransport(null);
        }
    }

    [Fact]
    public async Task Free_user_gets_only_low_with_the_upsell_and_a_pick_above_what_the_server_approves_is_set_back()
    {
        await using var room = await JoinAsGuestAsync("tier");
        var user = ElteVo.Program.CurrentUser!;
        Assert.True(await Session.Dispatch(async () =>
        {
            var free = new SessionView();
            var window = new Window { Width = 480, Height = 700, Content = free };
            window.Show();
            Assert.True(free.StreamPresetLow.IsChecked);
            Assert.False(free.StreamPresetGood.IsEnabled || free.StreamPresetHigh.IsEnabled || free.StreamPresetCustom.IsEnabled);
            Assert.False(free.StreamQualityComboBox.IsEnabled || free.StreamFpsComboBox.IsEnabled);
            Assert.True(free.ProUpsellRow.IsVisible);

            // A client that takes itself for Pro (the server's billing says not paid) may pick High,
            // and the server's approval puts the combos and the saved pick back to Low.
            ElteVo.Program.CurrentUser = new ElteVo.CurrentUserData
            {
                Id = user.Id, Username = user.Username, Token = user.Token, SubscriptionTier = 1,
            };
            try
            {
                var pro = new SessionView();
                window.Content = pro;
                Assert.False(pro.ProUpsellRow.IsVisible);
                Assert.True(pro.StreamPresetHigh.IsEnabled);
                pro.StreamPresetHigh.IsChecked = true;
                Assert.Equal(2, pro.StreamQualityComboBox.SelectedIndex);
                await Until(() => pro.StreamQualityComboBox.SelectedIndex == 0 && pro.StreamFpsComboBox.SelectedIndex == 0,
                    "the combos set back to what the server approved");
                Assert.Equal(0, OverlaySettings.GetInt("StreamQualityIndex", -1));
                Assert.Equal(0, OverlaySettings.GetInt("StreamFpsIndex", -1));
            }
            finally
            {
                ElteVo.Program.CurrentUser = user;
            }
            window.Close();
            return true;
        }, CancellationToken.None));
    }
}
