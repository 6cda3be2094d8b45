/*
 * Drives two parts of the viewer window: the cursor-colour swatch picker and the stream
 * diagnostics panel. Swatches hold palette indices 0–8. The saved choice is restored from
 * settings, and a click sends the new index to the viewer. A roster bitmask of taken colours,
 * posted onto the UI thread, greys out the swatches other users already hold.
 * RebuildDiagnosticsContent clears _diagInfoContent and appends, in display order, a health badge,
 * info rows, the latency breakdown and the graphs. Those numbers come from per-frame latency ring
 * buffers and from SampleNetworkStats, which turns cumulative counters into per-interval rates.
 */
using System;
using System.Diagnostics;
using System.Threading.Channels;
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
using Avalonia.Threading;
using SkiaSharp;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Network;
using FendeNor.Engine.Services;
using ElteVo.UI.Services;

namespace ElteVo.UI.Views
{
    internal sealed partial class ViewerWindow : Window
    {
        /// <summary>
        /// Only shown when positive; a value of 0 or below renders the Framerate row as "-".
        /// </summary>
        private double _lastFps;

        /// <summary>
        /// Index 0 and every value outside 1–8 both map to white; index 0 is never selectable, so
        /// white is not a colour a user can pick.
        /// </summary>
        private static Color GetColorForIndex(byte index) => index switch
        {
            0 => Colors.White,
            1 => Color.FromRgb(0xFF, 0x52, 0x52),
            2 => Color.FromRgb(0x69, 0xF0, 0xAE),
            3 => Color.FromRgb(0x52, 0xC4, 0xFF),
            4 => Color.FromRgb(0xFF, 0xEA, 0x52),
            5 => Color.FromRgb(0xEA, 0x80, 0xFC),
            6 => Color.FromRgb(0x52, 0xFF, 0xD0),
            7 => Color.FromRgb(0xFF, 0xAB, 0x52),
            8 => Color.FromRgb(0xBB, 0x86, 0xFC),
            _ => Colors.White,
        };

        /// <summary>
        /// A missing setting returns -1 and leaves _chosenColorIndex untouched, as does any stored
        /// value outside 0–8; settings exceptions are swallowed so the panel still builds. Each
        /// swatch carries its byte index in Tag, which RefreshSwatchAvailability reads back.
        /// </summary>
        private void BuildCursorColorSwatches()
        {
            try
            {
                int saved = OverlaySettings.GetInt("ViewerCursorColorIndex", -1);
                if (saved >= 0 && saved <= 8) _chosenColorIndex = (byte)saved;
            }
            catch { }

            _colorSwatchPanel!.Children.Clear();
            for (byte i = 0; i <= 8; i++)
            {
                // A C# for-loop variable is shared across iterations, so without this copy every
                // click handler would see the final value 9.
                byte idx = i;
                var fill = new Border
                {
                    Width = 26, Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Margin = new Thickness(5),
                    Background = new SolidColorBrush(GetColorForIndex(idx)),
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(2),
                    Tag = idx,
                };
                // Saving and sending are guarded separately, so a failed settings write still
                // sends the colour; the refresh then re-rings the new own colour before the popup
                // closes.
                fill.PointerReleased += (_, e) =>
                {
                    // Ignores right and middle releases, and also releases on swatches the user
                    // may not take.
                    if (e.InitialPressMouseButton != MouseButton.Left) return;
                    if (!IsSwatchSelectable(idx)) return;
                    _chosenColorIndex = idx;
                    _myAssignedColorIndex = idx;
                    try { OverlaySettings.SetInt("ViewerCursorColorIndex", idx); } catch { }
                    try { _viewer?.SendCursorColor(idx); } catch { }
                    RefreshSwatchAvailability();
                    _mouseColorPopup!.IsOpen = false;
                };
                _colorSwatchPanel.Children.Add(fill);
            }
            RefreshSwatchAvailability();
        }

        /// <summary>
        /// Without an active Pro subscription nothing is selectable, and index 0 never is. The
        /// user's own current index stays selectable even if the roster marks it taken; any other
        /// index needs its bit clear. Example: mask 0x14 marks indices 2 and 4 taken; for index 3,
        /// 1&lt;&lt;3 = 8 and 0x14 &amp; 8 = 0, so it is selectable.
        /// </summary>
        private bool IsSwatchSelectable(byte idx)
        {
            bool pro = false;
            try { pro = ElteVo.Program.CurrentUser?.HasActiveProSubscription() ?? false; } catch { }
            if (!pro) return false;
            if (idx == 0) return false;
            if (idx == MyColorIndex) return true;
            return (_takenColorMask & (1 << idx)) == 0;
        }

