/*
 * Builds the shared session tab: the constructor loads and persists audio compression settings
 * through OverlaySettings, prepares the stream controls, binds four participant slot tiles to
 * profile cards, and subscribes to streaming, voice, cosmetics and friends-manager events. Slot
 * tiles read participants lazily from a four-entry array, so whatever fills that array changes
 * what each card shows. A hover handler on the info button rebuilds a small diagnostics popup from
 * the current room state. The prewarm pair shows the stream settings popup almost invisibly and
 * then hides it again, and is meant to be called as begin followed by end.
 */
namespace ElteVo.UI.Views.Tabs
{
    using Avalonia;
    using Avalonia.Animation;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Input;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Interactivity;
    using Avalonia.LogicalTree;
    using Avalonia.Threading;
    using ElteVo.Services.SignalRService;
    using ElteVo.UI.Controls;
    using ElteVo.UI.Services;
    using ElteVo.UI.Views.Administration;
    using ElteVo.UI.Views.Dialogs;
    using ElteVo.Managers;
    using ElteVo.Models;
    using FendeNor.Engine.Input;
    using FendeNor.Engine.Input.WindowRouting;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Avalonia.Controls.Primitives;

    /// <summary>
    /// Shared session tab.
    /// </summary>
    [ArmDot.Client.HideStrings]
    [ArmDot.Client.ObfuscateControlFlow]
    public partial class SessionView : UserControl, ITabOverlayPrewarm
    {
        private const int ModeSegmentWidth = 72;
        private const int SlashMs = 140;
        private const int RingMs = 120;
        private const double SlashDashLength = 17d;
        private const int GlyphSwapMs = 160;

        private bool _streamSettingsOpen;
        private bool _suppressToggleEvents;
        private FriendsManager _fm;
        private bool _watchStreamLive;
        private bool _inMultiSession;
        private readonly Dictionary<Control, bool> _btnShown = new Dictionary<Control, bool>();
        /// <summary>
        /// One entry per slot tile, index 0 to 3; a null entry means the slot is empty, and the
        /// profile card provider reads it at call time rather than capturing a participant.
        /// </summary>
        private readonly Participant[] _slotParticipants = new Participant[4];
        private bool _rosterSeeded;
        /// <summary>
        /// The three-second window is measured from when this view is constructed, because the
        /// field initializer runs then.
        /// </summary>
        private DateTime _suppressJoinToastsUntil = DateTime.UtcNow.AddSeconds(3);
        private bool _publicLinkBusy;
        private readonly Dictionary<string, byte> _previewColors = new Dictionary<string, byte>(StringComparer.Ordinal);
        private bool _modeThumbArmed;
        private bool _voiceWired;
        private readonly Dictionary<string, int> _speakingSlots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private Action<bool> _micChangedHandler;
        private Action<bool> _deafenChangedHandler;
        private Action<string> _effectChangedHandler;
        private Action<string> _muteChangedHandler;
        private readonly List<Button> _popupTabButtons = new List<Button>();
        private Border _popupTabIndicator;
        private int _popupTab;
        private ComboBox _fxCombo;
        private LevelMeter _levelMeter;
        private Button _selfTestButton;
        private bool _selfTesting;
        private Action<float> _levelHandler;
        private int _glyphSwapGeneration;

        internal bool IsStreamSettingsOpen => this._streamSettingsOpen;

        /// <summary>
        /// Clearing Transitions first makes the opacity change apply at once instead of animating.
        /// An opacity of 0.01 keeps the popup visible to the layout and render passes while leaving
        /// it practically unseen.
        /// </summary>
        void ITabOverlayPrewarm.PrewarmOverlaysBegin()
        {
            StreamSettingsPopup.Transitions = null;
            StreamSettingsPopup.Opacity = 0.01;
            StreamSettingsPopup.IsVisible = true;
            StreamSettingsBackdrop.IsVisible = true;
        }

        void ITabOverlayPrewarm.PrewarmOverlaysEnd()
        {
            StreamSettingsPopup.IsVisible = false;
            StreamSettingsBackdrop.IsVisible = false;
            StreamSettingsPopup.Opacity = 0;
        }

