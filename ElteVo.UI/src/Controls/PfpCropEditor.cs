/*
 * Shows a modal crop-and-adjust overlay for a chosen image inside the main window's root Grid,
 * then renders a 512×512 PNG and hands it to ProfilePicture.UploadBytesAsync. ShowAsync reads the
 * file, rejects files over 10 MB, and decodes the image off the UI thread into a working bitmap at
 * most 640 pixels wide. It then builds the overlay, whose local state (scale, tx, ty and the
 * colour values) is shared by closures for dragging, wheel zoom, sliders and saving. On save, the
 * crop is mapped back to original pixel coordinates and the original bytes are decoded again, so
 * the output uses full resolution rather than the preview copy.
 */
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using ElteVo.Utils;
using SkiaSharp;
using UiLog = ElteVo.UI.Diagnostics.UiLog;

namespace ElteVo.UI.Controls;

internal static class PfpCropEditor
{
    /// <summary>
    /// Set once the overlay is attached and cleared when closing starts, before the fade-out ends;
    /// Show ignores calls while it is set.
    /// </summary>
    private static bool _open;
    public static bool IsOpen => _open;

    private static readonly Color ShellBg = Color.FromRgb(20, 20, 20);
    private static readonly Color ShellEdge = Color.FromRgb(38, 38, 38);
    private static readonly Color Title = Color.FromRgb(228, 229, 231);
    private static readonly Color Muted = Color.FromRgb(154, 154, 160);
    private static readonly Color Accent = Color.FromRgb(255, 231, 101);
    private static readonly Color BtnDark = Color.FromRgb(31, 31, 34);

    /// <summary>
    /// Eases from 0 to 1 with an overshoot that decays. At progress 0, t is 1, the exponential
    /// factor is 1 and sin(7.853981633974483) is 1, so the output is 0. At progress 1, t is 0 and
    /// the wobble vanishes, so the output is 1.
    /// </summary>
    private sealed class WpfElasticEaseOut : Easing
    {
        public override double Ease(double progress)
        {
            var t = 1.0 - progress;
            var wobble = (Math.Exp(6.0 * t) - 1.0) / (Math.Exp(6.0) - 1.0) * Math.Sin(7.853981633974483 * t);
            return 1.0 - wobble;
        }
    }

    /// <summary>
    /// Side of the square crop viewport in DIPs; the visible circle is inscribed in it.
    /// </summary>
    private const double ViewportSize = 300.0;

    /// <summary>
    /// Maximum width of the working bitmap used for preview and interaction; saving does not use
    /// it.
    /// </summary>
    private const int WorkingWidth = 640;

    /// <summary>
    /// Side of the square PNG that is uploaded.
    /// </summary>
    private const int OutputSize = 512;

    /// <summary>
    /// Fire-and-forget: ShowAsync calls onDone on each early exit and again after the overlay has
    /// been removed.
    /// </summary>
    public static void Show(IStorageFile file, Action? onDone = null)
    {
        if (_open) return;
        _ = ShowAsync(file, onDone);
    }

