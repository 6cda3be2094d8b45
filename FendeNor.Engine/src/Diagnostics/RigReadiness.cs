using FendeNor.Engine.Encoding;
using FendeNor.Engine.Services;

namespace FendeNor.Engine.Diagnostics;

/// <summary>Dashboard summary of how well this machine can host a stream.</summary>
public static class RigReadiness
{
    public enum Tier { Good, Fair, Poor }

    public struct Result
    {
        public string Headline { get; init; }
        public Tier Level { get; init; }
        public string Gpu { get; init; }
        public string Encoder { get; init; }
        /// <summary>Never null; empty when there is nothing to add.</summary>
        public string Detail { get; init; }
        /// <summary>True when the hardware-encoding switch in Settings would improve things.</summary>
        public bool FixableInSettings { get; init; }
    }

    /// <summary>
    /// Probes the GPU, the hardware video engine and screen capture. <paramref name="useHardwareEncoding"/>
    /// is the stored setting (null = not set, which means automatic).
    /// </summary>
    public static Result Describe(bool? useHardwareEncoding)
    {
        string gpu = GpuInfo.PrimaryAdapterName();
        bool hw = EncoderSettings.IsHardwareEncodeSupported();

        string? captureProblem = null;
        try { using var probe = new ScreenCaptureService(320, 180, 1); }
        catch (Exception ex) { captureProblem = ex.Message; }

        if (captureProblem != null)
        {
            return new Result
            {
                Headline = "Can't capture the screen",
                Level = Tier.Poor,
                Gpu = gpu,
                Encoder = hw ? "Hardware available" : "Software (raw video)",
                Detail = captureProblem,
                FixableInSettings = false,
            };
        }

        if (hw && useHardwareEncoding == false)
        {
            return new Result
            {
                Headline = "Hardware encoding is off",
                Level = Tier.Fair,
                Gpu = gpu,
                Encoder = "Software (raw video)",
                Detail = "Your GPU can encode video. Turn on hardware encoding in Settings for sharper, lighter streams.",
                FixableInSettings = true,
            };
        }

        if (hw)
        {
            return new Result
            {
                Headline = "Ready to host",
                Level = Tier.Good,
                Gpu = gpu,
                Encoder = "Hardware",
                Detail = "",
                FixableInSettings = false,
            };
        }

        return new Result
        {
            Headline = "Software encoding only",
            Level = Tier.Fair,
            Gpu = gpu,
            Encoder = "Software (raw video)",
            Detail = "No hardware video encoder: " + (EncoderSettings.HardwareUnavailableReason ?? "none found").TrimEnd('.')
                     + ". Streams use uncompressed video, which needs a fast connection.",
            FixableInSettings = false,
        };
    }
}
