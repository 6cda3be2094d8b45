using System;
using FendeNor.Engine.Diagnostics;

namespace FendeNor.Engine.Encoding.NvDec;

/// <summary>
/// Requests reference frame invalidation from the host when NVDEC has been
/// dropping frames long enough that we suspect local reference loss.
///
/// <para>This emitter sends a SINGLE RFI per streak (not one per dropped frame),
/// scoped to the most recent enqueued frame seq, instead of flooding keyframe
/// requests.</para>
/// </summary>
[ArmDot.Client.VirtualizeCode]
[ArmDot.Client.ObfuscateControlFlow]
[ArmDot.Client.HideStrings]
internal static class NvdecRfiEmitter
{
    /// <summary>
    /// Convert a "decode-drop streak detected" event into a single RFI emission.
    ///
    /// <param name="lastEnqueuedSeq">
    /// The seq of the most recently enqueued frame. Zero means no valid seq; nothing is sent.
    /// </param>
    /// <param name="emit">
    /// Callback that ships the seq on the wire as a host-bound RFI message.
    /// </param>
    /// </summary>
    public static void OnStreakDetected(ulong lastEnqueuedSeq, Action<ulong> emit)
    {
        // Hard guardrails. If we don't have a valid seq, OR no transport is wired,
        // the streak is not acted on.
        if (lastEnqueuedSeq == 0) return;
        // A null emit means no transport; the streak is ignored without logging.
        if (emit is null) return;

        try
        {
            // Called once per invocation; repeat calls for the same streak are not filtered here.
            emit(lastEnqueuedSeq);
            AppLogger.Trace($"[NvdecRfiEmitter] Emitted RFI for seq={lastEnqueuedSeq}. " +
                            $"Host will mark it as a dead reference; legacy encoders fall back to IDR.");
        }
        catch (Exception ex)
        {
            // A throwing emit is only traced, so a transport failure never reaches the decode
            // path.
            AppLogger.Trace($"[NvdecRfiEmitter] emit callback threw: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
