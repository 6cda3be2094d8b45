/*
 * Shows a borderless, topmost card with a progress bar while an update is applied, or a timed
 * preview of that card. On first open, OnOpened either starts RunPreview or awaits
 * UpdateManager.DownloadAndInstallUpdateAsync, whose percentage reports flow through Apply into
 * SetProgress. SetProgress keeps the fraction in _progress and sizes the fill against the track,
 * and the track's resize handler reapplies it. A failure replaces the bar with a message and an
 * Exit button.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ElteVo.Utils;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Views
{
    // A branded card with a bar that fills as the update is downloaded and installed.
    [ArmDot.Client.HideStrings]
    [ArmDot.Client.ObfuscateControlFlow]
    public sealed class UpdateWindow : Window
    {
        private static readonly IBrush CardBg = New("#141414");
        private static readonly IBrush CardEdge = New("#262626");
        private static readonly IBrush TrackBg = New("#262626");
        private static readonly IBrush BarFill = New("#4CAF50");
        private static readonly IBrush LogoFg = New("#F2F2EA");
        private static readonly IBrush MutedFg = New("#85857B");

        /// <summary>
        /// Null in preview mode. A real window given null closes itself as soon as it opens.
        /// </summary>
        private readonly UpdateManager.VersionInfo _serverVersion;
        private readonly bool _preview;

        private readonly Border _barTrack;
        private readonly Border _barFill;
        /// <summary>
        /// Last requested fill as a fraction from 0 to 1, kept so the bar can be resized to it
        /// after layout changes.
        /// </summary>
        private double _progress;
        private readonly TextBlock _status;
        private readonly Button _exitButton;
        /// <summary>
        /// Guards OnOpened so the update or preview starts only once per window.
        /// </summary>
        private bool _started;

        /// <summary>Shows the updating card for a real install of the given version.</summary>
        public UpdateWindow(UpdateManager.VersionInfo serverVersion)
            : this(serverVersion, preview: false) { }

        private UpdateWindow(UpdateManager.VersionInfo serverVersion, bool preview)
        {
            _serverVersion = serverVersion;
            _preview = preview;

            // The window is transparent and undecorated so only the rounded card shows, and the
            // card's 28 margin leaves room for its shadow.
            WindowDecorations = WindowDecorations.None;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Background = Brushes.Transparent;
            Width = 476;
            Height = 296;
            CanResize = false;
            ShowInTaskbar = true; // keep the taskbar icon while the app is installing
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Title = "ElteVo";

            // Logo: the embedded app icon.
            Control icon;
            // If the icon asset cannot be loaded, a zero-height Border stands in, so the stack
            // still lays out and the window still opens.
            try
            {
                var bitmap = new Bitmap(AssetLoader.Open(new Uri("avares://ElteVo.UI/Assets/appicon-256.png")));
                icon = new Image
                {
                    Source = bitmap,
                    Width = 44,
                    Height = 44,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 12),
                };
                RenderOptions.SetBitmapInterpolationMode(icon, BitmapInterpolationMode.HighQuality);
            }
            catch { icon = new Border { Height = 0 }; }

            var title = new TextBlock
            {
                Text = "ELTEVO",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                Foreground = LogoFg,
                LetterSpacing = 3,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            _status = new TextBlock
            {
                Text = "UPDATE IS BEING INSTALLED",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = MutedFg,
                LetterSpacing = 1.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24, 12, 24, 0),
            };

            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 26),
            };
            content.Children.Add(icon);
            content.Children.Add(title);
            content.Children.Add(_status);

            // Left-aligned so a growing Width fills from the left edge, and each width change
            // animates over 260 ms with ease-out.
            _barFill = new Border
            {
                Background = BarFill,
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Layoutable.WidthProperty,
                        Duration = TimeSpan.FromMilliseconds(260),
                        Easing = new CubicEaseOut(),
                    },
                },
            };

            // Clips the fill to the rounded track. Bottom alignment in the shared Panel puts it
            // below the centered text.
            _barTrack = new Border
            {
                Background = TrackBg,
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true,
                Height = 8,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(28, 0, 28, 26),
                Child = _barFill,
            };

            // Hidden until ShowFailure. The window has no title bar, so this button is how a
            // failed update is dismissed.
            _exitButton = new Button
            {
                Content = "Exit",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 18),
                IsVisible = false,
                Padding = new Thickness(18, 6),
            };
            _exitButton.Click += (_, _) =>
            {
                // In preview the button only closes the window, while a real update closes it and
                // then ends the whole process with exit code 0.
                if (_preview) { try { Close(); } catch { } return; }
                try { Close(); } catch { }
                Environment.Exit(0);
            };

            var card = new Border
            {
                Margin = new Thickness(28),
                Background = CardBg,
                CornerRadius = new CornerRadius(5),
                BoxShadow = BoxShadows.Parse("0 6 22 0 #80000000"),
                Child = new Panel
                {
                    Children =
                    {
                        content,
                        _barTrack,
                        _exitButton,
                    },
                },
            };

            Content = card;

            // SetProgress skips sizing while the track has zero width, so this handler applies the
            // stored _progress once the track is measured and again whenever its size changes.
            _barTrack.SizeChanged += (_, _) =>
            {
                // Snap on resize — don't animate the width out of a stale animation.
                var originalTransitions = _barFill.Transitions;
                _barFill.Transitions = null;
                _barFill.Width = _barTrack.Bounds.Width * _progress;
                _barFill.Transitions = originalTransitions;
            };

            Opened += OnOpened;
        }

        /// <summary>Shows the card on a canned timeline without downloading or installing anything.</summary>
        public static UpdateWindow ShowPreview()
        {
            // No version is needed because preview mode never calls UpdateManager, and the caller
            // gets the shown window back.
            var window = new UpdateWindow(null, preview: true);
            window.Show();
            return window;
        }

        /// <summary>
        /// In this async void handler, exceptions from the update call are caught below and shown
        /// on the card instead of escaping to the dispatcher.
        /// </summary>
        private async void OnOpened(object sender, EventArgs e)
        {
            if (_started) return;
            _started = true;

            if (_preview)
            {
                RunPreview();
                return;
            }

            if (_serverVersion is null)
            {
                try { Close(); } catch { }
                return;
            }

            // The log call is wrapped so a logging failure cannot stop the update.
            try { AppLogger.Info("UpdateWindow", $"Updating {ElteVo.Utils.UpdateManager.GetCurrentVersion()} → {_serverVersion.VersionString}"); } catch { }

            // Each report is posted to the UI thread before Apply touches the controls.
            var progress = new Progress<(int percentage, string status)>(p =>
                Dispatcher.UIThread.Post(() => Apply(p.percentage, p.status)));

            try
            {
                // On success nothing more happens here, while a false result shows the returned
                // error on the card.
                var (ok, error) = await UpdateManager.DownloadAndInstallUpdateAsync(_serverVersion, progress);
                if (!ok)
                {
                    ShowFailure(error);
                }
            }
            catch (Exception ex)
            {
                try { AppLogger.Error("UpdateWindow", $"Update failed: {ex}"); } catch { }
                ShowFailure(ex.Message);
            }
        }

        private void RunPreview()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            timer.Tick += (_, _) =>
            {
                // t is elapsed time over 4500 ms, capped at 1, and eased = 1 − (1 − t)². At 2250
                // ms t is 0.5 and the bar shows 75%, slowing as it nears full.
                var t = Math.Min(1, sw.Elapsed.TotalMilliseconds / 4500);
                var eased = 1 - Math.Pow(1 - t, 2);
                SetProgress(eased);

                // Once full, the timer stops and the window closes 600 ms later so the filled bar
                // stays visible briefly.
                if (t >= 1)
                {
                    timer.Stop();
                    DispatcherTimer.RunOnce(() =>
                    {
                        try { Close(); } catch { }
                    }, TimeSpan.FromMilliseconds(600));
                }
            };
            timer.Start();
        }

        private void Apply(int percentage, string status)
        {
            // Clamping before scaling means 150 gives a full bar and −5 an empty one.
            SetProgress(Math.Clamp(percentage, 0, 100) / 100.0);
        }

        private void SetProgress(double fraction)
        {
            // The fraction is stored first, so it survives even when the track has no width yet.
            // With the 476-wide window minus 28 card and 28 track margins on each side, the track
            // is 364 wide, so 0.45 gives a fill of 163.8.
            _progress = Math.Clamp(fraction, 0, 1);
            var trackWidth = _barTrack.Bounds.Width;
            if (trackWidth > 0)
            {
                _barFill.Width = trackWidth * _progress;
            }
        }

        private void ShowFailure(string error)
        {
            // A null or blank error falls back to a generic message. The bar is then swapped for
            // the Exit button.
            _status.Text = string.IsNullOrWhiteSpace(error)
                ? "The update could not be completed. Check your connection and relaunch."
                : error!;
            _barTrack.IsVisible = false;
            _exitButton.IsVisible = true;
        }

        private static IBrush New(string hex) => new SolidColorBrush(Color.Parse(hex));
    }
}
