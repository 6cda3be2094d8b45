/*
 * Builds and shows a popup emoji and GIF picker as an Avalonia flyout, and also gives a bubble
 * text renderer a deduplicated lookup of every catalogue emoji. Toggle wraps the shell built by
 * BuildShell in a flyout and plays fade-and-scale animations on open and close. Inside the shell,
 * local functions share closure state: the active-tab flags, a GIF fetch generation counter and
 * the section anchors. Picks are routed to the caller's insertEmoji and sendGif callbacks. Emoji
 * glyphs are drawn from bitmaps that BuildTwemojiGlyph takes from an in-memory cache or that
 * LoadTwemojiAsync reads from disk or the network. GIF lists come from GIPHY through
 * FetchGifsAsync or from GifFavorites, and the recents list and the open flyout are static state
 * shared by every popup in the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ArmDot.Client;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;
using ElteVo.UI.Services;
using ElteVo.Storage;

namespace ElteVo.UI.Controls;

/// <summary>
/// Shared emoji + GIF picker popup. Anchored above an input button. Three views
/// (Emoji, GIFs, Favorites) share one popup.
/// </summary>
[ObfuscateControlFlow]
[HideStrings]
public static class EmojiPicker
{
    /// <summary>
    /// One catalogue item: the emoji string, which may end in U+FE0F, and space-separated lowercase
    /// keywords that RenderEmojiContent matches by substring.
    /// </summary>
    private sealed class EmojiEntry
    {
        public string Char = "";
        public string Keywords = "";
    }

    /// <summary>
    /// A named group shown as one section of the emoji view. Name is also the key in sectionAnchors
    /// and the rail tooltip, and IconGlyph is the emoji drawn on that category's rail button.
    /// </summary>
    private sealed class EmojiCategory
    {
        public string Name = "";
        public string IconGlyph = "";
        public List<EmojiEntry> Entries = new();
    }

    /// <summary>
    /// PreviewUrl feeds the animated preview in a grid cell, while SendUrl is what sendGif receives
    /// and what GifFavorites is keyed on. FetchGifsAsync fills either one from the other when only
    /// one is present, and favorites use the same URL for both.
    /// </summary>
    private sealed class GifPick
    {
        public string PreviewUrl = "";
        public string SendUrl = "";
    }

    /// <summary>
    /// Opaque RGB palette for the dark popup. Most uses wrap one of these in a new SolidColorBrush
    /// at the point where it is applied.
    /// </summary>
    private static readonly Color ShellBg = Color.FromRgb(0x16, 0x16, 0x17);
    private static readonly Color ShellBorder = Color.FromRgb(0x28, 0x28, 0x2A);
    private static readonly Color RailBg = Color.FromRgb(0x12, 0x12, 0x13);
    private static readonly Color RailBorder = Color.FromRgb(0x22, 0x22, 0x24);
    private static readonly Color CellHover = Color.FromRgb(0x28, 0x28, 0x2C);
    private static readonly Color RailHover = Color.FromRgb(0x22, 0x22, 0x25);
    private static readonly Color Accent = Color.FromRgb(0xFF, 0xE7, 0x65);
    private static readonly Color TabIdleFg = Color.FromRgb(0xA0, 0xA0, 0xA0);
    private static readonly Color HeaderFg = Color.FromRgb(0x8A, 0x8A, 0x90);
    private static readonly Color MutedFg = Color.FromRgb(0xB4, 0xB4, 0xAA);
    private static readonly Color SubtleFg = Color.FromRgb(0x6A, 0x6A, 0x70);
    private static readonly Color SearchFg = Color.FromRgb(0xDC, 0xDC, 0xD2);
    private static readonly Color PlaceholderFg = Color.FromRgb(0x64, 0x64, 0x5F);

    // GIPHY API key. Failures surface gracefully.
    private const string GiphyApiKey = "YOUR_GIPHY_API_KEY";
    /// <summary>
    /// Cap on the recents list. PushEmojiRecent trims the list to the 24 most recent distinct
    /// picks.
    /// </summary>
    private const int EmojiRecentsMax = 24;

    /// <summary>
    /// Built once when the type is initialized. The rail buttons, RenderEmojiContent and the bubble
    /// index all walk this list in order, so the order here is the on-screen section order.
    /// </summary>
    private static readonly List<EmojiCategory> EmojiCategories = BuildEmojiCatalogue();

    // Avalonia's SVG engine can't rasterize Twemoji's inline <text> glyphs, so we fetch the matching
    // PNG from jsdelivr's CDN and cache the decoded bitmap. Cache survives the process; the first
    // popup at each emoji takes a network hit, subsequent popups are
    // instant. Pinned to v14.0.2 so the cache is deterministic per emoji.
    // EmojiPicker._lastGifFetchError is set by FetchGifsAsync on failure.
    private static readonly ConcurrentDictionary<string, Bitmap?> _twemojiCache = new();
    /// <summary>
    /// Initial and maximum count are both 8. LoadTwemojiAsync waits on it only before a network
    /// fetch, not for disk reads, and releases it in a finally block.
    /// </summary>
    private static readonly SemaphoreSlim _twemojiFetchGate = new(8, 8);
    /// <summary>
    /// Lazy, so no HttpClient exists until the first glyph or GIF request. The single instance is
    /// shared by the Twemoji and GIPHY calls, and its 20 second timeout surfaces as an exception
    /// that each caller catches.
    /// </summary>
    private static readonly Lazy<HttpClient> _http = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(20) });
    // Twemoji glyph bitmaps never change for a pinned version, so a disk
    // cache survives app restarts and makes picker open instant after the first run.
    private static readonly string _twemojiDiskCacheDir =
        System.IO.Path.Combine(AppPaths.Root, "twemoji-cache");
    /// <summary>
    /// Cleared to empty whenever GIPHY answers with a success status. FetchAndPopulateGifsAsync
    /// reads it to choose between "No GIFs found" and a "GIFs unavailable" message with the stored
    /// reason.
    /// </summary>
    private static string _lastGifFetchError = "";
    /// <summary>
    /// Most-recent-first list of picked emoji with no duplicates. It lives only in memory, so it is
    /// shared by every popup opened in this process and starts empty on each run.
    /// </summary>
    private static readonly List<string> _emojiRecents = new();
    // Popup instance state.
    private static Flyout? _flyout;
    // Emoji lookup for the bubble renderer: HashSet<string> gives an O(1) contains
    // instead of a linear scan over all categories.
    private static HashSet<string>? _bubbleEmojiSet;
    private static int _bubbleEmojiMaxLen;

    /// <summary>
    /// Both accessors build the index on first read. After EnsureBubbleIndex has run, the set is
    /// never null, which justifies the null-forgiving operator.
    /// </summary>
    internal static HashSet<string> BubbleEmojiSet { get { EnsureBubbleIndex(); return _bubbleEmojiSet!; } }
    internal static int BubbleEmojiMaxLen { get { EnsureBubbleIndex(); return _bubbleEmojiMaxLen; } }

    /// <summary>
    /// Returns freshly allocated lists on each call; the field initializer calls it once. Several
    /// glyphs carry a trailing U+FE0F. TwemojiCodepointKey strips it when building file names, but
    /// the bubble set and the search's Contains test both see it as part of the string.
    /// </summary>
    private static List<EmojiCategory> BuildEmojiCatalogue()
    {
        // Local factory that keeps the long initializer compact; it only copies both strings into
        // a new entry.
        EmojiEntry E(string c, string kw) => new EmojiEntry { Char = c, Keywords = kw };

        return new List<EmojiCategory>
        {
            new EmojiCategory
            {
                // The keyword strings are matched with ordinal Contains against the lowercased
                // query, so "smi" matches "grin smile happy" and "joy" finds "😂".
                Name = "Smileys", IconGlyph = "😀",
                Entries = new List<EmojiEntry>
                {
                    E("😀", "grin smile happy"), E("😃", "smile happy"), E("😄", "smile happy"), E("😁", "grin beam"),
                    E("😆", "laugh"), E("😅", "sweat smile"), E("🤣", "rofl laugh"), E("😂", "tears joy laugh"),
                    E("🙂", "smile slight"), E("🙃", "upside down"), E("😉", "wink"), E("😊", "blush"),
                    E("😇", "angel halo"), E("🥰", "love hearts"), E("😍", "heart eyes love"), E("🤩", "star eyes"),
                    E("😘", "kiss"), E("😗", "kiss"), E("😚", "kiss closed"), E("😙", "kiss"),
                    E("🥲", "tear smile"), E("😋", "yum tongue"), E("😛", "tongue"), E("😜", "tongue wink"),
                    E("🤪", "zany"), E("😝", "tongue closed"), E("🤑", "money mouth"), E("🤗", "hug"),
                    E("🤭", "hand mouth"), E("🤫", "shush quiet"), E("🤔", "think"), E("🤐", "zipper"),
                    E("🤨", "raised brow"), E("😐", "neutral"), E("😑", "expressionless"), E("😶", "no mouth"),
                    E("😏", "smirk"), E("😒", "unamused"), E("🙄", "eye roll"), E("😬", "grimace"),
                    E("🤥", "lying"), E("😌", "relieved"), E("😔", "pensive"), E("😪", "sleepy"),
                    E("🤤", "drool"), E("😴", "sleep"), E("😷", "mask sick"), E("🤒", "sick fever"),
                    E("🤕", "hurt bandage"), E("🤢", "nausea"), E("🤮", "vomit"), E("🥵", "hot"),
                    E("🥶", "cold"), E("🥴", "woozy"), E("😵", "dizzy"), E("🤯", "mind blown"),
                    E("🤠", "cowboy"), E("🥳", "party"), E("😎", "cool sunglasses"), E("🤓", "nerd"),
                    E("🧐", "monocle"), E("😕", "confused"), E("😟", "worried"), E("🙁", "frown slight"),
                    E("☹\uFE0F", "frown"), E("😮", "open mouth"), E("😯", "hushed"), E("😲", "astonished"),
                    E("😳", "flushed"), E("🥺", "pleading"), E("😦", "frown open"), E("😧", "anguished"),
                    E("😨", "fearful"), E("😰", "cold sweat"), E("😥", "sad relieved"), E("😢", "cry tear"),
                    E("😭", "sob cry"), E("😱", "scream"), E("😖", "confounded"), E("😣", "persevere"),
                    E("😞", "disappointed"), E("😓", "sweat"), E("😩", "weary"), E("😫", "tired"),
                    E("🥱", "yawn"), E("😤", "triumph"), E("😡", "angry rage"), E("😠", "angry"),
                    E("🤬", "cursing"), E("😈", "devil smile"), E("👿", "devil angry"), E("💀", "skull"),
                    E("☠\uFE0F", "skull bones"), E("💩", "poop"), E("🤡", "clown"), E("👻", "ghost"),
                    E("👽", "alien"), E("👾", "monster"), E("🤖", "robot"),
                },
            },
            new EmojiCategory
            {
                Name = "People", IconGlyph = "👋",
                Entries = new List<EmojiEntry>
                {
                    E("👋", "wave hand hi"), E("🤚", "raised back hand"), E("🖐\uFE0F", "hand five"), E("✋", "raised hand stop"),
                    E("🖖", "vulcan spock"), E("👌", "ok fingers"), E("🤌", "pinched"), E("🤏", "pinch"),
                    E("✌\uFE0F", "peace"), E("🤞", "crossed fingers luck"), E("🤟", "love you"), E("🤘", "rock metal"),
                    E("🤙", "call me"), E("👈", "point left"), E("👉", "point right"), E("👆", "point up"),
                    E("🖕", "middle finger"), E("👇", "point down"), E("👍", "thumbs up like"), E("👎", "thumbs down dislike"),
                    E("✊", "fist"), E("👊", "punch fist"), E("🤛", "fist left"), E("🤜", "fist right"),
                    E("👏", "clap"), E("🙌", "hands up praise"), E("👐", "open hands"), E("🤲", "palms up"),
                    E("🤝", "handshake"), E("🙏", "pray thanks"), E("💪", "muscle strong"), E("🦾", "mechanical arm"),
                    E("🦿", "leg"), E("🦵", "leg"), E("🦶", "foot"), E("👂", "ear"),
                    E("👃", "nose"), E("🧠", "brain"), E("👀", "eyes"), E("👁\uFE0F", "eye"),
                    E("👅", "tongue"), E("👄", "mouth"),
                },
            },
            new EmojiCategory
            {
                Name = "Nature", IconGlyph = "🌿",
                Entries = new List<EmojiEntry>
                {
                    E("🐶", "dog"), E("🐱", "cat"), E("🐭", "mouse"), E("🐹", "hamster"),
                    E("🐰", "rabbit bunny"), E("🦊", "fox"), E("🐻", "bear"), E("🐼", "panda"),
                    E("🐨", "koala"), E("🐯", "tiger"), E("🦁", "lion"), E("🐮", "cow"),
                    E("🐷", "pig"), E("🐸", "frog"), E("🐵", "monkey"), E("🐔", "chicken"),
                    E("🐧", "penguin"), E("🐦", "bird"), E("🐤", "baby chick"), E("🦆", "duck"),
                    E("🦅", "eagle"), E("🦉", "owl"), E("🦇", "bat"), E("🐺", "wolf"),
                    E("🐗", "boar"), E("🐴", "horse"), E("🦄", "unicorn"), E("🐝", "bee"),
                    E("🐛", "bug"), E("🦋", "butterfly"), E("🐌", "snail"), E("🐞", "ladybug"),
                    E("🐢", "turtle"), E("🐍", "snake"), E("🦖", "trex dinosaur"), E("🐙", "octopus"),
                    E("🐠", "fish tropical"), E("🐟", "fish"), E("🐡", "blowfish"), E("🐬", "dolphin"),
                    E("🦈", "shark"), E("🐳", "whale"), E("🐋", "whale"), E("🐊", "crocodile"),
                    E("🌵", "cactus"), E("🌲", "tree pine"), E("🌳", "tree"), E("🌴", "palm tree"),
                    E("🌱", "seedling"), E("🌿", "herb leaf"), E("☘\uFE0F", "clover"), E("🍀", "four leaf luck"),
                    E("🍃", "leaves"), E("🌹", "rose"), E("🌷", "tulip"), E("🌸", "cherry blossom"),
                    E("🌺", "hibiscus"), E("🌻", "sunflower"), E("🌼", "blossom"), E("💐", "bouquet"),
                    E("🌞", "sun"), E("🌝", "moon face"), E("🌚", "new moon"), E("🌙", "crescent moon"),
                    E("⭐", "star"), E("🌟", "sparkle star"), E("✨", "sparkles"), E("⚡", "lightning"),
                    E("🔥", "fire"), E("💧", "drop water"), E("🌈", "rainbow"), E("☀\uFE0F", "sun"),
                    E("⛅", "cloud sun"), E("☁\uFE0F", "cloud"), E("❄\uFE0F", "snow"), E("☃\uFE0F", "snowman"),
                },
            },
            new EmojiCategory
            {
                Name = "Food", IconGlyph = "🍔",
                Entries = new List<EmojiEntry>
                {
                    E("🍎", "apple"), E("🍐", "pear"), E("🍊", "orange"), E("🍋", "lemon"),
                    E("🍌", "banana"), E("🍉", "watermelon"), E("🍇", "grapes"), E("🍓", "strawberry"),
                    E("🫐", "blueberries"), E("🍈", "melon"), E("🍒", "cherry"), E("🍑", "peach"),
                    E("🥭", "mango"), E("🍍", "pineapple"), E("🥥", "coconut"), E("🥝", "kiwi"),
                    E("🍅", "tomato"), E("🍆", "eggplant"), E("🥑", "avocado"), E("🥦", "broccoli"),
                    E("🥬", "leafy green"), E("🥒", "cucumber"), E("🌶\uFE0F", "pepper hot"), E("🌽", "corn"),
                    E("🥕", "carrot"), E("🧅", "onion"), E("🧄", "garlic"), E("🥔", "potato"),
                    E("🍠", "sweet potato"), E("🥐", "croissant"), E("🥯", "bagel"), E("🍞", "bread"),
                    E("🥖", "baguette"), E("🥨", "pretzel"), E("🧀", "cheese"), E("🥚", "egg"),
                    E("🍳", "fried egg"), E("🥞", "pancakes"), E("🧇", "waffle"), E("🥓", "bacon"),
                    E("🥩", "steak"), E("🍗", "chicken leg"), E("🍖", "meat bone"), E("🌭", "hot dog"),
                    E("🍔", "burger"), E("🍟", "fries"), E("🍕", "pizza"), E("🥪", "sandwich"),
                    E("🌮", "taco"), E("🌯", "burrito"), E("🥗", "salad"), E("🍿", "popcorn"),
                    E("🍱", "bento"), E("🍣", "sushi"), E("🍤", "shrimp"), E("🍙", "rice ball"),
                    E("🍜", "ramen noodles"), E("🍝", "spaghetti pasta"), E("🍰", "cake slice"), E("🎂", "birthday cake"),
                    E("🧁", "cupcake"), E("🍩", "donut"), E("🍪", "cookie"), E("🍫", "chocolate"),
                    E("🍬", "candy"), E("🍭", "lollipop"), E("🍦", "ice cream"), E("🍨", "ice cream"),
                    E("☕", "coffee"), E("🍵", "tea"), E("🍺", "beer"), E("🍻", "beers cheers"),
                    E("🥂", "cheers"), E("🍷", "wine"), E("🥃", "whiskey"), E("🍹", "cocktail"),
                    E("🍸", "martini"), E("🥤", "drink soda"), E("🧋", "bubble tea"), E("🧃", "juice"),
                },
            },
            new EmojiCategory
            {
                Name = "Activity", IconGlyph = "⚽",
                Entries = new List<EmojiEntry>
                {
                    E("⚽", "soccer football"), E("🏀", "basketball"), E("🏈", "football"), E("⚾", "baseball"),
                    E("🥎", "softball"), E("🎾", "tennis"), E("🏐", "volleyball"), E("🏉", "rugby"),
                    E("🥏", "frisbee"), E("🎱", "8 ball pool"), E("🏓", "ping pong"), E("🏸", "badminton"),
                    E("🏒", "hockey"), E("🏑", "field hockey"), E("🥍", "lacrosse"), E("🏏", "cricket"),
                    E("🥊", "boxing"), E("🥋", "martial arts"), E("⛳", "golf"), E("⛸\uFE0F", "ice skate"),
                    E("🎿", "ski"), E("🛷", "sled"), E("🎯", "dart bullseye"), E("🎮", "game"),
                    E("🎲", "dice"), E("🧩", "puzzle"), E("🎰", "slot machine"), E("🎳", "bowling"),
                    E("🎨", "art palette"), E("🎤", "mic karaoke"), E("🎧", "headphones"), E("🎼", "music"),
                    E("🎹", "piano keyboard"), E("🥁", "drum"), E("🎷", "sax"), E("🎺", "trumpet"),
                    E("🎸", "guitar"), E("🎻", "violin"), E("🎵", "music note"), E("🎶", "music notes"),
                    E("🎉", "party tada"), E("🎊", "confetti"), E("🎈", "balloon"), E("🎁", "gift present"),
                    E("🏆", "trophy"), E("🥇", "gold medal"), E("🥈", "silver medal"), E("🥉", "bronze medal"),
                },
            },
            new EmojiCategory
            {
                Name = "Travel", IconGlyph = "✈\uFE0F",
                Entries = new List<EmojiEntry>
                {
                    E("🚗", "car"), E("🚙", "suv"), E("🚕", "taxi"), E("🚌", "bus"),
                    E("🚎", "trolley"), E("🏎\uFE0F", "race car"), E("🚓", "police car"), E("🚑", "ambulance"),
                    E("🚒", "fire truck"), E("🚐", "minibus"), E("🚚", "truck"), E("🚛", "semi"),
                    E("🏍\uFE0F", "motorcycle"), E("🛵", "scooter"), E("🚲", "bicycle"), E("🛴", "kick scooter"),
                    E("✈\uFE0F", "airplane"), E("🛩\uFE0F", "small plane"), E("🚀", "rocket"), E("🛸", "ufo"),
                    E("🚁", "helicopter"), E("⛵", "sailboat"), E("🚤", "speedboat"), E("🛥\uFE0F", "motorboat"),
                    E("🚢", "ship"), E("⛴\uFE0F", "ferry"), E("🚂", "steam train"), E("🚆", "train"),
                    E("🚇", "metro subway"), E("🚉", "station"), E("🗺\uFE0F", "map"), E("🗽", "statue liberty"),
                    E("🗼", "tokyo tower"), E("🏰", "castle"), E("🏯", "japanese castle"), E("⛩\uFE0F", "shinto"),
                    E("🌋", "volcano"), E("🏔\uFE0F", "mountain snow"), E("⛰\uFE0F", "mountain"), E("🏕\uFE0F", "camp"),
                    E("🏖\uFE0F", "beach"), E("🏝\uFE0F", "island"), E("🏜\uFE0F", "desert"), E("🌃", "night city"),
                    E("🌆", "city dusk"), E("🌇", "sunset"), E("🌅", "sunrise"), E("🌌", "milky way"),
                },
            },
            new EmojiCategory
            {
                Name = "Objects", IconGlyph = "💡",
                Entries = new List<EmojiEntry>
                {
                    E("💡", "idea light"), E("🔦", "flashlight"), E("🕯\uFE0F", "candle"), E("🪔", "oil lamp"),
                    E("📱", "phone"), E("💻", "laptop"), E("⌨\uFE0F", "keyboard"), E("🖥\uFE0F", "desktop"),
                    E("🖨\uFE0F", "printer"), E("🖱\uFE0F", "mouse"), E("💾", "floppy disk save"), E("💿", "cd"),
                    E("📀", "dvd"), E("📷", "camera"), E("📸", "camera flash"), E("📹", "video"),
                    E("🎥", "movie"), E("📺", "tv"), E("📻", "radio"), E("📞", "phone old"),
                    E("☎\uFE0F", "phone"), E("📟", "pager"), E("📠", "fax"), E("🔋", "battery"),
                    E("🔌", "plug"), E("💎", "gem diamond"), E("⚙\uFE0F", "gear settings"), E("🧰", "toolbox"),
                    E("🔧", "wrench"), E("🔨", "hammer"), E("⛏\uFE0F", "pick"), E("🪚", "saw"),
                    E("🪛", "screwdriver"), E("🔩", "nut bolt"), E("⚖\uFE0F", "balance scale"), E("🧲", "magnet"),
                    E("💰", "money bag"), E("💵", "dollar"), E("💴", "yen"), E("💶", "euro"),
                    E("💷", "pound"), E("💸", "money wings"), E("💳", "credit card"), E("🧾", "receipt"),
                    E("📚", "books"), E("📖", "book open"), E("📒", "notebook"), E("📔", "notebook decorated"),
                    E("📕", "red book"), E("📗", "green book"), E("📘", "blue book"), E("📙", "orange book"),
                    E("📰", "newspaper"), E("📝", "note memo"), E("✏\uFE0F", "pencil"), E("🖊\uFE0F", "pen"),
                    E("🖋\uFE0F", "fountain pen"), E("✒\uFE0F", "nib"), E("📌", "pin"), E("📍", "location pin"),
                    E("📎", "paperclip"), E("🖇\uFE0F", "clips"), E("🔒", "lock"), E("🔓", "unlock"),
                    E("🔑", "key"), E("🗝\uFE0F", "old key"), E("🔔", "bell"), E("🔕", "muted bell"),
                },
            },
            new EmojiCategory
            {
                Name = "Symbols", IconGlyph = "❤\uFE0F",
                Entries = new List<EmojiEntry>
                {
                    E("❤\uFE0F", "red heart love"), E("🧡", "orange heart"), E("💛", "yellow heart"), E("💚", "green heart"),
                    E("💙", "blue heart"), E("💜", "purple heart"), E("🖤", "black heart"), E("🤍", "white heart"),
                    E("🤎", "brown heart"), E("💔", "broken heart"), E("❣\uFE0F", "heart exclamation"), E("💕", "two hearts"),
                    E("💞", "revolving hearts"), E("💓", "beating heart"), E("💗", "growing heart"), E("💖", "sparkling heart"),
                    E("💘", "cupid arrow"), E("💝", "heart ribbon"), E("💟", "heart decoration"), E("✅", "check"),
                    E("❌", "cross x"), E("⭕", "circle ok"), E("❗", "exclamation"), E("❓", "question"),
                    E("❕", "white exclamation"), E("❔", "white question"), E("⚠\uFE0F", "warning"), E("🚫", "prohibited no"),
                    E("💯", "100"), E("💢", "anger"), E("💥", "collision boom"), E("💫", "dizzy"),
                    E("💦", "sweat drops"), E("💨", "dash"), E("🕳\uFE0F", "hole"), E("💬", "speech"),
                    E("💭", "thought"), E("🗯\uFE0F", "right anger"), E("♻\uFE0F", "recycle"), E("➕", "plus"),
                    E("➖", "minus"), E("➗", "divide"), E("✖\uFE0F", "multiply"), E("♾\uFE0F", "infinity"),
                    E("™\uFE0F", "tm"), E("©\uFE0F", "copyright"), E("®\uFE0F", "registered"),
                },
            },
        };
    }

    /// <summary>
    /// Hash every glyph once so the bubble text-segmenter can ask "is this surrogate-pair
    /// substring an emoji" in O(1) instead of scanning the catalogue.
    /// </summary>
    private static void EnsureBubbleIndex()
    {
        // A non-null set marks the index as built, so later calls cost one null check.
        if (_bubbleEmojiSet is not null) return;
        var set = new HashSet<string>(StringComparer.Ordinal);
        int maxLen = 0;
        // maxLen only grows when Add inserts a new glyph. A repeated glyph has the same length as
        // its first copy, so skipping it cannot change the maximum.
        foreach (var cat in EmojiCategories)
            foreach (var en in cat.Entries)
                if (set.Add(en.Char)) maxLen = Math.Max(maxLen, en.Char.Length);
        // The length is stored before the set, because the null check on the set is what tells
        // readers the index is ready.
        _bubbleEmojiMaxLen = maxLen;
        _bubbleEmojiSet = set;
    }

    /// <summary>
    /// Move-to-front insertion. Example: with recents [A, B, C], picking B gives [B, A, C], and
    /// picking a new D gives [D, A, B, C].
    /// </summary>
    private static void PushEmojiRecent(string em)
    {
        // A null or empty pick is ignored, so the recents grid never gets a blank cell.
        if (string.IsNullOrEmpty(em)) return;
        // Removing existing copies before inserting at index 0 keeps each emoji in the list at
        // most once.
        _emojiRecents.RemoveAll(s => s == em);
        _emojiRecents.Insert(0, em);
        // Trimming starts at index 24, which keeps indices 0 to 23. A 25th distinct pick therefore
        // drops the oldest entry.
        if (_emojiRecents.Count > EmojiRecentsMax)
            _emojiRecents.RemoveRange(EmojiRecentsMax, _emojiRecents.Count - EmojiRecentsMax);
    }

    /// <summary>Twemoji CDN filename for an emoji: each code point as lowercase hex separated by '-'. Drops U+FE0F (variation selector) which Twemoji omits.</summary>
    private static string TwemojiCodepointKey(string em)
    {
        var bits = new List<string>(em.Length);
        for (int i = 0; i < em.Length;)
        {
            // ConvertToUtf32 combines a high and low surrogate at i into one code point, so astral
            // emoji produce a single hex part.
            int cp = char.ConvertToUtf32(em, i);
            if (cp != 0xFE0F) bits.Add(cp.ToString("x"));
            // Advance by two chars after a surrogate pair, because ConvertToUtf32 consumed both
            // halves; otherwise the low half would be read again.
            i += char.IsHighSurrogate(em[i]) ? 2 : 1;
        }
        // Multi-code-point sequences are joined with '-'. An empty input leaves bits empty and
        // returns "", which BuildTwemojiGlyph treats as "no glyph".
        return string.Join("-", bits);
    }

    /// <summary>Map a Twemoji PNG URL to its on-disk cache path. Filename = last URL segment.</summary>
    private static string DiskPathFor(string url)
    {
        // Only the part after the last '/' is kept. Example: a URL ending in "/72x72/1f600.png"
        // maps to "1f600.png" inside the cache folder.
        int idx = url.LastIndexOf('/');
        string name = idx >= 0 ? url[(idx + 1)..] : url;
        // Any char the platform rejects in file names is replaced with '_', so the result stays a
        // single file name within the cache folder.
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return System.IO.Path.Combine(_twemojiDiskCacheDir, name);
    }

    /// <summary>
    /// Build a colour emoji glyph as an Image whose Source is a bitmap loaded asynchronously from
    /// Twemoji's CDN. Image shows nothing until the bitmap arrives, then pops in. Cache hit returns
    /// the bitmap on the same frame so re-rendering a list (e.g. filter as-you-type) is flicker-free.
    /// </summary>
    internal static Control BuildTwemojiGlyph(string em, double size)
    {
        // A square Image of the requested size. Stretch Uniform scales the 72x72 source bitmap
        // down to the 18 or 22 px that the rail and cells use.
        var img = new Image
        {
            Width = size, Height = size,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // High-quality interpolation keeps the downscaled 72 px bitmap smooth at small sizes.
        RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);
        var key = TwemojiCodepointKey(em);
        // Nothing to fetch for an empty key, so the caller gets a blank image of the right size.
        if (string.IsNullOrEmpty(key)) return img;
        // The URL embeds the version and the 72x72 asset folder. The same URL is also the
        // in-memory cache key and, through DiskPathFor, names the disk file.
        var url = $"https://cdn.jsdelivr.net/gh/twitter/twemoji@14.0.2/assets/72x72/{key}.png";
        // On a hit, Source is assigned synchronously on the calling thread, so re-rendered lists
        // show the glyph without waiting for a dispatcher round trip.
        if (_twemojiCache.TryGetValue(url, out var cached))
            img.Source = cached;
        else
            _ = LoadTwemojiAsync(url, img);
        return img;
    }

    /// <summary>
    /// The lookup order is disk cache, then network. A successful load stores the bitmap in
    /// _twemojiCache and assigns it to target on the UI thread. Any failure leaves target blank and
    /// caches nothing, so a later popup tries again.
    /// </summary>
    private static async Task LoadTwemojiAsync(string url, Image target)
    {
        try
        {
            // Disk cache first: Twemoji glyph bitmaps for a given version never change, so once fetched they're permanent.
            var diskPath = DiskPathFor(url);
            // This inner try keeps a failed disk read or decode from aborting the load; control
            // falls through to the network path instead.
            try
            {
                if (File.Exists(diskPath))
                {
                    var bytes = await File.ReadAllBytesAsync(diskPath).ConfigureAwait(false);
                    // A zero-length file is treated as a miss rather than handed to the decoder.
                    if (bytes.Length > 0)
                    {
                        var bmp = DecodeBitmap(bytes);
                        if (bmp is not null)
                        {
                            // Filling the memory cache here lets later glyphs for the same URL
                            // skip the disk entirely.
                            _twemojiCache[url] = bmp;
                            // The ConfigureAwait(false) above may leave this code off the UI
                            // thread, and Image.Source must be set on it, hence the dispatcher
                            // hop.
                            await Dispatcher.UIThread.InvokeAsync(() => target.Source = bmp);
                            return;
                        }
                    }
                }
            }
            catch { }

            // Bound concurrent fetches process-wide: spawning hundreds of tasks at once on a cold cache
            // would open hundreds of HTTPS connections. 8 in-flight is enough to keep the popup populating.
            await _twemojiFetchGate.WaitAsync().ConfigureAwait(false);
            // Declared outside the try so the downloaded bytes survive past the finally. Decoding
            // then happens after the gate slot is released.
            byte[] network;
            try
            {
                // Re-check the in-memory cache after waiting on the gate in case another caller already loaded the same URL.
                if (_twemojiCache.TryGetValue(url, out var again))
                {
                    // Another load finished this URL while this one waited for a slot, so its
                    // bitmap is reused and no download happens.
                    await Dispatcher.UIThread.InvokeAsync(() => target.Source = again);
                    return;
                }
                // GetByteArrayAsync throws on a non-success status or a timeout. The outer catch
                // then leaves the image blank.
                network = await _http.Value.GetByteArrayAsync(url).ConfigureAwait(false);
                try
                {
                    // CreateDirectory does nothing if the folder already exists, so calling it
                    // before every write is harmless.
                    Directory.CreateDirectory(_twemojiDiskCacheDir);
                    await File.WriteAllBytesAsync(diskPath, network).ConfigureAwait(false);
                }
                catch { /* disk write is best-effort; in-memory cache still works */ }
            }
            finally
            {
                // Releasing in finally frees the slot on early return and on failure too. Without
                // it, eight failed fetches would leave no slots and every later glyph load would
                // wait forever.
                _twemojiFetchGate.Release();
            }

            // Decoding runs outside the gate. If the downloaded bytes do not decode, nothing is
            // cached in memory, and the file already written to disk will also fail to decode next
            // time, so that load falls back to the network again.
            var bmpNet = DecodeBitmap(network);
            if (bmpNet is null) return;
            // Only successfully decoded bitmaps enter the cache, so a cache hit in
            // BuildTwemojiGlyph yields a usable bitmap.
            _twemojiCache[url] = bmpNet;
            await Dispatcher.UIThread.InvokeAsync(() => target.Source = bmpNet);
        }
        catch
        {
            // Network/decode failure: leave the image blank; the picker remains usable.
        }
    }

    /// <summary>
    /// Any exception from the Bitmap constructor becomes null, which both callers treat as a cache
    /// miss or a failed load.
    /// </summary>
    private static Bitmap? DecodeBitmap(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }
        catch { return null; }
    }

    /// <summary>
    /// Fetch trending GIFs (empty query) or search results from GIPHY. On failure returns an
    /// empty list and records the reason in _lastGifFetchError.
    /// </summary>
    private static async Task<List<GifPick>> FetchGifsAsync(string query)
    {
        // Empty or whitespace queries hit the trending endpoint; anything else is escaped into the
        // search endpoint. Example: "cat dog" is sent as q=cat%20dog. Both requests ask for 24
        // results rated up to pg-13.
        string url = string.IsNullOrWhiteSpace(query)
            ? $"https://api.giphy.com/v1/gifs/trending?api_key={GiphyApiKey}&limit=24&rating=pg-13"
            : $"https://api.giphy.com/v1/gifs/search?api_key={GiphyApiKey}&q={Uri.EscapeDataString(query)}&limit=24&rating=pg-13";
        try
        {
            using var resp = await _http.Value.GetAsync(url).ConfigureAwait(false);
            // A non-success reply records the status code and reason, for example "HTTP 429 Too
            // Many Requests", and returns an empty list.
            if (!resp.IsSuccessStatusCode)
            {
                _lastGifFetchError = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
                return new List<GifPick>();
            }
            // The error is cleared before parsing, so an earlier failure's message does not
            // linger. Parse exceptions after this point land in the catch and set a new message.
            _lastGifFetchError = "";
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var list = new List<GifPick>();
            // A reply without an array named data yields an empty list with no error, which the UI
            // shows as "No GIFs found".
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var item in data.EnumerateArray())
            {
                // Items lacking an images object are skipped, not treated as errors.
                if (!item.TryGetProperty("images", out var images)) continue;
                string preview = "";
                string send = "";
                // The small fixed-height rendition becomes the preview and the regular
                // fixed-height rendition becomes the URL that is sent.
                if (images.TryGetProperty("fixed_height_small", out var fhsm) && fhsm.TryGetProperty("url", out var fhsmUrl))
                    preview = fhsmUrl.GetString() ?? "";
                if (images.TryGetProperty("fixed_height", out var fh) && fh.TryGetProperty("url", out var fhUrl))
                    send = fhUrl.GetString() ?? "";
                // Each URL falls back to the other. If both are missing, send stays empty and the
                // item is dropped by the check below.
                if (string.IsNullOrEmpty(send)) send = preview;
                if (string.IsNullOrEmpty(preview)) preview = send;
                if (!string.IsNullOrEmpty(send))
                    list.Add(new GifPick { PreviewUrl = preview, SendUrl = send });
            }
            return list;
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and JSON errors all end here. Their message is shown to the
            // user after "GIFs unavailable: ".
            _lastGifFetchError = ex.Message;
            return new List<GifPick>();
        }
    }

    /// <summary>True while the popup is open. Used so the anchor button can toggle close on the second click.</summary>
    public static bool IsOpen => _flyout is not null;

    /// <summary>
    /// Open the picker anchored above the given control. insertEmoji is called when
    /// the user picks an emoji (text insertion happens at the publisher's caret);
    /// sendGif is called when the user clicks a GIF (publisher should auto-send).
    /// Toggles closed if already open (so the anchor button click can close it).
    /// </summary>
    public static void Toggle(Control anchor, Action<string> insertEmoji, Action<string> sendGif)
    {
        // When the popup is already open, a second call only hides it. Hide raises Closing, so the
        // exit animation still runs.
        if (_flyout is not null) { _flyout.Hide(); return; }
        // BuildShell also returns the entrance animation as an action, which runs only after the
        // flyout has rendered once.
        Border shell = BuildShell(insertEmoji, sendGif, out var wireEntrance);
        // The popup opens above the anchor with a 6 px gap. The presenter class lets styles target
        // this flyout's presenter.
        var fly = new Flyout { Content = shell, Placement = PlacementMode.Top, VerticalOffset = 6 };
        // Opacity/scale is animated on the shell border below.
        fly.FlyoutPresenterClasses.Add("emojipicker");

        // Play an exit animation before the flyout closes: cancel the first close, fade and shrink
        // the shell, then hide for real 150 ms later via DispatcherTimer.
        bool closing = false;
        // The closing flag is captured per flyout, so each popup gets its own two-pass close: the
        // first pass is cancelled and animated, and the timer's Hide is allowed through.
        fly.Closing += (_, e) =>
        {
            if (closing) return; // second pass (the one we let through) -- let it complete
            // The first close request is cancelled so the shell stays on screen while it fades.
            e.Cancel = true;
            closing = true;
            // Exit transitions replace the entrance ones and use ease-in: opacity over 120 ms and
            // scale over 140 ms. They must be assigned before the target values change, or the
            // values would jump.
            shell.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(120), Easing = new CubicEaseIn() },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseIn() },
            };
            shell.Opacity = 0;
            // The shell shrinks back to the 0.92 scale it started from, toward the same
            // bottom-centre origin, so the exit mirrors the entrance.
            shell.RenderTransform = TransformOperations.Parse("scale(0.92)");
            // The 150 ms delay outlasts both transitions (120 and 140 ms), so the shell is fully
            // faded before the real Hide.
            DispatcherTimer.RunOnce(() =>
            {
                // This Hide re-enters Closing with closing already true, so the close completes.
                // Exceptions are swallowed, for example when the flyout has already gone.
                try { fly.Hide(); } catch { }
            }, TimeSpan.FromMilliseconds(150), default);
        };
        // _flyout is cleared only if it still points to this flyout, so a late Closed from an
        // older popup cannot clear a newer one.
        fly.Closed += (_, _) => { if (_flyout == fly) _flyout = null; };
        // Assigned before ShowAt, so IsOpen is already true while the popup is showing.
        _flyout = fly;
        fly.ShowAt(anchor);
        // Entrance: posted at Background priority so the flyout renders first, then our
        // Transitions + target values take over.
        Dispatcher.UIThread.Post(wireEntrance, DispatcherPriority.Background);
    }

    /// <summary>
    /// Builds the whole popup tree. The local functions below share closure state: the tab flags,
    /// the GIF fetch generation, the section anchors and the UI elements. The tab buttons are
    /// created last because their click handlers call the switch functions defined before them. The
    /// entrance animation is handed back through the out parameter.
    /// </summary>
    private static Border BuildShell(Action<string> insertEmoji, Action<string> sendGif, out Action entrance)
    {
        // The shell starts invisible at 92% scale. Its transform origin is bottom centre (0.5, 1),
        // so the entrance grows upward from the edge nearest the anchor.
        var shell = new Border
        {
            Width = 360, Height = 430,
            Background = new SolidColorBrush(ShellBg),
            BorderBrush = new SolidColorBrush(ShellBorder),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4),
            ClipToBounds = true,
            Margin = new Avalonia.Thickness(14),
            BoxShadow = BoxShadows.Parse("0 6 22 0 #80000000"),
            RenderTransformOrigin = new Avalonia.RelativePoint(0.5, 1, RelativeUnit.Relative),
            RenderTransform = TransformOperations.Parse("scale(0.92)"),
            Opacity = 0,
        };
        // Transitions are assigned first and the targets second. Setting the values without
        // transitions in place would snap the shell to full size and opacity.
        entrance = () =>
        {
            shell.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(160),
                    Easing = new CubicEaseOut(),
                },
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(200),
                    Easing = new CubicEaseOut(),
                },
            };
            // Opacity goes to 1 over 160 ms and scale goes to 1 over 200 ms, both easing out.
            shell.Opacity = 1;
            shell.RenderTransform = TransformOperations.Parse("scale(1)");
        };

        // The rows are the 30 px tab strip, the 56 px search row and the body. The search host is
        // 40 px tall with 8 px margins above and below, which fills the 56 px row.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("30,56,*"),
        };
        shell.Child = root;

        // Top tab strip: three mutually-exclusive tabs (Emoji / GIFs / Favorites) with a thin yellow underline that animates between them.
        var tabHost = new Grid();
        // tabHost layers the tab row and the indicator canvas in the same cell, so the underline
        // can sit over the tabs.
        Grid.SetRow(tabHost, 0);
        root.Children.Add(tabHost);

        // The 8 px left margin shifts every tab right. That shift is part of the x position
        // PositionIndicator reads.
        var tabRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(8, 6, 8, 0) };
        tabHost.Children.Add(tabRow);

        // Sliding indicator. Canvas.Top + RenderTransform translateX are driven by PositionIndicator;
        // an animated transition on RenderTransform makes it slide.
        var indicatorCanvas = new Canvas { IsHitTestVisible = false };
        tabHost.Children.Add(indicatorCanvas);
        // Width 0 keeps the underline invisible until PositionIndicator has a measured tab to copy
        // the width from.
        var tabIndicator = new Border
        {
            Height = 2,
            Width = 0,
            CornerRadius = new Avalonia.CornerRadius(1),
            Background = new SolidColorBrush(Accent),
            RenderTransform = TransformOperations.Parse("translateX(0px)"),
        };
        // Left stays at 0 for good. Horizontal placement comes only from the translate transform,
        // which is the property the transition animates.
        Canvas.SetLeft(tabIndicator, 0);
        indicatorCanvas.Children.Add(tabIndicator);

        // When both flags are false, the Emoji tab is active. The switch functions never set both
        // to true.
        bool gifTabActive = false;
        bool favTabActive = false;
        // Each GIF fetch increments this counter, and a fetch whose number is no longer current
        // discards its results.
        int gifFetchGen = 0;
        // These are assigned by the TabButton calls near the end, before any click or tab-style
        // update can read them.
        Border emojiTabBg = null!;
        Border gifTabBg = null!;
        Border favTabBg = null!;
        TextBlock emojiTabText = null!;
        TextBlock gifTabText = null!;
        TextBlock favTabText = null!;

        // ---------- Search ----------
        var searchHost = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new Avalonia.CornerRadius(4),
            Margin = new Avalonia.Thickness(10, 8, 10, 8),
            Height = 40,
        };
        // The search row is shared by the Emoji and GIF tabs; the Favorites tab hides it.
        Grid.SetRow(searchHost, 1);
        root.Children.Add(searchHost);

        var searchGrid = new Grid
        {
            // Lock magnifier column at 18 px so TextBlock placeholder width can't bleed into it.
            // TextBox sits in column 1 with its own box border.
            ColumnDefinitions = new ColumnDefinitions("18,*"),
            Margin = new Avalonia.Thickness(10, 0, 10, 0),
        };
        // Column 0 holds the magnifier and column 1 holds the text box and placeholder.
        searchHost.Child = searchGrid;

        // Magnifier glyph (vector, no font dependency).
        var lensCanvas = new Canvas { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // The magnifier is drawn in a 12x12 canvas: a 9 px circle at the origin plus a
        // round-capped line from (8, 8) to (11.5, 11.5) for the handle.
        var lensBrush = new SolidColorBrush(MutedFg);
        var lens = new Avalonia.Controls.Shapes.Ellipse { Width = 9, Height = 9, Stroke = lensBrush, StrokeThickness = 1.3 };
        Canvas.SetLeft(lens, 0); Canvas.SetTop(lens, 0);
        lensCanvas.Children.Add(lens);
        lensCanvas.Children.Add(new Avalonia.Controls.Shapes.Line
        { StartPoint = new Avalonia.Point(8, 8), EndPoint = new Avalonia.Point(11.5, 11.5), Stroke = lensBrush, StrokeThickness = 1.3, StrokeLineCap = PenLineCap.Round });
        Grid.SetColumn(lensCanvas, 0);
        searchGrid.Children.Add(lensCanvas);

        // inputHost stacks the TextBox and the placeholder TextBlock in one cell, so the
        // placeholder appears inside the box.
        var inputHost = new Grid { Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        Grid.SetColumn(inputHost, 1);
        searchGrid.Children.Add(inputHost);
        // The "inner" class lets styles target this box. Zero border and a transparent background
        // let the search host's look show through.
        var searchBox = new TextBox
        {
            Classes = { "inner" },
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(SearchFg),
            CaretBrush = new SolidColorBrush(SearchFg),
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(0, 6, 0, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        inputHost.Children.Add(searchBox);
        // Hit testing is off on the placeholder, so clicks reach the TextBox underneath. Its text
        // changes per tab, and TextChanged shows it only while the box is empty.
        var searchPlaceholder = new TextBlock
        {
            Text = "Search emoji…",
            Foreground = new SolidColorBrush(PlaceholderFg),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        inputHost.Children.Add(searchPlaceholder);

        // ---------- Body container (cat rail + emoji scroller) ----------
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*"),
        };
        // The emoji body and gifPanel share row 2. The tab switches keep exactly one of them
        // visible.
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        // ---------- GIF panel ----------
        var gifPanel = new Grid { IsVisible = false };
        Grid.SetRow(gifPanel, 2);
        root.Children.Add(gifPanel);
        // Only vertical scrolling is allowed, so two columns of cells always fit the panel's
        // width.
        var gifScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalAlignment = VerticalAlignment.Top,
        };
        gifPanel.Children.Add(gifScroll);
        // Two columns for GIF cells. The fetch and favorites code set it to one column while a
        // single status message is shown, so the text gets the full width.
        var gifGrid = new UniformGrid { Columns = 2, VerticalAlignment = VerticalAlignment.Top, Margin = new Avalonia.Thickness(2, 0, 2, 6) };
        gifScroll.Content = gifGrid;

        // 40 px icon rail
        var rail = new Border
        {
            Background = new SolidColorBrush(RailBg),
            BorderBrush = new SolidColorBrush(RailBorder),
            BorderThickness = new Avalonia.Thickness(0, 0, 1, 0)
        };
        // The rail fills the body's fixed 40 px first column, and the emoji scroller takes the
        // rest.
        Grid.SetColumn(rail, 0);
        body.Children.Add(rail);
        var railStack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Avalonia.Thickness(0, 6, 0, 6) };
        rail.Child = railStack;

        // Sections and rail jumps scroll this viewer by setting its vertical offset.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        Grid.SetColumn(scroller, 1);
        body.Children.Add(scroller);

        // Each render fills this panel with pairs of header and grid. The 16 px bottom margin
        // leaves space below the last row.
        var contentPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Avalonia.Thickness(8, 6, 8, 16) };
        scroller.Content = contentPanel;
        // Maps a category name, or "__recents__", to its header from the latest render.
        // RenderEmojiContent clears and rebuilds it, so a category filtered out of the current
        // view has no entry and its rail button does nothing.
        var sectionAnchors = new Dictionary<string, Control>();

        // Slide indicator to a tab. Width matches tab width; vertical position set via Canvas;
        // translateX for the slide, animated only when requested.
        void PositionIndicator(Border activeTab, bool animate)
        {
            // Bounds are zero until the first layout pass. The AttachedToVisualTree handler posts
            // a later call at Loaded priority so placement happens once layout is done.
            if (activeTab.Bounds.Width <= 0)
            {
                // Layout not ready yet.
                return;
            }
            try
            {
                // The tab's top-left corner is converted into tabHost coordinates. A null result,
                // which means the two elements share no visual tree, falls back to the origin.
                var pos = activeTab.TranslatePoint(new Avalonia.Point(0, 0), tabHost) ?? new Avalonia.Point(0, 0);
                tabIndicator.Width = activeTab.Bounds.Width;
                // Place indicator just below the active tab.
                Canvas.SetTop(tabIndicator, pos.Y + activeTab.Bounds.Height);
                // With animate true, the transition is attached before the new transform is set,
                // so the underline slides over 260 ms. With animate false, transitions are cleared
                // and it jumps, which the first placement uses.
                tabIndicator.Transitions = animate ? new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(260),
                        Easing = new CubicEaseInOut(),
                    },
                } : null;
                // The x offset is the tab's left edge in tabHost. Example: the first tab sits at 8
                // because of the row margin, and the second sits at 8 + the first tab's width +
                // its 6 px right margin.
                tabIndicator.RenderTransform = Tx.TranslateX(pos.X);
            }
            catch { }
        }

        // Each tab is a padded Border around a label, and the label comes back through the out
        // parameter so UpdateTabStyles can recolour it. The text is bottom-heavy: 4 px of top
        // padding and none below.
        Border TabButton(string label, Action onClick, out TextBlock text)
        {
            var txt = new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(TabIdleFg),
                FontSize = 12,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var bg = new Border
            {
                Background = Brushes.Transparent,
                Padding = new Avalonia.Thickness(12, 4, 12, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Avalonia.Thickness(0, 0, 6, 0),
                Child = txt
            };
            // Hover always whitens the label. Leaving only restores the idle colour when the tab
            // is not marked active.
            bg.PointerEntered += (_, _) => txt.Foreground = Brushes.White;
            bg.PointerExited += (_, _) =>
            {
                // UpdateTabStyles writes the "active" marker into Tag. Without this check, moving
                // the pointer off the selected tab would grey it out.
                if ((bg.Tag as string) != "active") txt.Foreground = new SolidColorBrush(TabIdleFg);
            };
            // Clicks act on release and only for the left button. Exceptions from the tab switch
            // are swallowed so the popup stays usable.
            bg.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == MouseButton.Left)
                {
                    try { onClick(); } catch { }
                }
            };
            text = txt;
            return bg;
        }

        void UpdateTabStyles()
        {
            // The Emoji tab is active exactly when neither of the other flags is set, which
            // matches how the switch functions set them.
            bool emojiActive = !gifTabActive && !favTabActive;
            emojiTabText.Foreground = emojiActive ? Brushes.White : new SolidColorBrush(TabIdleFg);
            gifTabText.Foreground = gifTabActive ? Brushes.White : new SolidColorBrush(TabIdleFg);
            favTabText.Foreground = favTabActive ? Brushes.White : new SolidColorBrush(TabIdleFg);
            // The Tag written here is what the hover-exit handler in TabButton checks.
            emojiTabBg.Tag = emojiActive ? "active" : null;
            gifTabBg.Tag = gifTabActive ? "active" : null;
            favTabBg.Tag = favTabActive ? "active" : null;
            // The underline follows whichever tab is now active, and it always slides during a tab
            // switch.
            var indicatorTarget = emojiActive ? emojiTabBg : (gifTabActive ? gifTabBg : favTabBg);
            PositionIndicator(indicatorTarget, animate: true);
        }

        void SwitchToEmojiTab()
        {
            // This is already the active view, so nothing is rebuilt and the search text is kept.
            if (!gifTabActive && !favTabActive) return;
            // The flags are cleared before the text is reset, so any TextChanged raised by the
            // reset takes the emoji branch instead of scheduling a GIF search.
            gifTabActive = false; favTabActive = false;
            gifPanel.IsVisible = false;
            body.IsVisible = true;
            searchHost.IsVisible = true;
            searchPlaceholder.Text = "Search emoji…";
            searchBox.Text = "";
            // The grid is rebuilt unfiltered, which also restores the recents section and the
            // anchors the rail buttons use.
            RenderEmojiContent(null);
            UpdateTabStyles();
        }

        void SwitchToGifTab()
        {
            // A repeat click on the GIF tab keeps the current results and query.
            if (gifTabActive) return;
            // The GIF flag is set before the text is cleared, so TextChanged handlers that run
            // during the reset see the GIF tab as active.
            gifTabActive = true; favTabActive = false;
            body.IsVisible = false;
            gifPanel.IsVisible = true;
            searchHost.IsVisible = true;
            searchPlaceholder.Text = "Search GIFs…";
            searchBox.Text = "";
            // Loads trending GIFs in the background. The returned task is not awaited because the
            // function shows its own loading and error states.
            _ = FetchAndPopulateGifsAsync(null);
            UpdateTabStyles();
        }

        void SwitchToFavoritesTab()
        {
            // A repeat click on Favorites does not refetch.
            if (favTabActive) return;
            favTabActive = true; gifTabActive = false;
            body.IsVisible = false;
            gifPanel.IsVisible = true;
            // Search is hidden on Favorites, and the TextChanged handler has no branch for this
            // tab.
            searchHost.IsVisible = false;
            // The local snapshot is drawn immediately and may be redrawn after the server refresh
            // completes.
            _ = ShowFavoritesAsync();
            UpdateTabStyles();
        }

        // A 30x30 rail button showing an 18 px glyph with a tooltip. Like the tabs, it acts on
        // left-button release and swallows exceptions from the action.
        Border RailButton(string glyph, string tooltip, Action onClick)
        {
            var btn = new Border
            {
                Width = 30, Height = 30,
                Margin = new Avalonia.Thickness(5, 3, 5, 3),
                CornerRadius = new Avalonia.CornerRadius(6),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = BuildTwemojiGlyph(glyph, 18),
            };
            ToolTip.SetTip(btn, tooltip);
            var hoverBg = new SolidColorBrush(RailHover);
            btn.PointerEntered += (_, _) => btn.Background = hoverBg;
            btn.PointerExited += (_, _) => btn.Background = Brushes.Transparent;
            btn.PointerReleased += (_, lo) =>
            {
                if (lo.InitialPressMouseButton == MouseButton.Left)
                    try { onClick(); } catch { }
            };
            return btn;
        }

        // A 28x28 cell with a 22 px glyph. With a 1 px margin, each cell takes 30 px in its grid.
        Border CellForEmoji(string em)
        {
            var hoverBg = new SolidColorBrush(CellHover);
            var cell = new Border
            {
                Width = 28, Height = 28,
                Margin = new Avalonia.Thickness(1),
                Background = Brushes.Transparent,
                CornerRadius = new Avalonia.CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = BuildTwemojiGlyph(em, 22),
            };
            cell.PointerEntered += (_, _) => cell.Background = hoverBg;
            cell.PointerExited += (_, _) => cell.Background = Brushes.Transparent;
            // Insertion fires on press, not release. The pick joins recents right away, but the
            // recents section only shows it on the next render of the emoji content.
            cell.PointerPressed += (_, _) =>
            {
                try { insertEmoji(em); PushEmojiRecent(em); } catch { }
            };
            return cell;
        }

        Avalonia.Controls.Control BuildCategoryGrid(IEnumerable<string> emojis)
        {
            // Nine columns of 30 px cells need 270 px. The scroller column is 360 - 2 (border) -
            // 40 (rail) - 16 (panel margins) = 302 px, which leaves room for a scrollbar.
            var grid = new UniformGrid { Columns = 9 };
            foreach (var em in emojis) grid.Children.Add(CellForEmoji(em));
            return grid;
        }

        // Titles are shown uppercase in a small grey font, and the same control is stored as the
        // scroll anchor for its section.
        Control SectionHeader(string title) => new TextBlock
        {
            Text = title.ToUpperInvariant(),
            Foreground = new SolidColorBrush(HeaderFg),
            FontSize = 10.5,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(4, 4, 0, 4),
        };

        // Rebuilds the emoji list for a filter. Null or whitespace shows recents plus every
        // category; otherwise only the matching entries of each category, with empty categories
        // omitted.
        void RenderEmojiContent(string? filter)
        {
            // Clearing the anchors along with the panel means the rail can never scroll to a
            // header from an earlier render.
            contentPanel.Children.Clear();
            sectionAnchors.Clear();
            bool hasFilter = !string.IsNullOrWhiteSpace(filter);
            // The query is trimmed and lowercased to match the lowercase keywords. Example: "
            // Heart " becomes "heart", which matches "red heart love" and the other heart entries.
            var f = (filter ?? "").Trim().ToLowerInvariant();

            // Recents appear only when no filter is set, and only once something has been picked.
            if (!hasFilter && _emojiRecents.Count > 0)
            {
                var hdr = SectionHeader("Recently used");
                // The double-underscore key cannot clash with any category name in the catalogue.
                sectionAnchors["__recents__"] = hdr;
                contentPanel.Children.Add(hdr);
                // The grid is built from a copy of the recents list, not from the live list that
                // later picks will change.
                contentPanel.Children.Add(BuildCategoryGrid(_emojiRecents.ToList()));
            }

            foreach (var cat in EmojiCategories)
            {
                // An entry matches if its keywords or its own glyph contain the query, so pasting
                // an emoji into the search finds that emoji.
                var matches = cat.Entries
                    .Where(e => !hasFilter || e.Keywords.Contains(f) || e.Char.Contains(f))
                    .Select(e => e.Char).ToList();
                if (matches.Count == 0) continue;
                var hdr = SectionHeader(cat.Name);
                sectionAnchors[cat.Name] = hdr;
                contentPanel.Children.Add(hdr);
                contentPanel.Children.Add(BuildCategoryGrid(matches));
            }
            // Nothing was added, which only happens when a filter matched no entry (unfiltered,
            // every category has entries), so a message replaces the empty list.
            if (contentPanel.Children.Count == 0)
            {
                contentPanel.Children.Add(new TextBlock
                {
                    Text = "No matches",
                    Foreground = new SolidColorBrush(SubtleFg),
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 24, 0, 0),
                });
            }
        }

        // Converts the header's position into contentPanel coordinates and scrolls so the header
        // sits at the top. The offset is clamped to 0 or more, and failures are ignored.
        void ScrollToSection(Control el)
        {
            try
            {
                var pos = el.TranslatePoint(new Avalonia.Point(0, 0), contentPanel) ?? new Avalonia.Point(0, 0);
                scroller.Offset = scroller.Offset.WithY(Math.Max(0, pos.Y));
            }
            catch { }
        }

        // Jumps to the recents header when it exists. Otherwise, with no recents or while
        // filtering, it scrolls to the top.
        void ScrollToRecents()
        {
            if (sectionAnchors.TryGetValue("__recents__", out var el)) ScrollToSection(el);
            else scroller.Offset = scroller.Offset.WithY(0);
        }

        // ---------- GIF helpers ----------
        Control BuildGifCell(GifPick g)
        {
            // A 110 px tall rounded card on a near-black background. It sends its GIF when
            // clicked, and it holds the preview, a spinner and a favorite toggle.
            var cell = new Border
            {
                Margin = new Avalonia.Thickness(6),
                CornerRadius = new Avalonia.CornerRadius(8),
                ClipToBounds = true,
                Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x0E, 0x0F)),
                Cursor = new Cursor(StandardCursorType.Hand),
                Height = 110,
            };
            // ClipToBounds alone clips to the rectangle, so a rounded geometry with the same 8 px
            // radius as the border is rebuilt whenever the cell's size changes, trimming the GIF
            // corners.
            cell.SizeChanged += (_, __) =>
                cell.Clip = new Avalonia.Media.RectangleGeometry(
                    new Avalonia.Rect(0, 0, cell.Bounds.Width, cell.Bounds.Height))
                {
                    RadiusX = 8,
                    RadiusY = 8,
                };
            var content = new Grid();
            // The preview starts fully transparent and becomes visible in the GifPlayer callback
            // below.
            var img = new Avalonia.Controls.Image
            {
                Stretch = Avalonia.Media.Stretch.UniformToFill,
                Height = 110,
                Opacity = 0,
            };
            content.Children.Add(img);
            // Spinner overlay shown until the GIF preview has loaded.
            var spinRing = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 22,
                Height = 22,
                Stroke = new SolidColorBrush(Accent),
                StrokeThickness = 2,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 7, 100 },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = RelativePoint.Center,
            };
            // One turn every 850 ms, repeated forever. The ring's dash array {7, 100} is scaled by
            // the 2 px stroke into a 14 px dash followed by a 200 px gap, longer than the roughly
            // 69 px circumference, so only a short arc is drawn and appears to spin.
            var spin = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(850),
                IterationCount = IterationCount.Infinite,
                Children =
                {
                    new KeyFrame { Cue = new Cue(0), Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(0deg)")) } },
                    new KeyFrame { Cue = new Cue(1), Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(360deg)")) } },
                }
            };
            CancellationTokenSource? spinCts = null;
            // The loop starts when the ring joins the visual tree, and the null check keeps a
            // repeat attach from starting a second loop.
            spinRing.AttachedToVisualTree += (_, _) =>
            {
                if (spinCts is not null) return;
                spinCts = new CancellationTokenSource();
                AnimLoop.Start(spin, spinRing, spinCts.Token);
            };
            // Detaching cancels the token handed to AnimLoop.Start and clears it, so a later
            // attach can start afresh.
            spinRing.DetachedFromVisualTree += (_, _) =>
            {
                spinCts?.Cancel();
                spinCts = null;
            };
            content.Children.Add(spinRing);
            cell.Child = content;
            // When loading ends, the callback removes the spinner. On success the preview fades in
            // over 180 ms; otherwise opacity is set to 1 with no transition.
            GifPlayer.Attach(img, g.PreviewUrl, (ok) =>
            {
                // Removing the ring detaches it, which triggers the DetachedFromVisualTree handler
                // above and cancels its spin token.
                content.Children.Remove(spinRing);
                if (ok)
                {
                    img.Transitions = new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180) },
                    };
                }
                img.Opacity = 1;
            }, 0);

            // Heart overlay toggling the favorite state.
            var favBrush = new SolidColorBrush(Accent);
            // The heart outline is defined in roughly 16x16 units and scaled uniformly into 15x15.
            // It is filled and stroked in the accent colour when the send URL is already a
            // favorite, and outlined in white otherwise.
            var heartPath = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M8,14 C8,14 1,9.5 1,5.2 C1,2.8 2.8,1 5,1 C6.4,1 7.6,1.9 8,3 C8.4,1.9 9.6,1 11,1 C13.2,1 15,2.8 15,5.2 C15,9.5 8,14 8,14 Z"),
                Stretch = Avalonia.Media.Stretch.Uniform,
                Width = 15, Height = 15,
                StrokeThickness = 1.4,
                Fill = GifFavorites.IsFavorite(g.SendUrl) ? favBrush : Brushes.Transparent,
                Stroke = GifFavorites.IsFavorite(g.SendUrl) ? favBrush : (Avalonia.Media.IBrush)Brushes.White,
            };
            // Dark badge behind the heart for readable contrast over any GIF background; pinned top-right.
            var heartBtn = new Border
            {
                Width = 26, Height = 26,
                CornerRadius = new Avalonia.CornerRadius(13),
                Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(0, 6, 6, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = heartPath,
            };
            // e.Handled is set before the first await. This stops the cell's own release handler,
            // which would send the GIF, from also running for a heart click.
            heartBtn.PointerReleased += async (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                e.Handled = true;
                // The result is treated as the state after the toggle: true paints the heart
                // filled and false returns it to the white outline.
                bool wasFav = await GifFavorites.ToggleAsync(g.SendUrl);
                heartPath.Fill = wasFav ? favBrush : Brushes.Transparent;
                heartPath.Stroke = wasFav ? favBrush : (Avalonia.Media.IBrush)Brushes.White;
                // Only in the Favorites view does unfavoriting remove the cell from the grid at
                // once; in the GIF view the cell stays and just changes its heart.
                if (favTabActive && !wasFav)
                {
                    // Unfavoriting from the Favorites view also yanks the cell off screen so the user sees an immediate effect.
                    try { gifGrid.Children.Remove(cell); } catch { }
                }
            };
            content.Children.Add(heartBtn);

            // Releasing the left button anywhere else on the card passes the full-size URL to
            // sendGif, and exceptions from the callback are swallowed.
            cell.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                try { sendGif(g.SendUrl); } catch { }
            };
            return cell;
        }

        async Task FetchAndPopulateGifsAsync(string? q)
        {
            // Takes a new generation number before anything awaits. Example: this fetch gets 3,
            // the user switches tabs and back, which starts fetch 4, and when fetch 3 returns, 3 ≠
            // 4 and its results are dropped.
            int gen = ++gifFetchGen;
            gifGrid.Children.Clear();
            // One column while the single "Loading..." line is shown, so it centres across the
            // full width.
            gifGrid.Columns = 1;
            gifGrid.Children.Add(new TextBlock
            {
                Text = "Loading...",
                Foreground = new SolidColorBrush(SubtleFg),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 24, 0, 0),
            });
            var results = await FetchGifsAsync(q);
            // Results are discarded if a newer fetch started or the user left the GIF tab, so a
            // slow reply cannot overwrite what is now on screen.
            if (gen != gifFetchGen || !gifTabActive) return;
            gifGrid.Children.Clear();
            // An empty result shows either "No GIFs found" or the stored failure reason, depending
            // on whether _lastGifFetchError is set.
            if (results.Count == 0)
            {
                // Surface the actual failure (rate-limit / network / decode) instead of a vague "No GIFs found".
                gifGrid.Columns = 1;
                gifGrid.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(_lastGifFetchError) ? "No GIFs found" : "GIFs unavailable: " + _lastGifFetchError,
                    Foreground = new SolidColorBrush(SubtleFg),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(8, 24, 8, 0),
                });
                return;
            }
            // Two columns again before adding the cells, since the loading state switched to one.
            gifGrid.Columns = 2;
            foreach (var g in results) gifGrid.Children.Add(BuildGifCell(g));
        }

        // Synchronously redraws the grid from GifFavorites' current snapshot, showing a hint when
        // there are no favorites.
        void ShowFavoritesImmediate()
        {
            gifGrid.Children.Clear();
            // The snapshot is an array of URLs, and each URL serves as both preview and send URL
            // for its cell.
            var favs = GifFavorites.Snapshot();
            if (favs.Length == 0)
            {
                gifGrid.Columns = 1;
                gifGrid.Children.Add(new TextBlock
                {
                    Text = "No favorites yet. Tap the heart on any GIF to save it here.",
                    Foreground = new SolidColorBrush(SubtleFg),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MaxWidth = 240,
                    Margin = new Avalonia.Thickness(8, 60, 8, 0),
                });
                return;
            }
            gifGrid.Columns = 2;
            // Cells keep the snapshot's order, and each one gets the same heart, spinner and send
            // behaviour as a search result.
            foreach (var u in favs)
                gifGrid.Children.Add(BuildGifCell(new GifPick { PreviewUrl = u, SendUrl = u }));
        }
        async Task ShowFavoritesAsync()
        {
            // The local list is drawn first, so the view fills in immediately before any server
            // round trip.
            ShowFavoritesImmediate();
            // Render the local snapshot at once, then refresh from the server and re-render only
            // if the count changed or this was the first load.
            int before = GifFavorites.Count;
            // The count and the loaded flag are captured before the forced reload, so the code can
            // tell afterwards whether it should redraw.
            bool hadLoaded = GifFavorites.LoadedOnce;
            // Forces a reload from the server even if favorites were loaded before.
            await GifFavorites.EnsureLoadedAsync(force: true);
            // A redraw happens only if the user is still on Favorites and either the count changed
            // or this was the first load.
            if (favTabActive && (GifFavorites.Count != before || !hadLoaded)) ShowFavoritesImmediate();
        }

        // The recents button comes first, followed by one button per category in catalogue order.
        railStack.Children.Add(RailButton("🕓", "Recently used", ScrollToRecents));
        foreach (var cat in EmojiCategories)
        {
            var catName = cat.Name; // closure
            // Each button looks up its category's anchor at click time, so it follows the most
            // recent render; a category hidden by the filter has no anchor, and the click does
            // nothing.
            railStack.Children.Add(RailButton(cat.IconGlyph, catName, () =>
            {
                if (sectionAnchors.TryGetValue(catName, out var el)) ScrollToSection(el);
            }));
        }

        // Creating the tabs here fills in the null-forgiving fields that UpdateTabStyles and the
        // hover logic rely on. It also adds the tabs left to right, which fixes the indicator's x
        // positions.
        emojiTabBg = TabButton("Emoji", () => SwitchToEmojiTab(), out emojiTabText);
        gifTabBg = TabButton("GIF", () => SwitchToGifTab(), out gifTabText);
        favTabBg = TabButton("Favorites", () => SwitchToFavoritesTab(), out favTabText);
        tabRow.Children.Add(emojiTabBg);
        tabRow.Children.Add(gifTabBg);
        tabRow.Children.Add(favTabBg);

        // The first render happens before the popup is shown, so the emoji grid is ready when the
        // entrance animation plays.
        RenderEmojiContent(null);

        // Every edit updates the placeholder. The GIF tab gets a debounced search, the Emoji tab
        // re-filters at once, and Favorites does nothing.
        searchBox.TextChanged += (_, _) =>
        {
            searchPlaceholder.IsVisible = string.IsNullOrEmpty(searchBox.Text);
            if (gifTabActive)
            {
                // Debounce GIF search: snapshot the query, wait 280 ms, then fetch only if the
                // text hasn't changed and the GIF tab is still open.
                var snapshot = searchBox.Text ?? "";
                // Posted at Background priority, and the 280 ms delay follows. Example: typing
                // "c", "ca" and "cat" quickly queues three tasks, and only the one whose snapshot
                // still equals the box text, "cat", fetches.
                Dispatcher.UIThread.Post(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(280);
                    // The task stops if the text changed during the delay or the GIF tab was left.
                    if ((searchBox.Text ?? "") != snapshot || !gifTabActive) return;
                    await FetchAndPopulateGifsAsync(snapshot);
                }, DispatcherPriority.Background);
            }
            else if (!favTabActive)
            {
                // The emoji list filters on every keystroke with no delay, since it only searches
                // the in-memory catalogue.
                RenderEmojiContent(searchBox.Text);
            }
            // Favorites tab deliberately ignores searchBox.
        };

        // ---------- AttachedToVisualTree wiring ----------
        shell.AttachedToVisualTree += (_, _) =>
        {
            // Snap the sliding tab indicator to the active tab once layout lands.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Posted at Loaded priority so the tabs have measured bounds. The underline then
                // snaps into place without animating on first show.
                var active = !gifTabActive && !favTabActive ? emojiTabBg
                           : gifTabActive ? gifTabBg : favTabBg;
                PositionIndicator(active, animate: false);
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        };

        // The caller gets the shell with the emoji grid already rendered. Its opacity and scale
        // stay at their start values until the entrance action runs.
        return shell;
    }
}
