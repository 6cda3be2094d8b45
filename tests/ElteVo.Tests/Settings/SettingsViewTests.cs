using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ElteVo.Tests.Session;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using ElteVo.UI.Views.Tabs;
using Xunit;
using static ElteVo.Tests.Projects.UiInput;
using static ElteVo.Tests.Projects.UiWait;

namespace ElteVo.Tests.Settings;

/// <summary>The Settings tab through SettingsView as the program builds it, signed in against the stand-in.</summary>
[Collection(SignedInCollection.Name)]
public class SettingsViewTests
{
    private readonly SignedInFixture _fx;
    public SettingsViewTests(SignedInFixture fx) => _fx = fx;

    private static HeadlessUnitTestSession Session =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SettingsViewTests).Assembly);

    [Fact]
    public async Task Changed_settings_come_back_in_a_fresh_view_and_the_account_card_shows_free_tier_quota_whose_file_deletes()
    {
        var name = "settings-" + Guid.NewGuid().ToString("N")[..8];
        await _fx.SignInAppAsync(name);
        var path = Path.Combine(Path.GetTempPath(), "settings-test-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(path, new byte[2048]);
        var up = await ElteVo.Program.ChatFiles.UploadAsync(path);
        Assert.Null(up.Error);

        var devEvents = new List<bool>();
        Action<bool> onDev = devEvents.Add;
        SettingsView.DeveloperModeChanged += onDev;
        try
        {
            Assert.True(await Session.Dispatch(async () =>
            {
                var view = new SettingsView();
                var window = new Window { Width = 480, Height = 800, Content = view };
                window.Show();

                view.AudioFileDropToggle.IsChecked = false;
                view.ViewerCooldownHoldSlider.Value = 1200;
                Assert.Equal("1200 ms", view.ViewerCooldownHoldValueLabel.Text);
                view.DeveloperModeToggle.IsChecked = true;
                Assert.Equal(new[] { true }, devEvents);
                // The slider's write is debounced.
                await Until(() => OverlaySettings.GetInt("ViewerCooldownHoldMs", 700) == 1200, "the slider save");

                var again = new SettingsView();
                window.Content = again;
                Assert.False(again.AudioFileDropToggle.IsChecked);
                Assert.Equal(1200, again.ViewerCooldownHoldSlider.Value);
                Assert.Equal("1200 ms", again.ViewerCooldownHoldValueLabel.Text);
                Assert.True(again.DeveloperModeToggle.IsChecked);

                // Account card: free badge, tier and the uploaded file in the quota.
                Click(again.AccountTab);
                await Until(() => again.CloudStorageFileCountLabel.Text == "1 file", "the quota with the upload");
                Assert.Equal(name, again.UsernameLabel.Text);
                Assert.Equal("Free user", again.SubscriptionLabel.Text);
                Assert.Equal("Free", again.CloudQuotaTierLabel.Text);
                Assert.StartsWith("2 KB / ", again.CloudQuotaUsedLabel.Text);

                // The row's trash button deletes the file on the backend and the list refreshes.
                var trash = again.CloudStorageFilesList.GetLogicalDescendants().OfType<Border>()
                    .Single(b => ToolTip.GetTip(b) as string == "Delete file");
                // The tab slides in over real time, so the button is aimed at once it stands still.
                await Until(() => again.AccountContainer.Transitions == null && again.AccountContainer.RenderTransform?.Value.M31 == 0, "the tab's swipe-in to end");
                trash.BringIntoView();
                Dispatcher.UIThread.RunJobs();
                var at = trash.TranslatePoint(new Point(14, 14), window)!.Value;
                window.MouseDown(at, MouseButton.Left);
                window.MouseUp(at, MouseButton.Left);
                await Until(() => again.CloudStorageFileCountLabel.Text == "No files stored", "the list after the delete");
                Assert.StartsWith("0 B / ", again.CloudQuotaUsedLabel.Text);
                Assert.Empty((await ElteVo.Program.ChatFiles.GetQuotaAsync())!.Files);
                window.Close();
                return true;
            }, CancellationToken.None));
        }
        finally
        {
            SettingsView.DeveloperModeChanged -= onDev;
            DevConsole.SetEnabled(false);
            OverlaySettings.SetBool("DeveloperMode", false);
            OverlaySettings.SetBool("AudioFileDropEnabled", true);
            OverlaySettings.SetInt("ViewerCooldownHoldMs", 700);
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Radial_rebind_skips_modifier_keys_and_keeps_the_first_bindable_key_as_its_virtual_key_code()
    {
        OverlaySettings.SetString("RadialMenuBinding", "key:45");
        try
        {
            Assert.True(await Session.Dispatch(() =>
            {
                var view = new SettingsView();
                var window = new Window { Width = 480, Height = 800, Content = view };
                window.Show();
                Assert.Equal("INSERT", view.RadialMenuBindButton.Content);

                Click(view.RadialMenuBindButton);
                Assert.Equal("Press a key…", view.RadialMenuBindButton.Content);
                window.KeyPress(Key.LeftShift, RawInputModifiers.None, PhysicalKey.ShiftLeft, null);
                Assert.Equal("LeftShift? (not bindable)", view.RadialMenuBindButton.Content);
                Assert.Equal("key:45", OverlaySettings.GetString("RadialMenuBinding", "key:45"));
                window.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
                Assert.Equal("key:116", OverlaySettings.GetString("RadialMenuBinding", "key:45"));
                Assert.Equal("F5", view.RadialMenuBindButton.Content);
                // Capture is over: the next key leaves the binding alone.
                window.KeyPress(Key.C, RawInputModifiers.None, PhysicalKey.C, null);
                Assert.Equal("key:116", OverlaySettings.GetString("RadialMenuBinding", "key:45"));
                Assert.Equal("F5", new SettingsView().RadialMenuBindButton.Content);
                window.Close();
                return true;
            }, CancellationToken.None));
        }
        finally
        {
            OverlaySettings.SetString("RadialMenuBinding", "key:45");
        }
    }

    [Fact]
    public async Task A_wheel_notch_over_the_settings_page_glides_it_one_notch_down()
    {
        Assert.True(await Session.Dispatch(async () =>
        {
            // The program hooks the glide into every scroll viewer at start.
            ElteVo.UI.Controls.SmoothScroll.Hook();
            var view = new SettingsView();
            var window = new Window { Width = 480, Height = 500, Content = view };
            window.Show();
            window.MouseWheel(new Point(240, 300), new Vector(0, -1));
            // The glide moves 120 px a notch; the plain scroll under it moves 50.
            await Until(() => { AvaloniaHeadlessPlatform.ForceRenderTimerTick(); return view.GeneralContainer.Offset.Y == 120; }, "the glide's end");
            window.Close();
            return true;
        }, CancellationToken.None));
    }

    /// <summary>Log-out, then a sign-in as another user in the same program.</summary>
    [Fact]
    public async Task After_log_out_the_next_user_does_not_get_the_previous_users_gif_favourites()
    {
        await _fx.SignInAppAsync("gif-a-" + Guid.NewGuid().ToString("N")[..8]);
        const string url = "https://media.example/fav.gif";
        Assert.True(await GifFavorites.ToggleAsync(url));

        await CoreBootstrap.LogoutAsync();
        await _fx.SignInAppAsync("gif-b-" + Guid.NewGuid().ToString("N")[..8]);
        await GifFavorites.EnsureLoadedAsync(false);
        Assert.False(GifFavorites.IsFavorite(url));
    }
}
