using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ElteVo.UI.Views
{
    /// <summary>
    /// The session's quick chat: a borderless, translucent strip of recent lines over a text box,
    /// in the manner of a game chat. Enter sends (through <see cref="SendTextRequested"/>), Escape
    /// closes; the window shows what it is given through <see cref="AppendMessage"/>.
    /// </summary>
    internal sealed class MinecraftChatWindow : Window
    {
        private const int MaxLines = 50;
        private const double ChatWidth = 420;
        private const double ChatHeight = 260;

        /// <summary>The user pressed Enter on a non-blank line.</summary>
        public event Action<string>? SendTextRequested;

        private readonly StackPanel _lines;
        private readonly ScrollViewer _scroll;
        private readonly TextBox _input;

        public MinecraftChatWindow()
        {
            Title = "Session chat";
            Width = ChatWidth;
            Height = ChatHeight;
            CanResize = false;
            ShowInTaskbar = false;
            Topmost = true;
            WindowDecorations = WindowDecorations.None;
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

            _lines = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Bottom };
            _scroll = new ScrollViewer
            {
                Content = _lines,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
            _input = new TextBox
            {
                Watermark = "Say something to the session…",
                FontSize = 13,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x00, 0x00, 0x00)),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(8, 6),
                MaxLength = 500,
            };
            _input.KeyDown += OnInputKeyDown;

            var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            var history = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
                Padding = new Thickness(8, 6),
                Child = _scroll,
            };
            Grid.SetRow(_input, 1);
            layout.Children.Add(history);
            layout.Children.Add(_input);
            Content = layout;

            Opened += (_, _) => _input.Focus();
        }

        /// <summary>Adds one line ("name: text"); own lines are tinted. Safe from any thread.</summary>
        public void AppendMessage(string sender, string text, bool isSelf)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => AppendMessage(sender, text, isSelf));
                return;
            }
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
            line.Inlines!.Add(new Avalonia.Controls.Documents.Run(sender + ": ")
            {
                Foreground = new SolidColorBrush(isSelf ? Color.FromRgb(0xFF, 0xE7, 0x65) : Color.FromRgb(0x7F, 0xD8, 0xFF)),
                FontWeight = FontWeight.SemiBold,
            });
            line.Inlines.Add(new Avalonia.Controls.Documents.Run(text ?? "") { Foreground = Brushes.White });
            _lines.Children.Add(line);
            while (_lines.Children.Count > MaxLines) _lines.Children.RemoveAt(0);
            Dispatcher.UIThread.Post(() => _scroll.ScrollToEnd(), DispatcherPriority.Background);
        }

        /// <summary>
        /// Places the chat at the bottom-left of the DAW's screen (the primary screen's working
        /// area, where the DAW is captured), 24 px in from the corner.
        /// </summary>
        public void PositionBottomLeftOfDaw()
        {
            var screen = Screens?.Primary ?? Screens?.All.FirstOrDefault();
            if (screen is null) return;
            var area = screen.WorkingArea;
            double scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
            int margin = (int)(24 * scale);
            Position = new PixelPoint(area.X + margin, area.Bottom - margin - (int)(ChatHeight * scale));
        }

        private void OnInputKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var text = (_input.Text ?? "").Trim();
            if (text.Length == 0) return;
            _input.Text = "";
            SendTextRequested?.Invoke(text);
        }
    }
}
