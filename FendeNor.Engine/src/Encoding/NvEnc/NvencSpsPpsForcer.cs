using System.Threading;

namespace FendeNor.Engine.Encoding.NvEnc;

/// <summary>
/// Lock-free coordination primitive for the <c>ForceSpsPpsNext</c> flag used by
/// NvEncSharp/NVENC.
///
/// <para>Why a primitive instead of a plain <c>bool</c> field: request handlers run on
/// a background thread and write the counter via <see cref="Request"/>, while the
/// encode thread consumes it via <see cref="TryConsume"/>. The interlocked path keeps
/// both sides consistent on every architecture.</para>
/// </summary>
internal static class NvencSpsPpsForcer
{
    /// <summary>
    /// Atomic test-and-decrement. Returns true if a request was outstanding *and* this
    /// caller was the one that consumed it.
    /// </summary>
    public static bool TryConsume(ref int counter)
    {
        while (true)
        {
            // Reads the current value; values at or below zero mean no request is outstanding.
            int observed = Volatile.Read(ref counter);
            if (observed <= 0)
                return false;

            // Decrements only if nobody changed the counter since the read; otherwise reread and
            // retry, so two consumers never take the same request.
            if (Interlocked.CompareExchange(ref counter, observed - 1, observed) == observed)
                return true;
        }
    }

    /// <summary>
    /// Raises the counter to at least <paramref name="count"/> (minimum 1); requests do
    /// not stack on top of an outstanding one.
    /// </summary>
    public static void Request(ref int counter, int count)
    {
        // A count below 1 becomes 1, so a request always forces at least one resend.
        int target = count < 1 ? 1 : count;
        int current = Volatile.Read(ref counter);
        if (current >= target) return;
        // A single attempt: if another thread changed the counter in between, this request is
        // dropped rather than retried.
        Interlocked.CompareExchange(ref counter, target, current);
    }
}
