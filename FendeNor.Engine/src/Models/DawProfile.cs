using System;
using System.Collections.Generic;

namespace FendeNor.Engine.Models;

/// <summary>
/// Immutable description of a target DAW. Drives process detection, window-title
/// focus, and platform-specific discovery.
/// </summary>
public sealed class DawProfile
{
    /// <summary>Stable identifier of the DAW.</summary>
    public string Key { get; }

    /// <summary>Human-readable label.</summary>
    public string DisplayName { get; }

    /// <summary>Process names of the DAW.</summary>
    public IReadOnlyList<string> ProcessNames { get; }

    /// <summary>Window title substring.</summary>
    public string TitleContains { get; }

    /// <summary>Whether the DAW signs its window title with its own name.</summary>
    public bool TitleCarriesDawName { get; init; } = true;

    /// <summary>macOS: NSRunningApplication.bundleIdentifier prefix(es). Semicolon-separated list — first match wins.</summary>
    public string MacBundleIdPrefix { get; init; } = "";

    /// <summary>macOS bundle identifiers as a list.</summary>
    public IReadOnlyList<string> MacBundleCandidates
    {
        get
        {
            if (string.IsNullOrWhiteSpace(MacBundleIdPrefix)) return Array.Empty<string>();
            // Blank segments and surrounding spaces are dropped, so " x ;; y " yields two entries,
            // "x" and "y".
            return MacBundleIdPrefix.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }

    /// <summary>Resolve the bundle prefix to use on macOS — first candidate that has a running PID, else first.</summary>
    public string ResolveMacBundlePrefix()
    {
        var list = MacBundleCandidates;
        if (list.Count == 0) return "";
        if (OperatingSystem.IsMacOS())
        {
            foreach (var c in list)
            {
                // Any exception from the native lookup is swallowed so one failing candidate
                // doesn't stop the search; the loop just moves on to the next bundle identifier.
                try { if (Interop.MacNative.flc_window_find_pid(c) > 0) return c; }
                catch { }
            }
        }
        // Off macOS, or when no candidate has a running PID, this falls back to the first listed
        // identifier. Example: "a.b; c.d" with only c.d running on macOS returns "c.d", otherwise
        // "a.b".
        return list[0];
    }

    public DawProfile(string key, string displayName, string titleContains, params string[] processNames)
    {
        Key = key;
        DisplayName = displayName;
        TitleContains = titleContains;
        // A null params array becomes an empty list, so ProcessNames is never null.
        ProcessNames = processNames ?? Array.Empty<string>();
    }
}
