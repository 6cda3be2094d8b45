/*
 * Four static stream-feature switches shared process-wide; each one stays false until some code
 * sets it.
 */
namespace ElteVo.Security
{
    public static class StreamFeatureGate
    {
        public static bool UnlimitedBitrate;
        public static bool FourKEnabled;
        public static bool RecordingUnlocked;
        public static bool WatermarkRemoved;
    }
}
