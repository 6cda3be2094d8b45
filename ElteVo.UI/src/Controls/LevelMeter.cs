using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace ElteVo.UI.Controls
{
    // Segmented level meter: a row of small Border segments in a UniformGrid, lit up to the
    // square-root scaled peak level.
    [global::ArmDot.Client.HideStrings]
    public sealed class LevelMeter : UniformGrid
    {
        /// <summary>
        /// Changing this count also changes the UniformGrid column count and how finely SetLevel
        /// can step.
        /// </summary>
        private const int SegmentCount = 28;
        private static readonly SolidColorBrush OffBrush = new(Color.Parse("#2F2F2F"));
        private static readonly SolidColorBrush OnBrush = new(Color.Parse("#6FD58A"));
        private readonly Border[] _segments = new Border[SegmentCount];

        public LevelMeter()
        {
            Columns = SegmentCount;
            Height = 18;
            VerticalAlignment = VerticalAlignment.Center;
            for (var i = 0; i < SegmentCount; i++)
            {
                var segment = new Border
                {
                    Width = 3, CornerRadius = new CornerRadius(1.5),
                    Background = OffBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                _segments[i] = segment;
                Children.Add(segment);
            }
        }

        public void SetLevel(float level)
        {
            // show the square root of the clamped peak so quiet speech still lights segments
            var lit = (int)Math.Round(Math.Sqrt(Math.Clamp(level, 0f, 1f)) * SegmentCount);
            for (var i = 0; i < SegmentCount; i++) _segments[i].Background = i < lit ? OnBrush : OffBrush;
        }
    }
}
