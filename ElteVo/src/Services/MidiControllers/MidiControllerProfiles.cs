using System.Text.Json;

namespace ElteVo.Services.MidiControllers;

/// <summary>
/// Physical layout of a MIDI controller (keys, pads, knobs, faders), sent to the host when a
/// viewer relays its controller so the host side can label what the viewer is playing with.
/// </summary>
public sealed record MidiControllerProfile(
    string Id,
    string Name,
    string DeviceName,
    int Keys,
    int LowestNote,
    int Pads,
    int Knobs,
    int Faders)
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>Known controllers, matched by the MIDI input device's name.</summary>
public static class MidiControllerProfiles
{
    // Name fragments are tried in order, so the more specific ones come first.
    private static readonly (string[] Match, MidiControllerProfile Profile)[] Known =
    {
        (new[] { "fl studio fire", "akai fire" }, new("akai-fire", "Akai Fire", "", 0, 0, 64, 4, 0)),
        (new[] { "mpk mini" }, new("akai-mpk-mini", "Akai MPK Mini", "", 25, 48, 8, 8, 0)),
        (new[] { "launchkey mini" }, new("novation-launchkey-mini", "Novation Launchkey Mini", "", 25, 48, 16, 8, 0)),
        (new[] { "minilab" }, new("arturia-minilab", "Arturia MiniLab", "", 25, 48, 8, 8, 4)),
        (new[] { "keystation 49" }, new("m-audio-keystation-49", "M-Audio Keystation 49", "", 49, 36, 0, 0, 1)),
        (new[] { "keystation 61" }, new("m-audio-keystation-61", "M-Audio Keystation 61", "", 61, 36, 0, 0, 1)),
        (new[] { "keystation 88" }, new("m-audio-keystation-88", "M-Audio Keystation 88", "", 88, 21, 0, 0, 1)),
    };

    /// <summary>
    /// The profile whose name fragment occurs in <paramref name="deviceName"/> (case-insensitive),
    /// or a generic 61-key keyboard when none does; <c>DeviceName</c> carries the name asked for.
    /// </summary>
    public static MidiControllerProfile MatchByName(string? deviceName)
    {
        var name = deviceName?.Trim() ?? "";
        foreach (var (match, profile) in Known)
        {
            if (match.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase)))
                return profile with { DeviceName = name };
        }
        return new MidiControllerProfile("generic", name.Length > 0 ? name : "MIDI keyboard", name, 61, 36, 0, 0, 0);
    }
}
