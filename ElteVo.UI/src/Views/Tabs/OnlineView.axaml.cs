/*
 * Shows the other users who are online, grouped by distance, and refreshes the list every 25
 * seconds while the control is in the visual tree. Attaching starts a timer and fires an immediate
 * refresh; detaching stops the timer. Each refresh fetches entries from SignalRService, stores
 * them in _entries, warms the avatar and profile caches, rewrites the header texts, and then
 * rebuilds every row. Rows are laid out by absolute position on fixed-size canvases. Avatar, badge
 * and name-colour lookups that finish later call ScheduleRefreshRender, which folds them into one
 * background-priority rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Controls;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Views.Tabs
{
    [global::ArmDot.Client.HideStringsAttribute]
    [global::ArmDot.Client.ObfuscateControlFlowAttribute]
    public partial class OnlineView : UserControl
    {
        /// <summary>
        /// Fixed row size that the canvas positions in BuildRow assume, such as the action button
        /// at x=380 inside the 420-wide row.
        /// </summary>
        private const double RowWidth = 420;
        private const double RowHeight = 52;
        private static readonly Color UsernameColor = Color.Parse("#DCDDDE");
        private static readonly Color SubTextColor = Color.Parse("#64645F");
        private static readonly Color OnlineDotColor = Color.Parse("#43B581");
        private static readonly Color IconBtnBg = Color.Parse("#181818");
        private static readonly Color AddHoverColor = Color.Parse("#FFE765");
        private static readonly Color IconGlyph = Color.Parse("#D2D2C8");
        private static readonly Color IconGlyphOff = Color.Parse("#4A4A4A");
        private static readonly Color IconGlyphOnAccent = Color.Parse("#141414");

        private static SolidColorBrush Brush(Color c)
        {
            // Packs ARGB into one uint key, so equal colours share one cached brush instance;
            // opaque #43B581 becomes 0xFF43B581.
            uint key = ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
            if (BrushCache.TryGetValue(key, out SolidColorBrush? found)) return found;
            SolidColorBrush b = new SolidColorBrush(c, 1.0);
            BrushCache[key] = b;
            return b;
        }
        /// <summary>
        /// Null means stopped; StartTimer uses that null check to avoid creating a second timer.
        /// </summary>
        private DispatcherTimer? _timer;
        /// <summary>
        /// Set while a fetch is awaiting so that timer ticks and re-attaches do not start
        /// overlapping requests.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True while a coalesced rebuild is posted but has not yet run.
        /// </summary>
        private bool _renderQueued;
        /// <summary>
        /// Kept in the order the service returns; RenderList only starts a new section when the
        /// band changes, so it relies on that order.
        /// </summary>
        private List<SignalRService.OnlineUserEntry> _entries = new();
        private static readonly Dictionary<uint, SolidColorBrush> BrushCache = new();
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(25);

        public OnlineView()
        {
            InitializeComponent();

            // A control that is detached and then re-attached gets a fresh timer, because
            // StopTimer nulls the old one.
            AttachedToVisualTree += (_, _) =>
            {
                StartTimer();
                // Fire-and-forget is fine here because RefreshAsync catches and logs its own
                // failures.
                _ = RefreshAsync();
            };
            DetachedFromVisualTree += (_, _) => StopTimer();

            // Show something immediately instead of a blank gap while the first request is in
            // flight.
            RenderEmpty("Looking for producers...");
        }

        private void StartTimer()
        {
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = RefreshInterval };
            // A tick that lands while a fetch is still pending is dropped by the _loading guard in
            // RefreshAsync.
            _timer.Tick += (_, _) => _ = RefreshAsync();
            _timer.Start();
        }

        private void StopTimer()
        {
            _timer?.Stop();
            // Clearing the field lets the next StartTimer build a new timer instead of returning
            // early.
            _timer = null;
        }

        private async Task RefreshAsync()
        {
            // Skips the call rather than queuing it, so at most one request is in flight at a
            // time.
            if (_loading) return;
            _loading = true;
            try
            {
                var result = await SignalRService.Instance.GetOnlineUsersAsync(60);

                // Throttled: keep showing what we have rather than flashing an empty state.
                if (result.Throttled) return;

                // Replaces the whole list, which also discards RequestPending flags set locally by
                // the add-friend button.
                _entries = result.Entries;
                // The notice shows whenever the result reports that this user is not listed.
                HiddenNotice.IsVisible = !result.Listed;

                // Pull every listed pfp straight into the shared avatar cache.
                try
                {
                    // Cache warming sits in its own try, so a failure there still lets the header
                    // and list update.
                    Avatars.WarmPfps(_entries.Select(x => x.ProfilePic).Where(p => !string.IsNullOrEmpty(p)));

                    // Prefetch the full profiles for whoever's in view, so cosmetics and name
                    // colours are resolved without a request the moment a row is drawn.
                    Avatars.PrefetchProfiles(_entries.Select(x => x.Username));
                }
                catch { }

                // The header count comes from the number of entries that were returned.
                UpdateHeader(result.OnlineNow);
                RenderList();
            }
            catch (Exception ex)
            {
                UiLog.Add("Online refresh failed: " + ex.Message);
            }
            finally
            {
                _loading = false;
            }
        }

        private void UpdateHeader(int onlineNow)
        {
            int total = _entries.Count;
            // Counts entries in bands 0 and 1, meaning the same country or close by; any value
            // below 0 is counted as well.
            int near = _entries.Count(e => e.Proximity <= 1);

            // For example, three entries give "3 producers online".
            OnlineCountText.Text = total switch
            {
                0 => "Nobody else is online right now",
                1 => "1 producer online",
                _ => $"{total} producers online",
            };

            OnlineHintText.Text = near > 0
                ? $"{near} close to you. Closest connections are listed first."
                : "Sorted by distance, so the people you connect to best come first.";
        }

        private void RenderList()
        {
            // Old rows are removed before the new ones are added, so each render rebuilds the list
            // from scratch.
            OnlineListItems.Children.Clear();

            if (_entries.Count == 0)
            {
                RenderEmpty("Nobody else is online right now");
                return;
            }

            // Starting at -1 makes the first entry always emit a header, and that first header
            // gets the tighter top margin. Proximities 0,0,1,3,5 give three headers: country,
            // close, further. The 5 clamps to 3, so it joins the "further" section.
            int lastBand = -1;
            foreach (var entry in _entries)
            {
                // Clamping maps out-of-range proximities onto the outer bands, so BandTitle only
                // ever sees 0 to 3.
                int band = Math.Clamp(entry.Proximity, 0, 3);
                if (band != lastBand)
                {
                    OnlineListItems.Children.Add(BuildSectionHeader(BandTitle(band), first: lastBand < 0));
                    lastBand = band;
                }
                OnlineListItems.Children.Add(BuildRow(entry));
            }
        }

        /// <summary>
        /// Band 3 falls to the default arm, which gives "FURTHER AWAY".
        /// </summary>
        private static string BandTitle(int band) => band switch
        {
            0 => "IN YOUR COUNTRY",
            1 => "CLOSE TO YOU",
            2 => "SAME CONTINENT",
            _ => "FURTHER AWAY",
        };

        /// <summary>A row's name line: the name (trimmed to <paramref name="maxWidth"/>) with the user's badges beside it.</summary>
        internal static StackPanel BuildNameLine(string username, string text, IBrush nameBrush, double maxWidth)
        {
            // Long names are cut with an ellipsis at maxWidth, so the badges beside the name stay
            // visible.
            var name = new TextBlock
            {
                Text = text,
                Foreground = nameBrush,
                FontSize = 13,
                Height = 18,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxWidth = maxWidth,
            };

            // Badges belong beside the name.
            var namePanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };
            // Badges load into their own panel at size 14, which sits 6px to the right of the
            // name.
            Avatars.LoadBadgesInto(namePanel, username, 14);

            return new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children = { name, namePanel },
            };
        }

        /// <summary>
        /// The first header gets 4px of top space and later headers get 16px, which separates the
        /// bands.
        /// </summary>
        internal static Control BuildSectionHeader(string text, bool first) => new TextBlock
        {
            Text = text,
            Classes = { "sectionHeader" },
            Margin = new Thickness(5, first ? 4 : 16, 0, 8),
        };

        /// <summary>
        /// Replaces all list content. The constructor uses it for the loading placeholder, and
        /// RenderList uses it when there are no entries.
        /// </summary>
        private void RenderEmpty(string text)
        {
            OnlineListItems.Children.Clear();
            OnlineListItems.Children.Add(new StackPanel
            {
                Margin = new Thickness(0, 40, 0, 0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        Text = text,
                        FontSize = 12,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brush(Color.Parse("#85857B")),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "Check back in a bit, or start a session and invite someone.",
                        FontSize = 10.5,
                        Foreground = Brush(Color.Parse("#5A5A54")),
                        TextAlignment = Avalonia.Media.TextAlignment.Center,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    },
                },
            });
        }

        /// <summary>
        /// Each row is a clipped canvas inside a border, and the border's 4px bottom margin spaces
        /// the rows apart.
        /// </summary>
        private Control BuildRow(SignalRService.OnlineUserEntry entry)
        {
            var canvas = new Canvas
            {
                Width = RowWidth,
                Height = RowHeight,
                ClipToBounds = true,
            };

            var wrapper = new Border
            {
                Width = RowWidth,
                Height = RowHeight,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 4),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Child = canvas,
            };

            // Reuse the app’s shared avatar cache instead of fetching the same pfp per row.
            string chosenPfp = Avatars.Resolve(entry.Username, ScheduleRefreshRender).Item3;

            // The entry's own colour and picture win; the default colour and the cached pfp are
            // used only when those are empty. onResolved triggers a list rebuild once the
            // cosmetics arrive.
            var avatarBorder = Avatars.BuildWithCosmetics(
                entry.Username,
                string.IsNullOrEmpty(entry.AvatarColor) ? "#5865F2" : entry.AvatarColor,
                string.IsNullOrEmpty(entry.ProfilePic) ? chosenPfp : entry.ProfilePic,
                entry.Username,
                40,
                animatedEffects: true,
                onResolved: ScheduleRefreshRender);

            // Entries come from a single list endpoint, so open the card from the data we
            // already have.
            ProfileCard.AttachUser(avatarBorder,
                () => (entry.Username, entry.Username,
                    string.IsNullOrEmpty(entry.AvatarColor) ? "#5865F2" : entry.AvatarColor, false));

            // A 40px avatar at top 6 leaves 6px above and below in the 52px row.
            Canvas.SetLeft(avatarBorder, 15);
            Canvas.SetTop(avatarBorder, 6);
            canvas.Children.Add(avatarBorder);

            // online, always. There's no idle/dnd data coming through this endpoint.
            var dot = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 11,
                Height = 11,
                Fill = Brush(OnlineDotColor),
                Stroke = Brush(Color.Parse("#141414")),
                StrokeThickness = 2,
            };
            // The avatar covers x 15 to 55 and y 6 to 46, so placing the dot at (44,35) overlaps
            // the avatar's bottom-right corner.
            Canvas.SetLeft(dot, 44);
            Canvas.SetTop(dot, 35);
            canvas.Children.Add(dot);

            // The name starts just past the avatar and is capped at 175px, which keeps it clear of
            // the action button at x=380.
            var nameLine = BuildNameLine(entry.Username, entry.Username,
                Avatars.ResolveNameBrush(entry.Username, Brush(UsernameColor), ScheduleRefreshRender), 175);
            Canvas.SetLeft(nameLine, 65);
            Canvas.SetTop(nameLine, 8);
            canvas.Children.Add(nameLine);

            var sub = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };

            // Codes that are not valid give no flag, and the sub-line then starts with its text.
            var emoji = FlagEmoji(entry.Country);
            if (emoji != null)
                sub.Children.Add(EmojiPicker.BuildTwemojiGlyph(emoji, 12));

            sub.Children.Add(new TextBlock
            {
                Text = BuildSubLine(entry),
                Foreground = Brush(SubTextColor),
                FontSize = 11,
                MaxWidth = 280,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            });
            // The sub-line sits below the name line and shares its left edge at x=65.
            Canvas.SetLeft(sub, 65);
            Canvas.SetTop(sub, 25);
            canvas.Children.Add(sub);

            var action = BuildAction(entry);
            Canvas.SetLeft(action, 380);
            Canvas.SetTop(action, 14);
            canvas.Children.Add(action);

            // Returns the wrapper, but the action button's parent stays the inner canvas, which
            // ReplaceAction relies on.
            return wrapper;
        }

        /// The country is a plain ISO-3166 alpha-2 code ("US", "GB"), so the flag is derived
        /// from it. Returns null for anything that isn't one.
        private static string? FlagEmoji(string? iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            // Trimming and upper-casing accept input such as " gb " as GB.
            string code = iso.Trim().ToUpperInvariant();
            // After upper-casing, the letter check leaves only 'A' to 'Z', so each offset below
            // falls between 0 and 25.
            if (code.Length != 2 || !char.IsAsciiLetter(code[0]) || !char.IsAsciiLetter(code[1]))
                return null;

            // Regional indicator symbols sit at U+1F1E6 ('A') through U+1F1FF ('Z').
            int first = 0x1F1E6 + (code[0] - 'A');
            // For GB the offsets are 6 and 1, which give U+1F1EC and U+1F1E7.
            int second = 0x1F1E6 + (code[1] - 'A');
            return char.ConvertFromUtf32(first) + char.ConvertFromUtf32(second);
        }

        private static string BuildSubLine(SignalRService.OnlineUserEntry entry)
        {
            var parts = new List<string>(2);

            // Prefers the full country name, then the raw code, and otherwise an empty string.
            var place = !string.IsNullOrWhiteSpace(entry.CountryName) ? entry.CountryName
                : !string.IsNullOrWhiteSpace(entry.Country) ? entry.Country
                : "";

            if (place.Length > 0) parts.Add(place);
            else parts.Add("Region unknown");

            if (entry.InSession) parts.Add("In session");

            // For example, an empty CountryName with Country "DE" and InSession set gives "DE · In
            // session".
            return string.Join(" · ", parts);
        }

        /// Right-hand affordance for a row. It stays a flat glyph until hovered, so a column of
        /// bright buttons doesn't compete with the avatars for attention.
        private Control BuildAction(SignalRService.OnlineUserEntry entry)
        {
            // Friendship is checked before the pending flag, so a friend never shows the pending
            // icon.
            if (entry.IsFriend)
            {
                var alreadyFriends = BuildIconButton("check-line", enabled: false);
                ToolTip.SetTip(alreadyFriends, "Already friends");
                return alreadyFriends;
            }

            if (entry.RequestPending)
            {
                var pending = BuildIconButton("user-add-line", enabled: false);
                ToolTip.SetTip(pending, "Request sent");
                return pending;
            }

            var btn = BuildIconButton("user-add-line", enabled: true);
            ToolTip.SetTip(btn, $"Add {entry.Username}");

            btn.Click += async (_, _) =>
            {
                var friends = ElteVo.Program.FriendsManager;
                // Returns while the button is still enabled, so the user can click again once the
                // manager exists.
                if (friends == null)
                {
                    UiLog.Add("Online add-friend skipped: FriendsManager unavailable.");
                    return;
                }

                // Disabling during the request blocks double sends, and the hover handler also
                // ignores a disabled button.
                btn.IsEnabled = false;
                bool ok = false;
                try
                {
                    ok = await friends.SendFriendRequestAsync(entry.Username);
                }
                catch (Exception ex)
                {
                    UiLog.Add("Online add-friend failed: " + ex.Message);
                }

                // ok stays false when the call throws, so a failure and a refusal both re-enable
                // the button.
                if (ok)
                {
                    // Marking the entry means any coalesced rebuild before the next fetch draws
                    // the disabled pending icon instead of an add button.
                    entry.RequestPending = true;
                    var sent = BuildIconButton("user-add-line", enabled: false);
                    ToolTip.SetTip(sent, "Request sent");
                    // Only this one cell is swapped, so the other rows and their loaded avatars
                    // stay as they are.
                    ReplaceAction(btn, sent);
                }
                else
                {
                    // Keep it clickable so they can have another go.
                    btn.IsEnabled = true;
                }
            };

            return btn;
        }

        /// <summary>
        /// Hover handlers are attached only to buttons that start enabled, so disabled icons stay
        /// flat on hover.
        /// </summary>
        private static Button BuildIconButton(string icon, bool enabled)
        {
            var glyph = new TintedIcon
            {
                Icon = icon,
                Tint = Brush(enabled ? IconGlyph : IconGlyphOff),
                Width = 14,
                Height = 14,
            };

            var btn = new Button
            {
                Classes = { "smallIcon" },
                IsEnabled = enabled,
                Background = Brush(IconBtnBg),
                Content = glyph,
            };

            if (enabled)
            {
                btn.PointerEntered += (_, _) =>
                {
                    if (!btn.IsEnabled) return;
                    btn.Background = Brush(AddHoverColor);
                    glyph.Tint = Brush(IconGlyphOnAccent);
                };
                btn.PointerExited += (_, _) =>
                {
                    btn.Background = Brush(IconBtnBg);
                    // On exit the tint is restored according to the button's current state, so a
                    // button disabled mid-hover returns to the dimmed glyph.
                    glyph.Tint = Brush(btn.IsEnabled ? IconGlyph : IconGlyphOff);
                };
            }

            return btn;
        }

        /// Swaps the action cell in place once a request goes out, rather than rebuilding the
        /// whole list.
        private static void ReplaceAction(Control old, Control replacement)
        {
            // Returns without change when the old control is not on a Canvas.
            if (old.Parent is not Canvas canvas) return;

            // Copies the old control's canvas position so the replacement appears in exactly the
            // same spot.
            Canvas.SetLeft(replacement, Canvas.GetLeft(old));
            Canvas.SetTop(replacement, Canvas.GetTop(old));

            int index = canvas.Children.IndexOf(old);
            // Returns without change when the old control is no longer among the canvas's
            // children.
            if (index < 0) return;
            canvas.Children[index] = replacement;
        }

        /// Coalesces redraw requests from avatar and profile loads into a single list render.
        private void ScheduleRefreshRender()
        {
            // Any callback that arrives while a render is already posted is absorbed by it, so
            // many avatar loads cause a single rebuild.
            if (_renderQueued) return;
            _renderQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _renderQueued = false;
                // Skipping the render when there are no entries keeps a late callback from
                // replacing the "Looking for producers..." placeholder with the empty-list
                // message.
                if (_entries.Count > 0) RenderList();
            }, DispatcherPriority.Background);
        }
    }
}
