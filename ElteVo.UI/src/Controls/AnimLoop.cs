using Avalonia.Animation;
using System.Threading;

namespace ElteVo.UI.Controls;

/// <summary>Replays an animation until the token stops it (AnimationExtensions.PlayForever has no
/// token, so a looping animation could never be stopped).
/// Alternating directions run two iterations per pass, so every pass ends where it began.</summary>
internal static class AnimLoop
{
    public static void Start(Avalonia.Animation.Animation anim, Animatable target,
        CancellationToken token)
    {
        var two = anim.PlaybackDirection is PlaybackDirection.Alternate
            or PlaybackDirection.AlternateReverse;
        // Alternate and AlternateReverse get an iteration count of 2 so each pass goes out and
        // back and ends on its starting frame; other directions run once per pass.
        anim.IterationCount = new IterationCount((ulong)(two ? 2 : 1));
        // The loop task is discarded, so Start returns at once and the loop stops itself only
        // through the token or a failed run.
        _ = LoopAsync(anim, target, token);
    }

    private static async System.Threading.Tasks.Task LoopAsync(
        Avalonia.Animation.Animation anim, Animatable target, CancellationToken token)
    {
        bool first = true;
        while (!token.IsCancellationRequested)
        {
            // Any exception from a run ends the loop, not only cancellation, so a faulting
            // animation stops instead of retrying forever.
            try { await anim.RunAsync(target, token); }
            catch (OperationCanceledException) { break; }
            catch { break; }
            if (first)
            {
                // Only the first pass keeps the stagger delay.
                first = false;
                // This mutates the caller's animation, so later passes and any other use of the
                // same instance start with no delay.
                anim.Delay = System.TimeSpan.Zero;
            }
        }
    }
}
