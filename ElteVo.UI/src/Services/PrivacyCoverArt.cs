using System;
using System.Collections.Generic;
using FendeNor.Engine.Diagnostics;
using FendeNor.Engine.Services;
using SkiaSharp;

using ArmDot.Client;
namespace ElteVo.UI.Services;

/// <summary>
/// Rasterizes the privacy mask's "Hold on!" cover art (3 sizes) with
/// SkiaSharp, so the engine only consumes (coverage, width, height) bytes
/// through its registration hook. Rendered once at first use and kept in
/// memory only.
/// </summary>
[HideStrings, ObfuscateControlFlow]
internal static class PrivacyCoverArt
{
    /// <summary>
    /// Set before rendering, so a failed render is not retried. Masked regions stay grey for the
    /// rest of the process.
    /// </summary>
    private static bool _registered;

    private const string TitleText = "Hold on!";
    private const string SubtitleText = "To protect the host's privacy, this window is being guarded.";
    private static readonly SKColor CoverBg = new(0x0D, 0x0D, 0x0D);   // rgb(13,13,13) cover background
    private static readonly SKColor SubtextFg = new(0xB0, 0xB0, 0xB4); // #B0B0B4 subtext

    /// <summary>
    /// Registers the three "Hold on!" cover-art sizes with the capture
    /// engine exactly once. Fail-soft: a rasterization failure leaves the
    /// masked regions plain grey.
    /// </summary>
    public static void EnsureRegistered()
    {
        if (_registered) return;
        _registered = true;
        try
        {
            ScreenCaptureService.SetPrivacyCoverArt(new List<(byte[] Coverage, int Width, int Height)>
            {
                // Arguments are width and height in pixels, then title size and subtitle size. A
                // subtitle size of 0 gives the compact banner a title only.
                Render(760, 176, 34f, 22f),  // wide
                Render(420, 96, 17f, 11f),  // medium
                Render(200, 48, 15f, 0f),   // compact
            });
            AppLogger.Info("PrivacyCoverArt", "Registered 3 'Hold on!' cover banners with the capture engine.");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("PrivacyCoverArt", $"Cover-art rasterization failed: {ex.GetType().Name}: {ex.Message} — masked regions stay plain grey.");
        }
    }

    /// <summary>
    /// Renders one opaque cover banner bitmap and converts it to one byte
    /// per pixel taken from the green channel. Centered "Hold on!" title,
    /// optional centered subtext under it.
    /// </summary>
    private static (byte[] Coverage, int Width, int Height) Render(
        int width, int height, float titleSize, float subtitleSize)
    {
        // Opaque throughout, because the canvas is cleared with an opaque colour before any
        // drawing.
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(CoverBg);

        using var titleFont = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                                         ?? SKTypeface.Default, titleSize);
        using var titlePaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        var titleMetrics = titleFont.Metrics;
        // Skia's ascent is negative and its descent positive, so the difference is the full line
        // height.
        var titleHeight = titleMetrics.Descent - titleMetrics.Ascent;

        var subHeight = 0f;
        SKFont? subFont = null;
        SKPaint? subPaint = null;
        if (subtitleSize > 0f)
        {
            subFont = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                                 ?? SKTypeface.Default, subtitleSize);
            subPaint = new SKPaint { Color = SubtextFg, IsAntialias = true };
            var subMetrics = subFont.Metrics;
            subHeight = subMetrics.Descent - subMetrics.Ascent;
        }

        try
        {
            // The 4 px gap between the lines exists only when a subtitle is drawn.
            var gap = subFont != null ? subHeight + 4f : 0f;
            var totalHeight = titleHeight + gap;
            // Clamped so a text block taller than the banner starts at the top edge instead of
            // above it.
            var top = Math.Max(0f, (height - totalHeight) / 2f);

            // Title — centered on the horizontal midline, baseline so the
            // glyph box sits flush to `top` after accounting for ascent.
            canvas.DrawText(TitleText, width / 2f, top - titleMetrics.Ascent, SKTextAlign.Center, titleFont, titlePaint);

            if (subFont != null && subPaint != null)
            {
                var subTop = top + titleHeight + 4f;
                canvas.DrawText(SubtitleText, width / 2f, subTop - subFont.Metrics.Ascent, SKTextAlign.Center, subFont, subPaint);
            }

            canvas.Flush();
            using var image = surface.Snapshot();
            using var snap = SKBitmap.FromImage(image);
            // One byte per pixel in row-major order, at index y * width + x. For example, 760×176
            // gives 133,760 bytes.
            var coverage = new byte[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    coverage[y * width + x] = snap.GetPixel(x, y).Green;
            return (coverage, width, height);
        }
        finally
        {
            // Disposed here because these optional objects are created conditionally and cannot
            // use using declarations.
            subPaint?.Dispose();
            subFont?.Dispose();
        }
    }
}