        /// <summary>
        /// Non-Border children and Borders without a byte Tag are skipped. Unselectable swatches
        /// fade to 0.30 for Pro users (taken) or 0.35 for non-Pro users (locked). The yellow ring
        /// marks the user's own colour only when Pro and non-zero.
        /// </summary>
        private void RefreshSwatchAvailability()
        {
            bool pro = false;
            try { pro = ElteVo.Program.CurrentUser?.HasActiveProSubscription() ?? false; } catch { }
            if (_mouseColorSubtitle != null)
                _mouseColorSubtitle.Text = pro
                    ? "Greyed colours are already taken."
                    : "Choosing a cursor colour is a Pro feature.";

            byte selfIdx = MyColorIndex;
            foreach (Control child in _colorSwatchPanel!.Children)
            {
                if (child is not Border b || b.Tag is not byte idx) continue;
                bool selectable = IsSwatchSelectable(idx);
                bool isMine = pro && idx != 0 && idx == selfIdx;
                b.Opacity = selectable ? 1.0 : (pro ? 0.30 : 0.35);
                b.Cursor = selectable ? SwatchHandCursor : SwatchArrowCursor;
                b.BorderBrush = isMine ? new SolidColorBrush(AccentYellow) : Brushes.Transparent;
            }
        }

        private void HighlightSelectedSwatch() => RefreshSwatchAvailability();

        /// <summary>
        /// Posted to the UI thread because it writes the mask and then touches swatch controls;
        /// only bits 0–8 of the ushort are consulted.
        /// </summary>
        private void OnCursorColorRoster(ushort mask)
        {
            Dispatcher.UIThread.Post(() => { _takenColorMask = mask; RefreshSwatchAvailability(); });
        }

        /// <summary>
        /// Indices above 8 are not sent; a failed send is swallowed.
        /// </summary>
        public void ResendCursorColorIfChosen()
        {
            if (_chosenColorIndex <= 8)
            {
                try { _viewer?.SendCursorColor(_chosenColorIndex); } catch { }
            }
        }

        private Control BuildDiagHeader(string text) => new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(DiagLabelFg),
            FontSize = 10, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
        };

