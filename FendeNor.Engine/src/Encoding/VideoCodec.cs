namespace FendeNor.Engine.Encoding;

/// <summary>Video codec of the stream. Hevc is another name for H265.</summary>
public enum VideoCodec
{
    H264 = 0,
    H265 = 1,
    Hevc = H265,
}