        public SessionView()
        {
            InitializeComponent();
            // The popup content is cleared and rebuilt on every hover, so it reflects the room at
            // that moment and never stacks old lines.
            SessionInfoButton.PointerEntered += (_, _) =>
            {
                SessionInfoGlyph.Foreground = new SolidColorBrush(Color.Parse("#D2D2C8"));
                SessionDiagContent.Children.Clear();
                var muted = new SolidColorBrush(Color.Parse("#9A9A92"));
                string room = this._fm?.CurrentRoomCode;
                if (!string.IsNullOrEmpty(room))
                {
                    // The count never drops below 1. With no participants that pass HasValidData,
                    // the text still reads "1 in session".
                    int peers = Math.Max(this._fm.SessionParticipants.Count(p => p.HasValidData()), 1);
                    SessionDiagContent.Children.Add(new TextBlock
                    {
                        Text = $"Room {room} - {(this._fm.IsRoomHost ? "host" : "guest")}, {peers} in session",
                        Foreground = muted,
                        FontSize = 11,
                    });
            }
            else
            {
                SessionDiagContent.Children.Add(new TextBlock { Text = "No active session.", Foreground = muted, FontSize = 11 });
            }
                SessionDiagPopup.IsOpen = true;
            };
            SessionInfoButton.PointerExited += (_, _) =>
            {
                SessionInfoGlyph.Foreground = new SolidColorBrush(Color.Parse("#8C8C84"));
                SessionDiagPopup.IsOpen = false;
            };

            // When no setting is saved, compression defaults to on unless the current user has an
            // active Pro subscription. With no user at all, the comparison is null != true, which
            // also gives on.
            CompressAudioToggle.IsChecked = OverlaySettings.GetBool(
                "CompressAudioEnabled",
                ElteVo.Program.CurrentUser?.HasActiveProSubscription() != true);
            // A stored value outside 96 to 510 is pulled into range: 600 becomes 510 and 50
            // becomes 96.
            AudioBitrateSlider.Value = Math.Clamp(
                OverlaySettings.GetInt(
                    "AudioCompressBitrateKbps",
                    510),
                96,
                510);
            CompressAudioToggle.IsCheckedChanged += (_, _) =>
            {
                // Lets code that sets the toggle or slider programmatically skip these handlers.
                if (this._suppressToggleEvents) return;
                // For non-Pro users the change is not persisted, but the UI is still resynced
                // below.
                if (ElteVo.Program.CurrentUser?.HasActiveProSubscription() == true)
                {
                    OverlaySettings.SetBool(
                        "CompressAudioEnabled",
                        CompressAudioToggle.IsChecked == true);
                }
                this.SyncAudioCompressionUi();
            };
            AudioBitrateSlider.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property, so everything except Value is ignored.
                if (e.Property != RangeBase.ValueProperty) return;
                if (this._suppressToggleEvents) return;
                // The slider can give fractional values; 127.6 rounds to 128 before the clamp.
                int bitrate = (int)Math.Round(AudioBitrateSlider.Value);
                bitrate = Math.Clamp(
                    bitrate,
                    96,
                    510);
                // The label only follows the slider while compression is on.
                if (CompressAudioToggle.IsChecked == true)
                    AudioBitrateValueLabel.Text = $"{bitrate} kbps";
                if (ElteVo.Program.CurrentUser?.HasActiveProSubscription() == true)
                {
                    OverlaySettings.SetInt(
                        "AudioCompressBitrateKbps",
                        bitrate);
                }
            };

            // Handlers are wired after the saved selection is restored, so the changes made during
            // restoring reach none of them.
            RebuildStreamControlsForCurrentTier();
            RestoreSavedStreamSelection();
            WireStreamSettingHandlers();
            WireFlPluginStatus();

            for (int index = 0; index < 4; index++)
            {
                // The for-loop variable is shared across iterations, so each closure needs its own
                // copy; without it every tile would see the final value 4.
                int slot = index;
                var tile = Slots(slot).Item1;
                ProfileCard.AttachUser(tile, () =>
                {
                    var source = _slotParticipants[slot];
                    // An empty slot yields blank names, a fixed colour and false for the
                    // current-user flag.
                    return source == null
                        ? (string.Empty, string.Empty, "#232323", false)
                        : (source.Username, source.Name, source.ColorHex, source.IsCurrentUser);
                });
                // Registering on the tunnel route lets the tile see the release before its child
                // elements handle it.
                tile.AddHandler(InputElement.PointerReleasedEvent, (s, e) => OnSlotPointerReleased(slot, e), Avalonia.Interactivity.RoutingStrategies.Tunnel);
            }

            // Initialization happens before any subscription to the coordinator's events.
            StreamingCoordinator.EnsureInitialized();
            StreamingCoordinator.WatchStateChanged += OnWatchStateChanged;
            StreamWatchButton.Click += (_, _) => StreamingCoordinator.ToggleWatch();
            LeaveSessionButton.Click += async (_, _) =>
            {
                try
                {
                    // Disabling the button stops a second leave from starting while one is still
                    // running.
                    LeaveSessionButton.IsEnabled = false;
                    // A failed SignalR leave is ignored so that the friends-manager leave still
                    // runs.
                    try { await SignalRService.Instance.LeaveCollaborationSessionAsync(); } catch { }
                    if (this._fm != null)
                        await this._fm.LeaveSessionAsync();
                }
                finally
                {
                    // Runs even if LeaveSessionAsync throws, so the button cannot stay disabled.
                    LeaveSessionButton.IsEnabled = true;
                }
            };

            InitVoiceControls();
            Avatars.LocalCosmeticsChanged += PostRefresh;
            StreamingCoordinator.PublicWatchWatchersChanged += OnPublicWatchWatchersChanged;
            StreamingCoordinator.DawWindowsChanged += OnDawWindowsChanged;
            StreamingCoordinator.MultiCursorStateChanged += OnMultiCursorStateChanged;
            RefreshWindowRouting();

            // The hover and leave handlers read _fm only when they fire and guard against null, so
            // assigning it this late is enough for them.
            this._fm = ElteVo.Program.FriendsManager;
            if (this._fm != null)
            {
                this._fm.SessionParticipantsChanged += OnSessionChanged;
                this._fm.RoomCreated += OnRoomEvent;
                this._fm.RoomJoined += OnRoomEvent;
                this._fm.RoomLeft += OnRoomLeft;
                CoreBootstrap.LoggedOut += OnLoggedOut;
                this.RefreshFromManager();
            }
            else
            {
                // With no friends manager, the slots are filled from an empty participant list.
                PopulateSlots(Array.Empty<Participant>());
            }
        }

    }
}
