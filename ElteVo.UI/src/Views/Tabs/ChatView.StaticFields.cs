/*
 * Holds the static state that every ChatView instance shares, plus a few small instance handlers.
 * The shared state includes per-peer appearance overrides, background and image caches, fixed
 * brushes and palettes, attachment extension sets, a URL regex and one shared HttpClient. Because
 * these fields are static, a change to any cache or brush is seen by every open chat view at once.
 * The handlers open the appearance menu on a right-click of the partner header and subscribe to
 * file-drop and drag-hover events only while the view is in the visual tree. They also queue
 * message rebuilds onto the UI thread and format durations.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElteVo.UI.Services;

namespace ElteVo.UI.Views.Tabs;

public partial class ChatView : UserControl
{
    // Per-peer chat appearance overrides.
    private static readonly Dictionary<string, ChatAppearanceOverride> _chatAppearanceByPeer =
        new Dictionary<string, ChatAppearanceOverride>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Monitor object for the appearance map above; that map is a plain Dictionary, which gives no
    /// protection against concurrent writes, so threads touching it are expected to lock on this
    /// object.
    /// </summary>
    private static readonly object _chatAppearanceLock = new object();

    // Catalog of built-in backgrounds.
    private static readonly Dictionary<string, string> BuiltInPatternUrls =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["liquid"]   = "https://us.v-cdn.net/5021068/uploads/editor/6r/pgqrsde7nwu5.jpg",
            ["fractal"]  = "https://img1.wallspic.com/crops/7/3/0/6/7/176037/176037-pattern-fractal_art-design-brown-grey-2250x4872.png",
            ["geo"]      = "https://pbs.twimg.com/media/DsGKYqUWkAEr8ON.jpg",
            ["weave"]    = "https://i.pinimg.com/236x/92/f0/cd/92f0cda4afa603e16247ab6397023b20.jpg",
            ["mosaic"]   = "https://i.pinimg.com/236x/50/17/1d/50171dbb5eb3a6496658c265e615d8c6.jpg",
            ["lattice"]  = "https://i.pinimg.com/236x/63/58/f6/6358f6406483b6cbf24f25fa600ebb10.jpg",
        };

    // Stable display order of the built-in backgrounds.
    private static readonly string[] BuiltInPatternKeys = new[]
    {
        "liquid", "fractal", "geo", "weave", "mosaic", "lattice",
    };

    // Per-pattern background download, shared so each pattern is fetched once.
    private static readonly Dictionary<string, Task<string>> _patternDownloadTasks =
        new Dictionary<string, Task<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lock object for the download-task map; storing the Task itself rather than its result lets
    /// callers that ask while a download is still running await the same task.
    /// </summary>
    private static readonly object _patternDownloadLock = new object();

    // Decoded-bitmap cache for the pattern backgrounds.
    private static readonly ConcurrentDictionary<string, Bitmap> _patternBitmapCache =
        new ConcurrentDictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive set of pattern keys; unlike the ConcurrentDictionary above, a HashSet has
    /// no thread safety of its own.
    /// </summary>
    private static readonly HashSet<string> _patternDecodeInFlight =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Brushes are keyed case-insensitively, like the other pattern maps, so a key differing only
    /// in case reuses the same ImageBrush.
    /// </summary>
    private static readonly Dictionary<string, ImageBrush> _chatBgBrushCache =
        new Dictionary<string, ImageBrush>(StringComparer.OrdinalIgnoreCase);

    // Default chat background brush.
    private static readonly SolidColorBrush DefaultChatBg = new SolidColorBrush(Color.Parse("#141414"));

    // 35 solid colors in a 7-wide palette.
    private static readonly string[] ChatPalette = new[]
    {
        "#0E0E10","#1A1A1C","#2D2D30","#3A3A3D","#5A5A5F","#888892","#C4C4C8",
        "#FFE765","#F5C842","#E89A2A","#D96B2A","#C0392B","#9B2233","#6E1421",
        "#2C5BC4","#3B82F6","#60A5FA","#22D3EE","#0EA5E9","#1E3A8A","#0F172A",
        "#16A34A","#22C55E","#10B981","#7C3AED","#A855F7","#EC4899","#F472B6",
        "#92400E","#A78BFA","#06B6D4","#14B8A6","#84CC16","#FACC15","#FB923C"
    };

    /// <summary>
    /// Static brushes are created once and shared by every ChatView instance, so changing one's
    /// Color would recolor all chat views at once.
    /// </summary>
    private static readonly SolidColorBrush BubbleBrush       = new SolidColorBrush(Color.Parse("#1A1A1C"));
    private static readonly SolidColorBrush BubbleTextBrush   = new SolidColorBrush(Color.Parse("#E6E6E6"));
    private static readonly SolidColorBrush TimestampBrush    = new SolidColorBrush(Color.Parse("#5A5A60"));
    private static readonly SolidColorBrush MenuLabelBrush    = new SolidColorBrush(Color.Parse("#E4E5E7"));
    private static readonly SolidColorBrush MenuHoverBrush    = new SolidColorBrush(Color.Parse("#26262A"));
    private static readonly SolidColorBrush HeartBrush        = new SolidColorBrush(Color.Parse("#FF4A6E"));
    private static readonly SolidColorBrush HeartPillBrush    = new SolidColorBrush(Color.Parse("#2A2A2D"));
    private static readonly SolidColorBrush DividerBrush      = new SolidColorBrush(Color.Parse("#6E6E76"));
    private static readonly SolidColorBrush BannerBrush       = new SolidColorBrush(Color.Parse("#C0C4C9"));
    /// <summary>
    /// Five-minute span held as a TimeSpan so it can be compared directly with differences between
    /// message times.
    /// </summary>
    private static readonly TimeSpan        TimestampGapThreshold = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Matching ignores case, so ".EXE" is caught as well as ".exe"; entries carry the leading dot,
    /// the form Path.GetExtension returns.
    /// </summary>
    private static readonly HashSet<string> BlockedAttachmentExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".msi", ".msix", ".appx", ".bat", ".cmd", ".com", ".scr",
            ".pif", ".cpl", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse",
            ".wsf", ".wsh", ".hta", ".jar", ".reg", ".dll", ".sys", ".gadget",
            ".lnk", ".inf", ".msc", ".sh", ".app", ".command", ".apk", ".deb",
        };
    /// <summary>
    /// Six image extensions in a case-insensitive set, so lookups are constant-time, unlike the
    /// plain arrays further down.
    /// </summary>
    private static readonly HashSet<string> ImageAttachmentExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
        };

    // URLs in free-text messages.
    private static readonly Regex UrlRegex = new Regex(
        @"(?i)\b(?:https?://|www\.)[^\s<>]+",
        RegexOptions.Compiled);
    // Emoji-capable family stack — Windows: Segoe UI Emoji; macOS/iOS: Apple Color Emoji;
    // Linux: Noto Color Emoji.
    private static readonly global::Avalonia.Media.FontFamily EmojiFontFallback =
        new global::Avalonia.Media.FontFamily("Segoe UI Emoji, Apple Color Emoji, Noto Color Emoji");

    // Image attachment extensions.
    private static readonly String[] ImageExts = {".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"};
    // Audio attachment extensions.
    private static readonly string[] AudioExts = {".mp3", ".wav", ".ogg", ".m4a", ".flac", ".aac", ".wma"};

    // Decoded-bitmap cache keyed by the local file path.
    private static readonly ConcurrentDictionary<string, Bitmap> _chatImageCache =
        new ConcurrentDictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

    // ----- inline URL image previews -----
    private static readonly ConcurrentDictionary<string, Bitmap> _urlImageCache =
        new ConcurrentDictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the same six extensions as ImageAttachmentExtensions but as a separate set instance,
    /// so editing one does not change the other.
    /// </summary>
    private static readonly HashSet<string> ImageUrlExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp",
    };
    // Static HttpClient shared by all image-URL fetches.
    private static readonly HttpClient _urlImageHttp = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20),
    };
    /// <summary>
    /// Built from RGB bytes rather than parsed from a hex string, unlike the brushes above; the
    /// result is the same kind of frozen-at-startup brush.
    /// </summary>
    private static readonly SolidColorBrush DeleteRedBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0x5A, 0x5A));

    // ----- invite liveness window -----
    internal static readonly TimeSpan InviteLiveWindow = TimeSpan.FromMinutes(20);

    // Live invite cards keyed by job id.
    private static readonly ConcurrentDictionary<string, ElteVo.Services.SignalRService.CollaborationInviteData> _liveInvitesByKey = new();

    // ----- audio / file bubble palette -----
    private static readonly Color           AudioAccent      = Color.FromRgb(0x00, 0xA8, 0xFC);
    /// <summary>
    /// FileLinkBrush and AudioAccentBr share the AudioAccent color but are two separate brush
    /// instances.
    /// </summary>
    private static readonly SolidColorBrush FileLinkBrush    = new SolidColorBrush(AudioAccent);
    private static readonly SolidColorBrush AudioAccentBr    = new SolidColorBrush(AudioAccent);
    private static readonly SolidColorBrush PlayGrayBr       = new SolidColorBrush(Color.FromRgb(0x6A, 0x6C, 0x72));
    private static readonly SolidColorBrush TimelineYellowBr = new SolidColorBrush(Color.FromRgb(0xFF, 0xE7, 0x65));
    private static readonly SolidColorBrush FileDimBrush     = new SolidColorBrush(Color.FromRgb(0x96, 0x98, 0x9D));
    private static readonly SolidColorBrush IconWellBrush    = new SolidColorBrush(Color.FromRgb(0x1B, 0x1D, 0x20));
    private static readonly SolidColorBrush IconStroke       = new SolidColorBrush(Color.FromRgb(0xC8, 0xCB, 0xD1));
    private static readonly SolidColorBrush IconStrokeHi     = new SolidColorBrush(Color.FromRgb(0xEC, 0xEE, 0xF2));
    private static readonly SolidColorBrush TrackBrush       = new SolidColorBrush(Color.FromRgb(0x33, 0x35, 0x3B));
    private static readonly SolidColorBrush BufferedBrush    = new SolidColorBrush(Color.FromRgb(0x5B, 0x5E, 0x66));

    // Chat appearance context menu — right-click the partner header.
    private void ChatHeader_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
        // InitialPressMouseButton reports the button that began the press, so only a right-button
        // press followed by its release opens the menu.
        if (e.InitialPressMouseButton != MouseButton.Right) return;
        // With no partner name there is no open conversation, so there is nothing to style and the
        // menu stays closed.
        if (string.IsNullOrEmpty(_partnerName)) return;
        ShowChatAppearanceMenu();
    }

    /// <summary>
    /// Returns an unnamed tuple, so callers read it by position: the partner name in both of the
    /// first two slots, then the partner color hex, then false.
    /// </summary>
    private (string, string, string, bool) GetPartnerInfo()
    {
        return (_partnerName, _partnerName, _partnerColorHex, false);
    }

    // Re-renders the message history on the UI thread while a conversation is open.
    private void RequestMessagesRebuild()
    {
        // Post queues the work and returns at once, so this may be called from any thread; the
        // rebuild itself always runs on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            // The check runs when the queued callback executes, not when it was posted, so a
            // conversation closed in between is not rebuilt.
            if (_partnerName.Length > 0)
                RebuildMessagesPanel();
        });
    }

    /// <summary>
    /// Subscribing on attach, not in the constructor, ties the handlers to the time the view is
    /// actually shown.
    /// </summary>
    private void ChatView_AttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
    {
        WindowsFileDrop.Dropped += OnWindowsFilesDropped;
        InboundDragWatch.HoverChanged += OnInboundDragHover;
    }

    private void ChatView_DetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e)
    {
        // Removing exactly the handlers added on attach keeps an attach, detach, attach cycle from
        // subscribing them twice. It also stops events from reaching a view that is no longer
        // displayed.
        WindowsFileDrop.Dropped -= OnWindowsFilesDropped;
        InboundDragWatch.HoverChanged -= OnInboundDragHover;
        // A drop scrim still showing when the view leaves the tree would otherwise stay up with no
        // hover events left to hide it.
        HideDropScrim();
    }

    // Formats a duration in milliseconds as m:ss; negative values count as zero.
    internal static string FormatDuration(int ms)
    {
        // Negative input is clamped first, so -500 gives "0:00" and 65000 gives "1:05". The "m"
        // specifier is only the minutes part of the TimeSpan, so 3725000 ms (1 h 2 m 5 s) shows as
        // "2:05".
        return TimeSpan.FromMilliseconds(Math.Max(0, ms)).ToString(@"m\:ss");
    }
}
