/*
 * Holds the result of parsing a project. Header numbers, text metadata, tempo and time signature
 * sit next to lists of channels, patterns and every raw event, and the reader fills these in as it
 * walks the event stream. SampleFiles derives a list of distinct sample paths from the channels.
 */
using ArmDot.Client;

namespace ElteVo.Services.FlpReader;

[VirtualizeCode, HideStrings, ObfuscateControlFlow]

public sealed class FlpProject
{
    public ushort Format { get; set; }
    public ushort ChannelCount { get; set; }
    public ushort Ppq { get; set; }

    public string? Title { get; set; }
    public string? Comment { get; set; }
    public string? Author { get; set; }
    public string? Genre { get; set; }
    public string? Url { get; set; }
    public string? Version { get; set; }
    public string? FilePath { get; set; }
    public string? RegisteredName { get; set; }

    /// <summary>
    /// Stays 0 until a tempo event is applied, and the reader relies on that 0 when deciding
    /// whether a legacy tempo may still fill it.
    /// </summary>
    public double TempoBpm { get; set; }
    public byte TimeSigNumerator { get; set; }
    public byte TimeSigDenominator { get; set; }

    public List<FlpChannel> Channels { get; } = new();
    public List<FlpPattern> Patterns { get; } = new();
    /// <summary>
    /// Holds every parsed event in file order, including those that set no model property.
    /// </summary>
    public List<FlpEvent> Events { get; } = new();

    /// <summary>
    /// Lazily yields each non-blank channel sample path once and is recomputed on every
    /// enumeration. Duplicates are compared without regard to case, so "Kick.wav" followed by
    /// "KICK.WAV" yields only "Kick.wav", the first spelling seen.
    /// </summary>
    public IEnumerable<string> SampleFiles
    {
        get
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ch in Channels)
            {
                if (string.IsNullOrWhiteSpace(ch.SamplePath)) continue;
                if (seen.Add(ch.SamplePath!)) yield return ch.SamplePath!;
            }
        }
    }
}

public sealed class FlpChannel
{
    /// <summary>
    /// Taken from the value of the event that opened the channel, which need not match the
    /// channel's position in Channels.
    /// </summary>
    public int Index { get; set; }
    public string? Name { get; set; }
    public byte Type { get; set; }
    public uint Color { get; set; }
    public string? PluginName { get; set; }
    public string? SamplePath { get; set; }
}

public sealed class FlpPattern
{
    public int Index { get; set; }
    public string? Name { get; set; }
    public uint Color { get; set; }
    public List<FlpNote> Notes { get; } = new();
}
