using System;
using Avalonia;
using ElteVo.UI;

namespace ElteVo;

public static partial class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>Also used by the XAML previewer.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
        // Settings > software rendering (Windows, "Restart to apply"): the windows are drawn on the CPU.
        if (ElteVo.UI.Services.OverlaySettings.GetBool("ForceSoftwareRendering", false))
            builder = builder.With(new Win32PlatformOptions { RenderingMode = new[] { Win32RenderingMode.Software } });
        return builder;
    }
}
