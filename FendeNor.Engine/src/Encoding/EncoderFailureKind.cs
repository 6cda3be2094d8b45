namespace FendeNor.Engine.Encoding;

/// <summary>Why an encoder stopped producing output (see <see cref="EncoderFailureEventArgs"/>).</summary>
public enum EncoderFailureKind
{
    Unknown = 0,
    InitializationFailed,
    DeviceLost,
    EncodeFailed,
    Stalled,
}
