/*
 * Runs the games tab: a single roulette card that filters by search text and animates on hover,
 * plus a lobby browser and a live round overlay layered on the same view. The constructor creates
 * the round state, with every username-keyed set and map comparing case-insensitively. It then
 * wires the buttons, the shared SignalR events and three file-drop routes (the Windows drop
 * reader, the inbound drag-hover watch and Avalonia drag-drop), all of which feed
 * TryHandleRouletteUploadDrop and the drop overlay. Incoming lobby messages are dropped unless
 * they match the current lobby id, and the rest are posted to the UI thread. The prewarm pair must
 * run as Begin then End, because End is what hides the overlays again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Services;

namespace ElteVo.UI.Views.Tabs;

[ArmDot.Client.HideStrings]
[ArmDot.Client.ObfuscateControlFlow]
public partial class GamesView : UserControl, ITabOverlayPrewarm
{
    private const string GameLobbyType = "roulette";

    /// <summary>
    /// Read by HoldsDockOpen together with _activeLobby: an open browser holds the dock only while
    /// no lobby has been entered.
    /// </summary>
    private bool _gameLobbyBrowserOpen;
    private readonly List<string> _createGameSounds;
    private int _createGameMax;
    private int _createGameMinutes;
    /// <summary>
    /// Null means no lobby has been entered; IAmHost reads it, and OnGameLobbyMessage falls back to
    /// its Id when no round lobby id is set.
    /// </summary>
    private GameLobbyState? _activeLobby;
    private bool _demoMode;
    private DispatcherTimer? _roundTimer;
    private DateTime _roundEndsUtc;

    private bool _gameCatalogApplied;

    void ITabOverlayPrewarm.PrewarmOverlaysBegin()
    {
        // One-shot bind + layout for the lobby shell and the in-round overlay.
        // Invisible (opacity 0.01) so nothing flashes on screen.
        GamesLobbyBrowser.Opacity = 0.01;
        GamesLobbyBrowser.IsVisible = true;
        RouletteRoundView.Opacity = 0.01;
        RouletteRoundView.IsVisible = true;
    }

    void ITabOverlayPrewarm.PrewarmOverlaysEnd()
    {
        // Both overlays are hidden before their opacity goes back to 1, so restoring full opacity
        // never becomes visible on screen.
        GamesLobbyBrowser.IsVisible = false;
        GamesLobbyBrowser.Opacity = 1;
        RouletteRoundView.IsVisible = false;
        RouletteRoundView.Opacity = 1;
    }

    // ---------------- Roulette round (live) ----------------
    private bool _rrActive;
    private bool _rrIsHost;
    /// <summary>
    /// HoldsDockOpen reads this; only Upload and Render keep the dock open for a non-spectating
    /// player.
    /// </summary>
    private RrPhase _rrPhase;
    private int _rrSecondsLeft;
    private DispatcherTimer? _rrTimer;
    private List<string> _rrPlayers;
    private List<string> _rrMySounds;
    private List<string> _rrAllSounds;
    private int _rrBeatMinutes;
    private bool _rrUploadTimer;

    private bool _rrUploadGraceStarted;
    private TextBlock? _rrUploadWaitingText;
    private const int RrUploadGraceSeconds = 15;

    private bool _rrAnonVoting;
    private readonly Dictionary<string, string> _rrBeatFiles;
    private readonly HashSet<string> _rrSubmittedPlayers;
    private List<string> _rrVoteOrder;
    private int _rrVoteIndex;
    /// <summary>
    /// A two-level map from string keys to int counts; the constructor creates only the outer
    /// dictionary, so only the outer keys get the case-insensitive comparer here.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> _rrBeatVotes;
    private readonly RouletteSfx.Player _rrBeatPlayer;
    private bool _rrBeatPlaying;
    private string? _rrPlayingAuthor;
    private const int RrVoteSecondsPerBeat = 30;
    private DispatcherTimer? _rrWaveTimer;
    private List<Border>? _rrWaveBars;
    private readonly HashSet<string> _rrReadyPlayers;

    private string? _rrLobbyId;
    private bool _rrIsSpectator;
    private List<string> _rrSpectators;
    private readonly HashSet<string> _rrGone;
    private bool _rrReplaying;
    private string _rrRoundId;
    private bool _rrResultSubmitted;
    private readonly Dictionary<string, RoundProgressionEntry> _rrProgression;
    private readonly List<RrPodiumCell> _rrPodiumCells;
    private string _rrHostUsername;
    private string _rrLobbyName;

    // Upload phase state.
    private bool _rrUploaded;
    private bool _rrSubmitted;
    private string? _rrUploadedFile;
    private int _rrUpIndex;
    private bool _rrUpDropped;
    private bool _rrUpUploading;
    private int _rrUpUploadGen;
    private string? _rrUpFile;
    private bool _rrUpAllDone;
    private string? _rrUpError;
    private StackPanel? _rrUpCard;
    private readonly RouletteSfx.Player _rrPreviewPlayer;
    private readonly HashSet<string> _rrUploadedPlayers;

    private readonly Dictionary<string, string> _rrKitFiles;
    private readonly List<string> _rrKitOrder;
    /// <summary>
    /// Each value is a tuple of owner, file id and display name, keyed case-insensitively like
    /// _rrBeatRefs.
    /// </summary>
    private readonly Dictionary<string, (string owner, string fileId, string name)> _rrKitRefs;
    private readonly Dictionary<string, (string owner, string fileId, string name)> _rrBeatRefs;
    private bool _rrTickStarted;
    private bool _rrRiserStarted;
    private bool _rrResultsSoundPlayed;
    private bool _rrPodiumEntered;
    private bool _rrRenderSkipSoundPlayed;
    private bool _rrPhaseEnded;

    private readonly List<DispatcherTimer> _rrAudioTimers;

    private DispatcherTimer? _rrSyncBeat;
    private long _rrSyncSeqOut;
    private long _rrSyncSeqIn;
    private const int RrSyncBeatSeconds = 5;
    private const int RrTickSeconds = 15;
    private const int RrRedSeconds = 15;
    private const int RrEndHoldSeconds = 4;
    private const int RrIntroSeconds = 10;
    private const double RrRiserVolume = 0.22;

    private RouletteFloatingTimer? _rrFloatTimer;
    private bool _rrDropOverlayShown;

    /// <summary>
    /// The dock stays open when the lobby browser list is showing with no lobby entered, or when
    /// this user plays (not spectates) in a round that is in the Upload or Render phase. Spectators
    /// and every other phase release it.
    /// </summary>
    internal bool HoldsDockOpen =>
        // Only the browser list itself counts: a lobby the user is sitting in no longer holds the dock open.
        (_gameLobbyBrowserOpen && _activeLobby == null)
        // A player (not a spectator) in a running round keeps the dock open during the upload and render phases.
        || (_rrActive && !_rrIsSpectator && (_rrPhase == RrPhase.Upload || _rrPhase == RrPhase.Render));

    /// <summary>
    /// Color.FromRgb gives an opaque colour, so RrBrush(255, 0, 0) is a fully opaque red brush;
    /// each call allocates a new brush.
    /// </summary>
    private static SolidColorBrush RrBrush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    public GamesView()
    {
        _createGameSounds = new List<string>();
        // New-game defaults: at most 4 players and 15 minutes, the same minute count
        // _rrBeatMinutes starts with.
        _createGameMax = 4;
        _createGameMinutes = 15;
        _rrPlayers = new List<string>();
        _rrMySounds = new List<string>();
        _rrAllSounds = new List<string>();
        _rrBeatMinutes = 15;
        _rrUploadTimer = true;
        _rrAnonVoting = true;
        // OrdinalIgnoreCase matches the case-insensitive host check in IAmHost, so "Alice" and
        // "alice" share one entry in every username-keyed collection.
        _rrBeatFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _rrSubmittedPlayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _rrVoteOrder = new List<string>();
        _rrBeatVotes = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        _rrBeatPlayer = new RouletteSfx.Player();
        _rrReadyPlayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _rrSpectators = new List<string>();
        _rrGone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _rrRoundId = "";
        _rrProgression = new Dictionary<string, RoundProgressionEntry>(StringComparer.OrdinalIgnoreCase);
        _rrPodiumCells = new List<RrPodiumCell>();
        _rrHostUsername = "";
        _rrLobbyName = "Roulette";
        _rrPreviewPlayer = new RouletteSfx.Player();
        _rrUploadedPlayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _rrKitFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _rrKitOrder = new List<string>();
        _rrKitRefs = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
        _rrBeatRefs = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
        _rrAudioTimers = new List<DispatcherTimer>();

        // The named controls used below only exist after InitializeComponent, so every handler is
        // wired after this call.
        InitializeComponent();

        SearchBox.TextChanged += (_, _) =>
        {
            // An empty or whitespace-only query shows the card; otherwise the card shows only if
            // the title contains the query, ignoring case, so "roul" matches a title of
            // "Roulette".
            var q = SearchBox.Text?.Trim() ?? "";
            RouletteCard.IsVisible = q.Length == 0 || (RouletteTitleText.Text ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);
        };

        // Card hover animation: zoom the cover image and brighten it —
        // a discoverable cue that the card is clickable.
        RouletteCard.PointerEntered += (_, _) =>
        {
            // The transitions are set before the new values so the change animates; leaving uses a
            // longer first duration (340 ms against 280 ms) and returns the cover to scale 1 and
            // opacity 0.92.
            SetCoverTransitions(TimeSpan.FromMilliseconds(280), TimeSpan.FromMilliseconds(60));
            RouletteCover.RenderTransform = TransformOperations.Parse("scale(1.07)");
            RouletteCover.Opacity = 1.0;
        };
        RouletteCard.PointerExited += (_, _) =>
        {
            SetCoverTransitions(TimeSpan.FromMilliseconds(340), TimeSpan.FromMilliseconds(40));
            RouletteCover.RenderTransform = TransformOperations.Parse("scale(1)");
            RouletteCover.Opacity = 0.92;
        };

        RouletteLeaveButton.Click += (_, _) =>
        {
            // During a live round, Leave ends the round; otherwise it closes the lobby shell.
            if (_rrActive) EndRouletteRound();
            else ExitLobbyShell();
        };
        RoulettePrimaryActionButton.Click += (_, _) => StartLobbyAsync();

        // Ready button: a short eased nudge on hover.
        RouletteReadyButton.Click += (_, _) => RouletteReadyButton_Click();
        // Animating RenderTransform makes the hover nudge below ease in over 140 ms rather than
        // jump.
        RouletteReadyButton.Transitions = new Transitions
        {
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(140),
                Easing = new CubicEaseOut(),
            },
        };
        // On hover the button moves 2 px right and grows to 105%; on exit it returns to the
        // identity transform.
        RouletteReadyButton.PointerEntered += (_, _) => RouletteReadyButton.RenderTransform = TransformOperations.Parse("translateX(2px) scale(1.05)");
        RouletteReadyButton.PointerExited += (_, _) => RouletteReadyButton.RenderTransform = TransformOperations.Parse("translateX(0px) scale(1)");

        // Lobby messages and round progression come from the shared SignalR singleton;
        // OnGameLobbyMessage filters messages down to the current lobby.
        SignalRService.Instance.GameLobbyMessage += OnGameLobbyMessage;
        SignalRService.Instance.RoundProgression += OnRoundProgression;
        SignalRService.Instance.ReauthenticatedAfterReconnect += (_, _) =>
        {
            // Posting runs the rejoin on the UI thread whatever thread raises the reconnect event.
            Dispatcher.UIThread.Post(() => RrAutoRejoinAfterReconnectAsync());
        };

        // File drops for roulette uploads: the Windows file-drop reader and the inbound
        // drag-hover watch are subscribed only while the tab is attached, and plain
        // Avalonia drags over this view are handled as well.
        AttachedToVisualTree += (_, _) =>
        {
            // The drop reader and hover watch are subscribed on attach and removed on detach, so a
            // detached tab does not react to drops; each mount also refreshes the game catalog.
            WindowsFileDrop.Dropped += OnRouletteWindowsFilesDropped;
            InboundDragWatch.HoverChanged += OnRouletteInboundDragHover;

            // Fresh tab mount: refresh the game catalog.
            RefreshGameCatalogAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            WindowsFileDrop.Dropped -= OnRouletteWindowsFilesDropped;
            InboundDragWatch.HoverChanged -= OnRouletteInboundDragHover;
            // Hiding the overlay on detach keeps it from still being shown when the tab mounts
            // again.
            HideRouletteDropOverlay();
        };
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragEnterEvent, (object? _, DragEventArgs e) =>
        {
            // Only drags that carry files show the overlay; other drag content is ignored.
            if (e.DataTransfer.Contains(DataFormat.File)) ShowRouletteDropOverlay();
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DragLeaveEvent, (object? _, DragEventArgs _) =>
        {
            HideRouletteDropOverlay();
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
        // Items without a local path are skipped. If no usable path remains, or the upload handler
        // declines the drop, the overlay is hidden, and any exception while reading the drop also
        // just hides it.
        AddHandler(DragDrop.DropEvent, (object? _, DragEventArgs e) =>
        {
            try
            {
                var files = e.DataTransfer.TryGetFiles();
                if (files == null) { HideRouletteDropOverlay(); return; }
                string[] paths = files
                    .Select(f => f.TryGetLocalPath())
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Select(p => p!)
                    .ToArray();
                // When the handler accepts the drop, the overlay is left for the handler to
                // manage.
                if (paths.Length > 0 && TryHandleRouletteUploadDrop(paths)) return;
                HideRouletteDropOverlay();
            }
            catch
            {
                HideRouletteDropOverlay();
            }
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Windows drops go through the same upload handler as Avalonia drops; its result is not used
    /// here.
    /// </summary>
    private void OnRouletteWindowsFilesDropped(IReadOnlyList<string> paths)
        => TryHandleRouletteUploadDrop(paths.ToArray());

    private void OnRouletteInboundDragHover(bool hovering)
    {
        if (hovering) ShowRouletteDropOverlay();
        else HideRouletteDropOverlay();
    }

    private void OnGameLobbyMessage(GameLobbyMessagePayload msg)
    {
        // The round lobby id takes priority over the browsed lobby. Messages arrive with no match
        // when neither id is set, and they are dropped when the ids differ under a case-sensitive
        // ordinal compare.
        var activeId = _rrLobbyId ?? _activeLobby?.Id;
        if (string.IsNullOrEmpty(activeId) || !string.Equals(msg.LobbyId, activeId, StringComparison.Ordinal))
            return;
        // The handler may be raised off the UI thread, so round handling is posted to the
        // dispatcher.
        Dispatcher.UIThread.Post(() => OnRoundMessage(msg.Kind, msg.FromUsername, msg.Payload));
    }

    private string MeName => ElteVo.Program.CurrentUser?.Username ?? "";
    /// <summary>
    /// False outside a lobby; the host name is compared case-insensitively with the current user's
    /// name.
    /// </summary>
    private bool IAmHost => _activeLobby != null && string.Equals(_activeLobby.HostUsername, MeName, StringComparison.OrdinalIgnoreCase);

    private void EnterLobby(GameLobbyState lobby)
    {
        _activeLobby = lobby;
        // Entering a real lobby always turns demo mode off.
        _demoMode = false;
        // These lobby-scoped handlers are added on each entry, unlike the constructor-level
        // subscriptions.
        SignalRService.Instance.GameLobbyStateChanged += OnLobbyStateChanged;
        SignalRService.Instance.GameLobbyClosed += OnLobbyClosed;
        SignalRService.Instance.GameLobbyStarted += OnLobbyStarted;
        // Sounds are preloaded before the join cue plays at volume 0.6.
        RouletteSfx.Preload();
        RouletteSfx.PlayOneShot("userjoin.mp3", 0.6);
        // The header is set first, then the room is rendered, then the entry animation runs on the
        // rendered room.
        SetRoomHeader(lobby.Name);
        RenderLobbyRoom(lobby);
        AnimateRoomEntry();
    }

    private void SetRoomHeader(string name)
    {
        // A blank or whitespace name falls back to "Game lobby", and the create button is hidden
        // while inside a room.
        LobbyBrowserTitle.Text = string.IsNullOrWhiteSpace(name) ? "Game lobby" : name;
        CreateGameButton.IsVisible = false;
    }

    private void RestoreBrowseHeader()
    {
        // Reverses SetRoomHeader: restores the browse title and shows the create button again.
        LobbyBrowserTitle.Text = "Roulette · Open lobbies";
        CreateGameButton.IsVisible = true;
    }
}
