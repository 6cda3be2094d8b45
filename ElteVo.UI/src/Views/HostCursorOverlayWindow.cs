using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ElteVo.UI.Controls;
using ElteVo.UI.Services;
using FendeNor.Engine.Input.MultiCursor;
using FendeNor.Engine.Input.WindowRouting;
using FendeNor.Engine.Network;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElteVo.UI.Views
{
    /// <summary>
    /// A transparent, click-through, topmost window over the host's captured region that draws
    /// every viewer's cursor (their colour and name, or the cursor image the input service reports)
    /// and their annotations. All members may be called from any thread.
    /// </summary>
    internal sealed class HostCursorOverlayWindow : Window
    {
        private const string ArrowGeometry = "M0,0 L0,17 L4.5,12.8 L7.6,19.6 L10.3,18.4 L7.3,11.8 L13,11.8 Z";

        private readonly Func<(int X, int Y, int W, int H)> _captureRegion;
        private readonly Canvas _cursorLayer;
        private readonly AnnotationCanvas _annotations;
        private readonly Dictionary<string, Cursor> _cursors = new();
        private readonly HashSet<string> _annotating = new();
        private readonly DispatcherTimer _regionTimer;
        private (int X, int Y, int W, int H) _region;

        /// <summary>Cursor id → image, from the host's multi-cursor shape table.</summary>
        public Func<int, FlMultiCursorService.CursorShape?>? ShapeLookup { get; set; }

        private sealed class Cursor
        {
            public required Canvas Root;
            public required Path Arrow;
            public required Image Shape;
            public required Border Label;
            public required TextBlock Name;
            public float X, Y;
            public int ShapeId;
        }

        public HostCursorOverlayWindow(Func<(int X, int Y, int W, int H)> captureRegionProvider)
        {
            _captureRegion = captureRegionProvider ?? throw new ArgumentNullException(nameof(captureRegionProvider));
            Title = "ElteVo cursors";
            WindowDecorations = WindowDecorations.None;
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Topmost = true;
            ShowInTaskbar = false;
            CanResize = false;
            ShowActivated = false;
            Focusable = false;
            IsHitTestVisible = false;

            _annotations = new AnnotationCanvas();
            _cursorLayer = new Canvas { IsHitTestVisible = false };
            Content = new Grid { IsHitTestVisible = false, Children = { _annotations, _cursorLayer } };

            ApplyRegion();
            _regionTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => ApplyRegion());
            Opened += (_, _) => { _regionTimer.Start(); MakeClickThrough(); ApplyCaptureVisibility(); };
            Closed += (_, _) => _regionTimer.Stop();
        }

        [DllImport("user32.dll")] private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

        /// <summary>Hands every host click to the window underneath (the DAW) instead of eating it.</summary>
        private void MakeClickThrough()
        {
            if (OperatingSystem.IsMacOS()) { MacWindowInterop.MakeClickThrough(this); return; }
            if (!OperatingSystem.IsWindows() || TryGetPlatformHandle()?.Handle is not { } hwnd || hwnd == IntPtr.Zero) return;
            const int GWL_EXSTYLE = -20, WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20;
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, GetWindowLongPtr(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT);
        }

        [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

        /// <summary>"Invisible cursors" (Windows): while on, screen captures (OBS, screenshots) leave this window out.</summary>
        public void ApplyCaptureVisibility()
        {
            if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(ApplyCaptureVisibility); return; }
            if (!OperatingSystem.IsWindows() || TryGetPlatformHandle()?.Handle is not { } hwnd || hwnd == IntPtr.Zero) return;
            const uint WDA_NONE = 0, WDA_EXCLUDEFROMCAPTURE = 0x11;
            SetWindowDisplayAffinity(hwnd, OverlaySettings.GetBool("InvisibleCursorInStreams", true) ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);
        }

        /// <summary>Follows the capture region (screen pixels) so 0..1 positions land on the captured area.</summary>
        private void ApplyRegion()
        {
            (int X, int Y, int W, int H) r;
            try { r = _captureRegion(); } catch { return; }
            if (r.W <= 0 || r.H <= 0 || r == _region) return;
            _region = r;
            double scale = RenderScaling > 0 ? RenderScaling : 1;
            Position = new PixelPoint(r.X, r.Y);
            Width = r.W / scale;
            Height = r.H / scale;
            foreach (var c in _cursors.Values) Place(c);
        }

        public void UpdateCursor(string viewerId, string name, float nx, float ny, byte colorIndex)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => UpdateCursor(viewerId, name, nx, ny, colorIndex));
                return;
            }
            if (string.IsNullOrEmpty(viewerId)) return;
            if (!_cursors.TryGetValue(viewerId, out var c))
            {
                c = Create();
                _cursors[viewerId] = c;
                _cursorLayer.Children.Add(c.Root);
            }
            var brush = new SolidColorBrush(Color.FromUInt32(OwnershipOutlineBuilder.ArgbForColorIndex(colorIndex)));
            c.Arrow.Fill = brush;
            c.Label.Background = brush;
            c.Name.Text = (_annotating.Contains(viewerId) ? "✎ " : "") + (string.IsNullOrWhiteSpace(name) ? viewerId : name);
            c.X = Math.Clamp(nx, 0f, 1f);
            c.Y = Math.Clamp(ny, 0f, 1f);
            Place(c);
        }

        public void RemoveCursor(string viewerId)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => RemoveCursor(viewerId));
                return;
            }
            if (viewerId != null && _cursors.Remove(viewerId, out var c)) _cursorLayer.Children.Remove(c.Root);
        }

        /// <summary>Shows the cursor image <paramref name="cursorId"/> for a viewer (0 or null = the arrow).</summary>
        public void SetViewerShape(string viewerId, int cursorId, FlMultiCursorService.CursorShape? shape)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => SetViewerShape(viewerId, cursorId, shape));
                return;
            }
            if (!_cursors.TryGetValue(viewerId, out var c)) return;
            shape ??= cursorId != 0 ? ShapeLookup?.Invoke(cursorId) : null;
            c.ShapeId = shape is null ? 0 : cursorId;
            c.Shape.Source = shape is null ? null : ToBitmap(shape);
            c.Shape.IsVisible = shape != null;
            c.Arrow.IsVisible = shape is null;
            if (shape != null)
            {
                Canvas.SetLeft(c.Shape, -shape.HotX);
                Canvas.SetTop(c.Shape, -shape.HotY);
            }
        }

        public void ApplyAnnotation(AnnotationProtocol.Stroke stroke) => _annotations.Apply(stroke);

        /// <summary>A viewer entered or left annotate mode; leaving takes their marks away.</summary>
        public void SetAnnotating(string viewerId, bool on)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => SetAnnotating(viewerId, on));
                return;
            }
            if (on) _annotating.Add(viewerId);
            else
            {
                _annotating.Remove(viewerId);
                ClearAnnotations(viewerId);
            }
        }

        /// <summary>Drops one viewer's marks (strokes carry the first 8 characters of the id).</summary>
        public void ClearAnnotations(string viewerId) => _annotations.ClearOwner(ViewerWindow.AnnotationOwnerId(viewerId));

        private void Place(Cursor c)
        {
            Canvas.SetLeft(c.Root, c.X * Bounds.Width);
            Canvas.SetTop(c.Root, c.Y * Bounds.Height);
        }

        private static Cursor Create()
        {
            var arrow = new Path
            {
                Data = Geometry.Parse(ArrowGeometry),
                Stroke = Brushes.Black, StrokeThickness = 1,
            };
            var shape = new Image { IsVisible = false };
            var name = new TextBlock { Foreground = Brushes.Black, FontSize = 11, FontWeight = FontWeight.SemiBold };
            var label = new Border
            {
                CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1), Child = name,
            };
            Canvas.SetLeft(label, 14);
            Canvas.SetTop(label, 18);
            var root = new Canvas { IsHitTestVisible = false, Children = { arrow, shape, label } };
            return new Cursor { Root = root, Arrow = arrow, Shape = shape, Label = label, Name = name };
        }

        private static WriteableBitmap? ToBitmap(FlMultiCursorService.CursorShape s)
        {
            if (s.Width <= 0 || s.Height <= 0 || s.Bgra.Length < s.Width * s.Height * 4) return null;
            var bmp = new WriteableBitmap(new PixelSize(s.Width, s.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
            using var fb = bmp.Lock();
            for (int y = 0; y < s.Height; y++)
                Marshal.Copy(s.Bgra, y * s.Width * 4, fb.Address + y * fb.RowBytes, s.Width * 4);
            return bmp;
        }
    }
}
