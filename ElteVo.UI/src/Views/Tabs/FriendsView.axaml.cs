using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElteVo.Managers;
using ElteVo.Models;
using ElteVo.Services.Cosmetics;
using ElteVo.UI.Controls;
using ElteVo.UI.Diagnostics;
using ElteVo.Utils;

namespace ElteVo.UI.Views.Tabs
{
    /// <summary>
    /// The Friends tab: incoming and sent requests, friends online / in a session / offline, add by
    /// username, remove, and one long-lived chat shown in place of the list. It follows the
    /// signed-in user's <see cref="FriendsManager"/> live (its events may come from any thread)
    /// and raises the accept/decline prompt for collaboration invites.
    /// </summary>
    public partial class FriendsView : UserControl
    {
        private const double RowWidth = 420;
        private const double RowHeight = 52;
        private const double AvatarSize = 40;
        private const int InvitePromptSeconds = 30;

        private static readonly IBrush UsernameBrush = new SolidColorBrush(Color.Parse("#DCDDDE"));
        private static readonly IBrush SubTextBrush = new SolidColorBrush(Color.Parse("#64645F"));
        private static readonly IBrush OnlineDot = new SolidColorBrush(Color.Parse("#43B581"));
        private static readonly IBrush SessionDot = new SolidColorBrush(Color.Parse("#FFE765"));
        private static readonly IBrush OfflineDot = new SolidColorBrush(Color.Parse("#747F8D"));
        private static readonly IBrush DotRing = new SolidColorBrush(Color.Parse("#141414"));
        private static readonly IBrush RowHover = new SolidColorBrush(Color.Parse("#1B1B1B"));
        private static readonly IBrush IconBtnBg = new SolidColorBrush(Color.Parse("#181818"));
        private static readonly IBrush IconGlyph = new SolidColorBrush(Color.Parse("#D2D2C8"));
        private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#FF7A7A"));

        private readonly FriendsManager? _fm;
        private readonly ChatView _chat;
        private bool _renderQueued;
        private FriendsRealtimeBridge? _inviteBridge;

        public FriendsView()
        {
            InitializeComponent();
            // One chat for every friend (it keeps each conversation's messages itself), made with
            // the tab: it listens for messages (notifications while hidden) and session invites
            // (the invite card's Join) from sign-in on.
            _chat = new ChatView();
            _chat.BackRequested += ShowList;
            ChatHost.Content = _chat;

            AddFriendButton.Click += (_, _) => _ = SendRequestFromBoxAsync();
            AddFriendBox.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                _ = SendRequestFromBoxAsync();
            };

            // The manager lives for one sign-in, as this view does (the shell drops its tabs on
            // logout), so these subscriptions end with it.
            _fm = ElteVo.Program.FriendsManager;
            if (_fm != null)
            {
                _fm.FriendsListChanged += OnFriendsChanged;
                _fm.FriendRequestsChanged += OnFriendsChanged;
                _fm.OutgoingRequestsChanged += OnFriendsChanged;
            }

            // Cosmetics are process-wide, so those subscriptions follow the visual tree.
            AttachedToVisualTree += (_, _) =>
            {
                Avatars.LocalCosmeticsChanged += ScheduleRender;
                CosmeticsManager.PeerCosmeticsUpdated += OnPeerCosmeticsUpdated;
                ScheduleRender();
            };
            DetachedFromVisualTree += (_, _) =>
            {
                Avatars.LocalCosmeticsChanged -= ScheduleRender;
                CosmeticsManager.PeerCosmeticsUpdated -= OnPeerCosmeticsUpdated;
            };

            // The invite prompt follows the signed-in session's realtime bridge.
            AttachInviteBridge(ElteVo.UI.Services.CoreBootstrap.RealtimeBridge);
        }

        /// <summary>
        /// Raises the accept/decline prompt for every collaboration invite the bridge reports,
        /// and a note when a friend accepts one of ours.
        /// </summary>
        internal void AttachInviteBridge(FriendsRealtimeBridge? bridge)
        {
            if (bridge == null || ReferenceEquals(bridge, _inviteBridge)) return;
            if (_inviteBridge != null)
            {
                _inviteBridge.InviteReceived -= OnInviteReceived;
                _inviteBridge.InviteAccepted -= OnInviteAccepted;
            }
            _inviteBridge = bridge;
            bridge.InviteReceived += OnInviteReceived;
            bridge.InviteAccepted += OnInviteAccepted;
        }

