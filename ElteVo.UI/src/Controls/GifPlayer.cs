using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ElteVo.UI.Diagnostics;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ElteVo.UI.Controls
{
    // Animated GIF playback: frames are decoded once with SkiaSharp into bitmaps and replayed on a
    // DispatcherTimer per image.
    [global::ArmDot.Client.HideStrings, global::ArmDot.Client.ObfuscateControlFlow]
    internal static class GifPlayer
    {
        // Decoded clips are cached per key and shared by every image that plays them.
        private static readonly Lazy<HttpClient> _http = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        /// <summary>
        /// The key carries a "#w{maxWidth}" suffix when a width cap is asked, so the same file
        /// capped at two widths holds two separate decoded clips. A failed load stays cached as a
        /// completed task with a null result, so that key is never retried.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<GifClip>> _clips =
            new(StringComparer.OrdinalIgnoreCase);

        private sealed class GifClip
        {
            public WriteableBitmap[] Frames = Array.Empty<WriteableBitmap>();
            public int[] DurationsMs = Array.Empty<int>();
        }

        // Every animated image this player owns, keyed by image — so a gesture in the chat view can ask
        // whether what is under the cursor is already animating rather than hit-testing visuals itself.
        private static readonly ConditionalWeakTable<Image, string> _playing = new();

        // The ref an animated image is playing — null when this image is not one of ours. The chat view
        // uses it to resolve the image to its attachment when a gesture lands on it, so a click can open
        // the lightbox instead of pausing; ConditionalWeakTable reads are safe off the UI thread.
        public static string? RefOf(Image? img) => img != null && _playing.TryGetValue(img, out var r) ? r : null;

        // A circular portrait: the image clipped to an ellipse of the given size.
        public static Control BuildCircular(string? urlOrRef, double size)
        {
            var img = new Image { Width = size, Height = size, Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);
            var ring = new Border
            {
                Width = size, Height = size, Background = Brushes.Transparent, IsHitTestVisible = false,
                Clip = new EllipseGeometry(new Rect(0, 0, size, size)),
                Child = img,
            };
            Attach(img, urlOrRef);
            return ring;
        }

        // True once this ref has finished decoding SUCCESSFULLY with at least one frame. A ref with no
        // clip, or one whose load failed, reports false.
        public static bool IsDecoded(string? urlOrRef)
            => !string.IsNullOrEmpty(urlOrRef) && _clips.TryGetValue(NormalizeRef(urlOrRef), out var t)
               && t.IsCompletedSuccessfully && t.Result is { Frames.Length: > 0 };

        // Per-image clip key. A chat attachment is addressed by its file, not its URL, so the same file
        // reached through different signed URLs shares one decoded clip. Attach, AttachAsync and
        // GetClipAsync must all key identically or one image decodes twice.
        private static string NormalizeRef(string url)
            => TryParseChatFileRef(url, out var owner, out var file)
                ? "flc-chatfile://" + owner + "/" + file
                : url;

        private static bool TryParseChatFileRef(string? url, out string owner, out string file)
        {
            owner = file = "";
            if (string.IsNullOrEmpty(url)) return false;
            if (url.StartsWith("flc-chatfile://", StringComparison.OrdinalIgnoreCase))
            {
                var rest = url.Substring("flc-chatfile://".Length);
                var sep = rest.IndexOf('/');
                if (sep <= 0) return false;
                owner = Uri.UnescapeDataString(rest.Substring(0, sep));
                file = Uri.UnescapeDataString(rest.Substring(sep + 1));
                return owner.Length > 0 && file.Length > 0;
            }
            // An /api/chatfiles/{owner}/{file} stream URL (query string, if any, is ignored).
            var at = url.IndexOf("/api/chatfiles/", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return false;
            var tail = url.Substring(at + "/api/chatfiles/".Length);
            var q = tail.IndexOf('?');
            if (q >= 0) tail = tail.Substring(0, q);
            var parts = tail.Split('/');
            if (parts.Length < 2) return false;
            owner = Uri.UnescapeDataString(parts[0]);
            file = Uri.UnescapeDataString(parts[1]);
            return owner.Length > 0 && file.Length > 0;
        }

        // onSettled(true) fires once frame 1 is on screen, (false) once that is known to never
        // happen, so a caller can release a shared slot the moment this image can reuse it.
        public static void Attach(Image img, string urlOrRef, Action<bool>? onSettled = null, int maxWidth = 0)
            => _ = AttachAsync(img, urlOrRef, onSettled, maxWidth);

        /// <summary>
        /// Every await before the dispatcher hop uses ConfigureAwait(false), so the fetch and
        /// decode run off the UI thread. Only the Source, timer and callback work is marshalled
        /// back.
        /// </summary>
        private static async Task AttachAsync(Image img, string urlOrRef, Action<bool>? onSettled, int maxWidth)
        {
            GifClip? clip = null;
            // A throw from the clip task is swallowed here and treated the same as a null clip, so
            // onSettled(false) still fires.
            try { clip = await GetClipAsync(urlOrRef, maxWidth).ConfigureAwait(false); } catch { }
            if (clip == null || clip.Frames.Length == 0)
            {
                if (onSettled != null) await Dispatcher.UIThread.InvokeAsync(() => onSettled(false));
                return;
            }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                img.Source = clip.Frames[0];
                // Only multi-frame clips are registered, so RefOf returns null for a still image
                // and a gesture on it is not treated as an animation.
                if (clip.Frames.Length > 1) _playing.AddOrUpdate(img, urlOrRef);
                // onSettled runs OUTSIDE the single-frame early-out below: a still GIF counts as
                // settled too.
                try { onSettled?.Invoke(true); } catch { }
                if (clip.Frames.Length == 1) return;
                // idx and timer are captured per image, so two images sharing one clip advance
                // independently.
                int idx = 0;
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(clip.DurationsMs[0]),
                };
                timer.Tick += (_, _) =>
                {
                    var p0 = TickProfiler.Begin();
                    idx = (idx + 1) % clip.Frames.Length;
                    img.Source = clip.Frames[idx];
                    var d = TimeSpan.FromMilliseconds(clip.DurationsMs[idx]);
                    // Re-arm only when the interval actually changes: most frames share one delay,
                    // and a DispatcherTimer re-arm is work even when that value is identical.
                    if (timer.Interval != d) timer.Interval = d;
                    TickProfiler.End("GifPlayer", p0);
                };
                img.AttachedToVisualTree += (_, _) => timer.Start();
                // Stopping on detach keeps an image that has scrolled out of the tree from
                // ticking. The handlers hold the timer, so a re-attached image resumes from its
                // current frame.
                img.DetachedFromVisualTree += (_, _) => timer.Stop();
                // If the image is already in a live visual tree right now, the attach event is not
                // going to come; start the timer ourselves.
                if (img.IsLoaded || TopLevel.GetTopLevel(img) != null) timer.Start();
            });
        }

        /// <summary>
        /// NormalizeRef runs only for the key. LoadClipAsync still gets the raw ref, which it
        /// parses itself to obtain a fresh signed URL.
        /// </summary>
        private static Task<GifClip> GetClipAsync(string urlOrRef, int maxWidth = 0)
            => _clips.GetOrAdd(maxWidth > 0 ? $"{NormalizeRef(urlOrRef)}#w{maxWidth}" : NormalizeRef(urlOrRef),
                _ => LoadClipAsync(urlOrRef, maxWidth)!);

        /// <summary>
        /// Any failure in resolving, downloading or decoding becomes null rather than an exception.
        /// </summary>
        private static async Task<GifClip?> LoadClipAsync(string urlOrRef, int maxWidth = 0)
        {
            try
            {
                var url = urlOrRef;
                if (TryParseChatFileRef(urlOrRef, out var owner, out var file))
                    url = await ElteVo.Program.ChatFiles.GetSignedStreamUrlAsync(owner, file).ConfigureAwait(false);
                if (string.IsNullOrEmpty(url)) return null;
                var bytes = await _http.Value.GetByteArrayAsync(url).ConfigureAwait(false);
                return Decode(bytes, maxWidth);
            }
            catch { return null; }
        }

        private static GifClip? Decode(byte[] bytes, int maxWidth = 0)
        {
            using var codec = SKCodec.Create(new SKMemoryStream(bytes));
            if (codec == null) return null;
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            if (info.Width <= 0 || info.Height <= 0) return null;
            // A codec that reports zero frames is still read once as a single still image.
            int n = Math.Max(1, codec.FrameCount);
            // Cap the drawn size when asked; frames are still decoded at full size so delta frames
            // compose correctly before scaling.
            SKBitmap? scaled = null;
            var outInfo = info;
            if (maxWidth > 0 && info.Width > maxWidth)
            {
                int sw = maxWidth;
                // The height keeps the aspect ratio and never drops below 1. For example, 400x300
                // capped at 200 gives 200x150.
                int sh = Math.Max(1, (int)Math.Round(info.Height * (maxWidth / (double)info.Width)));
                outInfo = new SKImageInfo(sw, sh, SKColorType.Bgra8888, SKAlphaType.Premul);
                scaled = new SKBitmap(outInfo);
            }
            var frames = new WriteableBitmap[n];
            var durations = new int[n];
            using var bitmap = new SKBitmap(info);
            var decoded = new System.Collections.Generic.List<byte[]>(n); // full frames; delta frames compose
            // Finish is used when decoding stops early. It keeps only the frames already produced
            // and trims the delays to match, so both arrays stay the same length.
            GifClip Finish() { scaled?.Dispose(); return new GifClip { Frames = frames.Where(f => f != null).ToArray(), DurationsMs = durations.Take(decoded.Count).ToArray() }; }
            var rowBytes = info.RowBytes * info.Height;
            var frameInfos = codec.FrameInfo;
            for (var i = 0; i < n; i++)
            {
                var options = new SKCodecOptions(i);
                // A delta frame must start from the pixels of the frame it depends on, so that
                // frame's stored full-size copy is restored into the work bitmap first. A
                // dependency that has not been decoded yet is skipped, and the frame then decodes
                // onto whatever the bitmap holds.
                if (frameInfos.Length > i && frameInfos[i].RequiredFrame >= 0
                    && frameInfos[i].RequiredFrame < decoded.Count)
                {
                    var req = frameInfos[i].RequiredFrame;
                    Marshal.Copy(decoded[req], 0, bitmap.GetPixels(), rowBytes);
                    options = new SKCodecOptions(i, req);
                }
                var result = codec.GetPixels(info, bitmap.GetPixels(), options);
                // IncompleteInput still yields a usable, partly drawn frame. Any other error ends
                // decoding, keeping earlier frames when there are any.
                if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                    return decoded.Count > 0 ? Finish() : null;
                // Each full-size frame is copied out because later frames may name it as their
                // RequiredFrame.
                var raw = new byte[rowBytes];
                Marshal.Copy(bitmap.GetPixels(), raw, 0, rowBytes);
                decoded.Add(raw);
                // Frame delays are floored at 20 ms; a frame without timing info shows for 100 ms.
                durations[i] = frameInfos.Length > i ? Math.Max(20, frameInfos[i].Duration) : 100;
                if (scaled != null)
                {
                    bitmap.ScalePixels(scaled, SKFilterQuality.Medium);
                    var small = new byte[outInfo.RowBytes * outInfo.Height];
                    Marshal.Copy(scaled.GetPixels(), small, 0, small.Length);
                    frames[i] = ToWriteableBitmap(small, outInfo);
                }
                else frames[i] = ToWriteableBitmap(raw, info);
            }
            scaled?.Dispose();
            return new GifClip { Frames = frames, DurationsMs = durations };
        }

        private static WriteableBitmap ToWriteableBitmap(byte[] bgra, SKImageInfo info)
        {
            var wb = new WriteableBitmap(new PixelSize(info.Width, info.Height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);
            using var fb = wb.Lock();
            // This copies SkiaSharp's row width into the locked buffer one row at a time, because
            // the framebuffer stride can differ from it.
            int rowBytes = info.RowBytes;
            for (int y = 0; y < info.Height; y++)
                Marshal.Copy(bgra, y * rowBytes, fb.Address + y * fb.RowBytes, rowBytes);
            return wb;
        }
    }
}
