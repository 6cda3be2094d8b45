/*
 * Shows a full-screen circular host menu whose ring of segments toggle session options or fire
 * one-shot actions through the public callbacks, then animates itself away and closes. Callers set
 * placement, initial toggle state and the viewer roster, and on opening the window sizes itself to
 * one screen and clamps the ring near an anchor point. Pointer enter and exit on each slice drive
 * shared hover state (_hovered, _isCenterHovered) that recolours slices, rotates a hover indicator
 * and swaps the centre caption. Open, close, pulse and centre-glyph animations run through a
 * private tween list advanced off a stopwatch, while the indicator uses Avalonia transitions. A
 * right-click popup edits the mouse-control allowlist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using ArmDot.Client;
using ElteVo.UI.Controls;

namespace ElteVo.UI.Views
{
    [ObfuscateControlFlow, HideStrings]
    public partial class HostRadialMenuWindow : Window
    {
        /// <summary>
        /// The menu is a 304-unit square with MenuCenter (152,152) at its middle. The radii use the
        /// same local units: slices span 68 to 130, icons sit at 101, accents trace the outer edge
        /// at 130, and the hover indicator runs outside the ring at 141.
        /// </summary>
        private const double MenuSize = 304;
        private const double InnerRadius = 68;
        private const double OuterRadius = 130;
        private const double IconRadius = 101;
        private const double AccentRadius = 130;
        private const double IndicatorRadius = 141;
        /// <summary>
        /// Each slice is about 51.43 degrees wide. LayoutSegments spaces slice centres by 360
        /// divided by the segment count, so the slices tile the ring edge to edge when exactly
        /// seven segments are registered, as ConfigureSegments does.
        /// </summary>
        private const double SegmentSweep = 360.0 / 7.0;
        /// <summary>
        /// The indicator arc is drawn once, 44 degrees wide and centred at the top, then rotated to
        /// the hovered slice.
        /// </summary>
        private const double HoverIndicatorSweep = 44;
        private static readonly Point MenuCenter = new(152, 152);
        /// <summary>
        /// Smallest gap, in window units, kept between the menu square and the window edge when
        /// placement clamps it.
        /// </summary>
        private const double MenuMargin = 14;
        /// <summary>
        /// In the closed pose, slices sit 3 units and icons 8 units inward toward the centre along
        /// their own angle, so opening slides them outward.
        /// </summary>
        private const double SegmentSlideDistance = 3;
        private const double IconSlideDistance = 8;

        /// <summary>
        /// Glyphs use the highlight colour when hovered, and also when a toggle is active, except
        /// on the danger segment.
        /// </summary>
        private static readonly Color GlyphNormal = Color.Parse("#808078");
        private static readonly Color GlyphHighlight = Color.Parse("#D2D2C8");
        /// <summary>
        /// Slice fills are picked by ApplySegmentVisual from hover and active state; strokes only
        /// depend on hover.
        /// </summary>
        private static readonly IBrush SliceDefault = new SolidColorBrush(Color.Parse("#151515"));
        private static readonly IBrush SliceHover = new SolidColorBrush(Color.Parse("#1B1B1B"));
        private static readonly IBrush SliceActive = new SolidColorBrush(Color.Parse("#1B1B1B"));
        private static readonly IBrush SliceActiveHover = new SolidColorBrush(Color.Parse("#212121"));
        private static readonly IBrush StrokeNormal = new SolidColorBrush(Color.Parse("#212121"));
        private static readonly IBrush StrokeHover = new SolidColorBrush(Color.Parse("#2A2A2A"));

        /// <summary>
        /// Raised once, when the backdrop fade at the end of AnimateClose completes, just before
        /// the window closes.
        /// </summary>
        public event Action? MenuClosed;

        /// <summary>
        /// Latches true on the first AnimateClose and is never reset, so every later close request
        /// is ignored.
        /// </summary>
        private bool _isClosing;
        private bool _isCenterHovered;
        private bool _blockInputActive;
        private bool _audioMutedActive;
        private bool _hostPriorityActive;
        private bool _privacyModeActive;
        private bool _canLeaveSession;
        /// <summary>
        /// An X of int.MinValue means no anchor was configured; ApplyPlacement then uses the
        /// primary screen and centres the ring. Only X is checked for this sentinel.
        /// </summary>
        private PixelPoint _anchorScreenPoint = new(int.MinValue, int.MinValue);
        /// <summary>
        /// Kept in registration order; a segment's index sets its angle in LayoutSegments.
        /// </summary>
        private readonly List<Segment> _segments = new();
        private Segment? _hovered;
        /// <summary>
        /// One rotate transform shared by the indicator. _indicatorAngle accumulates without
        /// wrapping, so each shortest-arc delta is added to it and the angle transition never
        /// swings the long way across 0/360.
        /// </summary>
        private readonly RotateTransform _indicatorRotate = new(0);
        private double _indicatorAngle;

        /// <summary>
        /// Toggle callbacks run after the local flag has flipped and receive the new value;
        /// Set*State methods never invoke them.
        /// </summary>
        public Action<bool>? OnBlockInputChanged;
        public Action<bool>? OnAudioMutedChanged;
        public Action<bool>? OnHostPriorityChanged;
        public Action? OnEndSession;
        public Action? OnKickAll;
        public Action<bool>? OnPrivacyModeChanged;
        public Action? OnQuickChatOpen;
        /// <summary>
        /// Receives a fresh list copy of the allowed set after every checkbox change.
        /// </summary>
        public Action<List<string>>? OnMouseControlAllowlistChanged;

        private IReadOnlyList<string> _roster = Array.Empty<string>();
        /// <summary>
        /// Names are matched case-insensitively here and against the roster.
        /// </summary>
        private readonly HashSet<string> _controlAllowed = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Used only after ConfigureMacPlacement sets _macMode; ApplyPlacement then ignores
        /// _anchorScreenPoint.
        /// </summary>
        private bool _macMode;
        private bool _macHaveDaw;
        private PixelPoint _macCursor;
        private PixelPoint _macDawCenter;

        /// <summary>Mac path: cursor + DAW capture-area centre (screen-space, same
        /// coordinate space as ScreenFromPoint / Position on Mac). The anchor is
        /// the cursor when it's on the captured screen, else the DAW centre
        /// (the "cursor off-screen → anchor to DAW" rule).</summary>
        public void ConfigureMacPlacement(PixelPoint cursor, PixelPoint dawCenter, bool haveDaw)
        {
            // _macMode is never cleared, so once this has run, a later ConfigurePlacement no
            // longer affects placement.
            _macMode = true;
            _macCursor = cursor;
            _macDawCenter = dawCenter;
            _macHaveDaw = haveDaw;
        }

        /// <summary>
        /// Expects screen pixel coordinates; ApplyPlacement reads it when the window opens and
        /// converts it to window units with the screen scaling.
        /// </summary>
        public void ConfigurePlacement(PixelPoint anchorScreenPoint)
        {
            _anchorScreenPoint = anchorScreenPoint;
        }

        /// <summary>
        /// Routes through AnimateClose, so MenuClosed still fires and repeated requests are
        /// ignored.
        /// </summary>
        public void RequestClose() => AnimateClose();

        /// <summary>
        /// Overwrites all four toggles without invoking any callback, then refreshes glyphs, fills
        /// and accents.
        /// </summary>
        public void SetInitialState(
            bool blockInput,
            bool audioMuted,
            bool hostPriority,
            bool privacyMode)
        {
            _blockInputActive = blockInput;
            _audioMutedActive = audioMuted;
            _hostPriorityActive = hostPriority;
            _privacyModeActive = privacyMode;
            UpdateToggleVisuals();
        }

        /// <summary>
        /// Turning off hit testing keeps hover and clicks from reaching the slice; EndSession_Click
        /// also checks _canLeaveSession.
        /// </summary>
        public void SetEndSessionEnabled(bool enabled)
        {
            _canLeaveSession = enabled;
            Slice_EndSession.IsHitTestVisible = enabled;
            Slice_EndSession.Cursor = new Cursor(enabled ? StandardCursorType.Hand : StandardCursorType.Arrow);
            Icon_EndSession.Opacity = enabled ? 1 : 0.35;
        }

        public void SetAudioMutedState(bool muted)
        {
            // Returns early when nothing changes so external syncing does not cause redundant
            // redraws; like the other Set*State methods it never calls back out, so the change is
            // not echoed to the caller.
            if (_audioMutedActive == muted) return;
            _audioMutedActive = muted;
            UpdateToggleVisuals();
        }

        public void SetBlockInputState(bool blocked)
        {
            if (_blockInputActive == blocked) return;
            _blockInputActive = blocked;
            UpdateToggleVisuals();
        }

        public void SetHostPriorityState(bool on)
        {
            if (_hostPriorityActive == on) return;
            _hostPriorityActive = on;
            UpdateToggleVisuals();
        }

        /// <param name="usernames">viewers to list</param>
        /// <param name="allowed">the persisted allowlist; replaces the checked set
        /// (null leaves it empty).</param>
        public void SetControlRoster(
            IReadOnlyList<string> usernames,
            System.Collections.Generic.IEnumerable<string>? allowed = null)
        {
            // A null roster becomes empty, which also makes the popup refuse to open.
            _roster = usernames ?? Array.Empty<string>();
            _controlAllowed.Clear();
            if (allowed != null)
            {
                foreach (var a in allowed) if (!string.IsNullOrWhiteSpace(a)) _controlAllowed.Add(a);
            }
            // Drops allowed names that are not in the roster. Example: roster ["Viewer1"], allowed
            // ["viewer1", "viewer2", " "] gives the whitespace entry skipped, "viewer2" removed
            // and "viewer1" kept with its stored casing.
            _controlAllowed.RemoveWhere(a => !_roster.Contains(a, StringComparer.OrdinalIgnoreCase));
            BuildUserControlList();
        }

        private void BuildUserControlList()
        {
            // The list is rebuilt from scratch. Each checkbox gets IsChecked in its initializer
            // before the change handler is attached, so building the list never fires
            // OnMouseControlAllowlistChanged.
            UserControlList.Children.Clear();
            if (_roster.Count == 0)
            {
                // With nobody connected a single message row is shown instead of checkboxes.
                UserControlList.Children.Add(new TextBlock
                {
                    Text = "No one is connected.", Foreground = new SolidColorBrush(Color.Parse("#7D7F76")),
                    FontFamily = new FontFamily("Segoe UI"), FontSize = 12, Margin = new Thickness(8, 6, 8, 8),
                });
                return;
            }
            foreach (var user in _roster)
            {
                var cb = new CheckBox
                {
                    Content = user,
                    IsChecked = _controlAllowed.Contains(user),
                    Foreground = new SolidColorBrush(Color.Parse("#D2D2C8")),
                    FontFamily = new FontFamily("Segoe UI"), FontSize = 12.5,
                    Margin = new Thickness(6, 2, 6, 2),
                };
                // Per-iteration copy of the name used by the handler closure.
                var captured = user;
                cb.IsCheckedChanged += (_, _) =>
                {
                    if (cb.IsChecked == true) _controlAllowed.Add(captured);
                    else _controlAllowed.Remove(captured);
                    // Sends a ToList snapshot, so the receiver gets a list it can keep or change
                    // without touching _controlAllowed.
                    OnMouseControlAllowlistChanged?.Invoke(_controlAllowed.ToList());
                };
                UserControlList.Children.Add(cb);
            }
        }

        private void ToggleUserControlPopup()
        {
            // Does nothing while the roster is empty.
            if (_roster.Count == 0) return;
            UserControlPopup.IsOpen = !UserControlPopup.IsOpen;
        }

        private void ApplyPlacement()
        {
            if (_macMode)
            {
                ApplyMacPlacement();
                return;
            }

            // An anchor is mapped to the screen containing it; with no anchor, or no screen found,
            // the primary or first screen is used, and with no screens at all placement is
            // skipped.
            Screen? anchorScreen = _anchorScreenPoint.X == int.MinValue
                ? null
                : Screens.ScreenFromPoint(_anchorScreenPoint);
            anchorScreen ??= Screens.Primary ?? Screens.All.FirstOrDefault();
            if (anchorScreen is null) return;

            var b = anchorScreen.Bounds;
            // Non-positive scaling is treated as 1 so the size conversion never divides by zero or
            // flips sign.
            var scale = anchorScreen.Scaling <= 0 ? 1.0 : anchorScreen.Scaling;
            // Position stays in screen pixels while Width and Height are in window units. Example:
            // bounds at (1920,0) sized 2560x1440 with scaling 2 give a 1280x720 window.
            Position = b.Position;
            Width = b.Width / scale;
            Height = b.Height / scale;

            // Converts the anchor to window-local units, or uses the window centre when no anchor
            // exists. Continuing the example, anchor (2200,400) gives local (140,200).
            double localX = _anchorScreenPoint.X == int.MinValue
                ? Width / 2
                : (_anchorScreenPoint.X - b.X) / scale;
            double localY = _anchorScreenPoint.X == int.MinValue
                ? Height / 2
                : (_anchorScreenPoint.Y - b.Y) / scale;

            // Math.Max keeps each upper bound at least MenuMargin, because Math.Clamp throws when
            // min exceeds max on screens smaller than the menu plus margins. Example: left =
            // Clamp(140-152, 14, 962) = 14 and top = Clamp(48, 14, 402) = 48.
            double maxLeft = Math.Max(MenuMargin, Width - MenuSize - MenuMargin);
            double maxTop = Math.Max(MenuMargin, Height - MenuSize - MenuMargin);
            double left = Math.Clamp(localX - MenuCenter.X, MenuMargin, maxLeft);
            double top = Math.Clamp(localY - MenuCenter.Y, MenuMargin, maxTop);

            Canvas.SetLeft(MenuCanvas, Math.Round(left));
            Canvas.SetTop(MenuCanvas, Math.Round(top));
        }

        private void ApplyMacPlacement()
        {
            // Put it on the captured (DAW) display and anchor the ring to the
            // cursor when it's there too, else to the DAW centre.
            var dawScreen = _macHaveDaw ? Screens.ScreenFromPoint(_macDawCenter) : null;
            // The window goes on the DAW screen when there is one, otherwise on the cursor's
            // screen, then primary, then first.
            var cursorScreen = Screens.ScreenFromPoint(_macCursor);
            var targetScreen = dawScreen ?? cursorScreen ?? Screens.Primary ?? Screens.All.FirstOrDefault();
            if (targetScreen is null) return;

            // Anchor rule: with a DAW, use the cursor if it is on the DAW's screen, else the DAW
            // centre; without a DAW, always the cursor.
            var anchorPoint = _macHaveDaw && SameScreen(cursorScreen, dawScreen) ? _macCursor : (_macHaveDaw ? _macDawCenter : _macCursor);

            var b = targetScreen.Bounds;
            Position = b.Position;
            // Unlike the other path, the bounds are used without dividing by scaling, for both the
            // window size and the anchor offsets.
            Width = b.Width;
            Height = b.Height;

            double localX = anchorPoint.X - b.X;
            double localY = anchorPoint.Y - b.Y;
            // Same clamp as ApplyPlacement, so the ring stays MenuMargin inside the screen edges.
            double maxLeft = Math.Max(MenuMargin, Width - MenuSize - MenuMargin);
            double maxTop = Math.Max(MenuMargin, Height - MenuSize - MenuMargin);
            double left = Math.Clamp(localX - MenuCenter.X, MenuMargin, maxLeft);
            double top = Math.Clamp(localY - MenuCenter.Y, MenuMargin, maxTop);

            Canvas.SetLeft(MenuCanvas, Math.Round(left));
            Canvas.SetTop(MenuCanvas, Math.Round(top));
        }

        private void ConfigureSegments()
        {
            // Cleared first so calling it again does not register duplicate segments, although the
            // event handlers attached in Register are added again on each call.
            _segments.Clear();

            // Registration order is layout order: the first segment sits at the top and each next
            // one follows clockwise, about 51.43 degrees further round.
            Register(Slice_BlockInput, Accent_BlockInput, Icon_BlockInput, Glyph_BlockInput,
                "Block", "viewer input", false,
                isActive: () => _blockInputActive,
                click: BlockInput_Click);
            Register(Slice_ShareAudio, Accent_ShareAudio, Icon_ShareAudio, Glyph_ShareAudio,
                "Mute", "host audio", false,
                isActive: () => _audioMutedActive,
                click: ShareAudio_Click);
            Register(Slice_HostPriority, Accent_HostPriority, Icon_HostPriority, Glyph_HostPriority,
                "Host", "mouse priority", false,
                isActive: () => _hostPriorityActive,
                click: HostPriority_Click);
            // Marked as danger with no isActive delegate, so it never shows an active fill or an
            // accent marker.
            Register(Slice_EndSession, Accent_EndSession, Icon_EndSession, Glyph_EndSession,
                "End", "session", true,
                isActive: null,
                click: EndSession_Click);
            Register(Slice_PrivacyMode, Accent_PrivacyMode, Icon_PrivacyMode, Glyph_PrivacyMode,
                "Privacy", "overlay guard", false,
                isActive: () => _privacyModeActive,
                click: PrivacyMode_Click);
            Register(Slice_KickAll, Accent_KickAll, Icon_KickAll, Glyph_KickAll,
                "Kick", "all viewers", false,
                isActive: null,
                click: KickAll_Click);
            Register(Slice_QuickChat, Accent_QuickChat, Icon_QuickChat, Glyph_QuickChat,
                "Session", "quick chat", false,
                isActive: null,
                click: QuickChat_Click);

            // Layout must run before visuals, since it assigns each segment's Angle and geometry.
            LayoutSegments();
            UpdateToggleVisuals();
            UpdateCenterContent();
        }

        /// <summary>
        /// Builds a Segment, adds it to _segments and wires its slice's pointer events to the
        /// shared hover logic and the given click action.
        /// </summary>
        private void Register(
            Path slice,
            Path accent,
            Border iconHost,
            Control glyph,
            string title,
            string subtitle,
            bool isDanger,
            Func<bool>? isActive,
            Action click)
        {
            var seg = new Segment(slice, accent, iconHost, glyph, title, subtitle, isDanger, isActive);
            _segments.Add(seg);

            // Centre origin makes the open, close and slide transforms scale each slice about its
            // own middle.
            slice.RenderTransformOrigin = RelativePoint.Center;
            slice.PointerEntered += (_, _) => OnSegmentEnter(seg);
            slice.PointerExited += (_, _) => OnSegmentExit(seg);
            slice.PointerReleased += (_, e) =>
            {
                // InitialPressMouseButton is the button that began the press, so only a left press
                // released over the slice runs the action; right-clicks are left to the popup
                // logic.
                if (e.InitialPressMouseButton == MouseButton.Left)
                    click();
            };
        }

        private void LayoutSegments()
        {
            // The step falls back to 360 with no segments, avoiding a division by zero.
            double step = _segments.Count > 0 ? 360.0 / _segments.Count : 360.0;
            HoverIndicator.Data = CreateArc(
                MenuCenter,
                IndicatorRadius,
                -90.0 - HoverIndicatorSweep / 2,
                -90.0 + HoverIndicatorSweep / 2);
            // The arc geometry is fixed at the top; an absolute origin at MenuCenter makes the
            // rotation pivot on the ring's centre.
            HoverIndicator.RenderTransformOrigin = new RelativePoint(MenuCenter, RelativeUnit.Absolute);
            HoverIndicator.RenderTransform = _indicatorRotate;

            for (int i = 0; i < _segments.Count; i++)
            {
                var seg = _segments[i];
                // Example: index 2 gives a centre of -90 + 2 x 51.43 = 12.86 degrees and a slice
                // from -12.86 to 38.57 degrees. Screen Y points down, so growing angles run
                // clockwise.
                double center = -90.0 + i * step;
                double sliceStart = center - SegmentSweep / 2;
                double sliceEnd = center + SegmentSweep / 2;

                // Stored for the hover indicator and the open and close slide offsets.
                seg.Angle = center;

                seg.Slice.Data = CreateRingSegment(
                    MenuCenter,
                    InnerRadius,
                    OuterRadius,
                    sliceStart,
                    sliceEnd);
                seg.Accent.Data = CreateArc(
                    MenuCenter,
                    AccentRadius,
                    sliceStart,
                    sliceEnd);

                var iconPos = PointOnCircle(MenuCenter, IconRadius, center);
                // Centres the icon host on its point using the host's own Width and Height,
                // rounded to whole units.
                Canvas.SetLeft(seg.IconHost, Math.Round(iconPos.X - seg.IconHost.Width / 2));
                Canvas.SetTop(seg.IconHost, Math.Round(iconPos.Y - seg.IconHost.Height / 2));
            }
        }

        /// <summary>
        /// Updates the swapped glyph icons, then restyles every segment; only animatedSegment gets
        /// an animated accent fade, and all others snap.
        /// </summary>
        private void UpdateToggleVisuals(Segment? animatedSegment = null)
        {
            Glyph_BlockInput.Icon = _blockInputActive ? "radial-user-forbid-line" : "radial-user-line";
            Glyph_ShareAudio.Icon = _audioMutedActive ? "radial-volume-mute" : "radial-volume";

            foreach (var seg in _segments)
            {
                bool hovered = ReferenceEquals(seg, _hovered);
                ApplySegmentVisual(seg, hovered, ReferenceEquals(seg, animatedSegment));
            }
        }

        private void ApplySegmentVisual(Segment seg, bool hovered, bool animateToggleMarker = false)
        {
            // A segment with no isActive delegate counts as inactive and is not treated as a
            // toggle.
            bool isActive = seg.IsActive?.Invoke() == true;
            bool isAnimatedToggle = seg.IsActive != null;

            // Danger slices ignore active state; toggles use the darker active fills when on, with
            // a separate shade when active and hovered.
            seg.Slice.Fill = seg.IsDanger
                ? (hovered ? SliceHover : SliceDefault)
                : (isActive ? (hovered ? SliceActiveHover : SliceActive) : (hovered ? SliceHover : SliceDefault));

            seg.Slice.Stroke = hovered ? StrokeHover : StrokeNormal;

            // The accent marker is visible only on active toggle segments.
            bool targetMarkerOpacity = isAnimatedToggle && isActive;
            if (animateToggleMarker && isAnimatedToggle)
            {
                double from = seg.Accent.Opacity;
                double to = targetMarkerOpacity ? 1 : 0;
                // Running accent tweens are removed before starting a new one, and the fade starts
                // from the current opacity, so a quick double toggle reverses smoothly instead of
                // two tweens fighting.
                RemoveTweens(seg.Accent);
                TweenOpacity(seg.Accent, from, to, delayMs: 0, durationMs: 110, EaseInOutSine, tag: seg.Accent);
            }
            else if (!_tweens.Any(t => ReferenceEquals(t.Tag, seg.Accent)))
            {
                // Snaps only when no tween tagged with this accent is running, so hover refreshes
                // do not cut off the opening or toggle fade.
                seg.Accent.Opacity = targetMarkerOpacity ? 1 : 0;
            }

            // Danger glyphs highlight on hover only; other glyphs also stay highlighted while
            // active.
            SetGlyphColor(seg.Glyph, seg.IsDanger
                ? (hovered ? GlyphHighlight : GlyphNormal)
                : ((hovered || isActive) ? GlyphHighlight : GlyphNormal));
        }

        private static void SetGlyphColor(Control glyph, Color color)
        {
            // Controls that are neither TintedIcon nor Shape are left uncoloured.
            if (glyph is TintedIcon tinted) tinted.Tint = new SolidColorBrush(color);
            else if (glyph is Shape shape) shape.Fill = new SolidColorBrush(color);
        }

        private void UpdateCenterContent(Segment? seg = null)
        {
            // While the centre is hovered, the caption is hidden and the close glyph fades in;
            // otherwise the caption shows the hovered segment's text or the default.
            if (_isCenterHovered)
            {
                CenterContentPanel.IsVisible = false;
                CenterOuterCircle.Stroke = StrokeHover;
                AnimateCenterCloseState(visible: true);
                return;
            }

            AnimateCenterCloseState(visible: false);
            CenterContentPanel.IsVisible = true;
            CenterOuterCircle.Stroke = seg != null ? StrokeHover : StrokeNormal;
            CenterTitleText.Text = seg?.Title ?? "Host";
            CenterSubtitleText.Text = seg?.Subtitle ?? "controls";
        }

        // Animate the center "x" instead of snapping. A new request cancels
        // the running animation.
        private static readonly object CenterCloseTag = new object();
        /// <summary>
        /// Current close-glyph values, kept so each new animation starts where the last one
        /// stopped. Both start at 0, so the first show grows from scale 0 while later hides shrink
        /// only to 0.85.
        /// </summary>
        private double _centerCloseScale;
        private double _centerCloseOpacity;

        private void AnimateCenterCloseState(bool visible)
        {
            // Cancels any running centre animation before starting the reverse one.
            RemoveTweens(CenterCloseTag);
            // The glyph is made visible before fading in, but hidden only when a fade-out
            // completes and only if the centre is not hovered again by then.
            if (visible) CenterCloseGlyph.IsVisible = true;

            double oFrom = _centerCloseOpacity, oTo = visible ? 1 : 0;
            double sFrom = _centerCloseScale, sTo = visible ? 1.0 : 0.85;

            AddTween(p =>
            {
                _centerCloseOpacity = oFrom + (oTo - oFrom) * p;
                _centerCloseScale = sFrom + (sTo - sFrom) * p;
                CenterCloseGlyph.Opacity = _centerCloseOpacity;
                CenterCloseGlyph.RenderTransform = Xform(0, 0, _centerCloseScale);
            }, delayMs: 0, durationMs: 120, EaseOutCubic,
               onComplete: visible ? null : (Action)(() => { if (!_isCenterHovered) CenterCloseGlyph.IsVisible = false; }),
               tag: CenterCloseTag);
        }

        private void ShowHoverIndicator(Segment seg)
        {
            // Shortest-arc rotation.
            double delta = NormalizeDelta(seg.Angle + 90.0 - NormalizeAngle(_indicatorAngle));
            _indicatorAngle += delta;

            // When the indicator appears (was hidden) snap it into place instead
            // of sweeping in; the fade-in then shows it at the segment on frame 1.
            // When it's already visible, rotate smoothly.
            if (HoverIndicator.Opacity <= 0.01)
            {
                // Removing the transitions makes this angle change immediate; putting them back
                // keeps later changes animated.
                var saved = _indicatorRotate.Transitions;
                _indicatorRotate.Transitions = null;
                _indicatorRotate.Angle = _indicatorAngle;
                _indicatorRotate.Transitions = saved;
            }
            else
            {
                _indicatorRotate.Angle = _indicatorAngle;
            }

            HoverIndicator.Opacity = 1;
        }

        /// <summary>
        /// NormalizeAngle maps into [0, 360) and NormalizeDelta into [-180, 180]; both correct for
        /// C#'s %, which keeps the sign of the dividend.
        /// </summary>
        private static double NormalizeAngle(double a) { a %= 360; if (a < 0) a += 360; return a; }
        private static double NormalizeDelta(double d) { d %= 360; if (d > 180) d -= 360; else if (d < -180) d += 360; return d; }

        private void HideHoverIndicator()
        {
            // With transitions attached this fades over 90 ms; after AnimateClose removes them it
            // is a direct set.
            HoverIndicator.Opacity = 0;
        }

        private void OnSegmentEnter(Segment seg)
        {
            // Entering a slice clears the centre-hover flag, so the centre close glyph hides.
            _isCenterHovered = false;

            _hovered = seg;
            ShowHoverIndicator(seg);
            UpdateCenterContent(seg);
            UpdateToggleVisuals();
        }

        private void OnSegmentExit(Segment seg)
        {
            // Ignored when another segment has already become hovered, so an exit arriving after
            // the next enter does not clear the new hover.
            if (!ReferenceEquals(_hovered, seg)) return;

            _hovered = null;
            HideHoverIndicator();
            UpdateCenterContent();
            UpdateToggleVisuals();
        }

        /// <summary>
        /// Each toggle flips its flag, restyles with _hovered as the clicked segment so only its
        /// accent animates, notifies the owner, then pulses the icon.
        /// </summary>
        private void BlockInput_Click()
        {
            _blockInputActive = !_blockInputActive;
            UpdateToggleVisuals(_hovered);
            OnBlockInputChanged?.Invoke(_blockInputActive);
            PulseIcon(_hovered);
        }

        private void ShareAudio_Click()
        {
            _audioMutedActive = !_audioMutedActive;
            UpdateToggleVisuals(_hovered);
            OnAudioMutedChanged?.Invoke(_audioMutedActive);
            PulseIcon(_hovered);
        }

        private void HostPriority_Click()
        {
            _hostPriorityActive = !_hostPriorityActive;
            UpdateToggleVisuals(_hovered);
            OnHostPriorityChanged?.Invoke(_hostPriorityActive);
            PulseIcon(_hovered);
        }

        private void PrivacyMode_Click()
        {
            _privacyModeActive = !_privacyModeActive;
            UpdateToggleVisuals(_hovered);
            OnPrivacyModeChanged?.Invoke(_privacyModeActive);
            PulseIcon(_hovered);
        }

        private void KickAll_Click()
        {
            // Fires without closing the menu.
            OnKickAll?.Invoke();
            PulseIcon(_hovered);
        }

        private void EndSession_Click()
        {
            // Guards against clicks while disabled, and the action runs only after the close
            // animation finishes.
            if (!_canLeaveSession) return;
            AnimateClose(() => OnEndSession?.Invoke());
        }

        private void QuickChat_Click()
        {
            AnimateClose(() => OnQuickChatOpen?.Invoke());
        }

        /// <summary>
        /// Right button toggles the popup from anywhere; any other press while the popup is open
        /// only closes it; a press that is not over a slice or the centre closes the menu.
        /// </summary>
        private void Window_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var pt = e.GetCurrentPoint(this).Properties;
            if (pt.IsRightButtonPressed)
            {
                ToggleUserControlPopup();
                e.Handled = true;
                return;
            }

            if (UserControlPopup.IsOpen)
            {
                UserControlPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            // Presses over slices or the centre are left to their own handlers.
            bool onSegment = _segments.Any(s => s.Slice.IsPointerOver);
            bool onCenter = CenterButton.IsPointerOver;
            if (onSegment || onCenter) return;

            AnimateClose();
        }

        private void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                AnimateClose();
                e.Handled = true;
            }
        }

        private void Window_Opened(object? sender, EventArgs e)
        {
            // Placement runs first so the window has its size and the ring its position, focus
            // lets Escape reach Window_KeyDown, then the open animation starts.
            ApplyPlacement();
            Focus();
            AnimateOpen();
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Setting the flag first makes any pending frame or timer callback return at once and
            // stops StartPump from re-arming the pump.
            _pumpStopped = true;   // stop any in-flight DispatcherTimer callbacks
            try { StopPump(); } catch { }
            // Dropping the tweens also drops their completion callbacks, so none of them can run
            // on the closed window.
            _tweens.Clear();
        }

        private void CenterButton_Click(object? sender, RoutedEventArgs e)
        {
            // Closes without invoking any action callback.
            AnimateClose();
        }

        private void CenterButton_PointerEntered(object? sender, PointerEventArgs e)
        {
            _isCenterHovered = true;
            _hovered = null;
            HideHoverIndicator();
            UpdateCenterContent();
            UpdateToggleVisuals();
        }

        private void CenterButton_PointerExited(object? sender, PointerEventArgs e)
        {
            _isCenterHovered = false;
            UpdateCenterContent();
        }

        /// <summary>
        /// Compares screens by their Bounds; a null on either side counts as different screens.
        /// </summary>
        internal static bool SameScreen(Screen? a, Screen? b)
            => a is not null && b is not null && a.Bounds == b.Bounds;

        /// <summary>
        /// Each easing maps 0..1 to 0..1. At t = 0.5: EaseOutCubic 0.875, EaseInCubic 0.125,
        /// EaseInOutSine 0.5.
        /// </summary>
        private static double EaseOutCubic(double t) => 1 - Math.Pow(1 - t, 3);
        private static double EaseInCubic(double t) => t * t * t;
        private static double EaseInOutSine(double t) => -(Math.Cos(Math.PI * t) - 1) / 2;

        // Custom tween driver -------------------------------------------------
        // Each Tween records an Apply delegate. The tweens are advanced off a
        // stopwatch from both a DispatcherTimer and RequestAnimationFrame.
        private sealed class Tween
        {
            public Action<double> Apply = default!;
            /// <summary>
            /// ElapsedMs counts from the tween's creation and includes DelayMs; progress starts
            /// only once the delay has passed.
            /// </summary>
            public double DelayMs;
            public double DurationMs;
            public double ElapsedMs;
            public Func<double, double> Ease = default!;
            public Action? OnComplete;
            public bool Done;
            /// <summary>
            /// Tag identifies related tweens for RemoveTweens and for the snap check in
            /// ApplySegmentVisual.
            /// </summary>
            public object? Tag;
        }

        /// <summary>
        /// Both drivers share _lastFrameMs, so whichever fires first consumes the elapsed time and
        /// the other sees a zero or tiny dt, and tweens are not advanced twice.
        /// </summary>
        private readonly List<Tween> _tweens = new();
        private DispatcherTimer? _tweenTimer;
        /// <summary>
        /// True while an animation-frame request is outstanding, so at most one is queued at a
        /// time.
        /// </summary>
        private bool _frameArmed;
        private bool _pumpStopped;   // set when the window closes so no late tick re-arms the pump
        private readonly System.Diagnostics.Stopwatch _clock = new();
        private double _lastFrameMs;

        private void ClearTweens() => _tweens.Clear();

        private void RemoveTweens(object tag)
        {
            // Walks backwards so RemoveAt does not shift entries still to be checked; tags match
            // by reference.
            for (int i = _tweens.Count - 1; i >= 0; i--)
                if (_tweens[i].Tag == tag) _tweens.RemoveAt(i);
        }

        private void AddTween(Action<double> apply, double delayMs, double durationMs,
                              Func<double, double> ease, Action? onComplete = null, object? tag = null)
        {
            // Applies raw 0 rather than ease(0); every easing here returns 0 at 0, so the result
            // is the same.
            apply(0); // establish the starting appearance immediately
            _tweens.Add(new Tween
            {
                Apply = apply,
                DelayMs = delayMs,
                DurationMs = durationMs,
                Ease = ease,
                OnComplete = onComplete,
                Tag = tag
            });
            StartPump();
        }

        private void StartPump()
        {
            // After the window closes the pump never restarts.
            if (_pumpStopped) return;
            if (!_clock.IsRunning)
            {
                // The clock restarts only when stopped, so a new burst of tweens after StopPump
                // starts timing from zero.
                _clock.Restart();
                _lastFrameMs = 0;
            }

            if (!_frameArmed)
            {
                _frameArmed = true;
                try
                {
                    // Frame requests are one-shot; AdvanceTweens calls StartPump again while
                    // tweens remain. If the request throws, the flag is reset so a later call can
                    // retry.
                    RequestAnimationFrame(_ =>
                    {
                        _frameArmed = false;
                        AdvanceTweens();
                    });
                }
                catch
                {
                    _frameArmed = false;
                }
            }

            if (_tweenTimer == null)
            {
                // A 16 ms timer at render priority is the second driver and keeps ticking until
                // StopPump.
                _tweenTimer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(16)
                };
                _tweenTimer.Tick += (_, _) => AdvanceTweens();
                _tweenTimer.Start();
            }
        }

        private void StopPump()
        {
            // _frameArmed is left alone, so an already queued frame callback still runs
            // AdvanceTweens and finds no work.
            _tweenTimer?.Stop();
            _tweenTimer = null;
            _clock.Stop();
        }

        private void AdvanceTweens()
        {
            if (_pumpStopped) return;   // window closed — ignore any stray tick

            double now = _clock.Elapsed.TotalMilliseconds;
            // dt is the time since the last advance by either driver.
            double dt = now - _lastFrameMs;
            _lastFrameMs = now;
            // A zero dt happens when both drivers fire in the same instant; the pump is kept alive
            // without advancing.
            if (dt <= 0)
            {
                if (_tweens.Count > 0) StartPump();   // stay alive while there's work
                return;
            }

            // Walks backwards so removals keep indices valid, and tweens appended by an OnComplete
            // during this pass are not advanced until the next one.
            for (int i = _tweens.Count - 1; i >= 0; i--)
            {
                var t = _tweens[i];
                t.ElapsedMs += dt;
                double active = t.ElapsedMs - t.DelayMs;
                if (active < 0) continue;   // still waiting out its delay

                // Example: delay 28, duration 150 and elapsed 100 give active 72 and p 0.48; a
                // zero duration completes on the first active tick.
                double p = t.DurationMs <= 0 ? 1 : Math.Clamp(active / t.DurationMs, 0, 1);
                t.Apply(t.Ease(p));

                if (p >= 1)
                {
                    t.Done = true;
                    // The tween is removed before OnComplete runs, so a callback can add a
                    // follow-up with the same tag without it being removed here.
                    _tweens.RemoveAt(i);
                    t.OnComplete?.Invoke();
                }
            }

            // The pump runs only while work remains; StopPump also stops the clock.
            if (_tweens.Count > 0) StartPump();
            else StopPump();
        }

        // Transform helpers ------------------------------------------------

        private static ITransform Xform(double tx, double ty, double scale)
        {
            // Invariant culture keeps "." as the decimal separator. Example: (-1.5, 2.94, 0.98)
            // gives "translate(-1.5px,2.94px) scale(0.98)".
            var inv = CultureInfo.InvariantCulture;
            return TransformOperations.Parse(
                $"translate({tx.ToString("0.###", inv)}px,{ty.ToString("0.###", inv)}px) scale({scale.ToString("0.###", inv)})");
        }

        /// <summary>
        /// Last transform set through SetXform for each element, since the parsed RenderTransform
        /// is not read back. PulseIcon and the centre glyph write RenderTransform directly and
        /// bypass this cache.
        /// </summary>
        private readonly Dictionary<Visual, (double tx, double ty, double scale)> _xform = new();

        private void SetXform(Visual el, double tx, double ty, double s)
        {
            _xform[el] = (tx, ty, s);
            el.RenderTransform = Xform(tx, ty, s);
        }

        private (double tx, double ty, double scale) CurrentXform(Visual el) =>
            _xform.TryGetValue(el, out var x) ? x : (0, 0, 1);

        private void TweenXform(Visual el, double sFrom, double sTo,
            double txFrom, double txTo, double tyFrom, double tyTo,
            double delayMs, double durationMs, Func<double, double> ease, object? tag = null)
        {
            AddTween(p => SetXform(el,
                    txFrom + (txTo - txFrom) * p,
                    tyFrom + (tyTo - tyFrom) * p,
                    sFrom + (sTo - sFrom) * p),
                delayMs, durationMs, ease, tag: tag);
        }

        // tween from an element's current applied transform to an end state
        private void TweenXformFrom(Visual el, double sTo, double txTo, double tyTo,
            double delayMs, double durationMs, Func<double, double> ease, object? tag = null)
        {
            // Starts from the cached transform, so an animation begun mid-way continues from the
            // current pose.
            var (cx, cy, cs) = CurrentXform(el);
            TweenXform(el, cs, sTo, cx, txTo, cy, tyTo, delayMs, durationMs, ease, tag);
        }

        private void TweenOpacity(Visual el, double from, double to,
            double delayMs, double durationMs, Func<double, double> ease,
            Action? onComplete = null, object? tag = null)
        {
            // Interpolates linearly between from and to using the eased progress.
            AddTween(p => el.Opacity = from + (to - from) * p,
                delayMs, durationMs, ease, onComplete, tag);
        }

        /// <summary>
        /// The indicator fades over 90 ms and rotates over 130 ms through Avalonia transitions, not
        /// the tween list.
        /// </summary>
        private void AttachTransitions()
        {
            HoverIndicator.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(90),
                    Easing = new CubicEaseOut()
                }
            };

            _indicatorRotate.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = RotateTransform.AngleProperty,
                    Duration = TimeSpan.FromMilliseconds(130),
                    Easing = new SineEaseInOut()
                }
            };
        }

        /// <summary>
        /// Sets the hidden start pose that AnimateOpen tweens from, since AnimateOpen reads current
        /// opacities and cached transforms. Slices and icons are shifted by minus their offset; for
        /// the top slice at -90 degrees the offset is (0, -3), giving translate (0, 3), toward the
        /// centre.
        /// </summary>
        private void SetClosedState()
        {
            WheelTrack.Opacity = 0;
            HoverIndicator.Opacity = 0;

            SetXform(MenuCanvas, 0, 0, 0.94);

            CenterButton.Opacity = 0;
            SetXform(CenterButton, 0, 0, 0.9);

            foreach (var seg in _segments)
            {
                var sliceOffset = Offset(seg.Angle, SegmentSlideDistance);
                var iconOffset = Offset(seg.Angle, IconSlideDistance);

                seg.Slice.Opacity = 0;
                SetXform(seg.Slice, -sliceOffset.X, -sliceOffset.Y, 0.98);

                seg.IconHost.Opacity = 0;
                SetXform(seg.IconHost, -iconOffset.X, -iconOffset.Y, 0.88);

                seg.Accent.Opacity = 0;
            }
        }

        /// <summary>
        /// Every part fades and scales to its resting pose; the centre waits 28 ms, icon fades 24
        /// ms, icon motion 18 ms and active accents 32 ms, so they trail the slices slightly.
        /// </summary>
        private void AnimateOpen()
        {
            // Discards any running tweens before the new set starts.
            ClearTweens();

            TweenOpacity(Backdrop, Backdrop.Opacity, 1, 0, 165, EaseOutCubic);
            TweenOpacity(WheelTrack, WheelTrack.Opacity, 1, 0, 220, EaseOutCubic);
            TweenXformFrom(MenuCanvas, 1, 0, 0, 0, 220, EaseOutCubic);

            TweenOpacity(CenterButton, CenterButton.Opacity, 1, 28, 150, EaseOutCubic);
            TweenXformFrom(CenterButton, 1, 0, 0, 0, 170, EaseOutCubic);

            foreach (var seg in _segments)
            {
                TweenOpacity(seg.Slice, seg.Slice.Opacity, 1, 0, 140, EaseOutCubic);
                TweenXformFrom(seg.Slice, 1, 0, 0, 0, 170, EaseOutCubic);

                TweenOpacity(seg.IconHost, seg.IconHost.Opacity, 1, 24, 115, EaseOutCubic);
                TweenXformFrom(seg.IconHost, 1, 0, 0, 18, 150, EaseOutCubic);

                if (seg.IsActive?.Invoke() == true)
                {
                    // Tagged with the accent so ApplySegmentVisual does not snap it during this
                    // fade.
                    TweenOpacity(seg.Accent, 0, 1, 32, 105, EaseOutCubic, tag: seg.Accent);
                }
                else
                {
                    seg.Accent.Opacity = 0;
                }
            }
        }

        /// <summary>
        /// Reverses the open animation toward the closed pose. The 165 ms backdrop fade outlasts
        /// every other tween here (the longest other is 130 ms), so its completion raises
        /// MenuClosed, runs the caller's action, then closes the window.
        /// </summary>
        private void AnimateClose(Action? onComplete = null)
        {
            if (_isClosing) return;
            _isClosing = true;

            // Also drops pending completions such as a pulse's return tween or the centre glyph
            // hide.
            ClearTweens();

            foreach (var seg in _segments)
            {
                var sliceOffset = Offset(seg.Angle, SegmentSlideDistance);
                var iconOffset = Offset(seg.Angle, IconSlideDistance);

                TweenOpacity(seg.IconHost, seg.IconHost.Opacity, 0, 0, 95, EaseInCubic);
                TweenOpacity(seg.Slice, seg.Slice.Opacity, 0, 12, 105, EaseInCubic);

                TweenXformFrom(seg.Slice, 0.94, -sliceOffset.X, -sliceOffset.Y, 0, 120, EaseInCubic);
                TweenXformFrom(seg.IconHost, 0.84, -iconOffset.X, -iconOffset.Y, 0, 105, EaseInCubic);

                TweenOpacity(seg.Accent, seg.Accent.Opacity, 0, 0, 85, EaseInCubic, tag: seg.Accent);
            }

            TweenOpacity(CenterButton, CenterButton.Opacity, 0, 0, 105, EaseInCubic);
            TweenOpacity(WheelTrack, WheelTrack.Opacity, 0, 0, 120, EaseInCubic);

            // Removing the transition lets the tween set opacity directly each frame instead of
            // each set starting a new 90 ms transition.
            HoverIndicator.Transitions = null;
            TweenOpacity(HoverIndicator, HoverIndicator.Opacity, 0, 0, 85, EaseInCubic, tag: HoverIndicator);

            TweenXformFrom(MenuCanvas, 0.94, 0, 0, 0, 130, EaseInCubic);
            TweenXformFrom(CenterButton, 0.9, 0, 0, 0, 100, EaseInCubic);

            TweenOpacity(Backdrop, Backdrop.Opacity, 0, 0, 165, EaseInCubic, onComplete: () =>
            {
                MenuClosed?.Invoke();
                onComplete?.Invoke();
                Close();
            });
        }

        /// <summary>
        /// Scales the icon to 1.12 over 120 ms, then a tagged follow-up returns it. The follow-up
        /// uses linear p with scale 1 + 0.12 x EaseOutCubic(1 - p): 1.12 at p 0, about 1.105 at p
        /// 0.5 and 1 at p 1.
        /// </summary>
        private void PulseIcon(Segment? seg)
        {
            // A null segment, such as a click with no hover recorded, skips the pulse.
            if (seg == null) return;

            var host = seg.IconHost;
            // Cancels a pulse already in progress, including its tagged return tween, before
            // starting again.
            RemoveTweens(host);
            AddTween(
                p => host.RenderTransform = Xform(0, 0, 1 + 0.12 * p),
                delayMs: 0, durationMs: 120, ease: EaseOutCubic,
                onComplete: () =>
                {
                    AddTween(
                        p => host.RenderTransform = Xform(0, 0, 1 + 0.12 * EaseOutCubic(1 - p)),
                        delayMs: 0, durationMs: 120, ease: t => t, tag: host);
                },
                tag: host);
        }

        /// <summary>
        /// Vector of length dist along the angle; with screen Y pointing down, -90 degrees points
        /// up.
        /// </summary>
        private static Vector Offset(double angleDeg, double dist)
        {
            double rad = angleDeg * Math.PI / 180.0;
            return new Vector(Math.Cos(rad) * dist, Math.Sin(rad) * dist);
        }

        private static Point PointOnCircle(Point center, double radius, double angleDeg)
        {
            double rad = angleDeg * Math.PI / 180.0;
            return new Point(
                center.X + Math.Cos(rad) * radius,
                center.Y + Math.Sin(rad) * radius);
        }

        /// <summary>
        /// Traces the outer arc clockwise from start to end, a line inward, the inner arc
        /// counterclockwise back, and closes to the start. IsLargeArc false draws the intended
        /// sweep only for spans under 180 degrees.
        /// </summary>
        private static Geometry CreateRingSegment(
            Point center,
            double innerRadius,
            double outerRadius,
            double startAngle,
            double endAngle)
        {
            var p1 = PointOnCircle(center, outerRadius, startAngle);
            var p2 = PointOnCircle(center, outerRadius, endAngle);
            var p3 = PointOnCircle(center, innerRadius, endAngle);
            var p4 = PointOnCircle(center, innerRadius, startAngle);

            var figure = new PathFigure
            {
                StartPoint = p1,
                IsClosed = true,
                IsFilled = true
            };

            figure.Segments.Add(new ArcSegment
            {
                Point = p2,
                Size = new Size(outerRadius, outerRadius),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = false
            });

            figure.Segments.Add(new LineSegment { Point = p3 });

            figure.Segments.Add(new ArcSegment
            {
                Point = p4,
                Size = new Size(innerRadius, innerRadius),
                SweepDirection = SweepDirection.CounterClockwise,
                IsLargeArc = false
            });
            return new PathGeometry { Figures = { figure } };
        }

        /// <summary>
        /// Open, unfilled arc drawn clockwise; it is visible only through the Path's stroke.
        /// </summary>
        private static Geometry CreateArc(
            Point center,
            double radius,
            double startAngle,
            double endAngle)
        {
            var start = PointOnCircle(center, radius, startAngle);
            var end = PointOnCircle(center, radius, endAngle);

            var figure = new PathFigure
            {
                StartPoint = start,
                IsClosed = false,
                IsFilled = false
            };

            figure.Segments.Add(new ArcSegment
            {
                Point = end,
                Size = new Size(radius, radius),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = false
            });
            return new PathGeometry { Figures = { figure } };
        }

        /// <summary>
        /// Groups one slice's controls and texts. Angle is filled in by LayoutSegments, and a null
        /// IsActive marks a one-shot action rather than a toggle.
        /// </summary>
        [HideStrings]
        private sealed class Segment
        {
            public Segment(
                Path slice,
                Path accent,
                Border iconHost,
                Control glyph,
                string title,
                string subtitle,
                bool isDanger,
                Func<bool>? isActive)
            {
                Slice = slice;
                Accent = accent;
                IconHost = iconHost;
                Glyph = glyph;
                Title = title;
                Subtitle = subtitle;
                IsDanger = isDanger;
                IsActive = isActive;
            }

            public Path Slice { get; }
            public Path Accent { get; }
            public Border IconHost { get; }
            public Control Glyph { get; }
            public string Title { get; }
            public string Subtitle { get; }
            public bool IsDanger { get; }
            public Func<bool>? IsActive { get; }
            public double Angle { get; set; }
        }
    }
}