        private void OnInviteReceived(CollaborationInviteReceivedEventArgs e)
        {
            string from = string.IsNullOrWhiteSpace(e.FromDisplayName) ? e.FromUsername : e.FromDisplayName;
            string inviteId = e.InviteId;
            string sessionId = e.RoomCode;
            NotificationManager.Info("Session invite", $"{from} invited you to their session.",
                new[]
                {
                    new NotificationToastForm.NotificationButton("Accept", () => _ = AcceptInviteAsync(inviteId, sessionId, from)),
                    new NotificationToastForm.NotificationButton("Decline", () => _ = DeclineInviteAsync(inviteId)),
                },
                InvitePromptSeconds);
        }

        private void OnInviteAccepted(string username)
            => NotificationManager.Success("Invite accepted", $"{username} joined your session.");

        private static async Task AcceptInviteAsync(string inviteId, string sessionId, string from)
        {
            bool ok = false;
            try { ok = await ElteVo.Program.SignalRService.AcceptCollaborationInviteAsync(inviteId, sessionId); }
            catch (Exception ex) { UiLog.Add("Invite accept failed: " + ex.Message); }
            if (!ok)
                NotificationManager.Warning("Session ended", $"The invite from {from} is no longer valid.");
        }

        private static async Task DeclineInviteAsync(string inviteId)
        {
            try { await ElteVo.Program.SignalRService.DeclineCollaborationInviteAsync(inviteId); }
            catch (Exception ex) { UiLog.Add("Invite decline failed: " + ex.Message); }
        }

        // ----------------------------------------------------------------------------------
        // Chat
        // ----------------------------------------------------------------------------------

        /// <summary>Shows the chat with <paramref name="friend"/> in place of the list.</summary>
        private void OpenChat(FriendItem friend)
        {
            _chat.SetPartner(friend.Username, ColorHex(friend.AvatarColor), StatusText(friend));
            ListPanel.IsVisible = false;
            ChatHost.IsVisible = true;
        }

        /// <summary>Back from the chat: the list again.</summary>
        private void ShowList()
        {
            ChatHost.IsVisible = false;
            ListPanel.IsVisible = true;
            ScheduleRender();
        }

        // ----------------------------------------------------------------------------------
        // Actions
        // ----------------------------------------------------------------------------------

        private async Task SendRequestFromBoxAsync()
        {
            var name = (AddFriendBox.Text ?? "").Trim();
            // Enter while a request is on its way sends nothing more, as the disabled button does.
            if (name.Length == 0 || _fm == null || !AddFriendButton.IsEnabled) return;
            AddFriendButton.IsEnabled = false;
            bool ok = false;
            try { ok = await _fm.SendFriendRequestAsync(name); }
            catch (Exception ex) { UiLog.Add("Add friend failed: " + ex.Message); }
            finally { AddFriendButton.IsEnabled = true; }

            ShowAddStatus(ok ? $"Friend request sent to {name}." : $"Couldn't send a friend request to {name}.", !ok);
            if (ok) AddFriendBox.Text = "";
        }

        private void ShowAddStatus(string text, bool error)
        {
            AddFriendStatus.Text = text;
            AddFriendStatus.Foreground = error ? ErrorBrush : SubTextBrush;
            AddFriendStatus.IsVisible = true;
        }

        /// <summary>Runs a friends action with its button (if any) disabled; a failure re-enables it and shows <paramref name="failure"/>.</summary>
        private async Task RunActionAsync(Button? button, Func<Task<bool>> action, string failure)
        {
            if (button != null) button.IsEnabled = false;
            bool ok = false;
            try { ok = await action(); }
            catch (Exception ex) { UiLog.Add(failure + ": " + ex.Message); }
            if (!ok)
            {
                if (button != null) button.IsEnabled = true;
                NotificationManager.Error("Friends", failure + ".");
            }
        }

        // ----------------------------------------------------------------------------------
        // Rendering
        // ----------------------------------------------------------------------------------

        private void OnFriendsChanged(object? sender, EventArgs e) => ScheduleRender();

        private void OnPeerCosmeticsUpdated(string _) => ScheduleRender();

