using System;
using ElteVo.Services;
using FendeNor.Engine.Encoding;

namespace ElteVo.UI.Views
{
    internal sealed partial class ViewerWindow
    {
        /// <summary>This viewer's own stream stats for the session telemetry (null once closed).</summary>
        public TelemetrySnapshot? GetTelemetrySnapshot()
        {
            if (_closed) return null;
            var s = new TelemetrySnapshot { IsHost = false };
            try
            {
                s.Gpu = FendeNor.Engine.Diagnostics.GpuInfo.PrimaryAdapterName();
                var neg = _viewer?.WebRtcTransport?.NegotiatedVideoCodec;
                if (neg != null) s.Codec = VideoCodecNames.Display(neg.Value);
                s.CaptureMs = _viewer?.HostCaptureMs ?? -1;
                s.EncodeMs = _viewer?.HostEncodeMs ?? -1;
                s.HostBufferMs = _viewer?.HostBufferMs ?? -1;
                s.BitrateMbps = _netHistoryCount > 0 ? _curBitrateMbps : -1;
                s.Fps = _lastFps > 0 ? (int)Math.Round(_lastFps) : -1;
                double rtt = _viewer?.LastRttMs ?? -1;
                s.RttMs = rtt;
                s.NetworkMs = rtt >= 0 ? rtt / 2.0 : -1;
                s.LossPct = _curLossPct;
                s.Tier = (ElteVo.Program.CurrentUser?.GetStreamingTier() ?? FendeNor.Engine.Models.StreamingTier.Basic).ToString();
                s.Width = _videoWidth;
                s.Height = _videoHeight;
                var inputs = BuildViewerHealthInputs();
                var (color, reasons) = FendeNor.Engine.Diagnostics.SessionHealth.Evaluate(inputs);
                s.Health = color;
                s.HealthReasons = reasons;
            }
            catch (Exception ex)
            {
                FendeNor.Engine.Diagnostics.AppLogger.Trace("[ViewerWindow] telemetry snapshot failed: " + ex.Message);
            }
            return s;
        }
    }
}
