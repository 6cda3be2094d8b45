using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;

namespace ElteVo.UI.Views.Tabs;

// The state piece of ChatView: the constructor that builds the view (BuildLayout in the converted
// ChatView.axaml file) and joins its named controls, the wiring of handlers and hub events, and
// the fields the other pieces share.
public partial class ChatView : UserControl
{
    // ── constants ─────────────────────────────────────────────────────
    private const double BubbleSpacingBetweenRun = 12;
    /// <summary>Largest edge of an image or GIF embed; the file card (min 260) shares it as its max width.</summary>
    private const double ImageLinkMaxH = 300;
    internal const string InviteBodyPrefix = "flinvite";
    internal const string SessionEndedBodyPrefix = "flsessend";
    internal const string GifBodyPrefix = "flgif";
    /// <summary>Shown for a message no cache or key could open; the same text the history decryptor gives.</summary>
    private const string UndecryptablePlaceholder = ChatHistoryDecryptor.Undecryptable;

    // ── named controls (registered by BuildLayout) ────────────────────
    private TextBlock PartnerName = null!;
    private TextBlock PartnerStatus = null!;
    private TextBlock PartnerInitial = null!;
    private TextBlock ReplyPreviewTitle = null!;
    private TextBlock ReplyPreviewSnippet = null!;
    private ScrollViewer MessagesScroll = null!;
    private StackPanel MessagesPanel = null!;
    private StackPanel PendingAttachmentsPanel = null!;
    private TextBox ComposerBox = null!;
    private Border TypingIndicatorHost = null!;
    private Border ReplyPreviewHost = null!;
    private Border PendingAttachmentsHost = null!;
    private Border ChatDropOverlay = null!;
    private Button ChatMoreButton = null!;
    private Button ChatInviteButton = null!;
    private Button EmojiButton = null!;
    private Button ChatAttachButton = null!;
    private Ellipse PartnerAvatarCircle = null!;
    /// <summary>The header bar (unnamed in the layout); right-click opens the appearance menu, pickers anchor on it.</summary>
    private Border _header = null!;

    // ── conversation state ────────────────────────────────────────────
    private string _partnerName = "";
    private string _partnerColorHex = "";
    private string _joinedSessionId = "";
    private List<Msg> _messages = new();
    /// <summary>One buffer per partner, keyed by username (case-insensitive).</summary>
    private readonly Dictionary<string, List<Msg>> _conversations = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _historyLoaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Ids of our own sends still waiting for their hub echo.</summary>
    private readonly HashSet<string> _sentIds = new();
    private readonly HashSet<string> _animatedMessageIds = new();
    private readonly HashSet<string> _animatedHeartIds = new();
    private readonly HashSet<string> _resetRequestedFor = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _peerDecryptFailStreak = new(StringComparer.OrdinalIgnoreCase);
    private int _panelMessageCount;
    private int _nextId;
    private DateTime? _lastDividerTime;
    private Msg? _replyTarget;
    private DateTime _latestOutgoingInviteAt;
    private DateTime _latestIncomingInviteAt;
    private bool _chatCardsWired;

    // ── typing, invites, attachments ──────────────────────────────────
    private DispatcherTimer? _typingStopTimer;
    private DispatcherTimer? _typingHideTimer;
    private DispatcherTimer? _inviteExpiryTimer;
    private readonly List<DispatcherTimer> _typingDotTimers = new();
    private DateTime _lastTypingSentUtc = DateTime.MinValue;
    private readonly List<PendingAttachment> _pendingAttachments = new();

    /// <summary>Raised by the back button (and after "Remove friend"); the host shows the friend list again.</summary>
    public event Action? BackRequested;

    /// <summary>
    /// The view whose hub subscriptions are live. The host builds a new ChatView after each sign-in;
    /// the previous one is unsubscribed then, so it neither notifies nor keeps buffers growing.
    /// </summary>
    private static ChatView? _live;

