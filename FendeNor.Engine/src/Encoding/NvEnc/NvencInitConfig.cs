using System;
using System.Collections.Generic;
using FendeNor.Engine.Diagnostics;
using Lennox.NvEncSharp;

namespace FendeNor.Engine.Encoding.NvEnc;

/// <summary>
/// Static helpers that resolve a usable NVENC preset + tuning pair for a real-time
/// remote-play stream, where latency is the dominant metric.
/// </summary>
[ArmDot.Client.VirtualizeCode]
[ArmDot.Client.ObfuscateControlFlow]
[ArmDot.Client.HideStrings]
internal static class NvencInitConfig
{
    /// <summary>
    /// Preset probe order for low-latency / streaming use: P1 (fastest) through P7.
    /// </summary>
    private static readonly Guid[] PresetProbeOrder_LowLatency = new[]
    {
        NvEncPresetGuids.P1, NvEncPresetGuids.P2, NvEncPresetGuids.P3,
        NvEncPresetGuids.P4, NvEncPresetGuids.P5,
        NvEncPresetGuids.P6, NvEncPresetGuids.P7,
    };

    /// <summary>
    /// High-quality order starts at the middle preset P4 and steps toward faster presets before
    /// slower ones, so P6 and P7 are tried only after every faster preset failed.
    /// </summary>
    private static readonly Guid[] PresetProbeOrder_HighQuality = new[]
    {
        NvEncPresetGuids.P4, NvEncPresetGuids.P3, NvEncPresetGuids.P2,
        NvEncPresetGuids.P5, NvEncPresetGuids.P1,
        NvEncPresetGuids.P6, NvEncPresetGuids.P7,
    };

    /// <summary>
    /// Tuning probe order: ultra-low-latency first, then low-latency.
    /// </summary>
    private static readonly NvEncTuningInfo[] TuningProbeOrder_LowLatency = new[]
    {
        NvEncTuningInfo.UltraLowLatency,
        NvEncTuningInfo.LowLatency,
    };

    /// <summary>
    /// Same tunings as the low-latency order, so highQuality changes only which preset is tried
    /// first, not the tuning.
    /// </summary>
    private static readonly NvEncTuningInfo[] TuningProbeOrder_HighQuality = new[]
    {
        NvEncTuningInfo.UltraLowLatency,
        NvEncTuningInfo.LowLatency,
    };

    /// <summary>
    /// Probes NVENC for a usable encoder preset + tuning-info pair under
    /// <paramref name="codecGuid"/>, then issues
    /// <see cref="NvEncoder.GetEncodePresetConfigEx(Guid, Guid, NvEncTuningInfo)"/> for the
    /// first pair that doesn't throw.
    ///
    /// Returns:
    ///  - <c>true</c> + populated <paramref name="presetCfg"/>, <paramref name="presetGuid"/>,
    ///    <paramref name="tuningInfo"/> if a configuration was successfully resolved.
    ///  - <c>false</c> if no preset + tuning pair returned a usable config.
    /// </summary>
    public static bool TryGetPresetConfig(
        NvEncoder encoder,
        Guid codecGuid,
        VideoCodec codec,
        bool highQuality,
        out NvEncPresetConfig presetCfg,
        out Guid presetGuid,
        out NvEncTuningInfo tuningInfo)
    {
        // Outs are reset first so every false return leaves them at default.
        presetCfg = default;
        presetGuid = default;
        tuningInfo = default;

        if (encoder.Handle == IntPtr.Zero)
        {
            AppLogger.Warn("NvencDirect", "Encoder session handle is null; cannot query preset config.");
            return false;
        }

        // Ask NVENC's query API what presets it claims to support. The list is only used
        // to order the candidates; every pair is still verified below.
        IReadOnlyList<Guid>? reportedPresets = null;
        // A failed query is only traced; reportedPresets stays null and the full probe order is
        // used unchanged.
        try { reportedPresets = encoder.GetEncodePresetGuids(codecGuid); }
        catch (Exception queryEx)
        {
            AppLogger.Trace($"[NvencDirect] GetEncodePresetGuids: {queryEx.Message}");
        }

        Guid[] presetsToTry  = highQuality ? PresetProbeOrder_HighQuality  : PresetProbeOrder_LowLatency;
        NvEncTuningInfo[] tuningsToTry = highQuality ? TuningProbeOrder_HighQuality : TuningProbeOrder_LowLatency;

        // Probe-order presets that were reported (or all of them if nothing was reported),
        // then any remaining reported presets.
        var orderedPresets = new List<Guid>(8);
        foreach (var p in presetsToTry)
        {
            // A null or empty report keeps every probe-order preset; otherwise probe-order presets
            // the driver did not report are dropped.
            if (reportedPresets is null || reportedPresets.Count == 0 || ListContainsGuid(reportedPresets, p))
                orderedPresets.Add(p);
        }
        // Reported presets outside the probe order are appended last, each once, so they are still
        // tried after the known ones.
        if (reportedPresets is not null)
        {
            foreach (var p in reportedPresets)
                if (!orderedPresets.Contains(p))
                    orderedPresets.Add(p);
        }

        AppLogger.Info("NvencDirect",
            $"Preset query: NvEncSharp 2.1.1 built-in (SDK 12.2), mode={(highQuality ? "HighQuality" : "LowLatency")}, "
            + $"candidates={orderedPresets.Count}, runtimeApi=0x{NvEncVersionSupport.RuntimeApiVersion:X}");

        // Tuning is the outer loop: every preset is tried with ultra-low-latency before any preset
        // falls back to low-latency.
        foreach (var tuning in tuningsToTry)
        {
            foreach (var pguid in orderedPresets)
            {
                try
                {
                    // The first call that does not throw wins; no further pair is checked after
                    // it.
                    presetCfg = encoder.GetEncodePresetConfigEx(codecGuid, pguid, tuning);
                    presetGuid = pguid;
                    tuningInfo = tuning;
                    AppLogger.Info("NvencDirect",
                        $"Selected NVENC preset {pguid} for {MfHResults.CodecName(codec)} (tuning={tuning}).");
                    return true;
                }
                catch (LibNvEncException nvEx)
                {
                    AppLogger.Trace($"[NvencDirect] Preset {pguid} (tuning={tuning}): {nvEx.Message}");
                    // Any failure, from the library or not, moves on to the next pair instead of
                    // ending the probe.
                    continue;
                }
                catch (Exception otherEx)
                {
                    AppLogger.Trace($"[NvencDirect] Preset {pguid} (tuning={tuning}) threw: {otherEx.GetType().Name}: {otherEx.Message}");
                    continue;
                }
            }
        }

        // Reached also when orderedPresets is empty, for example when the driver reported presets
        // but none in the probe order and none new.
        AppLogger.Warn("NvencDirect",
            "GetEncodePresetConfigEx failed for every preset+tuning combination.");
        return false;
    }

    /// <summary>
    /// Plain indexed scan over the reported list.
    /// </summary>
    private static bool ListContainsGuid(IReadOnlyList<Guid> list, Guid g)
    {
        int n = list.Count;
        for (int i = 0; i < n; i++)
            if (list[i] == g)
                return true;
        return false;
    }
}
