using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElteVo.Storage;
using ElteVo.UI.Controls;
using ElteVo.UI.Diagnostics;
using ElteVo.UI.Services;
using ElteVo.Utils;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Network;
using FendeNor.Engine.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElteVo.UI.Views
{
    /// <summary>
    /// The guest's window on a host's stream: decoded frames on a CPU bitmap, pointer and keys
    /// forwarded to the host in video space, top bar (annotate, cursor colour, diagnostics,
    /// reconnect, close), volume bar, annotation and audio file drop.
    /// </summary>
    internal sealed partial class ViewerWindow : Window
    {
        private static readonly Color AccentYellow = Color.FromRgb(0xFF, 0xE7, 0x65);
        private static readonly Color DiagLabelFg = Color.FromRgb(0x8E, 0x8E, 0x88);
        private static readonly Color DiagValueFg = Color.FromRgb(0xE6, 0xE6, 0xDC);
        private static readonly Cursor SwatchHandCursor = new(StandardCursorType.Hand);
        private static readonly Cursor SwatchArrowCursor = new(StandardCursorType.Arrow);
        private const int DecodeHistoryCapacity = 30;
        private const int NetHistoryCapacity = 60;

        /// <summary>The user asked for a fresh connection (reason for the log).</summary>
        public event Action<string>? HardReconnectRequested;
        /// <summary>The window closed; the owner tears the stream down.</summary>
        public event Action? Disconnected;

        private readonly string _hostUsername;
        private StreamViewer? _viewer;
        private StreamViewerService? _viewerService;

        // ── video surface ────────────────────────────────────────────────────
        private readonly Grid _videoHost;
        private readonly Image _image;
        private WriteableBitmap? _bitmap;
        private bool _gpuActive;
        private int _videoWidth, _videoHeight;
        private readonly object _pendingLock = new();
        private DecodedFrame? _pending;
        private long _pendingArrivalTicks;
        private bool _presentQueued;
        private int _framesThisSecond;
        private long _fpsWindowStartTicks;

        // ── overlay controls (built in BuildOverlayLayer) ───────────────────
        private RotateTransform? _spinnerRotation;
        private TextBlock? _loadingText;
        private Grid? _loadingOverlay;
        private AnnotationCanvas _annotations = null!;
        private Canvas? _cursorCanvas;
        private TextBlock? _privacyReasonText;
        private Border? _privacyOverlay;
        private TextBlock? _dawUnavailableTitle, _dawUnavailableSubtext;
        private Border? _dawUnavailableOverlay;
        private Border? _cooldownProgress;
        private Grid? _cooldownBar;
        private Canvas? _cooldownCanvas;
        private Border? _noInputPip;

        // ── top bar, colour popup, diagnostics ──────────────────────────────
        private TextBlock? _statusText;
        private Border? _annotateButton;
        private AnnotateToolbar? _annotateToolbar;
        private Panel? _colorSwatchPanel;
        private Popup? _mouseColorPopup;
        private TextBlock? _mouseColorSubtitle;
        private Popup? _diagPopup;
        private Panel? _diagInfoContent;
        private VolumePillSlider? _volumeSlider;
        private double _volume = 1.0;

        private byte _chosenColorIndex = byte.MaxValue;   // > 8 = nothing chosen
        private byte _myAssignedColorIndex;
        private ushort _takenColorMask;
        private byte MyColorIndex => _myAssignedColorIndex;
        private bool _irRecoveryEnabled;

        // ── stats rings (read by the diagnostics piece) ─────────────────────
        private long _healthFirstSeenTicks, _healthLiveSinceTicks;
        private readonly long[] _decodeHistory = new long[DecodeHistoryCapacity];
        private int _decodeHistoryIndex, _decodeHistoryCount;
        private long _decodeMs = -1;
        private readonly long[] _latHistory = new long[DecodeHistoryCapacity];
        private int _latHistoryIndex, _latHistoryCount;
        private long _currentLatencyMs = -1;
        private long _lastNetSampleTicks, _lastNetAudioBytes = -1, _lastNetVideoBytes = -1, _lastNetFrames, _lastNetLostFrames;
        private readonly float[] _netBitrateMbps = new float[NetHistoryCapacity];
        private readonly float[] _netRttMs = new float[NetHistoryCapacity];
        private readonly float[] _netLossPct = new float[NetHistoryCapacity];
        private readonly float[] _netAudioKbps = new float[NetHistoryCapacity];
        private int _netHistoryIndex, _netHistoryCount;
        private float _curBitrateMbps, _curAudioKbps, _curLossPct;

        // ── input / annotation state ────────────────────────────────────────
        private bool _annotating;
        private uint _nextStrokeId;
        private uint _strokeId;
        private bool _strokeLive;
        private AnnotationProtocol.Tool _strokeTool;
        private (float X, float Y) _lastPointer;
        private readonly DispatcherTimer _tick;
        private long _cooldownUntilTicks;
        private long _cooldownTotalMs;
        private bool _closed;

        public ViewerWindow(string hostUsername)
        {
            _hostUsername = string.IsNullOrWhiteSpace(hostUsername) ? "host" : hostUsername;
            Title = $"Watching {_hostUsername}";
            Width = 1280;
            Height = 720;
            MinWidth = 480;
            MinHeight = 300;
            Background = Brushes.Black;
            Focusable = true;

            _image = new Image { Stretch = Stretch.Uniform, IsHitTestVisible = false };
            RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.HighQuality);
            _videoHost = new Grid { Background = Brushes.Black, ClipToBounds = true };
            _videoHost.Children.Add(_image);

            BuildColorPopup();
            BuildDiagnosticsPopup();

            var root = new Grid();
            root.Children.Add(_videoHost);
            root.Children.Add(BuildOverlayLayer());
            if (_mouseColorPopup != null) root.Children.Add(_mouseColorPopup);
            if (_diagPopup != null) root.Children.Add(_diagPopup);
            Content = root;

            // Input on the video: pointer in video space, keys window-wide.
            _videoHost.PointerMoved += OnVideoPointerMoved;
            _videoHost.PointerPressed += OnVideoPointerPressed;
            _videoHost.PointerReleased += OnVideoPointerReleased;
            _videoHost.PointerWheelChanged += OnVideoPointerWheel;
            AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
            AddHandler(KeyUpEvent, OnWindowKeyUp, RoutingStrategies.Tunnel);

            // Audio/MIDI files dropped on the window go to the host's drop folder.
            DragDrop.SetAllowDrop(this, true);
            AddHandler(DragDrop.DropEvent, OnFileDrop);

            _volume = Math.Clamp(OverlaySettings.GetInt("ViewerStreamVolume", 100), 0, 100) / 100.0;
            if (_volumeSlider != null) _volumeSlider.Value = _volume;

            _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background, (_, _) => OnTick());
            Opened += (_, _) => { _tick.Start(); Focus(); };
            Closed += (_, _) => OnWindowClosed();
        }

        // ── public surface used by StreamingCoordinator ─────────────────────

        /// <summary>Sizes the window to a stream of w×h before the first frame (fits 80 % of the screen).</summary>
        public void ApplyInitialStreamSize(int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            double maxW = 1600, maxH = 900;
            try
            {
                var screen = Screens?.Primary;
                if (screen != null)
                {
                    double scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
                    maxW = screen.WorkingArea.Width / scale * 0.8;
                    maxH = screen.WorkingArea.Height / scale * 0.8;
                }
            }
            catch { }
            double k = Math.Min(1.0, Math.Min(maxW / width, maxH / height));
            Width = Math.Max(MinWidth, Math.Round(width * k));
            Height = Math.Max(MinHeight, Math.Round(height * k));
        }

        /// <summary>Binds the window to a connected viewer (again after each reconnect).</summary>
        public void AttachViewerService(StreamViewerService service, StreamViewer viewer)
        {
            DetachViewer();
            _viewerService = service;
            _viewer = viewer;
            service.FrameDecoded += OnFrameDecoded;
            service.Disconnected += OnServiceDisconnected;
            viewer.CursorColorRosterReceived += OnCursorColorRoster;
            viewer.CursorColorAssigned += OnCursorColorAssigned;
            viewer.AudioFileAckReceived += OnAudioFileAck;
            viewer.HostDawOpenChanged += OnHostDawOpenChanged;
            viewer.HostCooldownStarted += OnHostCooldown;
            viewer.AnnotationStrokeReceived += OnRemoteStroke;
            viewer.AnnotationModeReceived += OnRemoteAnnotationMode;
            viewer.ChatReceived += OnHostChat;
            if (_irRecoveryEnabled) { try { service.SetIntraRefreshPreference(true); } catch { } }
        }

        /// <summary>The link is up again: re-announce the colour and annotate mode, wait for video.</summary>
        public void NotifyConnectionRestored()
        {
            SetStatus("Connected");
            if (_videoWidth == 0) ShowLoading("Waiting for video...");
            ResendCursorColorIfChosen();
            if (_annotating) { try { _viewer?.SendAnnotationMode(MyAnnotationId, true); } catch { } }
        }

        /// <summary>Same setting file as the loopback test window (native_present.json, default on).</summary>
        internal static bool NativePresentEnabled()
        {
            try
            {
                var path = System.IO.Path.Combine(AppPaths.Root, "native_present.json");
                if (!File.Exists(path)) return true;
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                return doc.RootElement.TryGetProperty("Enabled", out var e)
                       && e.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                    ? e.GetBoolean() : true;
            }
            catch { return true; }
        }

        // ── frame presentation (CPU WriteableBitmap) ────────────────────────

        private void OnFrameDecoded(DecodedFrame frame)
        {
            if (_closed) { frame.Dispose(); return; }
            // Arrival ≈ now minus the time the frame spent in the decoder.
            long decodeMs = Math.Max(0, _viewerService?.LastDecodeMs ?? 0);
            long arrival = DateTime.UtcNow.Ticks - decodeMs * TimeSpan.TicksPerMillisecond;
            bool post;
            lock (_pendingLock)
            {
                UpdateDecodeLatency(arrival);
                try { _pending?.Dispose(); } catch { }
                _pending = frame;
                _pendingArrivalTicks = arrival;
                post = !_presentQueued;
                _presentQueued = true;
            }
            if (post) Dispatcher.UIThread.Post(PresentPending, DispatcherPriority.Render);
        }

        private void PresentPending()
        {
            DecodedFrame? f;
            long arrival;
            lock (_pendingLock) { f = _pending; _pending = null; _presentQueued = false; arrival = _pendingArrivalTicks; }
            if (f is null) return;
            try
            {
                if (_closed) return;
                if (_bitmap == null || _bitmap.PixelSize.Width != f.Width || _bitmap.PixelSize.Height != f.Height)
                {
                    var old = _bitmap;
                    _bitmap = new WriteableBitmap(new PixelSize(f.Width, f.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
                    _image.Source = _bitmap;
                    old?.Dispose();
                }
                using (var fb = _bitmap.Lock())
                {
                    int rowBytes = Math.Min(f.Stride, fb.RowBytes);
                    for (int y = 0; y < f.Height; y++)
                        Marshal.Copy(f.Pixels, y * f.Stride, fb.Address + y * fb.RowBytes, rowBytes);
                }
                // The first frame, or the first after a reconnect, clears the loading overlay.
                bool first = _videoWidth == 0 || _loadingOverlay?.IsVisible == true;
                _videoWidth = f.Width;
                _videoHeight = f.Height;
                _image.InvalidateVisual();
                if (first)
                {
                    HideLoading();
                    SetStatus($"{f.Width}×{f.Height}");
                    _annotations.InvalidateVisual();
                }
                UpdatePresentLatency(arrival);
                _framesThisSecond++;
            }
            catch (Exception ex) { UiLog.Add("[viewer] present failed: " + ex.Message); }
            finally { try { f.Dispose(); } catch { } }
        }

        /// <summary>The letterboxed picture inside the video surface, in its own coordinates.</summary>
        private (double X, double Y, double W, double H) VideoContentRect()
            => LetterboxRect(_videoHost.Bounds.Width, _videoHost.Bounds.Height, _videoWidth, _videoHeight);

        /// <summary>Aspect-fit of a w×h video in a box; the whole box while the size is unknown.</summary>
        internal static (double X, double Y, double W, double H) LetterboxRect(double boxW, double boxH, int videoW, int videoH)
        {
            if (boxW <= 0 || boxH <= 0 || videoW <= 0 || videoH <= 0) return (0, 0, Math.Max(0, boxW), Math.Max(0, boxH));
            double k = Math.Min(boxW / videoW, boxH / videoH);
            double w = videoW * k, h = videoH * k;
            return ((boxW - w) / 2, (boxH - h) / 2, w, h);
        }

        /// <summary>A point of the video surface in <paramref name="target"/>'s coordinates.</summary>
        private Point FromVideoSpace(Visual target, Point p) => _videoHost.TranslatePoint(p, target) ?? p;

        /// <summary>Surface point → 0..1 of the picture; false in the letterbox bars.</summary>
        private bool TryMapToVideo(Point p, out float nx, out float ny)
        {
            var (x, y, w, h) = VideoContentRect();
            nx = ny = 0;
            if (w <= 0 || h <= 0) return false;
            double fx = (p.X - x) / w, fy = (p.Y - y) / h;
            if (fx < 0 || fy < 0 || fx > 1 || fy > 1) return false;
            nx = (float)fx;
            ny = (float)fy;
            return true;
        }

        // ── pointer and keys ────────────────────────────────────────────────

        private bool InputLive => _viewer != null && !_closed;

        private void OnVideoPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!InputLive || !TryMapToVideo(e.GetPosition(_videoHost), out var nx, out var ny)) return;
            _lastPointer = (nx, ny);
            PlaceCooldownIndicator(e.GetPosition(_cooldownCanvas));
            if (_annotating)
            {
                if (_strokeLive) SendStroke(AnnotationProtocol.Phase.Move, nx, ny);
                return;
            }
            try { _viewer!.SendPointerMove(nx, ny); } catch { }
        }

        private void OnVideoPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            Focus();
            if (!InputLive || !TryMapToVideo(e.GetPosition(_videoHost), out var nx, out var ny)) return;
            _lastPointer = (nx, ny);
            var kind = e.GetCurrentPoint(_videoHost).Properties.PointerUpdateKind;
            if (_annotating)
            {
                if (kind != PointerUpdateKind.LeftButtonPressed) return;
                _strokeId = ++_nextStrokeId;
                _strokeTool = _annotateToolbar?.Current ?? AnnotationProtocol.Tool.LaserLine;
                _strokeLive = true;
                e.Pointer.Capture(_videoHost);
                SendStroke(AnnotationProtocol.Phase.Begin, nx, ny);
                e.Handled = true;
                return;
            }
            if (ButtonOf(kind) is not { } button) return;
            e.Pointer.Capture(_videoHost);
            try { _viewer!.SendPointerButton(button, true, nx, ny); } catch { }
            e.Handled = true;
        }

        private void OnVideoPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!InputLive) return;
            // A release outside the picture still ends the press, at the last point inside.
            var (nx, ny) = TryMapToVideo(e.GetPosition(_videoHost), out var mx, out var my) ? (mx, my) : _lastPointer;
            e.Pointer.Capture(null);
            if (_annotating)
            {
                if (!_strokeLive) return;
                SendStroke(AnnotationProtocol.Phase.End, nx, ny);
                _strokeLive = false;
                return;
            }
            if (ButtonOf(e.GetCurrentPoint(_videoHost).Properties.PointerUpdateKind) is not { } button) return;
            try { _viewer!.SendPointerButton(button, false, nx, ny); } catch { }
        }

        private void OnVideoPointerWheel(object? sender, PointerWheelEventArgs e)
        {
            if (!InputLive || _annotating || !TryMapToVideo(e.GetPosition(_videoHost), out var nx, out var ny)) return;
            short delta = (short)Math.Clamp(Math.Round(e.Delta.Y * 120), short.MinValue, short.MaxValue);
            if (delta == 0) return;
            try { _viewer!.SendPointerWheel(delta, nx, ny); } catch { }
            e.Handled = true;
        }

        private static byte? ButtonOf(PointerUpdateKind kind) => kind switch
        {
            PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => 0,
            PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => 1,
            PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => 2,
            _ => null,
        };

        private void OnWindowKeyDown(object? sender, KeyEventArgs e) => ForwardKey(e, true);
        private void OnWindowKeyUp(object? sender, KeyEventArgs e) => ForwardKey(e, false);

        private void ForwardKey(KeyEventArgs e, bool down)
        {
            if (!InputLive || _annotating) return;
            if (KeyToVk(e.Key) is not { } vk) return;
            try { _viewer!.SendKey(vk, down); } catch { }
            e.Handled = true;
        }

        /// <summary>Avalonia key → Windows virtual-key code (the wire format the host injects).</summary>
        internal static ushort? KeyToVk(Key k) => k switch
        {
            >= Key.A and <= Key.Z => (ushort)(0x41 + (k - Key.A)),
            >= Key.D0 and <= Key.D9 => (ushort)(0x30 + (k - Key.D0)),
            >= Key.F1 and <= Key.F12 => (ushort)(0x70 + (k - Key.F1)),
            >= Key.NumPad0 and <= Key.NumPad9 => (ushort)(0x60 + (k - Key.NumPad0)),
            Key.Back => 0x08, Key.Tab => 0x09, Key.Enter => 0x0D, Key.Escape => 0x1B, Key.Space => 0x20,
            Key.PageUp => 0x21, Key.PageDown => 0x22, Key.End => 0x23, Key.Home => 0x24,
            Key.Left => 0x25, Key.Up => 0x26, Key.Right => 0x27, Key.Down => 0x28,
            Key.Insert => 0x2D, Key.Delete => 0x2E,
            Key.LeftShift => 0xA0, Key.RightShift => 0xA1, Key.LeftCtrl => 0xA2, Key.RightCtrl => 0xA3,
            Key.LeftAlt => 0xA4, Key.RightAlt => 0xA5,
            Key.Multiply => 0x6A, Key.Add => 0x6B, Key.Subtract => 0x6D, Key.Decimal => 0x6E, Key.Divide => 0x6F,
            Key.OemSemicolon => 0xBA, Key.OemPlus => 0xBB, Key.OemComma => 0xBC, Key.OemMinus => 0xBD,
            Key.OemPeriod => 0xBE, Key.OemQuestion => 0xBF, Key.OemTilde => 0xC0,
            Key.OemOpenBrackets => 0xDB, Key.OemPipe => 0xDC, Key.OemCloseBrackets => 0xDD, Key.OemQuotes => 0xDE,
            _ => null,
        };

        // ── annotation ──────────────────────────────────────────────────────

        /// <summary>This viewer's id on annotation packets (the wire keeps 8 ASCII characters).</summary>
        private static string MyAnnotationId => AnnotationOwnerId(ElteVo.Program.CurrentUser?.Id ?? "");

        /// <summary>The owner id a stroke of <paramref name="userId"/> carries after the wire's 8-character cut.</summary>
        internal static string AnnotationOwnerId(string userId)
        {
            var id = userId ?? "";
            if (id.Length > 8) id = id[..8];
            return new string(id.Select(c => c <= 127 ? c : '?').ToArray());
        }

        private void SetAnnotating(bool on)
        {
            if (_annotating == on) return;
            _annotating = on;
            _strokeLive = false;
            if (_annotateToolbar != null) _annotateToolbar.IsVisible = on;
            PaintTopButton(_annotateButton, on);
            try { _viewer?.SendAnnotationMode(MyAnnotationId, on); } catch { }
            // Leaving annotate mode takes this viewer's marks away (on the host and the others too).
            if (!on) _annotations.ClearOwner(MyAnnotationId);
        }

        private void SendStroke(AnnotationProtocol.Phase phase, float nx, float ny)
        {
            var points = new[] { (nx, ny) };
            byte color = _strokeTool == AnnotationProtocol.Tool.Pen ? MyColorIndex : (byte)0;
            try { _viewer?.SendAnnotationStroke(MyAnnotationId, _strokeId, _strokeTool, phase, color, points); } catch { }
            // The host relays a stroke to everyone but its sender, so this viewer draws its own.
            _annotations.Apply(new AnnotationProtocol.Stroke(MyAnnotationId, _strokeId, _strokeTool, phase, color, points));
        }

        private void OnRemoteStroke(AnnotationProtocol.Stroke stroke) => _annotations.Apply(stroke);

        private void OnRemoteAnnotationMode(string viewerId, bool on)
        {
            if (!on) _annotations.ClearOwner(viewerId);
        }

        // ── file drop ───────────────────────────────────────────────────────

        private void OnFileDrop(object? sender, DragEventArgs e)
        {
            var items = e.DataTransfer.TryGetFiles();
            if (items is null) return;
            var paths = items.Select(i => i.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Cast<string>().ToList();
            e.Handled = true;
            _ = SendDroppedFilesAsync(paths);
        }

        /// <summary>
        /// Sends each audio/MIDI file to the host's drop folder; other types and oversized files are
        /// refused here with a toast. The host's ACK arrives through <see cref="OnAudioFileAck"/>.
        /// </summary>
        internal async Task SendDroppedFilesAsync(IReadOnlyList<string> paths)
        {
            var viewer = _viewer;
            if (viewer is null)
            {
                Toast(false, "Not connected", "Files can be dropped once the stream is connected.");
                return;
            }
            foreach (var path in paths)
            {
                var name = System.IO.Path.GetFileName(path);
                if (!FileTransferProtocol.AcceptedExtensions.Contains(System.IO.Path.GetExtension(path)))
                {
                    Toast(false, "File not sent", $"'{name}' is not an audio or MIDI file.");
                    continue;
                }
                try
                {
                    var info = new FileInfo(path);
                    if (info.Length <= 0 || info.Length > FileTransferProtocol.MaxFileBytes)
                    {
                        Toast(false, "File not sent", $"'{name}' must be under {FileTransferProtocol.MaxFileBytes / (1024 * 1024)} MB.");
                        continue;
                    }
                    var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                    await Task.Run(() => viewer.SendAudioFile(name, bytes)).ConfigureAwait(false);
                    Dispatcher.UIThread.Post(() => SetStatus($"Sending {name}…"));
                }
                catch (Exception ex)
                {
                    Toast(false, "File not sent", $"'{name}': {ex.Message}");
                }
            }
        }

        private void OnAudioFileAck(int transferId, FileTransferProtocol.AckStatus status, string message)
        {
            bool ok = status == FileTransferProtocol.AckStatus.Success;
            Dispatcher.UIThread.Post(() => SetStatus(ok ? "File delivered" : "File refused"));
            Toast(ok, ok ? "File delivered" : "File refused by host", message);
        }

        private static void Toast(bool ok, string title, string message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (ok) NotificationManager.Success(title, message);
                    else NotificationManager.Warning(title, message);
                }
                catch { }
            });
        }

        // ── host state messages ─────────────────────────────────────────────

        private void OnCursorColorAssigned(byte index)
            => Dispatcher.UIThread.Post(() => { _myAssignedColorIndex = index; RefreshSwatchAvailability(); });

        private void OnHostDawOpenChanged(bool open)
            => Dispatcher.UIThread.Post(() => { if (_dawUnavailableOverlay != null) _dawUnavailableOverlay.IsVisible = !open; });

        /// <summary>The bar stays full for the hold, then runs down over the countdown.</summary>
        private void OnHostCooldown(int holdMs, int countdownMs)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _cooldownTotalMs = Math.Max(1, countdownMs);
                _cooldownUntilTicks = Environment.TickCount64 + holdMs + countdownMs;
                foreach (var c in new Control?[] { _cooldownBar, _noInputPip })
                {
                    if (c == null) continue;
                    c.Opacity = 1;
                    c.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
                }
            });
        }

        private void PlaceCooldownIndicator(Point p)
        {
            if (_cooldownBar == null || _noInputPip == null) return;
            Canvas.SetLeft(_noInputPip, p.X + 14);
            Canvas.SetTop(_noInputPip, p.Y + 14);
            Canvas.SetLeft(_cooldownBar, p.X + 30);
            Canvas.SetTop(_cooldownBar, p.Y + 19);
        }

        /// <summary>A quick-chat line from the host's session chat.</summary>
        private void OnHostChat(string from, string text)
            => Dispatcher.UIThread.Post(() => { try { NotificationManager.Info(from, text, null, 6); } catch { } });

        private void OnServiceDisconnected()
            => Dispatcher.UIThread.Post(() => { SetStatus("Reconnecting…"); ShowLoading("Reconnecting..."); });

        // ── periodic work ───────────────────────────────────────────────────

        private void OnTick()
        {
            if (_closed) return;
            if (_spinnerRotation != null && _loadingOverlay is { IsVisible: true })
                _spinnerRotation.Angle = (_spinnerRotation.Angle + 12) % 360;

            if (_cooldownUntilTicks > 0 && _cooldownProgress != null)
            {
                long left = _cooldownUntilTicks - Environment.TickCount64;
                if (left <= 0)
                {
                    _cooldownUntilTicks = 0;
                    foreach (var c in new Control?[] { _cooldownBar, _noInputPip })
                    {
                        if (c == null) continue;
                        c.Opacity = 0;
                        c.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(0.5)");
                    }
                }
                else _cooldownProgress.Width = 40.0 * Math.Min(left, _cooldownTotalMs) / _cooldownTotalMs;
            }

            long now = DateTime.UtcNow.Ticks;
            if (_fpsWindowStartTicks == 0) _fpsWindowStartTicks = now;
            if (now - _fpsWindowStartTicks >= TimeSpan.TicksPerSecond)
            {
                _lastFps = _framesThisSecond * (double)TimeSpan.TicksPerSecond / (now - _fpsWindowStartTicks);
                _framesThisSecond = 0;
                _fpsWindowStartTicks = now;
                SampleNetworkStats();
                if (_diagPopup is { IsOpen: true }) RebuildDiagnosticsContent();
            }
        }

        private void ShowLoading(string text)
        {
            if (_loadingText != null) _loadingText.Text = text;
            if (_loadingOverlay != null) _loadingOverlay.IsVisible = true;
        }

        private void HideLoading()
        {
            if (_loadingOverlay != null) _loadingOverlay.IsVisible = false;
        }

        private void SetStatus(string text)
        {
            if (_statusText != null) _statusText.Text = text;
        }

        // ── top bar ─────────────────────────────────────────────────────────

        private const string PencilGlyph = AnnotateToolbar.PencilIcon;
        private const string PaletteGlyph = "M12 2C6.5 2 2 6.5 2 12s4.5 10 10 10c.9 0 1.7-.8 1.7-1.7 0-.4-.2-.8-.4-1.1-.3-.3-.4-.7-.4-1.1 0-.9.8-1.7 1.7-1.7h2c3.1 0 5.6-2.5 5.6-5.6C22.2 6 17.6 2 12 2zm-5.5 10c-.8 0-1.5-.7-1.5-1.5S5.7 9 6.5 9 8 9.7 8 10.5 7.3 12 6.5 12zm3-4C8.7 8 8 7.3 8 6.5S8.7 5 9.5 5s1.5.7 1.5 1.5S10.3 8 9.5 8zm5 0c-.8 0-1.5-.7-1.5-1.5S13.7 5 14.5 5s1.5.7 1.5 1.5S15.3 8 14.5 8zm3 4c-.8 0-1.5-.7-1.5-1.5S16.7 9 17.5 9s1.5.7 1.5 1.5-.7 1.5-1.5 1.5z";
        private const string InfoGlyph = "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z";
        private const string ReconnectGlyph = "M17.65 6.35A7.96 7.96 0 0 0 12 4a8 8 0 1 0 7.75 10h-2.08A6 6 0 1 1 12 6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z";
        private const string CloseGlyph = "M19 6.41 17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";
        private const string SpeakerGlyph = "M3 9v6h4l5 5V4L7 9H3zm13.5 3A4.5 4.5 0 0 0 14 7.97v8.05c1.48-.73 2.5-2.25 2.5-4.02z";

        private Control BuildTopBar()
        {
            var title = new TextBlock
            {
                Text = _hostUsername,
                Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0),
            };
            _statusText = new TextBlock
            {
                Text = "Connecting…",
                Foreground = new SolidColorBrush(DiagLabelFg), FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
            };

            _annotateButton = TopButton(PencilGlyph, "Annotate", () => SetAnnotating(!_annotating));
            var colorButton = TopButton(PaletteGlyph, "Cursor colour", () =>
            {
                RefreshSwatchAvailability();
                _mouseColorPopup!.IsOpen = !_mouseColorPopup.IsOpen;
            });
            var diagButton = TopButton(InfoGlyph, "Stream diagnostics", () =>
            {
                if (!_diagPopup!.IsOpen) RebuildDiagnosticsContent();
                _diagPopup.IsOpen = !_diagPopup.IsOpen;
            });
            var reconnectButton = TopButton(ReconnectGlyph, "Reconnect", () =>
            {
                SetStatus("Reconnecting…");
                ShowLoading("Reconnecting...");
                HardReconnectRequested?.Invoke("user");
            });
            var closeButton = TopButton(CloseGlyph, "Stop watching", Close);
            if (_mouseColorPopup != null) _mouseColorPopup.PlacementTarget = colorButton;
            if (_diagPopup != null) _diagPopup.PlacementTarget = diagButton;

            var left = new StackPanel { Orientation = Orientation.Horizontal, Children = { title, _statusText } };
            var right = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right,
                Children = { _annotateButton, colorButton, diagButton, reconnectButton, closeButton },
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(right, 1);
            row.Children.Add(left);
            row.Children.Add(right);

            _annotateToolbar = new AnnotateToolbar { IsVisible = false, Margin = new Thickness(0, 44, 0, 0) };

            var bar = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x14, 0x14, 0x14)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 4),
                Margin = new Thickness(8),
                Height = 36,
                VerticalAlignment = VerticalAlignment.Top,
                Child = row,
            };
            return new Panel
            {
                VerticalAlignment = VerticalAlignment.Top,
                Children = { bar, _annotateToolbar },
            };
        }

        private static Border TopButton(string glyph, string tip, Action onClick)
        {
            var b = new Border
            {
                Width = 28, Height = 26, CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Path
                {
                    Data = Geometry.Parse(glyph), Fill = new SolidColorBrush(Color.FromRgb(0xB4, 0xB4, 0xAA)),
                    Width = 14, Height = 14, Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            ToolTip.SetTip(b, tip);
            b.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                e.Handled = true;
                onClick();
            };
            return b;
        }

        private static void PaintTopButton(Border? b, bool on)
        {
            if (b == null) return;
            b.Background = on ? new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x33)) : Brushes.Transparent;
            if (b.Child is Path p) p.Fill = new SolidColorBrush(on ? AccentYellow : Color.FromRgb(0xB4, 0xB4, 0xAA));
        }

        private void BuildColorPopup()
        {
            _mouseColorSubtitle = new TextBlock
            {
                Foreground = new SolidColorBrush(DiagLabelFg), FontSize = 11, Margin = new Thickness(5, 0, 5, 4),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 200,
            };
            _colorSwatchPanel = new WrapPanel { MaxWidth = 216 };
            _mouseColorPopup = DarkPopup(8, new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Cursor colour", Foreground = new SolidColorBrush(DiagValueFg), FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(5, 2, 5, 2) },
                    _mouseColorSubtitle,
                    _colorSwatchPanel,
                },
            });
            BuildCursorColorSwatches();
        }

        private void BuildDiagnosticsPopup()
        {
            _diagInfoContent = new StackPanel { Width = 280 };
            _diagPopup = DarkPopup(12, new ScrollViewer { MaxHeight = 520, Content = _diagInfoContent });
        }

        // The top bar's popups: a light-dismiss dark card below its button.
        private static Popup DarkPopup(double padding, Control content) => new Popup
        {
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            Child = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(padding),
                Child = content,
            },
        };

        // ── volume bar ──────────────────────────────────────────────────────

        private Control BuildVolumeBar()
        {
            _volumeSlider = new VolumePillSlider { Width = 110, VerticalAlignment = VerticalAlignment.Center };
            _volumeSlider.ValueChanged += v =>
            {
                _volume = v;
                try { OverlaySettings.SetInt("ViewerStreamVolume", (int)Math.Round(v * 100)); } catch { }
            };
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x14, 0x14, 0x14)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 4, 12, 4),
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children =
                    {
                        new Path { Data = Geometry.Parse(SpeakerGlyph), Fill = Brushes.White, Width = 14, Height = 14, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center },
                        _volumeSlider,
                    },
                },
            };
        }

        // ── diagnostics graphs ──────────────────────────────────────────────

        private Control BuildNetworkGraph()
        {
            const double w = 256, h = 56;
            var canvas = new Canvas { Width = w, Height = h, Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)) };
            if (_netHistoryCount > 1)
            {
                double maxMbps = Math.Max(1, _netBitrateMbps.Take(Math.Min(_netHistoryCount, NetHistoryCapacity)).DefaultIfEmpty(0).Max() * 1.2);
                double maxRtt = Math.Max(50, _netRttMs.Take(Math.Min(_netHistoryCount, NetHistoryCapacity)).DefaultIfEmpty(0).Max() * 1.2);
                canvas.Children.Add(BuildSeries(_netBitrateMbps, _netHistoryCount, _netHistoryIndex, w, h, maxMbps, AccentYellow, 1.5));
                canvas.Children.Add(BuildSeries(_netRttMs, _netHistoryCount, _netHistoryIndex, w, h, maxRtt, Color.FromRgb(0x52, 0xC4, 0xFF), 1));
            }
            return GraphBlock("Network", $"{_curBitrateMbps:F1} Mbps  ·  RTT {(_viewer?.LastRttMs is double r && r >= 0 ? $"{r:F0} ms" : "-")}  ·  loss {_curLossPct:F1} %", canvas);
        }

        private Control BuildAudioGraph()
        {
            const double w = 256, h = 40;
            var canvas = new Canvas { Width = w, Height = h, Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)) };
            if (_netHistoryCount > 1)
            {
                double max = Math.Max(64, _netAudioKbps.Take(Math.Min(_netHistoryCount, NetHistoryCapacity)).DefaultIfEmpty(0).Max() * 1.2);
                canvas.Children.Add(BuildSeries(_netAudioKbps, _netHistoryCount, _netHistoryIndex, w, h, max, Color.FromRgb(0x69, 0xF0, 0xAE), 1.5));
            }
            return GraphBlock("Audio", _curAudioKbps > 0 ? $"{_curAudioKbps:F0} kbps" : "no host audio", canvas);
        }

        private Control GraphBlock(string header, string summary, Control graph) => new StackPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                BuildDiagHeader(header),
                new TextBlock { Text = summary, Foreground = new SolidColorBrush(DiagValueFg), FontSize = 10.5, Margin = new Thickness(0, 0, 0, 4) },
                graph,
            },
        };

        // ── teardown ────────────────────────────────────────────────────────

        private void DetachViewer()
        {
            if (_viewerService is { } s)
            {
                s.FrameDecoded -= OnFrameDecoded;
                s.Disconnected -= OnServiceDisconnected;
            }
            if (_viewer is { } v)
            {
                v.CursorColorRosterReceived -= OnCursorColorRoster;
                v.CursorColorAssigned -= OnCursorColorAssigned;
                v.AudioFileAckReceived -= OnAudioFileAck;
                v.HostDawOpenChanged -= OnHostDawOpenChanged;
                v.HostCooldownStarted -= OnHostCooldown;
                v.AnnotationStrokeReceived -= OnRemoteStroke;
                v.AnnotationModeReceived -= OnRemoteAnnotationMode;
                v.ChatReceived -= OnHostChat;
            }
            _viewerService = null;
            _viewer = null;
        }

        private void OnWindowClosed()
        {
            if (_closed) return;
            if (_annotating) { try { _viewer?.SendAnnotationMode(MyAnnotationId, false); } catch { } }
            _closed = true;
            _tick.Stop();
            DetachViewer();
            lock (_pendingLock) { try { _pending?.Dispose(); } catch { } _pending = null; }
            _annotations.Clear();
            try { Disconnected?.Invoke(); } catch (Exception ex) { UiLog.Add("[viewer] Disconnected handler threw: " + ex.Message); }
        }
    }
}
