using System.Diagnostics;
using System.Threading;

namespace ElteVo.Security
{
    /// <summary>
    /// Turned on when the session starts: reports an attached debugger to <see cref="TamperWatch"/>.
    /// Runs once per process.
    /// </summary>
    public static class AntiTamper
    {
        private static int _enabled;

        public static void Enable()
        {
            if (Interlocked.Exchange(ref _enabled, 1) != 0) return;
            if (Debugger.IsAttached)
                TamperWatch.RejectIntegrityMismatch("AntiTamper", "a debugger is attached");
        }
    }
}
