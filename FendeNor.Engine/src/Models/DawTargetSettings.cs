using FendeNor.Engine.Diagnostics;

namespace FendeNor.Engine.Models;

/// <summary>
/// Which DAW the overlay targets, kept in daw_target.txt beside the engine's other per-user files
/// (the ElteVo folder under local application data). Unknown or missing keys mean FL Studio.
/// </summary>
public static class DawTargetSettings
{
    private static readonly object Gate = new();
    private static string? _selectedKey;

    /// <summary>Raised after <see cref="Save"/> changes the target.</summary>
    public static event Action? Changed;

    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ElteVo", "daw_target.txt");

    public static string SelectedKey
    {
        get
        {
            lock (Gate)
            {
                if (_selectedKey == null)
                {
                    string? stored = null;
                    try { if (File.Exists(FilePath)) stored = File.ReadAllText(FilePath).Trim(); } catch { }
                    _selectedKey = DawProfiles.Find(stored)?.Key ?? DawProfiles.FlStudio.Key;
                }
                return _selectedKey;
            }
        }
    }

    public static DawProfile? ActiveProfile => DawProfiles.Find(SelectedKey);

    public static void Save(string key)
    {
        var profile = DawProfiles.Find(key) ?? throw new ArgumentException($"Unknown DAW profile '{key}'.", nameof(key));
        bool changed;
        lock (Gate)
        {
            changed = !string.Equals(SelectedKey, profile.Key, StringComparison.Ordinal);
            _selectedKey = profile.Key;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, profile.Key);
        }
        AppLogger.Info("DawTarget", $"DAW target saved: {profile.DisplayName}.");
        if (changed) Changed?.Invoke();
    }
}
