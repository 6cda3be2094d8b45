using System;
using System.IO;
using System.Text.Json;
using ElteVo;
using ElteVo.Storage;
using ArmDot.Client;
using ElteVo.UI.Diagnostics;

namespace ElteVo.UI.Services;

/// <summary>Static accessor and setter for overlay_config.json.</summary>
[HideStrings]
[ObfuscateControlFlow]
internal static class OverlaySettings
{
    private static string ConfigPath =>
        AppPaths.Combine("overlay_config.json");

    public static void SetIndependentApp(bool enabled)
    {
        WriteValue("IndependentApp", enabled);
    }

    /// <summary>Reads a bool value from overlay_config.json. Returns fallback if not found.</summary>
    public static bool GetBool(string key, bool fallback) => ReadBool(key, fallback);

    /// <summary>Updates a bool value in overlay_config.json.</summary>
    public static void SetBool(string key, bool value) => WriteValue(key, value);

    public static bool HasKey(string key)
    {
        try
        {
            if (!File.Exists(ConfigPath)) return false;
            // A parse or read error is caught below, so a broken file reports every key as absent.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConfigPath));
            return doc.RootElement.TryGetProperty(key, out _);
        }
        catch { return false; }
    }

    /// <summary>Reads an int value from overlay_config.json.</summary>
    public static int GetInt(string key, int fallback)
    {
        try
        {
            if (!File.Exists(ConfigPath)) return fallback;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConfigPath));
            // A number outside Int32 range or with a fraction, such as 3.5, fails TryGetInt32 and
            // gives the fallback.
            if (doc.RootElement.TryGetProperty(key, out var value) &&
                value.ValueKind == System.Text.Json.JsonValueKind.Number &&
                value.TryGetInt32(out var parsed))
            {
                return parsed;
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>Updates an int value in overlay_config.json.</summary>
    public static void SetInt(string key, int value)
    {
        WriteElement(key, System.Text.Json.JsonSerializer.SerializeToElement(value));
    }

    public static string GetString(string key, string? fallback = null)
    {
        try
        {
            if (!File.Exists(ConfigPath)) return fallback;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConfigPath));
            if (doc.RootElement.TryGetProperty(key, out var value) &&
                value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var raw = value.GetString();
                // An empty or whitespace-only string counts as missing, so SetString(key, "")
                // reads back as the fallback.
                return string.IsNullOrWhiteSpace(raw) ? fallback : raw;
            }
        }
        catch { }
        return fallback;
    }

    public static void SetString(string key, string value)
    {
        WriteElement(key, System.Text.Json.JsonSerializer.SerializeToElement(value ?? string.Empty));
    }

    private static bool ReadBool(string key, bool fallback)
    {
        try
        {
            if (!File.Exists(ConfigPath)) return fallback;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConfigPath));
            if (doc.RootElement.TryGetProperty(key, out var value))
            {
                // Only JSON true and false count; strings such as "true" or numbers give the
                // fallback.
                if (value.ValueKind == System.Text.Json.JsonValueKind.True ||
                    value.ValueKind == System.Text.Json.JsonValueKind.False)
                    return value.GetBoolean();
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Read once, when the class is first used, so SetIndependentApp changes the file but not this
    /// value until the next start.
    /// </summary>
    public static bool IndependentAppEnabled { get; } = ReadBool("IndependentApp", false);

    private static void WriteValue(string key, bool value)
    {
        WriteElement(key, System.Text.Json.JsonSerializer.SerializeToElement(value));
    }

    private static void WriteElement(string key, System.Text.Json.JsonElement value)
    {
        try
        {
            var dict = new System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>();

            if (File.Exists(ConfigPath))
            {
                try
                {
                    // A file that cannot be parsed as an object is replaced by a new one holding
                    // only this key, so its other values are lost on save.
                    dict = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>>(
                        File.ReadAllText(ConfigPath)) ?? new System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>();
                }
                catch { }
            }

            // The incoming element is serialized again here, which yields an equivalent copy of
            // the same value.
            dict[key] = System.Text.Json.JsonSerializer.SerializeToElement(value);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            // Rewrites the whole file each time; with two writers at once, the later write
            // overwrites the earlier one's key.
            File.WriteAllText(ConfigPath, System.Text.Json.JsonSerializer.Serialize(dict, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.Exception ex)
        {
            // Failures are logged and swallowed, so callers never learn that a save did not
            // happen.
            UiLog.Add($"overlay_config write failed: {ex.Message}");
        }
    }
}
