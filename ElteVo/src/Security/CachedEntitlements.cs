/*
 * Holds entitlement flags and limits in mutable static fields shared process-wide; each one starts
 * as false or zero until it is written.
 */
namespace ElteVo.Security
{
    public static class CachedEntitlements
    {
        public static bool ProUnlocked;
        public static bool ProPlusUnlocked;
        public static long CloudStorageBytes;
        public static bool HostInputAllowed;
        public static bool HevcEnabled;
        public static bool TouchMultiPointer;
        public static int MaxViewers;
    }
}
