using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ElteVo.UI.Controls;

/// <summary>
/// An overlay modal that floats over the shell: flat, hairline-bordered bg
/// #141414 card on a dim backdrop. Opens with a fade and an elastic scale
/// (0.85 &#8594; 1); closes with a quick 140 ms fade. Opens on a background
/// dispatch so a preceding window activation can't cancel the animation.
/// </summary>
[ArmDot.Client.HideStringsAttribute]
[ArmDot.Client.ObfuscateControlFlow]
internal static class SettingsModal
{
    internal static readonly Color Hairline = Color.FromRgb(0x2A, 0x2A, 0x2A);
    internal static readonly Color Surface = Color.FromRgb(0x14, 0x14, 0x14);
    internal static readonly Color Title = Color.FromRgb(0xD2, 0xD2, 0xC8);
    internal static readonly Color Sub = Color.FromRgb(0x8A, 0x8A, 0x82);
    internal static readonly Color Field = Color.FromRgb(0x1B, 0x1B, 0x1B);

    /// <summary>Open the modal as an object: returns the body panel to fill and a
    /// close delegate, or <c>null</c> if no window is available.</summary>
    internal static (StackPanel Body, Action Close)? Open(
        double width, Func<bool>? allowBackdropClose = null)
    {
        // Only a classic desktop lifetime whose main window content is a Grid can host the
        // overlay; anything else falls through to null.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d
            && d.MainWindow?.Content is Grid root)
        {
            // Both elements begin at opacity 0 so nothing flashes before the posted animation
            // runs.
            var backdrop = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x8C, 0x00, 0x00, 0x00)),
                Opacity = 0,
                ZIndex = 999
            };

            var body = new StackPanel { Margin = new Thickness(18) };
            var shell = new Border
            {
                Background = new SolidColorBrush(Surface),
                BorderBrush = new SolidColorBrush(Hairline),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Width = width,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                RenderTransform = Tx.Scale(0.85),
                BoxShadow = BoxShadows.Parse("0 6 22 0 #80000000"),
                ZIndex = 1000,
                Child = body
            };

            bool closed = false;
            Action close = () =>
            {
                // The flag makes close idempotent, so a backdrop click after a button close, or a
                // double click, never starts a second fade or a second removal.
                if (closed) return;
                closed = true;
                // Fade out first
                backdrop.Transitions = new Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseIn() },
                };
                // Closing replaces the opening transitions, so a close during the open animation
                // fades out from wherever the opening reached.
                shell.Transitions = new Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseIn() },
                    new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseIn() },
                };

                backdrop.Opacity = 0;
                shell.Opacity = 0;
                // Shrinking to 0.9 rather than back to 0.85 gives a shorter exit than the entry.
                shell.RenderTransform = Tx.Scale(0.9);
                // Remove after fade-out delay
                DispatcherTimer.RunOnce(() =>
                {
                    // The 150 ms delay outlasts the 140 ms fade, so both elements are removed only
                    // after they are invisible.
                    root.Children.Remove(backdrop);
                    root.Children.Remove(shell);
                }, TimeSpan.FromMilliseconds(150));
            };

            // A null callback means backdrop clicks always close; otherwise the callback can veto
            // each click.
            backdrop.PointerPressed += (_, __) =>
            {
                // Respect the "allow backdrop to close?" callback
                if (allowBackdropClose == null || allowBackdropClose()) close();
            };

            // The backdrop is added before the shell, and the shell's higher ZIndex keeps it above
            // the backdrop either way.
            root.Children.Add(backdrop);
            root.Children.Add(shell);

            // The transitions and their target values are applied on a background
            // dispatch so a preceding window activation can't cancel the animation.
            Dispatcher.UIThread.Post(() =>
            {
                // Transitions are attached before the target values are set; setting the values
                // first would jump straight to them with no animation.
                backdrop.Transitions = new Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseOut() },
                };
                shell.Transitions = new Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() },
                    new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(420), Easing = new ElasticEaseOut() },
                };

                backdrop.Opacity = 1;
                shell.Opacity = 1;
                // The scale transition runs 420 ms against an 180 ms fade, leaving the elastic
                // settle visible after the card is opaque.
                shell.RenderTransform = Tx.Scale(1);
            }, DispatcherPriority.Background);

            // The caller fills the body panel and must use the returned close action, since
            // nothing else removes the overlay except an allowed backdrop click.
            return (body, close);
        }
        return null;
    }

    // Elastic ease-out: overshoot then settle to 1.
    // f(p) = 1 − (e^{6(1−p)} − 1) / (e^{6} − 1) · sin(2.5π(1−p)).
    //   At p=0: f=0,  at p=1: f=1.
    private sealed class ElasticEaseOut : Easing
    {
        public override double Ease(double progress)
        {
            // t runs 1 to 0 as progress goes 0 to 1, so the decay term shrinks from 1 to 0 and the
            // curve ends exactly at 1.
            double t = 1.0 - progress;
            double decay = (Math.Exp(6.0 * t) - 1.0) / (Math.Exp(6.0) - 1.0);
            // Example: at progress 0.8, t = 0.2, decay ≈ (e^1.2 − 1)/(e^6 − 1) ≈ 0.0058 and
            // sin(0.5π) = 1, giving about 0.994; near progress 1 the sine turns negative and the
            // value overshoots past 1 before settling.
            return 1.0 - decay * Math.Sin(2.5 * Math.PI * t);
        }
    }

    /// <summary>Title row: flat title.</summary>
    internal static TextBlock Heading(string text) => new TextBlock
    {
        Text = text,
        Foreground = new SolidColorBrush(Title),
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 15,
        FontWeight = FontWeight.SemiBold
    };

    /// <summary>Secondary muted text beneath a heading.</summary>
    internal static TextBlock SubText(string text) => new TextBlock
    {
        Text = text,
        Foreground = new SolidColorBrush(Sub),
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 12)
    };

    /// <summary>A flat action button with the "secondary" or "primary" style class.</summary>
    internal static Button ActionButton(string text, bool primary, double minWidth = 96) => new Button
    {
        Content = text,
        MinWidth = minWidth,
        Margin = new Thickness(8, 0, 0, 0),
        Cursor = new Cursor(StandardCursorType.Hand),
        Classes = { primary ? "primary" : "secondary" }
    };

    /// <summary>A right-aligned row holding action buttons.</summary>
    internal static StackPanel ButtonRow() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 14, 0, 0)
    };
}
