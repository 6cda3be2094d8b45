namespace FendeNor.Engine.Encoding;

/// <summary>Which encoder/decoder family the factories may pick.</summary>
public enum EncoderPreference
{
    /// <summary>Hardware when the machine has it, else the software path.</summary>
    Auto = 0,
    /// <summary>Hardware only; no hardware gives an unavailable encoder/decoder.</summary>
    ForceHardware = 1,
    /// <summary>Software path only.</summary>
    ForceSoftware = 2,
}