        /// <summary>
        /// The label column is a fixed 86 px, and the value column takes the rest and wraps long
        /// text.
        /// </summary>
        private Control BuildDiagRow(string label, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            grid.ColumnDefinitions = new ColumnDefinitions("86,*");
            var l = new TextBlock { Text = label, Foreground = new SolidColorBrush(DiagLabelFg), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Top };
            var v = new TextBlock { Text = value, Foreground = new SolidColorBrush(DiagValueFg), FontSize = 11, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
            return grid;
        }

        /// <summary>
        /// Negative durations mean "unknown" and render as "-"; zero still shows as "0 ms".
        /// </summary>
        private Control BuildStageRow(string label, long ms)
        {
            return BuildDiagRow(label, ms >= 0 ? $"{ms} ms" : "-");
        }

        /// <summary>
        /// Rows are appended in display order, so the header and badge must come first. Each
        /// property read is guarded, so one failing getter shows "-" instead of aborting the whole
        /// rebuild.
        /// </summary>
        private void RebuildDiagnosticsContent()
        {
            _diagInfoContent!.Children.Clear();
            _diagInfoContent.Children.Add(BuildDiagHeader("Stream diagnostics"));
            AddHealthBadge();

            var d = _viewerService;
            string dec = "-";
            try { dec = d?.VideoDecoderBackend ?? "-"; } catch { }
            _diagInfoContent.Children.Add(BuildDiagRow("Decoder", dec));

            _diagInfoContent.Children.Add(BuildDiagRow("Display", ViewerDisplayPath()));

            // Having a WebRTC transport object selects between direct UDP and WebRTC. Within
            // direct UDP, WebRTC connectivity decides whether control travels over the data
            // channel or plain UDP. With no transport object the session is labelled legacy, and
            // any exception yields "-".
            string xfer;
            try
            {
                var wv = _viewer?.WebRtcTransport;
                if (wv != null)
                {
                    bool webrtcConnected = false;
                    try { webrtcConnected = wv.IsConnected; } catch { }
                    if (_viewer!.IsDirectUdpVideoActive)
                        xfer = webrtcConnected
                            ? "UPnP connection (direct UDP P2P)  ·  control via data channel"
                            : "UPnP connection (direct UDP P2P)  ·  control via UDP";
                    else
                        xfer = webrtcConnected
                            ? "WebRTC SRTP/UDP  ·  control via WebRTC SCTP"
                            : "Negotiating transport…";
                }
                else
                {
                    xfer = "ElteVo UDP (legacy)";
                }
            }
            catch { xfer = "-"; }
            _diagInfoContent.Children.Add(BuildDiagRow("Transport", xfer));

            string codecName = "-";
            try
            {
                // The negotiated codec is nullable and stays "-" until negotiation completes.
                var neg = _viewer?.WebRtcTransport?.NegotiatedVideoCodec;
                if (neg != null) codecName = VideoCodecNames.Display(neg.Value);
            }
            catch { }
            _diagInfoContent.Children.Add(BuildDiagRow("Codec", codecName));

            // Both dimensions must be positive; before the first frame the row shows "-".
            _diagInfoContent.Children.Add(BuildDiagRow("Resolution",
                (_videoWidth > 0 && _videoHeight > 0) ? $"{_videoWidth} × {_videoHeight}" : "-"));

            _diagInfoContent.Children.Add(BuildDiagRow("Framerate",
                _lastFps > 0 ? $"{_lastFps:F0} fps" : "-"));

            _diagInfoContent.Children.Add(BuildIrRecoveryToggleRow());

            AddLatencyBreakdown();
            _diagInfoContent.Children.Add(BuildNetworkGraph());
            _diagInfoContent.Children.Add(BuildAudioGraph());
        }

        /// <summary>
        /// The switch starts from _irRecoveryEnabled before the handler is attached, so building
        /// the row never fires a change. A null IsChecked counts as off.
        /// </summary>
        private Control BuildIrRecoveryToggleRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 7, 0, 0),
            };
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(new TextBlock
            {
                Text = "Smooth recovery",
                Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6)),
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
            });
            labels.Children.Add(new TextBlock
            {
                Text = "Heal picture loss with a rolling refresh instead of full keyframes. Fewer freezes on weak connections; applies to the whole session.",
                Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 190,
                Margin = new Thickness(0, 2, 0, 0),
            });
            var sw = new ToggleSwitch
            {
                IsChecked = _irRecoveryEnabled,
                OnContent = null,
                OffContent = null,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            sw.IsCheckedChanged += (_, _) =>
            {
                bool v = sw.IsChecked ?? false;
                // Drops events that repeat the current value, so the preference is sent to the
                // service only on a real change.
                if (v == _irRecoveryEnabled) return;
                _irRecoveryEnabled = v;
                try { _viewerService?.SetIntraRefreshPreference(v); } catch { }
            };
            Grid.SetColumn(sw, 1);
            grid.Children.Add(labels);
            grid.Children.Add(sw);
            return grid;
        }

        /// <summary>
        /// GPU presentation takes precedence: once _gpuActive is set, a leftover _bitmap is not
        /// reported.
        /// </summary>
        private string ViewerDisplayPath()
        {
            if (_gpuActive) return "GPU direct (native DXGI swapchain)";
            if (_bitmap != null) return "CPU (WriteableBitmap)";
            return "(none yet)";
        }

        /// <summary>
        /// Same route decision as the Transport row, but without the control-channel suffix. Direct
        /// UDP is checked before WebRTC connectivity.
        /// </summary>
        private string ViewerTransportRoute()
        {
            try
            {
                var v = _viewer;
                if (v?.WebRtcTransport != null)
                {
                    if (v.IsDirectUdpVideoActive) return "UPnP connection (direct UDP P2P)";
                    bool connected = false;
                    try { connected = v.WebRtcTransport.IsConnected; } catch { }
                    return connected ? "WebRTC SRTP/UDP" : "Negotiating transport…";
                }
                return "ElteVo UDP (legacy)";
            }
            catch { return "-"; }
        }

        /// <summary>
        /// Raw fallback is flagged by the service flag or by a decoder name containing "software"
        /// or "Raw NV12", case-insensitive. A 20 s settle window runs from the first call until
        /// frames appear, and a 6 s window runs after frames first arrive. Inside those windows the
        /// software, CPU-present and loss signals are suppressed. Example: frames start at 3 s, so
        /// pendingDecode holds until 9 s.
        /// </summary>
        private FendeNor.Engine.Diagnostics.HealthInputs BuildViewerHealthInputs()
        {
            string dec = "";
            try { dec = _viewerService?.VideoDecoderBackend ?? ""; } catch { }
            bool rawFallback = (_viewerService?.IsRawVideoFallbackActive ?? false)
                               || dec.IndexOf("software", StringComparison.OrdinalIgnoreCase) >= 0
                               || dec.IndexOf("Raw NV12", StringComparison.OrdinalIgnoreCase) >= 0;
            bool cpuPresent = !_gpuActive && _bitmap != null;
            bool nativeMiss = NativePresentEnabled() && OperatingSystem.IsWindows() && (!_gpuActive);
            bool legacy = false;
            try { if (_viewer?.WebRtcTransport == null) legacy = true; } catch { }

            double rtt = -1;
            try { rtt = _viewer?.LastRttMs ?? -1; } catch { }

            long now = DateTime.UtcNow.Ticks;
            // Both timestamps are latched once on first use and not reset here, so the windows
            // measure from the first evaluation and the first frame.
            if (_healthFirstSeenTicks == 0) _healthFirstSeenTicks = now;
            bool hasFrames = _videoWidth > 0;
            if (hasFrames && _healthLiveSinceTicks == 0) _healthLiveSinceTicks = now;
            // 20 s in 100 ns ticks: 20 × 1000 ms × 10,000 ticks/ms = 200,000,000.
            const long settleTicks = 20L * 1000 * 10000;
            bool pendingDecode = _healthLiveSinceTicks == 0
                ? (now - _healthFirstSeenTicks) < settleTicks
                : (now - _healthLiveSinceTicks) < 6L * 1000 * 10000;
            // NoFrames is raised only after the full 20 s with no decoded width, so a slow start
            // is not reported immediately.
            bool noFramesYet = !hasFrames && (now - _healthFirstSeenTicks) >= settleTicks;

            return new FendeNor.Engine.Diagnostics.HealthInputs
            {
                IsHost = false,
                SoftwareDecoder = !pendingDecode && rawFallback,
                CpuPresentFallback = !pendingDecode && cpuPresent,
                NativeRequestedButUnavailable = nativeMiss,
                WebRtcRelayRoute = false,
                LegacyTransport = legacy,
                NoFrames = noFramesYet,
                LossPct = pendingDecode ? 0f : _curLossPct,
                RttMs = rtt,
            };
        }

        /// <summary>
        /// Red and Yellow map to their own dot colour and headline, and any other result falls
        /// through to green. If evaluation or building throws, the badge is omitted and logged, and
        /// the rest of the rebuild continues.
        /// </summary>
        private void AddHealthBadge()
        {
            try
            {
                var inputs = BuildViewerHealthInputs();
                var (color, reasons) = FendeNor.Engine.Diagnostics.SessionHealth.Evaluate(ref inputs);

                Color dot = color switch
                {
                    FendeNor.Engine.Diagnostics.HealthColor.Red => Color.FromRgb(0xE5, 0x4B, 0x4B),
                    FendeNor.Engine.Diagnostics.HealthColor.Yellow => Color.FromRgb(0xE5, 0xB7, 0x3B),
                    _ => Color.FromRgb(0x3F, 0xB9, 0x50),
                };
                string headline = color switch
                {
                    FendeNor.Engine.Diagnostics.HealthColor.Red => "Degraded",
                    FendeNor.Engine.Diagnostics.HealthColor.Yellow => "Fallbacks active",
                    _ => "All systems healthy",
                };

                var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                header.Children.Add(new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 9, Height = 9, Fill = new SolidColorBrush(dot),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0),
                });
                header.Children.Add(new TextBlock
                {
                    Text = headline,
                    Foreground = new SolidColorBrush(DiagValueFg),
                    FontSize = 12, FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                _diagInfoContent!.Children.Add(header);

                // Each reason from SessionHealth becomes an indented, wrapped bullet under the
                // headline.
                foreach (var r in reasons)
                {
                    _diagInfoContent.Children.Add(new TextBlock
                    {
                        Text = "· " + r,
                        Foreground = new SolidColorBrush(Color.FromArgb(204, 176, 176, 180)),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(16, 0, 0, 1),
                    });
                }
            }
            catch (Exception ex) { FendeNor.Engine.Diagnostics.AppLogger.Trace("[Health] badge failed: " + ex.Message); }
        }

        /// <summary>
        /// Measures milliseconds from frame arrival to now. Arrival ticks of 0 or below are
        /// ignored, clock steps that go negative count as 0, and samples over 60 s are dropped. The
        /// value is the integer mean of filled ring slots. Example: 10, 14 and 18 give 14; 10 and
        /// 11 give 10 through truncation.
        /// </summary>
        private void UpdateDecodeLatency(long frameArrivalTicks)
        {
            if (frameArrivalTicks <= 0) return;
            long now = DateTime.UtcNow.Ticks;
            long ticks = now - frameArrivalTicks;
            if (ticks < 0) ticks = 0;
            long ms = ticks / TimeSpan.TicksPerMillisecond;
            if (ms > 60_000) return;

            _decodeHistory[_decodeHistoryIndex] = ms;
            _decodeHistoryIndex = (_decodeHistoryIndex + 1) % DecodeHistoryCapacity;
            if (_decodeHistoryCount < DecodeHistoryCapacity) _decodeHistoryCount++;

            long sum = 0;
            // Before the ring fills, the written slots are exactly 0..count-1, so summing from 0
            // is correct; once full, every slot is summed.
            for (int i = 0; i < _decodeHistoryCount; i++) sum += _decodeHistory[i];
            _decodeMs = _decodeHistoryCount > 0 ? sum / _decodeHistoryCount : ms;
        }

        /// <summary>
        /// Same rules as UpdateDecodeLatency, applied to the arrival-to-present ring. It also wraps
        /// at DecodeHistoryCapacity, so _latHistory must be at least that long.
        /// </summary>
        private void UpdatePresentLatency(long frameArrivalTicks)
        {
            if (frameArrivalTicks <= 0) return;
            long now = DateTime.UtcNow.Ticks;
            long ticks = now - frameArrivalTicks;
            if (ticks < 0) ticks = 0;
            long ms = ticks / TimeSpan.TicksPerMillisecond;
            if (ms > 60_000) return;

            _latHistory[_latHistoryIndex] = ms;
            _latHistoryIndex = (_latHistoryIndex + 1) % DecodeHistoryCapacity;
            if (_latHistoryCount < DecodeHistoryCapacity) _latHistoryCount++;

            long sum = 0;
            for (int i = 0; i < _latHistoryCount; i++) sum += _latHistory[i];
            _currentLatencyMs = _latHistoryCount > 0 ? sum / _latHistoryCount : ms;
        }

        /// <summary>
        /// Host stages come from the viewer, and -1 marks an unreported value. Network is half the
        /// RTT: 25 ms becomes 12.5, which Math.Round rounds to even, giving 12. Present is the
        /// arrival-to-present average minus decode, floored at 0. Example: 10 ms total and 14 ms
        /// decode give 0 rather than -4.
        /// </summary>
        private void AddLatencyBreakdown()
        {
            var viewer = _viewer;
            int capture = viewer?.HostCaptureMs ?? -1;
            int encode = viewer?.HostEncodeMs ?? -1;
            int hostBuf = viewer?.HostBufferMs ?? -1;
            double rttMs = viewer?.LastRttMs ?? -1;

            int network = rttMs >= 0 ? (int)Math.Round(rttMs / 2.0) : -1;
            long decode = _decodeMs;
            long total = _currentLatencyMs;
            long present = (total >= 0 && decode >= 0) ? Math.Max(0, total - decode) : -1;

            _diagInfoContent!.Children.Add(BuildDiagHeader("Latency · end-to-end"));
            _diagInfoContent.Children.Add(BuildStageRow("Capture", capture));
            _diagInfoContent.Children.Add(BuildStageRow("Encode", encode));
            // The host buffer row appears only when the host reports it; the other stages always
            // show, with "-" when unknown.
            if (hostBuf >= 0)
                _diagInfoContent.Children.Add(BuildStageRow("Host buffer", hostBuf));
            _diagInfoContent.Children.Add(BuildStageRow("Network", network));
            _diagInfoContent.Children.Add(BuildStageRow("Decode", decode));
            _diagInfoContent.Children.Add(BuildStageRow("Present", present));

            // Total adds only known stages. Example: capture 4, encode 6, host buffer -1, network
            // 12, decode 8, present 5 gives 35 ms; if every stage is unknown, the row shows "-".
            long sum = 0; bool any = false;
            foreach (long v in new[] { capture, encode, hostBuf, network, decode, present })
            {
                if (v >= 0) { sum += v; any = true; }
            }
            _diagInfoContent.Children.Add(BuildDiagRow("Total", any ? $"{sum} ms" : "-"));
        }

        /// <summary>
        /// Throttled to one sample per 9,000,000 ticks (0.9 s). The first call only records
        /// baselines. Later calls turn counter deltas into rates and write all four rings at the
        /// same index, so the graphed series stay aligned in time.
        /// </summary>
        private void SampleNetworkStats()
        {
            var v = _viewer;
            if (v == null) return;
            long now = DateTime.UtcNow.Ticks;
            if (_lastNetSampleTicks != 0 && now - _lastNetSampleTicks < 9_000_000) return;

            long bytes = v.VideoBytesReceived;
            long frames = v.VideoFramesCompleted;
            long lost = v.UdpVideoLostFrames;
            // With no service, the previous audio total is reused, so the audio delta comes out as
            // zero.
            long audioBytes = _viewerService?.AudioWireBytesReceived ?? _lastNetAudioBytes;

            if (_lastNetVideoBytes >= 0 && _lastNetSampleTicks != 0)
            {
                double secs = (now - _lastNetSampleTicks) / 10_000_000.0;
                if (secs > 0)
                {
                    // Bytes to megabits per second. Example: 1,250,000 bytes over 1.0 s is
                    // 10,000,000 bits, which is 10 Mbps.
                    double mbps = ((bytes - _lastNetVideoBytes) * 8.0) / secs / 1_000_000.0;
                    double audioKbps = _lastNetAudioBytes >= 0
                        ? ((audioBytes - _lastNetAudioBytes) * 8.0) / secs / 1000.0
                        : 0;

                    // Deltas are floored at 0 so a counter that goes backwards cannot produce
                    // negative loss. Example: 95 completed and 5 lost frames give 5 / 100 = 5 %.
                    long dFrames = Math.Max(0, frames - _lastNetFrames);
                    long dLost = Math.Max(0, lost - _lastNetLostFrames);
                    long total = dFrames + dLost;
                    float lossPct = total > 0 ? (float)(100.0 * dLost / total) : 0f;

                    _netBitrateMbps[_netHistoryIndex] = (float)Math.Max(0, mbps);
                    _netRttMs[_netHistoryIndex] = (float)Math.Max(0, v.LastRttMs);
                    _netLossPct[_netHistoryIndex] = lossPct;
                    _netAudioKbps[_netHistoryIndex] = (float)Math.Max(0, audioKbps);

                    _curBitrateMbps = (float)Math.Max(0, mbps);
                    _curAudioKbps = (float)Math.Max(0, audioKbps);
                    _curLossPct = lossPct;

                    _netHistoryIndex = (_netHistoryIndex + 1) % NetHistoryCapacity;
                    if (_netHistoryCount < NetHistoryCapacity) _netHistoryCount++;
                }
            }

            // Baselines are updated on every unthrottled call, including the first, so the next
            // interval measures from here.
            _lastNetVideoBytes = bytes;
            _lastNetFrames = frames;
            _lastNetLostFrames = lost;
            _lastNetAudioBytes = audioBytes;
            _lastNetSampleTicks = now;
        }

        /// <summary>
        /// idx is the next write slot, so the count most recent samples start at idx - count.
        /// Adding the capacity keeps the modulo non-negative. Example: capacity 60, idx 5, count 10
        /// reads slots 55–59 then 0–4, oldest first. Points spread evenly across w, and a single
        /// sample sits at x = 0.
        /// </summary>
        private static Polyline BuildSeries(float[] ring, int count, int idx, double w, double h, double max, Color color, double thickness)
        {
            var pts = new Avalonia.Points();
            for (int i = 0; i < count; i++)
            {
                int srcIdx = (idx - count + i + NetHistoryCapacity) % NetHistoryCapacity;
                double x = count <= 1 ? 0 : (i * w) / (count - 1);
                // The value is scaled by max and clamped to 0–1, then mapped from y = h - 2 (zero)
                // up to y = 4 (at or above max), keeping a small margin top and bottom.
                double y = h - 2 - Math.Clamp(ring[srcIdx] / max, 0, 1) * (h - 6);
                pts.Add(new Avalonia.Point(x, y));
            }
            return new Polyline
            {
                Points = pts,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness,
            };
        }
    }
}
