namespace FendeNor.Engine.Models;

/// <summary>The DAWs ElteVo can sit beside. FL Studio is the default target.</summary>
public static class DawProfiles
{
    public static DawProfile FlStudio { get; } = new("flstudio", "FL Studio", "FL Studio", "FL64", "FL")
    {
        MacBundleIdPrefix = "com.image-line.flstudio",
    };

    public static IReadOnlyList<DawProfile> All { get; } = new[] { FlStudio };

    /// <summary>The profile with this key (case-insensitive), or null.</summary>
    public static DawProfile? Find(string? key)
        => All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
}
