namespace FendeNor.Engine.Input;

/// <summary>
/// Remote input on a macOS host. Holds the cross-OS key mapping switch that Settings
/// ("Cross-OS keys") sets: while it is on, a viewer's Ctrl acts as Cmd on a Mac host; while it
/// is off, keys pass through literally.
/// </summary>
public static class MacRemoteInputInjector
{
    private static volatile bool _crossOsEnabled = true;

    /// <summary>On by default, the same default as the "CrossOsInputEnabled" setting.</summary>
    public static bool CrossOsEnabled
    {
        get => _crossOsEnabled;
        set => _crossOsEnabled = value;
    }
}
