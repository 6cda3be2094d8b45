using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ElteVo.Security;
using ElteVo.UI.Controls;
using ElteVo.UI.Services;
using ElteVo.UI.Views;
using ElteVo.Utils;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            AppLogger.Fatal("Crash", "Unhandled exception: " + e.ExceptionObject);
            AppLogger.FlushNow(1500);
        };
        Dispatcher.UIThread.UnhandledException += (_, e) => AppLogger.Fatal("Crash", "Unhandled UI exception: " + e.Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLogger.Error("Crash", "Unobserved task exception: " + e.Exception);
            e.SetObserved();
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            AppLogger.Info("Bootstrap", "ElteVo " + UpdateManager.GetCurrentVersion() + " starting.");
            // The hidden toast window would otherwise keep the process alive after the shell closes.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            CoreBootstrap.EnsureHardwareId();
            NotificationHost.Install();
            SmoothScroll.Hook();
            HostRadialMenuController.HookPushToTalk();
            ClientBanDetector.Start();
            if (OperatingSystem.IsWindows())
            {
                try { ShortcutMaintainer.EnsureShortcuts(); }
                catch (Exception ex) { AppLogger.Trace("[Bootstrap] shortcut upkeep failed: " + ex.Message); }
                Views.Tabs.ProjectsView.ApplyFolderVisibility();
            }

            desktop.MainWindow = new OverlayShellWindow();

            _ = FetchIntegrityHashAsync();
            _ = CheckForUpdateAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task FetchIntegrityHashAsync()
    {
        try { AppIntegrityVerifier.ExpectedHash = await AppIntegrityVerifier.FetchExpectedHashAsync() ?? ""; }
        catch (Exception ex) { AppLogger.Trace("[Bootstrap] integrity hash fetch failed: " + ex.Message); }
    }

    /// <summary>A newer version on the server opens the (non-dismissable) update window.</summary>
    private static async Task CheckForUpdateAsync()
    {
        try
        {
            var latest = await UpdateManager.CheckForUpdatesAsync();
            if (latest == null) return;
            await Dispatcher.UIThread.InvokeAsync(() => new UpdateWindow(latest).Show());
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[Bootstrap] update check failed: " + ex.Message);
        }
    }
}
