namespace FendeNor.Engine.Diagnostics;

public enum HealthColor
{
    Green = 0,
    Yellow = 1,
    Red = 2,
}

/// <summary>Facts about one side of a stream that the health badge is judged from.</summary>
public struct HealthInputs
{
    public bool IsHost;
    public bool SoftwareEncoder;
    public bool SoftwareDecoder;
    public bool CpuPresentFallback;
    public bool NativeRequestedButUnavailable;
    public bool WebRtcRelayRoute;
    public bool LegacyTransport;
    public bool NoFrames;
    public float LossPct;
    /// <summary>Round trip in ms; below 0 = unknown.</summary>
    public double RttMs;
    public bool AudioEnabled;
    public bool AudioCapturing;
    public bool AudioFramesFlowing;
    public int AudioErrorCode;
    public string AudioError;
}

/// <summary>
/// Turns <see cref="HealthInputs"/> into a traffic light plus one line per finding. Red: no video,
/// heavy loss (5 % or more), very high round trip (250 ms or more), or host audio failing. Yellow:
/// any fallback (software encode/decode, CPU present, missing native presenter, relayed or legacy
/// transport), loss from 1 %, round trip from 120 ms, or audio captured but not flowing.
/// </summary>
public static class SessionHealth
{
    public const float RedLossPct = 5f, YellowLossPct = 1f;
    public const double RedRttMs = 250, YellowRttMs = 120;

    public static (HealthColor Color, IReadOnlyList<string> Reasons) Evaluate(in HealthInputs i)
    {
        var red = new List<string>();
        var yellow = new List<string>();

        if (i.NoFrames) red.Add("No video frames received yet.");

        if (i.LossPct >= RedLossPct) red.Add($"Heavy packet loss ({i.LossPct:F1} %).");
        else if (i.LossPct >= YellowLossPct) yellow.Add($"Packet loss {i.LossPct:F1} %.");

        if (i.RttMs >= RedRttMs) red.Add($"Very high latency (round trip {i.RttMs:F0} ms).");
        else if (i.RttMs >= YellowRttMs) yellow.Add($"High latency (round trip {i.RttMs:F0} ms).");

        if (i.SoftwareEncoder) yellow.Add("Software video encoder (no hardware encoder in use).");
        if (i.SoftwareDecoder) yellow.Add("Software video decoder (no hardware decoder in use).");
        if (i.CpuPresentFallback) yellow.Add("Video is drawn by the CPU.");
        if (i.NativeRequestedButUnavailable) yellow.Add("Native GPU presentation was requested but is not active.");
        if (i.WebRtcRelayRoute) yellow.Add("Connection runs through a relay server.");
        if (i.LegacyTransport) yellow.Add("Legacy transport in use.");

        if (i.AudioEnabled)
        {
            if (i.AudioErrorCode != 0)
                red.Add($"Audio error {i.AudioErrorCode}" + (string.IsNullOrEmpty(i.AudioError) ? "." : $": {i.AudioError}"));
            else if (i.IsHost && !i.AudioCapturing)
                red.Add("Audio sharing is on but nothing is being captured.");
            else if (i.AudioCapturing && !i.AudioFramesFlowing)
                yellow.Add("Audio is captured but no frames are flowing.");
        }

        var reasons = new List<string>(red.Count + yellow.Count);
        reasons.AddRange(red);
        reasons.AddRange(yellow);
        var color = red.Count > 0 ? HealthColor.Red : yellow.Count > 0 ? HealthColor.Yellow : HealthColor.Green;
        return (color, reasons);
    }
}
