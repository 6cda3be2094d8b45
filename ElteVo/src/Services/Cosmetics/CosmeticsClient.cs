/*
 * Two data holders: CosmeticsSelection records a chosen frame, picture effect, name effect,
 * animated picture URL and a beta-badge flag, and CosmeticItem describes one entry by kind, id,
 * display name and free-form string metadata.
 */
using ArmDot.Client;

namespace ElteVo.Services.Cosmetics;


[HideStrings, ObfuscateControlFlow, VirtualizeCode]
public sealed class CosmeticsSelection
{
    public string? PfpFrame { get; set; }
    public string? PfpEffect { get; set; }
    public string? NameEffect { get; set; }
    public string? AnimatedPfpUrl { get; set; }
    public bool HideBetaBadge { get; set; }
}


[HideStrings, ObfuscateControlFlow, VirtualizeCode]

public sealed class CosmeticItem
{
    public CosmeticKind Kind        { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can read it without a null check.
    /// </summary>
    public string Id          { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Keys and values are free-form strings, and a fresh empty dictionary is created for each
    /// item.
    /// </summary>
    public Dictionary<string, string> Meta { get; set; } = new();
}
