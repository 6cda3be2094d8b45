namespace FendeNor.Engine.Encoding;

/// <summary>
/// Payload for an encoder failure event. The fallback flag tells handlers whether switching to a
/// software encoder is advised.
/// </summary>
public sealed class EncoderFailureEventArgs : EventArgs
{
    public EncoderFailureKind Kind { get; }
    public string Reason { get; }

    public bool RecommendSoftwareFallback { get; }

    public EncoderFailureEventArgs(EncoderFailureKind kind, string reason, bool recommendSoftwareFallback)
    {
        Kind = kind;
        // A null reason is stored as an empty string, so handlers never see a null Reason.
        Reason = reason ?? string.Empty;
        RecommendSoftwareFallback = recommendSoftwareFallback;
    }
}