    private static async Task ShowAsync(IStorageFile file, Action? onDone)
    {
        byte[]? original = null;
        try
        {
            // The whole file is kept in memory because its bytes are decoded twice: here for the
            // preview, and again on save for full-resolution output.
            await using var stream = await file.OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            original = ms.ToArray();
        }
        catch (Exception ex)
        {
            UiLog.Add($"Crop editor: couldn't read the file: {ex.Message}");
            onDone?.Invoke();
            return;
        }

        // The limit of 10 × 1024 × 1024 bytes applies to the encoded file, not the decoded pixel
        // size.
        if (original.Length > 10 * 1024 * 1024)
        {
            ElteVo.Utils.NotificationManager.Error("Picture too large", "Profile pictures can be at most 10 MB.");
            onDone?.Invoke();
            return;
        }

        SKBitmap? work = null;
        int origW = 0, origH = 0;
        // Decoding runs on the thread pool. origW and origH are kept so that save can scale
        // working coordinates back to the original.
        await Task.Run(() =>
        {
            try
            {
                using var decoded = SKBitmap.Decode(original!);
                if (decoded == null) return;
                origW = decoded.Width;
                origH = decoded.Height;

                if (decoded.Width > WorkingWidth)
                {
                    // Scales the height to match the 640 width; for example, 1920×1080 gives wh =
                    // round(1080 × 640/1920) = 360. Math.Max keeps very wide images from rounding
                    // to 0 rows.
                    var wh = Math.Max(1, (int)Math.Round(decoded.Height * (WorkingWidth / (double)decoded.Width)));
                    var info = new SKImageInfo(WorkingWidth, wh, SKColorType.Bgra8888, SKAlphaType.Premul);
                    work = decoded.Resize(info, SKFilterQuality.Medium);
                }
                else
                {
                    // Narrow images are copied as Bgra8888 so every working bitmap has the pixel
                    // layout that ToAvaloniaBitmap copies row by row.
                    work = decoded.Copy(SKColorType.Bgra8888);
                }
            }
            catch
            {
                work = null;
            }
        });

        if (work == null || origW <= 0 || origH <= 0)
        {
            ElteVo.Utils.NotificationManager.Error("Unsupported image", "That file couldn't be read as an image.");
            onDone?.Invoke();
            return;
        }

        // The overlay is added as children of the window's root Grid; if the content is not a
        // Grid, the editor quietly gives up after releasing the working bitmap.
        var main = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var root = main?.Content as Grid;
        if (root == null) { work.Dispose(); onDone?.Invoke(); return; }

        _open = true;
        // Per-editor flag shared by doClose and by preview renders that finish after closing.
        var closed = false;

        var backdrop = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)),
            Opacity = 0.0,
            ZIndex = 999
        };

        var shell = new Border
        {
            Background = new SolidColorBrush(ShellBg),
            BorderBrush = new SolidColorBrush(ShellEdge),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            Width = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.0,
            RenderTransform = Tx.Scale(0.85),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 6 22 0 #80000000"),
            ZIndex = 1000
        };

        // Safe to call repeatedly because of the closed check. It fades and shrinks both elements
        // over 140 ms, then removes them and calls onDone from a 150 ms timer, so removal comes
        // after the transitions end.
        Action doClose = () =>
        {
            if (closed) return;
            closed = true;
            _open = false;
            backdrop.Transitions = new Transitions
            {
                new DoubleTransition { Property = Border.OpacityProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseIn() }
            };
            shell.Transitions = new Transitions
            {
                new DoubleTransition { Property = Border.OpacityProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseIn() },
                new TransformOperationsTransition { Property = Border.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseIn() }
            };
            backdrop.Opacity = 0.0;
            shell.Opacity = 0.0;
            shell.RenderTransform = Tx.Scale(0.9);
            DispatcherTimer.RunOnce(() =>
            {
                root.Children.Remove(backdrop);
                root.Children.Remove(shell);
                onDone?.Invoke();
            }, TimeSpan.FromMilliseconds(150));
        };

        root.Children.Add(backdrop);
        root.Children.Add(shell);
        backdrop.PointerPressed += (_, _) => doClose();

        // Posted at Background priority so the elements are attached with their starting values
        // (opacity 0, scale 0.85) before the transitions are set; the new values then animate in
        // instead of jumping.
        Dispatcher.UIThread.Post(() =>
        {
            backdrop.Transitions = new Transitions
            {
                new DoubleTransition { Property = Border.OpacityProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseOut() }
            };
            shell.Transitions = new Transitions
            {
                new DoubleTransition { Property = Border.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() },
                new TransformOperationsTransition { Property = Border.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(420), Easing = new WpfElasticEaseOut() }
            };
            backdrop.Opacity = 1.0;
            shell.Opacity = 1.0;
            shell.RenderTransform = Tx.Scale(1.0);
        }, DispatcherPriority.Background);

        var col = new StackPanel();
        shell.Child = col;

        col.Children.Add(new TextBlock
        {
            Text = "Adjust your picture",
            Foreground = new SolidColorBrush(Title),
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 8)
        });
        col.Children.Add(new TextBlock
        {
            Text = "Drag to position, scroll to zoom. The circle is what everyone sees.",
            Foreground = new SolidColorBrush(Muted),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });

        // The image is sized to its working pixel dimensions, so all transform math below is in
        // working pixels scaled into viewport DIPs.
        double workW = work.Width, workH = work.Height;
        var img = new Image { Source = ToAvaloniaBitmap(work), Stretch = Stretch.Fill, Width = workW, Height = workH };
        RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);

        // Smallest scale at which the image fills the viewport. For 640×360: max(300/640, 300/360)
        // ≈ 0.833, giving a 533×300 image.
        double coverScale = Math.Max(ViewportSize / workW, ViewportSize / workH);
        double scale = coverScale;
        double tx = 0, ty = 0;

        // Keeps scale between coverScale and 8 × coverScale, and keeps tx/ty between (300 − scaled
        // size) and 0, so no image edge moves inside the viewport. In the 533-wide example, tx
        // stays within [−233, 0].
        void ClampT()
        {
            scale = Math.Clamp(scale, coverScale, coverScale * 8);
            tx = Math.Clamp(tx, ViewportSize - workW * scale, 0);
            ty = Math.Clamp(ty, ViewportSize - workH * scale, 0);
        }

        var imgMatrix = new MatrixTransform();
        img.RenderTransform = imgMatrix;
        // The origin is pinned to the top-left corner so that tx and ty are the image's top-left
        // position in viewport coordinates, which the zoom and crop formulas rely on.
        img.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);

        void ApplyT()
        {
            ClampT();
            imgMatrix.Matrix = new Matrix(scale, 0, 0, scale, tx, ty);
        }

        // Starts centred: in the 640×360 example, tx = (300 − 533)/2 ≈ −117 and ty = 0.
        tx = (ViewportSize - workW * scale) / 2;
        ty = (ViewportSize - workH * scale) / 2;
        ApplyT();

        var viewport = new Border
        {
            Width = ViewportSize,
            Height = ViewportSize,
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(14, 14, 16)),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.SizeAll)
        };

        // Layers the image canvas, the darkening mask and the circle outline in one 300×300 cell.
        var frame = new Grid { Width = ViewportSize, Height = ViewportSize };
        var imgCanvas = new Canvas { Width = ViewportSize, Height = ViewportSize };
        Canvas.SetLeft(img, 0);
        Canvas.SetTop(img, 0);
        imgCanvas.Children.Add(img);
        frame.Children.Add(imgCanvas);

        // With EvenOdd, the square minus its inscribed ellipse fills only the corners outside the
        // circle. The mask and ring ignore hit tests so presses reach the viewport.
        var mask = new GeometryGroup { FillRule = FillRule.EvenOdd };
        mask.Children.Add(new RectangleGeometry(new Rect(0, 0, ViewportSize, ViewportSize)));
        mask.Children.Add(new EllipseGeometry(new Rect(0, 0, ViewportSize, ViewportSize)));
        frame.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = mask,
            Fill = new SolidColorBrush(Color.FromArgb(168, 10, 10, 12)),
            IsHitTestVisible = false
        });
        frame.Children.Add(new Ellipse
        {
            Width = ViewportSize,
            Height = ViewportSize,
            Stroke = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
            StrokeThickness = 1,
            IsHitTestVisible = false
        });

        viewport.Child = frame;
        col.Children.Add(viewport);

        bool dragging = false;
        Point dragStart = default;
        double dragTx = 0, dragTy = 0;

        // Records where the drag started and the offsets at that moment. Capture keeps move and
        // release events coming when the pointer leaves the viewport.
        viewport.PointerPressed += (_, e) =>
        {
            dragging = true;
            dragStart = e.GetPosition(viewport);
            dragTx = tx; dragTy = ty;
            e.Pointer.Capture(viewport);
            e.Handled = true;
        };
        viewport.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            var p = e.GetPosition(viewport);
            // Each move sets the offset from the drag start rather than adding to it, so clamping
            // at an edge leaves no leftover drift when the pointer moves back.
            tx = dragTx + (p.X - dragStart.X);
            ty = dragTy + (p.Y - dragStart.Y);
            ApplyT();
        };
        viewport.PointerReleased += (_, e) =>
        {
            dragging = false;
            e.Pointer.Capture(null);
        };

        Slider? zoomSlider = null;
        bool syncingZoom = false;

        // Zooms while keeping the image point under the pivot still. With scale 1, tx −100, pivot
        // 150 and factor 1.1: tx = 150 − 250 × 1.1 = −125, and the pivot still maps to image x
        // (150 + 125)/1.1 = 250. The factor is recomputed after clamping, and an effective factor
        // near 1 returns early.
        void ZoomAt(Point pivot, double factor)
        {
            var target = Math.Clamp(scale * factor, coverScale, coverScale * 8);
            factor = target / scale;
            if (Math.Abs(factor - 1.0) < 0.0001) return;
            tx = pivot.X - (pivot.X - tx) * factor;
            ty = pivot.Y - (pivot.Y - ty) * factor;
            scale = target;
            ApplyT();
            // Maps the scale to the slider as log base 8 of scale/coverScale times 100, so 1×–8×
            // becomes 0–100. syncingZoom stops the slider's change callback from zooming a second
            // time.
            if (zoomSlider != null)
            {
                syncingZoom = true;
                zoomSlider.Value = (Math.Log(scale / coverScale) / Math.Log(8.0)) * 100.0;
                syncingZoom = false;
            }
        }

        viewport.PointerWheelChanged += (_, e) =>
        {
            // Only the sign of the wheel delta is used: each event zooms 10% in or out around the
            // pointer.
            ZoomAt(e.GetPosition(viewport), e.Delta.Y > 0 ? 1.1 : 1.0 / 1.1);
            e.Handled = true;
        };

        // Slider units: brightness and contrast range from −100 to 100 with 0 neutral; saturation
        // ranges from 0 to 200 with 100 neutral.
        double brightness = 0, contrast = 0, saturation = 100;
        bool renderQueued = false, renderRunning = false;

        // Runs at most one preview render at a time. A request made during a render only sets
        // renderQueued, and the follow-up render reads the latest values, so rapid slider moves
        // collapse into few renders. The flags are only touched on the UI thread.
        void RequestRender()
        {
            if (renderRunning) { renderQueued = true; return; }
            renderRunning = true;
            var b = brightness; var c = contrast; var s2 = saturation;
            _ = Task.Run(() =>
            {
                Avalonia.Media.Imaging.Bitmap? outBmp = null;
                try
                {
                    // The colour filter is applied to the working bitmap at its own size. Any
                    // failure is swallowed and the previous preview stays.
                    using var outBf = new SKBitmap(work.Info);
                    using (var cvs = new SKCanvas(outBf))
                    using (var paint = new SKPaint { FilterQuality = SKFilterQuality.None })
                    {
                        paint.ColorFilter = BuildColorFilter(b, c, s2);
                        cvs.DrawBitmap(work, 0, 0, paint);
                    }
                    outBmp = ToAvaloniaBitmap(outBf);
                }
                catch { }
                Dispatcher.UIThread.Post(() =>
                {
                    renderRunning = false;
                    // A render that finishes after closing is dropped; renderRunning is still
                    // cleared first.
                    if (closed) return;
                    if (outBmp != null) img.Source = outBmp;
                    if (renderQueued) { renderQueued = false; RequestRender(); }
                });
            });
        }

        // Inverts the slider mapping and zooms around the viewport centre; for example, 50 gives
        // coverScale × 8^0.5 ≈ 2.83 × coverScale.
        void SetZoomValue(double v)
        {
            if (syncingZoom) return;
            double target = coverScale * Math.Pow(8.0, v / 100.0);
            ZoomAt(new Point(ViewportSize / 2, ViewportSize / 2), target / scale);
        }
        void SetBrightness(double v) { brightness = v; RequestRender(); }
        void SetContrast(double v) { contrast = v; RequestRender(); }
        void SetSaturation(double v) { saturation = v; RequestRender(); }

        var sliders = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // zoomSlider is assigned here, after the slider exists, so earlier ZoomAt calls skip the
        // sync.
        sliders.Children.Add(BuildSliderRow("Zoom", 0, 100, 0, SetZoomValue, out zoomSlider));
        sliders.Children.Add(BuildSliderRow("Brightness", -100, 100, 0, SetBrightness, out _));
        sliders.Children.Add(BuildSliderRow("Contrast", -100, 100, 0, SetContrast, out _));
        sliders.Children.Add(BuildSliderRow("Saturation", 0, 200, 100, SetSaturation, out _));
        col.Children.Add(sliders);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var save = new Border
        {
            Background = new SolidColorBrush(Accent),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand)
        };
        var saveLabel = new TextBlock
        {
            Text = "Save",
            Foreground = new SolidColorBrush(Color.FromRgb(18, 18, 18)),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        };
        save.Child = saveLabel;

        var cancel = new Border
        {
            Background = new SolidColorBrush(BtnDark),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 7),
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand)
        };
        cancel.Child = new TextBlock
        {
            Text = "Cancel",
            Foreground = new SolidColorBrush(Muted),
            FontSize = 12
        };

        // Prevents overlapping saves while one is being processed or uploaded.
        bool saving = false;
        save.PointerPressed += async (_, e) =>
        {
            e.Handled = true;
            if (saving) return;
            saving = true;
            save.Opacity = 0.6;
            saveLabel.Text = "Saving…";

            // k converts working pixels to original pixels. For 1920×1080 shown at 640×360, k = 3.
            // With tx ≈ −116.7, ty = 0 and scale 0.833, the crop is x 420–1500 and y 0–1080, a
            // full-height square.
            double k = origW / workW;
            var srcRect = new SKRect(
                (float)((0 - tx) / scale * k),
                (float)((0 - ty) / scale * k),
                (float)((ViewportSize - tx) / scale * k),
                (float)((ViewportSize - ty) / scale * k));

            // The values are captured on the UI thread before the background work starts.
            double b = brightness, c = contrast, s2 = saturation;

            byte[]? bytes = await Task.Run(() =>
            {
                try
                {
                    // Cropping from a fresh decode of the original keeps full detail. The output
                    // is the whole square; the circle is drawn only in the editor.
                    using var decoded = SKBitmap.Decode(original!);
                    if (decoded == null) return null;
                    using var outBmp = new SKBitmap(new SKImageInfo(OutputSize, OutputSize, SKColorType.Bgra8888, SKAlphaType.Premul));
                    using (var cvs = new SKCanvas(outBmp))
                    using (var paint = new SKPaint
                    {
                        FilterQuality = SKFilterQuality.High,
                        IsAntialias = true
                    })
                    {
                        paint.ColorFilter = BuildColorFilter(b, c, s2);
                        cvs.DrawBitmap(decoded, srcRect, new SKRect(0, 0, OutputSize, OutputSize), paint);
                    }

                    using var image = SKImage.FromBitmap(outBmp);
                    using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                    return data.ToArray();
                }
                catch { return null; }
            });

            // Restores the button so the user can try again.
            if (bytes == null)
            {
                saving = false;
                save.Opacity = 1.0;
                saveLabel.Text = "Save";
                ElteVo.Utils.NotificationManager.Error("Couldn’t process", "The picture couldn't be processed. Please try another file.");
                return;
            }

            // The button is reset whatever the result; the editor closes only after a successful
            // upload.
            var ok = await ProfilePicture.UploadBytesAsync(bytes);
            saving = false;
            save.Opacity = 1.0;
            saveLabel.Text = "Save";

            if (ok) doClose();
            else ElteVo.Utils.NotificationManager.Error("Upload failed", "The picture couldn't be uploaded. Please try again.");
        };

        buttons.Children.Add(save);
        cancel.PointerPressed += (_, e) => { e.Handled = true; doClose(); };
        buttons.Children.Add(cancel);
        col.Children.Add(buttons);
    }

    /// <summary>
    /// Builds a 4×5 colour matrix with rows R, G, B, A. Saturation blends each channel toward Rec.
    /// 709 luminance (0.2126, 0.7152, 0.0722): sm 1 leaves colours alone and sm 0 sets every
    /// channel to the luminance. Contrast k runs from 0.2 to 1.8, and o = 0.5(1 − k) keeps mid-grey
    /// fixed: with contrast 100, 0.5 × 1.8 − 0.4 = 0.5. Brightness adds an offset of up to
    /// ±0.39215687.
    /// </summary>
    private static SKColorFilter BuildColorFilter(double brightness, double contrast, double saturation)
    {
        float sm = (float)(saturation / 100.0);
        float il = (1f - sm) * 0.2126f;
        float ig = (1f - sm) * 0.7152f;
        float ib = (1f - sm) * 0.0722f;
        float k = 1f + (float)(contrast / 100.0) * 0.8f;
        float o = 0.5f * (1f - k);
        float offset = (float)(brightness / 100.0) * 0.39215687f;

        var matrix = new float[]
        {
            k * (il + sm), k * ig,       k * ib,       0, o + offset,
            k * il,        k * (ig + sm), k * ib,       0, o + offset,
            k * il,        k * ig,       k * (ib + sm), 0, o + offset,
            0,             0,           0,             1, 0
        };
        return SKColorFilter.CreateColorMatrix(matrix);
    }

    /// <summary>
    /// Copies each row separately because the Skia and Avalonia strides can differ, writing the
    /// smaller of the two row lengths. 96 DPI makes one pixel equal one DIP, which matches the
    /// Image sizing. The source is expected to be Bgra8888 premultiplied, as both callers' bitmaps
    /// are.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap ToAvaloniaBitmap(SKBitmap sk)
    {
        var wb = new Avalonia.Media.Imaging.WriteableBitmap(
            new PixelSize(sk.Width, sk.Height),
            new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888,
            Avalonia.Platform.AlphaFormat.Premul);

        using var lockedFramebuffer = wb.Lock();
        int rowBytes = sk.RowBytes;
        var pixels = new byte[rowBytes];
        var src = sk.GetPixels();
        for (int y = 0; y < sk.Height; y++)
        {
            System.Runtime.InteropServices.Marshal.Copy(src + y * rowBytes, pixels, 0, rowBytes);
            var lockedRow = lockedFramebuffer.Address + (y * lockedFramebuffer.RowBytes);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, lockedRow, Math.Min(rowBytes, lockedFramebuffer.RowBytes));
        }
        return wb;
    }

    /// <summary>
    /// Builds a grid with the label, the slider and a value readout. The change handler is attached
    /// after the initial Value is set, so building the row does not call onChange; programmatic
    /// changes, such as the zoom sync, do call it.
    /// </summary>
    internal static Avalonia.Controls.Control BuildSliderRow(string label, double min, double max, double val, Action<double> onChange, out Slider slider)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("86,*,38"), Margin = new Thickness(0, 6, 0, 0) };

        var labelBlock = new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(Muted),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(labelBlock);

        var s = new Slider { Minimum = min, Maximum = max, Value = val, Margin = new Thickness(0, -6, 8, -6) };
        Grid.SetColumn(s, 1);

        var valueBlock = new TextBlock
        {
            Text = FormatValue(label, val),
            Foreground = new SolidColorBrush(Muted),
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(valueBlock, 2);

        s.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            valueBlock.Text = FormatValue(label, s.Value);
            onChange(s.Value);
        };

        grid.Children.Add(s);
        grid.Children.Add(valueBlock);

        slider = s;
        return grid;
    }

    /// <summary>
    /// Saturation is shown as a percentage, such as 100%. Other values get an explicit sign for
    /// zero and above, such as +25, +0 or −3.
    /// </summary>
    internal static string FormatValue(string label, double v)
    {
        if (label == "Saturation") return $"{v:0}%";
        return $"{(v >= 0 ? "+" : "")}{v:0}";
    }
}
