/*
 * Runs a three-step linkup matchmaking tab that is built entirely in code: a paged setup wizard, a
 * searching panel with a pulsing three-dot spinner, and a match card with Skip and Collab buttons.
 * `_linkupState` (0, 1 or 2) records which step is showing, and ShowLinkupStep is the one switch
 * that sets it, toggles panel visibility, resets the wizard and starts or stops the spinner. The
 * wizard pages store genre, country, intent and role in fields, and the last page passes them to
 * SignalRService's queue join. Server events (matched, partner accepted, cancelled, session
 * joined) are posted to the UI thread before they touch any state. A match is shown at once from
 * its payload and then enriched by a background profile fetch that discards its result if the
 * match has changed.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.Services.SignalRService;
using ElteVo.UI.Controls;
using ElteVo.UI.Services;
using System;
using System.Threading.Tasks;

namespace ElteVo.UI.Views.Tabs
{
    public partial class LinkupsView : UserControl
    {
        // ---- Linkups UI styling -------------------------------------------------------------
        private static readonly Color LkAccent   = Color.FromRgb(0xFF, 0xE7, 0x65);  // #FFE765 yellow gold
        /// <summary>
        /// Dark fill of the empty match avatar circle, seen until HandleLinkupMatched puts an
        /// initial or a picture inside it.
        /// </summary>
        private static readonly Color LkInputBg  = Color.FromRgb(0x18, 0x18, 0x18);  // #181818
        private static readonly Color LkTitle    = Color.FromRgb(0xD2, 0xD2, 0xC8);  // soft white-gray
        private static readonly Color LkMuted    = Color.FromRgb(0xB4, 0xB4, 0xAA);  // muted gray
        private static readonly Color LkSubtle   = Color.FromRgb(0x6E, 0x6E, 0x66);  // dimmer gray
        private static readonly Color LkOnAccent = Color.FromRgb(0x2A, 0x1F, 0x08);  // dark amber text on yellow
        private static readonly Color LkRadioRing = Color.FromRgb(0x55, 0x55, 0x50);
        /// <summary>
        /// Order matters: index 0 is the fallback genre whenever `_linkupGenre` is empty or the
        /// combo has no selection, both in the search text and in the queue join.
        /// </summary>
        private static readonly string[] LkGenres = ["Trap", "Hip-Hop", "Drill", "R&B", "Pop", "EDM", "House", "Techno", "Dubstep", "Lo-Fi", "Afrobeat", "Phonk", "Future Bass", "Hyperpop", "Rock", "Jersey Club"];
        /// <summary>
        /// Index 0 is the country that is preselected on a first visit, because Array.IndexOf of
        /// the empty `_linkupCountry` returns -1, which Math.Max raises to 0.
        /// </summary>
        private static readonly string[] LkCountries = ["United States", "United Kingdom", "Canada", "Germany", "France", "Netherlands", "Belgium", "Spain", "Italy", "Portugal", "Sweden", "Norway", "Denmark", "Poland", "Switzerland", "Austria", "Ireland", "Australia", "New Zealand", "Brazil", "Mexico", "Argentina", "Japan", "South Korea", "India", "Philippines", "Indonesia", "South Africa", "Nigeria", "Other"];

        /// <summary>
        /// Guard that makes EnsureLinkupsBuilt create the three step panels only once per view
        /// instance.
        /// </summary>
        private bool _linkupsBuilt;
        /// <summary>
        /// ShowLinkupStep writes this, and StartLinkupSearch also sets 1 directly before its exit
        /// animation ends. Event handlers read it to decide whether an event still applies to what
        /// is on screen.
        /// </summary>
        private int _linkupState; // 0 = wizard, 1 = searching, 2 = match

        // ---- Wizard selections ----------------------------------------------------------------
        private string _linkupGenre = "";          // default sent to the server: genres[0]
        /// <summary>
        /// SetLinkupIntent keeps this to exactly "beat" or "song". It also chooses "artist" or
        /// "producer" in the search text.
        /// </summary>
        private string _linkupIntent = "beat";     // 'beat' | 'song'
        /// <summary>
        /// Stays empty until Next is pressed on the country page; RequeueLinkup treats an empty
        /// value as meaning the wizard was never finished.
        /// </summary>
        private string _linkupCountry = "";
        /// <summary>
        /// SetLinkupRole keeps this to "host", "viewer" or "any", and the value is sent as-is to
        /// the queue join.
        /// </summary>
        private string _linkupRole = "any";        // 'any' | 'host' | 'viewer'

        /// <summary>
        /// The three step panels share one cell of LinkupsRoot, and only the panel for the current
        /// state is visible.
        /// </summary>
        private Grid? _linkupStepSetup;
        private Grid? _linkupStepSearch;
        private Grid? _linkupStepMatch;
        /// <summary>
        /// Holds the current wizard page as its first child. ShowWizardPage treats Children[0] as
        /// the page to animate out.
        /// </summary>
        private Grid? _linkupWizardHost;
        /// <summary>
        /// These chip references point at the radios of the most recently built page. Each page
        /// build replaces them, so StyleRadio restyles the chips that are actually on screen.
        /// </summary>
        private Border? _linkupBeatChip;
        private Border? _linkupSongChip;
        private Border? _roleHostSeg;
        private Border? _roleViewerSeg;
        private Border? _roleAnySeg;
        /// <summary>
        /// The search and match controls below are created by BuildLinkupSearchStep and
        /// BuildLinkupMatchStep and stay null until then, which is why every use is null-checked.
        /// </summary>
        private TextBlock? _linkupSearchText;
        private TextBlock? _linkupMatchStatus;
        private TextBlock? _linkupMatchUsername;
        private TextBlock? _linkupMatchBio;
        private Border? _linkupMatchAvatarHost;
        private StackPanel? _linkupMatchBadges;
        private Button? _linkupAcceptBtn;
        private Button? _linkupSkipBtn;
        /// <summary>
        /// Filled by BuildLoadingDots with three ellipses. The spinner indexes into this list, so
        /// it must be built before StartLinkupSpinner runs.
        /// </summary>
        private readonly System.Collections.Generic.List<Ellipse> _linkupDots = new();
        /// <summary>
        /// Non-null only while the spinner runs; PulseDot's delayed shrink checks it to tell
        /// whether the spinner has been stopped in the meantime.
        /// </summary>
        private DispatcherTimer? _spinnerTimer;
        /// <summary>
        /// Path geometry in a 24-unit space, drawn inside the 24×24 grid that LkButtonIconContent
        /// scales down.
        /// </summary>
        private const string LkLinkIconData = "M3.9 12c0-1.71 1.39-3.1 3.1-3.1h4V7H7c-2.76 0-5 2.24-5 5s2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1zM8 13h8v-2H8v2zm9-6h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1s-1.39 3.1-3.1 3.1h-4V17h4c2.76 0 5-2.24 5-5s-2.24-5-5-5z";

        // ---- Match (current, pending accept) -----------------------------------------------
        private SignalRService.LinkupMatchPayload? _linkupMatch;
        /// <summary>
        /// Becomes true when the local user presses Collab, and ResetLinkupMatchView clears it. It
        /// decides the partner-accepted status text and whether a session join ends the match step.
        /// </summary>
        private bool _linkupAccepted;

        /// <summary>
        /// InitializeComponent has to run first because EnsureLinkupsBuilt uses LinkupsRoot from
        /// the XAML.
        /// </summary>
        public LinkupsView()
        {
            InitializeComponent();
            EnsureLinkupsBuilt();

            AttachedToVisualTree += (_, _) =>
            {
                // Sync server/client state on attach: if we're mid-search (or about to match),
                // re-show the searching UI instead of falsely resetting to the wizard landing.
                // Only reset when we were idle (state 0) — switching TABS just unloads and reloads
                // the view, so without this guard we'd snap back to the landing page even though
                // the user was actively searching.
                if (_linkupState == 0)
                    ShowLinkupStep(0);
            };
            // Stops the spinner timer so it does not keep ticking while the tab is unloaded. The
            // attach handler above does not restart it.
            DetachedFromVisualTree += (_, _) => StopLinkupSpinner();

            // Subscribing to the singleton makes it hold references to these handlers, which keeps
            // this view reachable until OnLoggedOut removes them.
            SignalRService.Instance.LinkupMatched += OnLinkupMatched;
            SignalRService.Instance.LinkupPartnerAccepted += OnLinkupPartnerAccepted;
            SignalRService.Instance.LinkupCancelled += OnLinkupCancelled;
            SignalRService.Instance.CollaborationSessionJoined += OnCollaborationSessionJoined;
            // Unsubscribe the app-lifetime events on logout so the static SignalRService doesn't keep
            // this view alive across account switches.
            CoreBootstrap.LoggedOut += OnLoggedOut;
        }

        /// <summary>
        /// Removes the four service subscriptions and then itself, so a later logout cannot call
        /// this instance again.
        /// </summary>
        private void OnLoggedOut()
        {
            SignalRService.Instance.LinkupMatched -= OnLinkupMatched;
            SignalRService.Instance.LinkupPartnerAccepted -= OnLinkupPartnerAccepted;
            SignalRService.Instance.LinkupCancelled -= OnLinkupCancelled;
            SignalRService.Instance.CollaborationSessionJoined -= OnCollaborationSessionJoined;
            CoreBootstrap.LoggedOut -= OnLoggedOut;
        }

        /// <summary>
        /// HandleLinkupMatched changes controls, so the payload is handed to the UI thread instead
        /// of being handled where the event was raised.
        /// </summary>
        private void OnLinkupMatched(SignalRService.LinkupMatchPayload m)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => HandleLinkupMatched(m));
        }

        /// <summary>
        /// Only the current step and the local accept flag decide what happens here; the matchId
        /// argument is not read.
        /// </summary>
        private void OnLinkupPartnerAccepted(string matchId)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The event only matters while the match card is showing; on the wizard or the
                // search screen it is dropped.
                if (_linkupState != 2 || _linkupMatchStatus == null) return;
                // If the local user already pressed Collab, both sides have now accepted.
                // Otherwise the partner name is used, for example "dj wants to collab!", or the
                // bare text when the payload has no name.
                if (_linkupAccepted)
                    _linkupMatchStatus.Text = "Both in, connecting…";
                else
                {
                    var name = _linkupMatch?.PartnerUsername;
                    _linkupMatchStatus.Text = string.IsNullOrWhiteSpace(name) ? "wants to collab!" : $"{name} wants to collab!";
                }
            });
        }

        /// <summary>
        /// Returns to the wizard only when the match card is showing and the local user has
        /// accepted; any other session join leaves the step alone.
        /// </summary>
        private void OnCollaborationSessionJoined(object? sender, CollaborationSessionJoinedEventArgs e)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The accepted linkup has brought the pair into one session: the match step is done,
                // and the wizard is ready for a new search. As with Cancel, the card is left as it is:
                // the next match resets it.
                if (_linkupState == 2 && _linkupAccepted) ShowLinkupStep(0);
            });
        }

        /// <summary>
        /// The reason text is not used. In state 0 the event is ignored, so a cancel after the user
        /// has returned to the wizard does not restart a search.
        /// </summary>
        private void OnLinkupCancelled(string reason)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // If we were waiting on / viewing a match when our partner skipped, re-search.
                if (_linkupState == 1 || _linkupState == 2)
                {
                    // RequeueLinkup may send the view to the wizard instead, in which case this
                    // text is not seen until the next search sets its own.
                    if (_linkupSearchText != null) _linkupSearchText.Text = "They passed. Finding someone new…";
                    // Cleared before requeueing so that a profile fetch still running for the old
                    // match fails its `_linkupMatch != m` check and leaves the card alone.
                    _linkupMatch = null;
                    RequeueLinkup();
                }
            });
        }

        /// <summary>
        /// Builds the three step panels once and places them in the root grid.
        /// </summary>
        private void EnsureLinkupsBuilt()
        {
            // Later calls return at once, so the step panels and their cached control fields are
            // never replaced.
            if (_linkupsBuilt) return;

            _linkupsBuilt = true;

            _linkupStepSetup = BuildLinkupSetupStep();
            _linkupStepSearch = BuildLinkupSearchStep();
            _linkupStepMatch = BuildLinkupMatchStep();

            // Removes whatever the XAML placed in LinkupsRoot before the three code-built panels
            // go in.
            LinkupsRoot!.Children.Clear();
            LinkupsRoot.Children.Add(_linkupStepSetup);
            LinkupsRoot.Children.Add(_linkupStepSearch);
            LinkupsRoot.Children.Add(_linkupStepMatch);

            // Starts on the wizard, which also loads the landing page into the wizard host.
            ShowLinkupStep(0);
        }

        /// <summary>
        /// Any value other than 0 or 1 selects the match panel, so 2 is the only other value used.
        /// </summary>
        private void ShowLinkupStep(int step)
        {
            // The state is written before any animation starts, so handlers and animation
            // callbacks that run later see the new step.
            _linkupState = step;
            var active = step == 0 ? _linkupStepSetup : step == 1 ? _linkupStepSearch : _linkupStepMatch;

            // Exactly one panel is made visible. The other two stay in the tree, which keeps their
            // controls and cached field references alive.
            if (_linkupStepSetup != null) _linkupStepSetup.IsVisible = step == 0;
            if (_linkupStepSearch != null) _linkupStepSearch.IsVisible = step == 1;
            if (_linkupStepMatch != null) _linkupStepMatch.IsVisible = step == 2;

            // Every time we land on the wizard page, drop back to the landing slide.
            if (step == 0) ResetWizardToLanding();
            else if (active != null) LkAnimateIn(active);

            // The searching panel owns the looping spinner; stop it whenever a different step shows.
            if (step == 1) StartLinkupSpinner();
            else StopLinkupSpinner();
        }

        // ====================================================================
        // Step 1 — the setup wizard: a paged wizard that steps through Landing →
        // Genre → Country → Beat-or-song → Host/Viewer, then hands off to the shared search panel.
        // ====================================================================

        private Grid BuildLinkupSetupStep()
        {
            // Returns a grid that holds only the empty wizard host; ResetWizardToLanding adds the
            // first page when step 0 is shown.
            var root = new Grid();

            _linkupWizardHost = new Grid { Margin = new Avalonia.Thickness(20, 16, 20, 16) };
            root.Children.Add(_linkupWizardHost);

            return root;
        }

        /// <summary>
        /// The new page is built right away, so the chip fields already point at its radios. The
        /// old page animates out and is replaced 150 ms later; with no old page the new one is
        /// added immediately.
        /// </summary>
        private void ShowWizardPage(int page)
        {
            if (_linkupWizardHost == null) return;
            // Only the first child counts as the current page.
            var old = _linkupWizardHost.Children.Count > 0 ? _linkupWizardHost.Children[0] : null;
            var next = BuildWizardPage(page);

            if (old != null)
                LkAnimateOut(old, () =>
                {
                    _linkupWizardHost.Children.Clear();
                    _linkupWizardHost.Children.Add(next);
                    LkAnimateIn(next);
                });
            else
            {
                _linkupWizardHost.Children.Add(next);
                LkAnimateIn(next);
            }
        }

        /// <summary>Reset to landing (page 0), fading it in.</summary>
        private void ResetWizardToLanding()
        {
            // Swaps in the landing page with no exit animation, because the wizard panel itself
            // has just become visible again.
            if (_linkupWizardHost == null) return;
            _linkupWizardHost.Children.Clear();
            var p = BuildWizardPage(0);
            _linkupWizardHost.Children.Add(p);
            LkAnimateIn(p);
        }

        /// <summary>0 = landing, 1 = genre, 2 = country, 3 = beat-or-song, 4 = host-or-viewer.</summary>
        private Control BuildWizardPage(int page)
        {
            // A centered, 300px wide inner panel.
            var panel = new StackPanel { Width = 300, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            // Pages 0 to 3 have their own cases; any other number, including 4, builds the role
            // page.
            switch (page)
            {
                case 0:
                {
                    panel.Children.Add(LkPageTitle("Find a collab"));
                    panel.Children.Add(LkPageSub("Get matched with a producer making the same thing, right now."));

                    // LkPrimaryButton gives the button plain text, and the next line replaces it
                    // with the icon and label row.
                    var joinBtn = LkPrimaryButton("Find a collab");
                    joinBtn.Content = LkButtonIconContent("Find a collab");
                    joinBtn.Width = 200;
                    joinBtn.Margin = new Avalonia.Thickness(0, 20, 0, 0);
                    joinBtn.HorizontalAlignment = HorizontalAlignment.Center;
                    // Moves forward to the genre page.
                    joinBtn.Click += (_, _) => ShowWizardPage(1);
                    panel.Children.Add(joinBtn);
                    break;
                }

                case 1:
                {
                    panel.Children.Add(LkPageTitle("What's your genre?"));
                    panel.Children.Add(LkPageSub("Pick the sound you're making right now."));

                    var genreCombo = LkCombo(LkGenres);
                    genreCombo.Margin = new Avalonia.Thickness(0, 16, 0, 0);
                    // Restores the saved genre. On a first visit "" gives IndexOf -1 and so index
                    // 0, "Trap"; returning with "Drill" gives index 2.
                    genreCombo.SelectedIndex = Math.Max(0, Array.IndexOf(LkGenres, _linkupGenre));
                    panel.Children.Add(genreCombo);

                    panel.Children.Add(LkNavRow("Next", () => ShowWizardPage(0), () =>
                    {
                        // The selection is saved only on Next, so Back leaves `_linkupGenre` as it
                        // was. A missing selection falls back to the first genre.
                        _linkupGenre = (genreCombo.SelectedItem as string) ?? LkGenres[0];
                        ShowWizardPage(2);
                    }));
                    break;
                }

                case 2:
                {
                    panel.Children.Add(LkPageTitle("Where are you based?"));
                    panel.Children.Add(LkPageSub("We'll try to match someone close for a smoother connection."));

                    var countryCombo = LkCombo(LkCountries);
                    countryCombo.Margin = new Avalonia.Thickness(0, 16, 0, 0);
                    // Same restore rule as the genre combo: an empty or unknown country selects
                    // the first entry.
                    countryCombo.SelectedIndex = Math.Max(0, Array.IndexOf(LkCountries, _linkupCountry));
                    panel.Children.Add(countryCombo);

                    panel.Children.Add(LkNavRow("Next", () => ShowWizardPage(1), () =>
                    {
                        // Saved only on Next. This is the point at which RequeueLinkup starts
                        // treating the wizard as completed.
                        _linkupCountry = (countryCombo.SelectedItem as string) ?? LkCountries[0];
                        ShowWizardPage(3);
                    }));
                    break;
                }

                case 3:
                {
                    panel.Children.Add(LkPageTitle("Beats or songs?"));
                    panel.Children.Add(LkPageSub("What are you looking to make together?"));

                    var intentRow = new StackPanel { Margin = new Avalonia.Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
                    // Unlike the combos, the radios write their field as soon as they are clicked,
                    // so Back and Next both keep the choice.
                    _linkupBeatChip = LkRadio("Beats", _linkupIntent == "beat", () => SetLinkupIntent("beat"));
                    _linkupSongChip = LkRadio("Songs", _linkupIntent == "song", () => SetLinkupIntent("song"));
                    intentRow.Children.Add(_linkupBeatChip);
                    intentRow.Children.Add(_linkupSongChip);
                    panel.Children.Add(intentRow);

                    // Next reads nothing here, because the intent is already stored by the radio
                    // clicks.
                    panel.Children.Add(LkNavRow("Next", () => ShowWizardPage(2), () => ShowWizardPage(4)));
                    break;
                }

                default:
                {
                    panel.Children.Add(LkPageTitle("Host or viewer?"));
                    panel.Children.Add(LkPageSub("Pick your role for the collab, or let us decide."));

                    var roleRow = new StackPanel { Margin = new Avalonia.Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
                    // All three chips are rebuilt with the stored role selected, so returning from
                    // the intent page shows the earlier choice.
                    _roleHostSeg = LkRadio("Host", _linkupRole == "host", () => SetLinkupRole("host"));
                    _roleViewerSeg = LkRadio("Viewer", _linkupRole == "viewer", () => SetLinkupRole("viewer"));
                    _roleAnySeg = LkRadio("No matter", _linkupRole == "any", () => SetLinkupRole("any"));
                    roleRow.Children.Add(_roleHostSeg);
                    roleRow.Children.Add(_roleViewerSeg);
                    roleRow.Children.Add(_roleAnySeg);
                    panel.Children.Add(roleRow);

                    // The last page's primary button starts the search instead of moving to
                    // another page.
                    panel.Children.Add(LkNavRow("Search", () => ShowWizardPage(3), StartLinkupSearch));
                    break;
                }
            }

            return panel;
        }

        /// <summary>
        /// Any value other than "song" becomes "beat". The two chips are then restyled so that only
        /// one shows as selected.
        /// </summary>
        private void SetLinkupIntent(string intent)
        {
            _linkupIntent = intent == "song" ? "song" : "beat";
            StyleRadio(_linkupBeatChip, _linkupIntent == "beat");
            StyleRadio(_linkupSongChip, _linkupIntent == "song");
        }

        private void SetLinkupRole(string role)
        {
            // The match is exact and case-sensitive, so for example "Host" falls through to "any".
            // All three chips are restyled afterwards.
            _linkupRole = role == "host" ? "host" : role == "viewer" ? "viewer" : "any";
            StyleRadio(_roleHostSeg, _linkupRole == "host");
            StyleRadio(_roleViewerSeg, _linkupRole == "viewer");
            StyleRadio(_roleAnySeg, _linkupRole == "any");
        }

        /// <summary>
        /// Sets the search text, joins the queue, marks the state as searching, and then animates
        /// the wizard page out before showing the search panel.
        /// </summary>
        private void StartLinkupSearch()
        {
            if (_linkupSearchText != null)
            {
                // With intent "song" and genre "Drill" the text reads "Looking for an artist
                // making Drill…"; with "beat" it reads "a producer".
                var who = _linkupIntent == "song" ? "artist" : "producer";   // match the intent you chose
                var an = who == "artist" ? "an" : "a";
                // The same fallback to the first genre is used below for the queue join, so the
                // text and the request agree.
                var genreLabel = string.IsNullOrEmpty(_linkupGenre) ? LkGenres[0] : _linkupGenre;
                _linkupSearchText.Text = $"Looking for {an} {who} making {genreLabel}…";
            }

            // Fire and forget — the server replies with LinkupMatched when paired up.
            _ = SignalRService.Instance.JoinLinkupQueueAsync(
                string.IsNullOrEmpty(_linkupGenre) ? LkGenres[0] : _linkupGenre,
                _linkupIntent,
                _linkupCountry,
                _linkupRole);

            // Set before the 150 ms exit animation so that a match or cancel arriving in that gap
            // already sees a running search.
            _linkupState = 1; // State 1 = searching
            // Takes the page currently in the wizard host, if there is one, so it can be animated
            // out first.
            var wizardEl = _linkupWizardHost?.Children?.Count > 0 ? _linkupWizardHost!.Children[0] : null;

            if (wizardEl != null)
                LkAnimateOut(wizardEl, () => { if (_linkupState == 1) ShowLinkupStep(1); });
            else
                ShowLinkupStep(1);
        }

        /// <summary>Re-queue after skipping / being skipped back onto the search screen.</summary>
        private void RequeueLinkup()
        {
            // The match card is cleared first so that buttons and text are neutral before any
            // later match is drawn on it.
            ResetLinkupMatchView();
            // If either saved value is empty, no search could be built from the saved values, so
            // the view returns to the wizard landing page.
            if (string.IsNullOrEmpty(_linkupGenre) || string.IsNullOrEmpty(_linkupCountry))
            {
                // Never set up — restart the wizard.
                ShowLinkupStep(0);
                return;
            }

            // Shows the search panel and starts the spinner before the join is sent; the join
            // result is not awaited.
            ShowLinkupStep(1);
            _ = SignalRService.Instance.JoinLinkupQueueAsync(_linkupGenre, _linkupIntent, _linkupCountry, _linkupRole);
        }

        /// <summary>
        /// Returns the card to its neutral look: both buttons enabled at full opacity, the default
        /// status text, no name, bio, badges or avatar content, and the accept flag cleared.
        /// </summary>
        private void ResetLinkupMatchView()
        {
            _linkupAccepted = false;
            if (_linkupAcceptBtn != null) { _linkupAcceptBtn.IsEnabled = true; _linkupAcceptBtn.Opacity = 1; }
            if (_linkupSkipBtn != null) { _linkupSkipBtn.IsEnabled = true; _linkupSkipBtn.Opacity = 1; }
            if (_linkupMatchStatus != null) _linkupMatchStatus.Text = "Want to collab?";
            if (_linkupMatchUsername != null) _linkupMatchUsername.Text = "";
            if (_linkupMatchBio != null) { _linkupMatchBio.Text = ""; _linkupMatchBio.IsVisible = false; }
            // Badges are only ever cleared in the code shown here.
            _linkupMatchBadges?.Children.Clear();
            if (_linkupMatchAvatarHost != null) _linkupMatchAvatarHost.Child = null;
        }

        /// <summary>
        /// Shows a found match (partner only — the server never sends our own identity). Name, avatar
        /// and bio come from the partner's profile, fetched via the same call used for a normal profile
        /// visit. Runs on the UI thread.
        /// </summary>
        private void HandleLinkupMatched(SignalRService.LinkupMatchPayload m)
        {
            // Stored before the reset; the reference serves as the token that the profile callback
            // compares against.
            _linkupMatch = m;
            ResetLinkupMatchView();

            // Immediate fallbacks from the payload itself.
            if (_linkupMatchUsername != null) _linkupMatchUsername.Text = m.PartnerUsername;
            // Placeholder avatar: a gray circle with the first letter of the payload username,
            // shown until the profile arrives.
            if (_linkupMatchAvatarHost != null) _linkupMatchAvatarHost.Child = BuildMatchInitial(m.PartnerUsername, "#3A3A3A");

            // Enrich with the real profile in the background.
            _ = Task.Run(async () =>
            {
                SignalRService.UserProfileData? prof = null;
                // Looks the profile up by PartnerUserId, or by username when the id is empty. Any
                // exception is swallowed, which leaves the placeholders in place.
                try { prof = await SignalRService.Instance.GetUserProfileAsync(string.IsNullOrEmpty(m.PartnerUserId) ? m.PartnerUsername : m.PartnerUserId); }
                catch { }
                // With no profile nothing is posted, so the card keeps the name and gray initial
                // from the payload.
                if (prof == null) return;

                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Reference comparison: a newer match, or a skip or cancel that set the field
                    // to null, makes this result stale.
                    if (_linkupMatch != m) return; // match changed while we were loading
                    // The bio row stays hidden unless the profile has a non-blank bio.
                    if (_linkupMatchBio != null && !string.IsNullOrWhiteSpace(prof.Bio))
                    {
                        _linkupMatchBio.Text = prof.Bio;
                        _linkupMatchBio.IsVisible = true;
                    }
                    // The avatar is rebuilt only when the profile has a color; its picture is
                    // passed along when it is non-blank.
                    if (_linkupMatchAvatarHost != null && !string.IsNullOrWhiteSpace(prof.AvatarColor))
                        _linkupMatchAvatarHost.Child = BuildMatchInitial(m.PartnerUsername, prof.AvatarColor.Trim(), string.IsNullOrWhiteSpace(prof.ProfilePic) ? null : prof.ProfilePic);
                });
            });

            // The card is shown straight away, before the fetch above completes.
            ShowLinkupStep(2);
        }

        /// <summary>
        /// Round avatar with a themed initial (and the user's profile pic when they have one).
        /// </summary>
        private static Control BuildMatchInitial(string username, string colorHex, string? pfpB64 = null)
        {
            // Colors that fail to parse fall back to the same #3A3A3A gray used for the
            // placeholder.
            Avalonia.Media.Color bg;
            try { bg = Avalonia.Media.Color.Parse(colorHex); }
            catch { bg = Avalonia.Media.Color.FromRgb(0x3A, 0x3A, 0x3A); }

            // When DecodePfp yields an image, it fills the circle; otherwise the circle takes the
            // parsed color and gets an initial on top.
            var pfp = ElteVo.UI.Controls.Avatars.DecodePfp(pfpB64);
            var panel = new Border
            {
                Background = pfp != null ? new ImageBrush(pfp) { Stretch = Avalonia.Media.Stretch.UniformToFill } : new SolidColorBrush(bg),
                CornerRadius = new Avalonia.CornerRadius(48),
                ClipToBounds = true,
            };
            // The rounded border sits in a grid so the initial can be layered over it.
            var host = new Grid();
            host.Children.Add(panel); // clip so Stretch=UniformToFill doesn't bleed outside the rounded avatar
            if (pfp == null)
            {
                // Trims and takes the first character in upper case, so " dj" gives "D"; a blank
                // name shows "?".
                host.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(username) ? "?" : username.Trim()[..1].ToUpperInvariant(),
                    Foreground = Brushes.White, FontSize = 38, FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                });
            }
            // The caller places this inside the 96-pixel clipping avatar host.
            return host;
        }

        // ====================================================================
        // Step 2 — searching
        // ====================================================================

        private Grid BuildLinkupSearchStep()
        {
            // Hidden at creation; ShowLinkupStep decides when it appears.
            var root = new Grid { IsVisible = false };

            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Soft-accented 3-dot loading spinner.
            var dots = BuildLoadingDots();
            // The 6-pixel bottom margin together with the text's 18-pixel top margin sets the gap
            // below the dots.
            dots.Margin = new Avalonia.Thickness(0, 0, 0, 6);
            panel.Children.Add(dots);

            // Default text only; StartLinkupSearch and OnLinkupCancelled overwrite it before each
            // search is shown.
            _linkupSearchText = new TextBlock
            {
                Text = "Looking for someone…",
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(LkTitle),
                TextAlignment = TextAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 320,
                Margin = new Avalonia.Thickness(0, 18, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(_linkupSearchText);

            // Fixed explanatory line under the status text, narrower than the status text above
            // it.
            panel.Children.Add(new TextBlock
            {
                Text = "We'll match you the moment another producer is searching for the same thing.",
                FontSize = 12,
                Foreground = new SolidColorBrush(LkMuted),
                TextAlignment = TextAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 300,
                Margin = new Avalonia.Thickness(0, 0, 0, 22),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // Leaving the queue is fire-and-forget. Showing step 0 then stops the spinner and
            // resets the wizard to its landing page.
            var cancelBtn = LkSecondaryButton("Cancel");
            cancelBtn.MinWidth = 130;
            cancelBtn.HorizontalAlignment = HorizontalAlignment.Center;
            // The click handler does not wait for the server before returning to the wizard.
            cancelBtn.Click += (_, _) =>
            {
                _ = SignalRService.Instance.LeaveLinkupQueueAsync();
                ShowLinkupStep(0);
            };
            panel.Children.Add(cancelBtn);

            root.Children.Add(panel);
            return root;
        }

        /// <summary>
        /// Clears the shared list first so that a rebuild does not leave stale ellipses for the
        /// spinner to animate.
        /// </summary>
        private StackPanel BuildLoadingDots()
        {
            _linkupDots.Clear();

            var dots = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Height = 18
            };

            // Three 9-pixel dots; every dot after the first gets a 9-pixel left margin, so the
            // gaps equal the dot width.
            for (int i = 0; i < 3; i++)
            {
                var dot = new Ellipse
                {
                    Width = 9,
                    Height = 9,
                    Fill = new SolidColorBrush(LkAccent),
                    Margin = new Avalonia.Thickness(i == 0 ? 0 : 9, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = RelativePoint.Center,
                    RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)")
                };
                _linkupDots.Add(dot);
                dots.Children.Add(dot);
            }

            return dots;
        }

        /// <summary>Spinner: pulses dot 0, 1, 2 in turn, 440ms per dot.</summary>
        private void StartLinkupSpinner()
        {
            // Stopping first ensures only one timer ever drives the dots.
            StopLinkupSpinner();

            // Dot 0 pulses at once; after that the timer pulses dots 1, 2, 0, 1… because idx wraps
            // modulo the count of 3.
            int idx = 0;
            PulseDot(_linkupDots[idx]);
            idx = 1;

            // Every 440 ms the next dot in turn gets its pulse.
            _spinnerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(440) };
            _spinnerTimer.Tick += (_, _) =>
            {
                PulseDot(_linkupDots[idx]);
                // The modulo wraps idx back to 0 after the last dot, for example 2 + 1 = 3 becomes
                // 0.
                idx = (idx + 1) % _linkupDots.Count;
            };
            _spinnerTimer.Start();
        }

        /// <summary>
        /// The dot grows to 1.5 over 80 ms with ease-out. 360 ms later it starts shrinking back
        /// over 80 ms, ending at 440 ms, just as the timer pulses the next dot.
        /// </summary>
        private void PulseDot(Ellipse dot)
        {
            // The grow transition must be attached before RenderTransform changes, or the scale
            // would jump instead of animating.
            dot.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(80),
                    Easing = new CubicEaseOut()
                }
            };
            dot.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1.5)");

            DispatcherTimer.RunOnce(() =>
            {
                // If the spinner has stopped, StopLinkupSpinner has already cleared the
                // transitions and reset the scale, so running the shrink would only re-animate it.
                if (_spinnerTimer == null) return;
                // The grow transition is swapped for an ease-in one before the scale returns to 1.
                dot.Transitions = new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(80),
                        Easing = new CubicEaseIn()
                    }
                };
                dot.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
            }, TimeSpan.FromMilliseconds(360));
        }

        /// <summary>
        /// Transitions are removed before the reset, so each dot returns to scale(1) instantly.
        /// </summary>
        private void StopLinkupSpinner()
        {
            _spinnerTimer?.Stop();
            _spinnerTimer = null;

            // Every dot is reset, not only the one that last pulsed, because the stop can land in
            // the middle of a pulse.
            foreach (var dot in _linkupDots)
            {
                dot.Transitions = null;
                dot.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
            }
        }

        // ====================================================================
        // Step 3 — match
        // ====================================================================

        private Grid BuildLinkupMatchStep()
        {
            // Hidden at creation; HandleLinkupMatched fills the card and ShowLinkupStep(2) reveals
            // it.
            var root = new Grid { IsVisible = false };

            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Fixed heading; everything below it is per-match content.
            panel.Children.Add(new TextBlock
            {
                Text = "Match found",
                FontSize = 17,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(LkTitle),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 0, 0, 16)
            });

            // A corner radius of 48 on a 96-pixel square makes a circle; ClipToBounds keeps the
            // avatar inside it.
            _linkupMatchAvatarHost = new Border
            {
                Width = 96,
                Height = 96,
                CornerRadius = new Avalonia.CornerRadius(48),
                Background = new SolidColorBrush(LkInputBg),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A)),
                BorderThickness = new Avalonia.Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Center,
                ClipToBounds = true
            };
            panel.Children.Add(_linkupMatchAvatarHost);

            // Long names are cut with an ellipsis at 280 pixels instead of wrapping.
            _linkupMatchUsername = new TextBlock
            {
                Text = "",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(LkTitle),
                TextAlignment = TextAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxWidth = 280,
                Margin = new Avalonia.Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(_linkupMatchUsername);

            // Horizontal row for badges under the name.
            _linkupMatchBadges = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 6, 0, 0)
            };
            panel.Children.Add(_linkupMatchBadges);

            // Hidden until a profile with a non-blank bio arrives; ResetLinkupMatchView hides it
            // again.
            _linkupMatchBio = new TextBlock
            {
                Text = "",
                FontSize = 12,
                Foreground = new SolidColorBrush(LkMuted),
                TextAlignment = TextAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 300,
                Margin = new Avalonia.Thickness(0, 5, 0, 0),
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(_linkupMatchBio);

            // The partner-accepted event and the Collab click rewrite this; ResetLinkupMatchView
            // restores the default text.
            _linkupMatchStatus = new TextBlock
            {
                Text = "Want to collab?",
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(LkSubtle),
                TextAlignment = TextAlignment.Center,
                Margin = new Avalonia.Thickness(0, 14, 0, 18),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(_linkupMatchStatus);

            var actionRow = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Skip sits on the left with a 10-pixel gap before the Collab button.
            _linkupSkipBtn = LkSecondaryButton("Skip");
            _linkupSkipBtn.MinWidth = 100;
            _linkupSkipBtn.Margin = new Avalonia.Thickness(0, 0, 10, 0);
            _linkupSkipBtn.Click += (_, _) =>
            {
                // Snapshot of the match; the field is cleared right afterwards.
                var match = _linkupMatch;

                // A decline is sent only when there is a match; the requeue below happens either
                // way.
                if (match != null) _ = SignalRService.Instance.RespondLinkupAsync(match.MatchId, false);
                _linkupMatch = null;
                RequeueLinkup();
            };
            actionRow.Children.Add(_linkupSkipBtn);

            _linkupAcceptBtn = LkPrimaryButton("Collab");
            _linkupAcceptBtn.Width = 130;
            // Ignored when there is no match. After a press, only ResetLinkupMatchView re-enables
            // the buttons, which happens on the next match or requeue.
            _linkupAcceptBtn.Click += (_, _) =>
            {
                var match = _linkupMatch;
                if (match == null) return;

                // Set before the reply is sent, so a partner-accepted event that arrives
                // afterwards shows the "Both in" text.
                _linkupAccepted = true;
                // Locked in — disable BOTH actions so the user can't change their mind
                // while we wait on the other producer.
                if (_linkupAcceptBtn != null) { _linkupAcceptBtn.IsEnabled = false; _linkupAcceptBtn.Opacity = 0.6; }
                // Disabling Skip as well prevents a decline being sent after an accept for the
                // same match.
                if (_linkupSkipBtn != null) { _linkupSkipBtn.IsEnabled = false; _linkupSkipBtn.Opacity = 0.6; }
                if (_linkupMatchStatus != null) _linkupMatchStatus.Text = "Waiting for them to accept…";
                // Fire-and-forget accept; the following steps come from the partner-accepted and
                // session-joined events.
                _ = SignalRService.Instance.RespondLinkupAsync(match.MatchId, true);
            };
            actionRow.Children.Add(_linkupAcceptBtn);

            panel.Children.Add(actionRow);

            root.Children.Add(panel);
            return root;
        }

        // ====================================================================
        // Smooth step transitions
        // ====================================================================

        /// <summary>
        /// Drop-in: opacity 0→1 over 180ms (CubicEaseOut) and scale 0.85→1 over 380ms with an
        /// elastic-out settle. The transitions start on the next background dispatcher pass.
        /// </summary>
        private static void LkAnimateIn(Control el)
        {
            // Removing transitions first makes the jump to opacity 0 and scale 0.85 instant. The
            // Background-priority post attaches transitions only after those start values apply,
            // so the move to 1 is what animates.
            el.Transitions = null;
            el.RenderTransformOrigin = RelativePoint.Center;
            el.Opacity = 0;
            el.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(0.85)");

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                el.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(180),
                        Easing = new CubicEaseOut()
                    },
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(380),
                        Easing = new WpfElasticEaseOut5()
                    }
                };
                // Opacity finishes after 180 ms while the scale takes 380 ms, so the element is
                // fully opaque well before its scale settles.
                el.Opacity = 1;
                el.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Fade and shrink out (opacity 1→0, scale →0.9 over 140ms, CubicEaseIn), then run onDone
        /// after 150ms so the caller can swap in the next page.
        /// </summary>
        private static void LkAnimateOut(Control el, Action onDone)
        {
            // Transitions are attached before the values change so that both properties animate.
            // The element itself is not removed here.
            el.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(140),
                    Easing = new CubicEaseIn()
                },
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(140),
                    Easing = new CubicEaseIn()
                }
            };
            el.RenderTransformOrigin = RelativePoint.Center;
            el.Opacity = 0;
            el.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(0.9)");
            // onDone runs 10 ms after the 140 ms animations end; it is timer-based and does not
            // wait for any completion event.
            DispatcherTimer.RunOnce(onDone, TimeSpan.FromMilliseconds(150));
        }

        /// <summary>WPF's ElasticEase(Oscillations=1, Springiness=5) — a quick settle with slight overshoot.</summary>
        private sealed class WpfElasticEaseOut5 : Avalonia.Animation.Easings.Easing
        {
            /// <summary>
            /// With x = 1 − progress, the value is 0 at progress 0 and 1 at progress 1. At progress
            /// 0.5 the wave is (e^2.5 − 1)/(e^5 − 1) × sin(1.25π) ≈ 0.0759 × −0.707 ≈ −0.054, so
            /// the eased value is about 1.054. A scale going from 0.85 to 1 briefly overshoots to
            /// about 1.008.
            /// </summary>
            public override double Ease(double progress)
            {
                double x = 1.0 - progress;
                double wave = (Math.Exp(5.0 * x) - 1.0) / (Math.Exp(5.0) - 1.0) * Math.Sin(2.5 * Math.PI * x);
                return 1.0 - wave;
            }
        }

        // ====================================================================
        // Styling helpers
        // ====================================================================

        private static TextBlock LkPageTitle(string t) => new()
        {
            Text = t, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(LkTitle),
            TextAlignment = TextAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 0, 5)
        };

        /// <summary>
        /// Subtitle text that wraps at 280 pixels, inside the 300-pixel page panel.
        /// </summary>
        private static TextBlock LkPageSub(string t) => new()
        {
            Text = t, FontSize = 12, Foreground = new SolidColorBrush(LkMuted), TextAlignment = TextAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Center
        };

        /// <summary>
        /// The static arrays serve directly as ItemsSource, so the page code maps values back to
        /// indices with Array.IndexOf.
        /// </summary>
        private static ComboBox LkCombo(string[] items) => new()
        {
            ItemsSource = items,
            MaxDropDownHeight = 260,
            FontSize = 12,
            Height = 36,
            // Full-bleed to the padded wizard panel. Keeps the genre/country lists roomy.
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        /// <summary>
        /// Radio chip used in the wizard — accent ring that fills + pops with a checkmark when
        /// selected.
        /// </summary>
        private Border LkRadio(string label, bool selected, Action onClick)
        {
            // Stacks a ring, a filled disc and a check mark in a 20-pixel cell. The initial look
            // is set with no transitions, so a page appears already styled; StyleRadio animates
            // later changes.
            var ring = new Ellipse
            {
                Width = 20,
                Height = 20,
                Stroke = new SolidColorBrush(selected ? LkAccent : LkRadioRing),
                StrokeThickness = 1.6,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var fill = new Ellipse
            {
                Width = 20,
                Height = 20,
                Fill = new SolidColorBrush(LkAccent),
                Opacity = selected ? 1 : 0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = RelativePoint.Center,
                RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse(selected ? "scale(1)" : "scale(0.6)"),
            };
            // Stretch None keeps the path coordinates as pixels within the 20×20 box, so the check
            // is centered on the disc.
            var check = new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse("M5.8,10.4 L8.9,13.6 L14.4,7.2"),
                Stretch = Stretch.None,
                Width = 20,
                Height = 20,
                Stroke = new SolidColorBrush(LkOnAccent),
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Opacity = selected ? 1 : 0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The 11-pixel right margin separates the marker from the label.
            var marker = new Grid
            {
                Width = 20,
                Height = 20,
                Margin = new Avalonia.Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            marker.Children.Add(ring);
            marker.Children.Add(fill);
            marker.Children.Add(check);

            var text = new TextBlock
            {
                Text = label,
                FontSize = 13.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(selected ? LkTitle : LkMuted),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var inner = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(marker);
            inner.Children.Add(text);

            // A fully transparent white instead of no brush lets the whole chip receive pointer
            // events, and the hover transition then changes only the alpha.
            var host = new Border
            {
                Child = inner,
                Background = new SolidColorBrush(Color.FromArgb(0, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new Avalonia.CornerRadius(8),
                Padding = new Avalonia.Thickness(8, 8, 14, 8),
                Margin = new Avalonia.Thickness(0, 0, 0, 3),
                Cursor = new Cursor(StandardCursorType.Hand),
                // Left-aligned so each chip only spans its content rather than the whole panel.
                HorizontalAlignment = HorizontalAlignment.Left,
            };

            // Parts cached on Tag for the animated re-style in StyleRadio (host recreates on page transitions).
            host.Tag = new LkRadioParts { Ring = ring, Fill = fill, Check = check, Label = text };

            // Hover fades in a faint white over 120 ms, and leaving fades it out over 150 ms.
            host.PointerEntered += (_, _) => AnimateHostBackground(host, Color.FromArgb(14, 0xFF, 0xFF, 0xFF), 120);
            host.PointerExited += (_, _) => AnimateHostBackground(host, Color.FromArgb(0, 0xFF, 0xFF, 0xFF), 150);
            // Selection fires on pointer release over the chip, whatever button was used.
            host.PointerReleased += (_, _) => onClick();

            return host;
        }

        /// <summary>
        /// Parts of one chip, stored on its Tag so StyleRadio can reach them without walking the
        /// visual tree.
        /// </summary>
        private sealed class LkRadioParts
        {
            public Ellipse Ring = null!;
            public Ellipse Fill = null!;
            public Avalonia.Controls.Shapes.Path Check = null!;
            public TextBlock Label = null!;
        }

        /// <summary>
        /// The transition list is replaced on each call, so the duration fits the direction of the
        /// change.
        /// </summary>
        private static void AnimateHostBackground(Border host, Color to, int ms)
        {
            host.Transitions = new Transitions
            {
                new BrushTransition
                {
                    Property = Border.BackgroundProperty,
                    Duration = TimeSpan.FromMilliseconds(ms),
                    Easing = new CubicEaseOut()
                }
            };
            host.Background = new SolidColorBrush(to);
        }

        /// <summary>
        /// Does nothing if the chip has not been built or its Tag holds no parts.
        /// </summary>
        private static void StyleRadio(Border? row, bool selected)
        {
            if (row?.Tag is not LkRadioParts parts) return;
            var d = TimeSpan.FromMilliseconds(180);
            parts.Ring.Transitions = new Transitions { new BrushTransition { Property = Ellipse.StrokeProperty, Duration = d, Easing = new CubicEaseOut() } };
            parts.Ring.Stroke = new SolidColorBrush(selected ? LkAccent : LkRadioRing);
            parts.Label.Transitions = new Transitions { new BrushTransition { Property = TextBlock.ForegroundProperty, Duration = d, Easing = new CubicEaseOut() } };
            parts.Label.Foreground = new SolidColorBrush(selected ? LkTitle : LkMuted);

            // Selecting grows and shows the disc and check over 160 ms with ease-out; deselecting
            // shrinks the disc to 0.6 and fades it over 130 ms with ease-in.
            var ms = TimeSpan.FromMilliseconds(selected ? 160 : 130);
            Easing easing = selected ? new CubicEaseOut() : new CubicEaseIn();
            parts.Fill.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = ms, Easing = easing },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = ms, Easing = easing }
            };
            parts.Fill.Opacity = selected ? 1 : 0;
            parts.Fill.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse(selected ? "scale(1)" : "scale(0.6)");
            parts.Check.Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = ms, Easing = easing } };
            parts.Check.Opacity = selected ? 1 : 0;
        }

        /// <summary>
        /// The "*,10,*" columns give Back and Next equal widths with a 10-pixel gap; column 1 is
        /// left empty.
        /// </summary>
        private Control LkNavRow(string nextLabel, Action back, Action next)
        {
            var row = new Grid { Margin = new Avalonia.Thickness(0, 22, 0, 0) };
            row.ColumnDefinitions = new ColumnDefinitions("*,10,*");

            var backBtn = LkSecondaryButton("Back");
            backBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            backBtn.Click += (_, _) => back();
            Grid.SetColumn(backBtn, 0);
            row.Children.Add(backBtn);

            var nextBtn = LkPrimaryButton(nextLabel);
            nextBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            nextBtn.Click += (_, _) => next();
            Grid.SetColumn(nextBtn, 2);
            row.Children.Add(nextBtn);

            return row;
        }

        /// <summary>
        /// Link icon + label for the "Find a collab" button:
        /// the 24px link path scaled into a 15px Viewbox with a small right margin.
        /// </summary>
        private static object LkButtonIconContent(string text)
        {
            // The 24×24 grid is scaled by a 15-pixel Viewbox, a factor of 0.625, and drawn in a
            // near-black fill followed by the label.
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            row.Children.Add(new Viewbox
            {
                Width = 15,
                Height = 15,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 0, 8, 0),
                Child = new Grid
                {
                    Width = 24,
                    Height = 24,
                    Children =
                    {
                        new Avalonia.Controls.Shapes.Path
                        {
                            Data = Avalonia.Media.Geometry.Parse(LkLinkIconData),
                            Fill = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
                            Stretch = Stretch.None
                        }
                    }
                }
            });
            row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return row;
        }

        /// <summary>
        /// The "primary" style class carries the look; MinWidth 110 keeps short labels from making
        /// narrow buttons.
        /// </summary>
        private static Button LkPrimaryButton(string label)
        {
            var b = new Button { Content = label, MinWidth = 110 };
            b.Classes.Add("primary");
            return b;
        }

        /// <summary>
        /// Same as LkPrimaryButton except for the "secondary" style class.
        /// </summary>
        private static Button LkSecondaryButton(string label)
        {
            var b = new Button { Content = label, MinWidth = 110 };
            b.Classes.Add("secondary");
            return b;
        }
    }
}
