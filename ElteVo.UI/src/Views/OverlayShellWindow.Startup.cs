using System;
using Avalonia;
using Avalonia.Controls;
using ElteVo.UI.Services;

namespace ElteVo.UI.Views;

public partial class OverlayShellWindow
{
    // Rail buttons are 35 px tall with a 10 px gap, the same spacing as the top group.
    private const double RailButtonStep = 45;
    private const double RailBottomMargin = 10;
    private const double RailButtonSize = 35;

    /// <summary>
    /// Joins the shell to the running program: the auth flow when the window opens, the dock
    /// controller (macOS only, none in independent mode), edge resize and the rail's bottom buttons.
    /// </summary>
    private void WireShell()
    {
        bool independent = ElteVo.Program.IsIndependentAppProvider?.Invoke() ?? false;
        if (!independent && OperatingSystem.IsMacOS())
            _dock = new MacDockController(this, authActive: () => AuthLayer.IsVisible || _authBusy, holdOpen: () => _licenseOpen);
        else if (independent)
            EnterIndependentWindow();

        if (_dock != null)
        {
            RailHost.PointerEntered += (_, _) => _dock?.OnRailPointerEntered();
            ShellRoot.PointerEntered += (_, _) => _dock?.OnPanelPointerEntered();
            ShellRoot.PointerExited += (_, _) => _dock?.OnPanelPointerExited();
        }

        InstallEdgeResize();
        SidebarButtonsHost.SizeChanged += (_, _) => PlaceRailBottomButtons();
        PlaceRailBottomButtons();

        Opened += (_, _) =>
        {
            if (OperatingSystem.IsMacOS())
            {
                try { MacWindowInterop.MakeNonActivating(this); } catch { }
            }
            if (independent) FitIndependentHeight();
            _dock?.Start();
            StartAuthFlowAsync();
        };
        Closed += (_, _) => _dock?.Stop();
    }

    /// <summary>Settings and Exit sit at the bottom of the rail, whatever the window height.</summary>
    private void PlaceRailBottomButtons()
    {
        var h = SidebarButtonsHost.Bounds.Height;
        if (h <= 0) h = Height - 10;
        var exitTop = Math.Max(0, h - RailBottomMargin - RailButtonSize);
        Canvas.SetTop(LogoutBtn, exitTop);
        Canvas.SetTop(SettingsBtn, Math.Max(0, exitTop - RailButtonStep));
        if (ReferenceEquals(_activeTab, SettingsBtn))
            Canvas.SetTop(SidebarIndicator, Canvas.GetTop(SettingsBtn));
    }

    /// <summary>A normal app window: in the taskbar, resizable, not above everything.</summary>
    private void EnterIndependentWindow()
    {
        ShowInTaskbar = true;
        Topmost = false;
        CanResize = true;
        MinWidth = Width;
        MinHeight = 640;
    }

    private void FitIndependentHeight()
    {
        try
        {
            var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
            if (screen == null) return;
            var wa = screen.WorkingArea;
            var avail = wa.Height / Math.Max(0.1, screen.Scaling);
            double h = Math.Clamp(avail - 120, 640, 900);
            if (h > avail) h = avail;
            Height = h;
            Position = new PixelPoint(
                wa.X + Math.Max(0, (int)Math.Round((wa.Width - Width * screen.Scaling) / 2.0)),
                wa.Y + Math.Max(0, (int)Math.Round((wa.Height - h * screen.Scaling) / 2.0)));
        }
        catch { }
    }
}
