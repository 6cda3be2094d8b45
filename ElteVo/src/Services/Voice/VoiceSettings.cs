using ElteVo.Storage;
using System.Text.Json;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.Services.Voice;

/// <summary>
/// Voice settings persisted as JSON at <see cref="ConfigPath"/>. Saves are
/// synchronous and tiny so we don't bother batching.
/// </summary>
public sealed class VoiceSettings
{
    public bool MicEnabled { get; set; }
    public string? InputDeviceName { get; set; }
    public float InputGain { get; set; } = 1.0f;
    /// <summary>
    /// These defaults only apply when the JSON file leaves a property out.
    /// </summary>
    public bool PushToTalk { get; set; } = false;
    public int QualityBitrateKbps { get; set; } = 48;
    public int QualityFrameMs { get; set; } = 20;
    /// <summary>
    /// Run the ML noise suppressor (RNNoise) on the capture path. Default OFF.
    /// </summary>
    public bool NoiseSuppression { get; set; }
    /// <summary>
    /// Aggressive dynamics compressor — evens volume across speakers. ON by default.
    /// </summary>
    public bool Compressor { get; set; } = true;
    /// <summary>Output device for voice playback / self-monitor (friendly name). Null = system default.</summary>
    public string? OutputDeviceName { get; set; }
    /// <summary>Voice changer effect (<see cref="VoiceEffects.Catalog"/> id). Used only while the user is Pro.</summary>
    public string VoiceEffectId { get; set; } = VoiceEffects.NoneId;

    public static string ConfigPath => AppPaths.Combine("voice-settings.json");

    public static VoiceSettings Load()
    {
        try
        {
            var raw = SecureStore.ReadAllText(ConfigPath);
            // A missing or empty file gives the defaults, not an error.
            if (string.IsNullOrEmpty(raw)) return new VoiceSettings();
            // A JSON literal null deserialises to null, so the defaults are used instead.
            return JsonSerializer.Deserialize<VoiceSettings>(raw) ?? new VoiceSettings();
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[VoiceSettings] Load failed: {ex.Message}. Using defaults.");
            return new VoiceSettings();
        }
    }

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // Save is called on every setter, so each change is written straight away; a write
            // failure is only traced and the values stay in memory.
            SecureStore.WriteAllText(ConfigPath, json);
        }
        catch (Exception ex)
        {
            AppLogger.Trace($"[VoiceSettings] Save failed: {ex.Message}");
        }
    }
}
