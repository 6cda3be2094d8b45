namespace FendeNor.Engine.Diagnostics;

/// <summary>Names the machine's primary graphics adapter for diagnostics.</summary>
public static class GpuInfo
{
    private static readonly Lazy<string> Primary = new(Probe);

    /// <summary>
    /// Adapter name, "none" when no adapter is found. Linux: read from the DRM devices in /sys
    /// (vendor and PCI id, with the NVIDIA driver's model name when present). Other systems have no
    /// probe in this engine and answer "unknown".
    /// </summary>
    public static string PrimaryAdapterName() => Primary.Value;

    private static string Probe()
    {
        try
        {
            if (!OperatingSystem.IsLinux()) return "unknown";

            foreach (var info in SafeGlob("/proc/driver/nvidia/gpus", "information"))
            {
                foreach (var line in File.ReadLines(info))
                    if (line.StartsWith("Model:", StringComparison.Ordinal))
                        return line["Model:".Length..].Trim();
            }

            if (!Directory.Exists("/sys/class/drm")) return "none";
            foreach (var card in Directory.GetDirectories("/sys/class/drm", "card*").OrderBy(d => d, StringComparer.Ordinal))
            {
                if (Path.GetFileName(card).Contains('-')) continue; // connectors (card0-HDMI-A-1)
                var vendorFile = Path.Combine(card, "device", "vendor");
                var deviceFile = Path.Combine(card, "device", "device");
                if (!File.Exists(vendorFile)) continue;
                var vendor = File.ReadAllText(vendorFile).Trim();
                var device = File.Exists(deviceFile) ? File.ReadAllText(deviceFile).Trim() : "";
                string name = vendor.ToLowerInvariant() switch
                {
                    "0x10de" => "NVIDIA",
                    "0x1002" => "AMD",
                    "0x8086" => "Intel",
                    "0x1af4" => "Virtio",
                    "0x15ad" => "VMware",
                    "0x1234" => "QEMU",
                    _ => "GPU " + vendor,
                };
                return $"{name} ({vendor.Replace("0x", "")}:{device.Replace("0x", "")})";
            }
            return "none";
        }
        catch (Exception ex)
        {
            AppLogger.Trace("[GpuInfo] probe failed: " + ex.Message);
            return "unknown";
        }
    }

    private static IEnumerable<string> SafeGlob(string dir, string file)
    {
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        return Directory.GetDirectories(dir).Select(d => Path.Combine(d, file)).Where(File.Exists);
    }
}