    public ChatView()
    {
        BuildLayout(this);
        var scope = NameScope.GetNameScope(this)!;
        T Named<T>(string name) where T : class => (T)scope.Find(name)!;
        PartnerName = Named<TextBlock>(nameof(PartnerName));
        PartnerStatus = Named<TextBlock>(nameof(PartnerStatus));
        PartnerInitial = Named<TextBlock>(nameof(PartnerInitial));
        ReplyPreviewTitle = Named<TextBlock>(nameof(ReplyPreviewTitle));
        ReplyPreviewSnippet = Named<TextBlock>(nameof(ReplyPreviewSnippet));
        MessagesScroll = Named<ScrollViewer>(nameof(MessagesScroll));
        MessagesPanel = Named<StackPanel>(nameof(MessagesPanel));
        PendingAttachmentsPanel = Named<StackPanel>(nameof(PendingAttachmentsPanel));
        ComposerBox = Named<TextBox>(nameof(ComposerBox));
        TypingIndicatorHost = Named<Border>(nameof(TypingIndicatorHost));
        ReplyPreviewHost = Named<Border>(nameof(ReplyPreviewHost));
        PendingAttachmentsHost = Named<Border>(nameof(PendingAttachmentsHost));
        ChatDropOverlay = Named<Border>(nameof(ChatDropOverlay));
        ChatMoreButton = Named<Button>(nameof(ChatMoreButton));
        ChatInviteButton = Named<Button>(nameof(ChatInviteButton));
        EmojiButton = Named<Button>(nameof(EmojiButton));
        ChatAttachButton = Named<Button>(nameof(ChatAttachButton));
        PartnerAvatarCircle = Named<Ellipse>(nameof(PartnerAvatarCircle));
        // BuildLayout puts the header Border first in the root grid.
        _header = (Border)((Grid)Content!).Children[0];

        EmojiButton.Click += Emoji_Click;
        ChatAttachButton.Click += Attach_Click;
        ComposerBox.TextChanged += Composer_TextChanged;
        // Tunnel: the AcceptsReturn TextBox would otherwise consume Enter before the handler sees it.
        ComposerBox.AddHandler(KeyDownEvent, Composer_KeyDown, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragEnterEvent, Chat_DragEnter);
        AddHandler(DragDrop.DragOverEvent, Chat_DragOver);
        AddHandler(DragDrop.DragLeaveEvent, Chat_DragLeave);
        AddHandler(DragDrop.DropEvent, Chat_Drop);
        _header.PointerReleased += ChatHeader_PointerReleased;
        AttachedToVisualTree += ChatView_AttachedToVisualTree;
        DetachedFromVisualTree += ChatView_DetachedFromVisualTree;

        _live?.UnsubscribeHub();
        _live = this;
        var hub = SignalRService.Instance;
        hub.ChatMessageReceived += OnChatMessageReceived;
        hub.ChatTypingChanged += OnChatTypingChanged;
        hub.ChatReactionChanged += OnChatReactionChanged;
        hub.ChatMessageDeleted += OnChatMessageDeleted;
        hub.ChatSessionReset += OnChatSessionReset;
        hub.CollaborationInviteReceived += OnCollaborationInvite;

        EnsureChatCardsWired();
        EnsureInviteExpiryTimer();
        LoadChatAppearance();
    }

    internal void UnsubscribeHub()
    {
        var hub = SignalRService.Instance;
        hub.ChatMessageReceived -= OnChatMessageReceived;
        hub.ChatTypingChanged -= OnChatTypingChanged;
        hub.ChatReactionChanged -= OnChatReactionChanged;
        hub.ChatMessageDeleted -= OnChatMessageDeleted;
        hub.ChatSessionReset -= OnChatSessionReset;
        hub.CollaborationInviteReceived -= OnCollaborationInvite;
        _inviteExpiryTimer?.Stop();
    }
}
