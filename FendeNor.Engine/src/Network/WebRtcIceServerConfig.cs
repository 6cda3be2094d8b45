namespace FendeNor.Engine.Network;

/// <summary>One STUN/TURN server entry as the backend hands it out (JSON from the hub).</summary>
public sealed class WebRtcIceServerConfig
{
    /// <summary>"stun:host:port", "turn:host:port?transport=udp", "turns:host:port".</summary>
    public List<string> Urls { get; set; } = new();
    public string? Username { get; set; }
    public string? Credential { get; set; }
    public string? DisplayName { get; set; }
    public string? LocationLabel { get; set; }
    public string? City { get; set; }
    public string? Region { get; set; }
    public string? Country { get; set; }
    public string? CountryCode { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}
