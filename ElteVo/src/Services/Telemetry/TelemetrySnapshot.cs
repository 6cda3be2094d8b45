using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services;

/// <summary>
/// One sample of a live session's stream health, from the host's pipeline or a viewer's window.
/// Numbers that are not known are -1.
/// </summary>
public sealed class TelemetrySnapshot
{
    public DateTime TakenAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsHost { get; set; }
    public string Gpu { get; set; } = "";
    public string EncoderBackend { get; set; } = "";
    public string EncoderDetail { get; set; } = "";
    public string Codec { get; set; } = "";
    public double CaptureMs { get; set; } = -1;
    public double EncodeMs { get; set; } = -1;
    public double HostBufferMs { get; set; } = -1;
    public double BitrateMbps { get; set; } = -1;
    public double Fps { get; set; } = -1;
    public int ViewerCount { get; set; }
    public double RttMs { get; set; } = -1;
    public double NetworkMs { get; set; } = -1;
    public double LossPct { get; set; }
    public string Tier { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public bool AudioEnabled { get; set; }
    public bool AudioCapturing { get; set; }
    public bool AudioFramesFlowing { get; set; }
    public int AudioErrorCode { get; set; }
    public string AudioError { get; set; } = "";
    public string AudioCodec { get; set; } = "";
    public HealthColor Health { get; set; } = HealthColor.Green;
    public IReadOnlyList<string> HealthReasons { get; set; } = Array.Empty<string>();
}
