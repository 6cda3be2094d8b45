/*
 * Nested types for ChatView: mutable holders for per-chat appearance settings, chat messages and a
 * pending file attachment with its chip, progress controls and cancellation source, plus a custom
 * easing curve.
 */
using System;
using System.Threading;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;

namespace ElteVo.UI.Views.Tabs
{
    public partial class ChatView : UserControl
    {
        /// <summary>
        /// Per-chat visual customization.
        /// </summary>
        private sealed class ChatAppearanceOverride
        {
            /// <summary>
            /// Every member is nullable, so each setting can be left unset on its own.
            /// </summary>
            public string? MyBubble { get; set; }
            public string? TheirBubble { get; set; }
            public string? Background { get; set; }
            public string? BackgroundImage { get; set; }
            public string? MyBubblePattern { get; set; }
            public string? TheirBubblePattern { get; set; }
            public double? PatternOpacity { get; set; }
        }

        /// <summary>
        /// Id and Text are required members, so any object initializer creating a Msg must set
        /// both.
        /// </summary>
        private sealed class Msg
        {
            public required string Id;
            public required string Text;
            public bool Mine;
            public DateTime SentAt;
            public string? ReplyToFrom;
            public string? ReplySnippet;
            public bool Hearted;
            public bool Delivered;
        }

        private sealed class PendingAttachment
        {
            public long SizeBytes;
            public bool IsImage;
            public Border? Chip;
            public Control? RemoveButton;
            public Control? ProgressRing;
            public Arc? ProgressArc;
            public bool Sending;
            public CancellationTokenSource? Cts;
            /// <summary>
            /// Path and name start as empty strings rather than null.
            /// </summary>
            public string FilePath = "";
            public string FileName = "";
        }

        // Elastic ease-out with springiness 5, matching WPF's ElasticEase.
        private sealed class WpfElasticEaseOut5 : Easing
        {
            public override double Ease(double progress)
            {
                // The curve is mirrored, so t runs from 1 down to 0 as progress goes from 0 to 1.
                double t = 1d - progress;
                // At progress 0, t is 1, both factors are 1 and the result is 0. At progress 1, t
                // is 0, decay is 0 and the result is 1. In between, the shrinking exponential
                // damps the sine, so the result overshoots 1 and then settles.
                double decay = (Math.Exp(5d * t) - 1d) / (Math.Exp(5d) - 1d) * Math.Sin(2.5 * Math.PI * t);
                return 1d - decay;
            }
        }
    }
}
