namespace FendeNor.Engine.Models;

/// <summary>Stream resolution preset. Index 0/1/2 is what the settings combos and the server use.</summary>
public enum StreamQuality
{
    HD = 0,
    FullHD = 1,
    QHD = 2,

    Smooth = HD,
    Performance = FullHD,
    Native = QHD,
}

/// <summary>Stream frame-rate option; the numeric value is the frame rate.</summary>
public enum StreamFps
{
    Fps30 = 30,
    Fps60 = 60,
    Fps80 = 80,
    Fps120 = 120,
}

public static class StreamQualityExtensions
{
    /// <summary>Output size of the preset: 1280x720, 1920x1080 or 2560x1440.</summary>
    public static (int Width, int Height) GetDimensions(this StreamQuality quality) => quality switch
    {
        StreamQuality.FullHD => (1920, 1080),
        StreamQuality.QHD => (2560, 1440),
        _ => (1280, 720),
    };

    public static string GetDisplayName(this StreamQuality quality) => quality switch
    {
        StreamQuality.FullHD => "1080p",
        StreamQuality.QHD => "1440p",
        _ => "720p",
    };

    public static int GetFpsValue(this StreamFps fps) => fps switch
    {
        StreamFps.Fps60 => 60,
        StreamFps.Fps80 => 80,
        StreamFps.Fps120 => 120,
        _ => 30,
    };

    public static string GetDisplayName(this StreamFps fps) => $"{fps.GetFpsValue()} fps";
}