        /// <summary>
        /// Coalesces change events (from any thread) into one render on the UI thread. A tab off
        /// screen renders nothing: attaching it renders.
        /// </summary>
        private void ScheduleRender()
        {
            if (_renderQueued) return;
            _renderQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _renderQueued = false;
                if (this.IsAttachedToVisualTree()) Render();
            }, DispatcherPriority.Background);
        }

        private void Render()
        {
            FriendsListItems.Children.Clear();
            if (_fm == null)
            {
                FriendsCountText.Text = "Friends";
                RenderEmpty("Sign in to see your friends.");
                return;
            }

            // Snapshots: the manager's lists are live and may change under a push.
            List<FriendItem> friends;
            List<FriendRequest> incoming;
            try
            {
                friends = _fm.Friends.ToList();
                incoming = _fm.FriendRequests.ToList();
            }
            catch (InvalidOperationException)
            {
                ScheduleRender();
                return;
            }
            var outgoing = _fm.GetOutgoingRequests();

            List<FriendItem> Sorted(Func<FriendItem, bool> keep) =>
                friends.Where(keep).OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
            var inSession = Sorted(f => f.IsOnline && !string.IsNullOrEmpty(f.CurrentSession));
            var online = Sorted(f => f.IsOnline && string.IsNullOrEmpty(f.CurrentSession));
            var offline = Sorted(f => !f.IsOnline);

            int onlineCount = online.Count + inSession.Count;
            FriendsCountText.Text = friends.Count switch
            {
                0 => "Friends",
                1 => $"1 friend, {onlineCount} online",
                _ => $"{friends.Count} friends, {onlineCount} online",
            };

            bool first = true;
            void Section<T>(string title, List<T> items, Func<T, Control> build)
            {
                if (items.Count == 0) return;
                FriendsListItems.Children.Add(OnlineView.BuildSectionHeader($"{title} — {items.Count}", first));
                first = false;
                foreach (var item in items) FriendsListItems.Children.Add(build(item));
            }

            Section("INCOMING REQUESTS", incoming, BuildIncomingRow);
            Section("ONLINE", online, BuildFriendRow);
            Section("IN SESSION", inSession, BuildFriendRow);
            Section("OFFLINE", offline, BuildFriendRow);
            Section("SENT REQUESTS", outgoing, BuildOutgoingRow);

            if (first) RenderEmpty("No friends yet. Add someone by their username above.");
        }

        private void RenderEmpty(string text)
        {
            FriendsListItems.Children.Add(new TextBlock
            {
                Text = text,
                Margin = new Thickness(0, 40, 0, 0),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#85857B")),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        private Control BuildFriendRow(FriendItem f)
        {
            string display = string.IsNullOrWhiteSpace(f.DisplayName) ? f.Username : f.DisplayName;
            string colorHex = ColorHex(f.AvatarColor);
            IBrush dot = !f.IsOnline ? OfflineDot : string.IsNullOrEmpty(f.CurrentSession) ? OnlineDot : SessionDot;
            var (canvas, wrapper) = BuildRowShell(f.Username, display, colorHex, f.ProfilePicBase64, StatusText(f), dot);
            wrapper.Tag = "friend:" + f.Username;

            // A click on the row (not on the avatar, which opens the profile card) opens the chat.
            wrapper.Cursor = new Cursor(StandardCursorType.Hand);
            wrapper.PointerEntered += (_, _) => wrapper.Background = RowHover;
            wrapper.PointerExited += (_, _) => wrapper.Background = Brushes.Transparent;
            wrapper.PointerReleased += (_, e) =>
            {
                if (e.Handled || e.InitialPressMouseButton != MouseButton.Left) return;
                OpenChat(f);
            };

            var menu = new ContextMenu();
            var message = new MenuItem { Header = "Message" };
            message.Click += (_, _) => OpenChat(f);
            var profile = new MenuItem { Header = "View profile" };
            profile.Click += (_, _) => ProfileCard.ShowUser(wrapper, f.Username, display, colorHex, false);
            var remove = new MenuItem { Header = "Remove friend", Classes = { "danger" } };
            remove.Click += (_, _) => _ = RunActionAsync(null,
                () => _fm?.RemoveFriendAsync(f.Username) ?? Task.FromResult(false), $"Couldn't remove {display}");
            menu.Items.Add(message);
            menu.Items.Add(profile);
            menu.Items.Add(new Separator());
            menu.Items.Add(remove);
            wrapper.ContextMenu = menu;
            return wrapper;
        }

        private Control BuildIncomingRow(FriendRequest r)
        {
            var (canvas, wrapper) = BuildRowShell(r.Username, r.DisplayName, ColorHex(r.AvatarColor), r.ProfilePicBase64,
                "Wants to be your friend", null);
            var accept = BuildIconButton("check-line", "Accept", "accept:" + r.Id);
            accept.Click += (_, _) => _ = RunActionAsync(accept, () => _fm!.AcceptFriendRequestAsync(r.Id),
                $"Couldn't accept {r.Username}'s request");
            var decline = BuildIconButton("close-circle-line", "Decline", "decline:" + r.Id);
            decline.Click += (_, _) => _ = RunActionAsync(decline, () => _fm!.DeclineFriendRequestAsync(r.Id),
                $"Couldn't decline {r.Username}'s request");
            Place(canvas, accept, RowWidth - 72);
            Place(canvas, decline, RowWidth - 40);
            return wrapper;
        }

        private Control BuildOutgoingRow(FriendRequest r)
        {
            var (canvas, wrapper) = BuildRowShell(r.Username, r.DisplayName, ColorHex(r.AvatarColor), r.ProfilePicBase64,
                "Request sent", null);
            var cancel = BuildIconButton("close-circle-line", "Cancel request", "cancel:" + r.Username);
            cancel.Click += (_, _) => _ = RunActionAsync(cancel, () => _fm!.CancelFriendRequestAsync(r.Username),
                $"Couldn't cancel the request to {r.Username}");
            Place(canvas, cancel, RowWidth - 40);
            return wrapper;
        }

        /// <summary>A 52 px row: avatar with cosmetics (and a presence dot), name with badges, sub-line.</summary>
        private (Canvas Canvas, Border Wrapper) BuildRowShell(string username, string display, string colorHex,
            string? pfp, string subText, IBrush? dot)
        {
            if (string.IsNullOrWhiteSpace(display)) display = username;
            var canvas = new Canvas { Width = RowWidth, Height = RowHeight, ClipToBounds = true };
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

            string? shownPfp = string.IsNullOrEmpty(pfp) ? Avatars.Resolve(username, ScheduleRender).Pfp : pfp;
            var avatar = Avatars.BuildWithCosmetics(display, colorHex, shownPfp, username, AvatarSize, true, ScheduleRender);
            ProfileCard.AttachUser(avatar, () => (username, display, colorHex, false));
            Canvas.SetLeft(avatar, 15);
            Canvas.SetTop(avatar, 6);
            canvas.Children.Add(avatar);

            if (dot != null)
            {
                var presence = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 11,
                    Height = 11,
                    Fill = dot,
                    Stroke = DotRing,
                    StrokeThickness = 2,
                    IsHitTestVisible = false,
                };
                Canvas.SetLeft(presence, 44);
                Canvas.SetTop(presence, 35);
                canvas.Children.Add(presence);
            }

            var nameLine = OnlineView.BuildNameLine(username, display,
                Avatars.ResolveNameBrush(username, UsernameBrush, ScheduleRender), 200);
            Canvas.SetLeft(nameLine, 65);
            Canvas.SetTop(nameLine, 8);
            canvas.Children.Add(nameLine);

            var sub = new TextBlock
            {
                Text = subText,
                Foreground = SubTextBrush,
                FontSize = 11,
                MaxWidth = 260,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Canvas.SetLeft(sub, 65);
            Canvas.SetTop(sub, 27);
            canvas.Children.Add(sub);
            return (canvas, wrapper);
        }

        private static void Place(Canvas canvas, Control c, double left)
        {
            Canvas.SetLeft(c, left);
            Canvas.SetTop(c, 14);
            canvas.Children.Add(c);
        }

        private static Button BuildIconButton(string icon, string tip, string tag)
        {
            var btn = new Button
            {
                Classes = { "smallIcon" },
                Background = IconBtnBg,
                Tag = tag,
                Content = new TintedIcon { Icon = icon, Tint = IconGlyph, Width = 14, Height = 14 },
            };
            ToolTip.SetTip(btn, tip);
            return btn;
        }

        private static string StatusText(FriendItem f)
        {
            if (f.IsOnline) return string.IsNullOrEmpty(f.CurrentSession) ? "Online" : "In a session";
            if (f.LastSeen <= DateTime.MinValue.AddDays(1)) return "Offline";
            var ago = DateTime.Now - f.LastSeen;
            if (ago < TimeSpan.Zero || ago.TotalMinutes < 1) return "Offline";
            if (ago.TotalHours < 1) return $"Last seen {(int)ago.TotalMinutes} min ago";
            if (ago.TotalDays < 1) return $"Last seen {(int)ago.TotalHours} h ago";
            return $"Last seen {(int)ago.TotalDays} d ago";
        }

        private static string ColorHex(System.Drawing.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
