using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using System.Runtime.CompilerServices;

namespace ElteVo.UI.Controls;

/// <summary>
/// Transform values for RenderTransform. They are TransformOperations, so a
/// TransformOperationsTransition on the control animates between them.
/// </summary>
public static class Tx
{
    private static readonly TimeSpan SwipeDuration = TimeSpan.FromMilliseconds(220);
    private const double SwipeDistance = 18;

    /// <summary>Uniform scale, e.g. Scale(0.8) = "scale(0.8)".</summary>
    public static ITransform Scale(double s)
    {
        var b = TransformOperations.CreateBuilder(1);
        b.AppendScale(s, s);
        return b.Build();
    }

    /// <summary>Horizontal shift in device-independent pixels.</summary>
    public static ITransform TranslateX(double px)
    {
        var b = TransformOperations.CreateBuilder(1);
        b.AppendTranslate(px, 0);
        return b.Build();
    }

    /// <summary>
    /// Fades the visual in while it slides into place from the side: from the right for a positive
    /// direction, from the left for a negative one. The visual ends at opacity 1 with no offset;
    /// its own Transitions are put back once the swipe has run.
    /// </summary>
    public static void SwipeIn(Visual c, int direction = 1)
    {
        var from = (direction < 0 ? -1 : 1) * SwipeDistance;
        // A swipe that starts while an earlier one runs keeps the transitions saved by the first.
        if (!Originals.TryGetValue(c, out var saved))
        {
            saved = c.Transitions;
            Originals.AddOrUpdate(c, saved);
        }

        // The start state is set with no transitions, then the transitions are attached one
        // render pass later, so the change to the end state is what animates.
        c.Transitions = null;
        c.Opacity = 0;
        c.RenderTransform = TranslateX(from);
        Dispatcher.UIThread.Post(() =>
        {
            var swipe = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = SwipeDuration, Easing = new CubicEaseOut() },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = SwipeDuration, Easing = new CubicEaseOut() },
            };
            c.Transitions = swipe;
            c.Opacity = 1;
            c.RenderTransform = TranslateX(0);
            DispatcherTimer.RunOnce(() =>
            {
                // A later swipe owns the visual now; it restores the saved transitions itself.
                if (!ReferenceEquals(c.Transitions, swipe)) return;
                c.Transitions = saved;
                Originals.Remove(c);
            }, SwipeDuration + TimeSpan.FromMilliseconds(40));
        }, DispatcherPriority.Background);
    }

    private static readonly ConditionalWeakTable<Visual, Transitions?> Originals = new();
}
