/*
 * Maps event id bytes to names and to payload sizes. The constants are grouped by value range
 * because CategoryOf derives each event's payload size from the id alone. A reader therefore needs
 * no per-id table to know how many bytes to skip, even for ids it does not recognise. FriendlyName
 * turns an id into readable text for display or logging.
 */
using ArmDot.Client;

namespace ElteVo.Services.FlpReader;

[VirtualizeCode, HideStrings, ObfuscateControlFlow]
public static class FlpEventId
{
    /// <summary>
    /// Ids below 0x40 carry a one-byte payload, as CategoryOf shows.
    /// </summary>
    public const byte ChannelIsEnabled = 0x00;
    public const byte NoteOn = 0x02;
    public const byte ChannelType = 0x15;
    public const byte ChannelMixerRoute = 0x07;
    public const byte LoopActive = 0x0B;
    public const byte ShowInfo = 0x0C;
    public const byte Shuffle = 0x0E;
    public const byte PanVolTab = 0x10;
    public const byte TimeSigNum = 0x11;
    public const byte TimeSigBeat = 0x12;
    public const byte PanningLaw = 0x16;
    public const byte ApDc = 0x1B;
    public const byte PlayTruncatedNotes = 0x1C;

    /// <summary>
    /// Ids from 0x40 to 0x7F carry a two-byte little-endian payload.
    /// </summary>
    public const byte NewChannel = 0x40;
    public const byte NewPattern = 0x41;
    public const byte LegacyTempo = 0x42;
    public const byte CurrentPatternNum = 0x45;
    public const byte PatternKey = 0x48;
    public const byte SwingMix = 0x4B;
    public const byte CurrentSlotNum = 0x4C;
    public const byte TextNotePpq = 0x4D;
    public const byte PatternLength = 0x4F;

    /// <summary>
    /// Ids from 0x80 to 0xBF carry a four-byte payload. PatternColor at 0x96 falls in this range
    /// even though it is declared after PluginIcon.
    /// </summary>
    public const byte PluginColor = 0x80;
    public const byte PluginIcon = 0x9B;
    public const byte PatternColor = 0x96;
    public const byte Tempo = 0x9C;
    public const byte ProjectTimePanel = 0xA1;
    public const byte ProjectStart = 0xA3;

    /// <summary>
    /// Ids from 0xC0 upward carry a length-prefixed byte run. The entries here are not in numeric
    /// order; ProjectGenre at 0xCE, for example, precedes ProjectAuthor at 0xCF.
    /// </summary>
    public const byte ChannelName = 0xC0;
    public const byte PatternName = 0xC1;
    public const byte ProjectTitle = 0xC2;
    public const byte ProjectComment = 0xC3;
    public const byte SamplePath = 0xC4;
    public const byte PluginUrl = 0xC5;
    public const byte ProjectCommentRtf = 0xC6;
    public const byte ProjectVersion = 0xC7;
    public const byte RegName = 0xC8;
    public const byte PluginDefaultName = 0xC9;
    public const byte ProjectFilePath = 0xCA;
    public const byte ProjectAuthor = 0xCF;
    public const byte ProjectGenre = 0xCE;
    public const byte PluginNew = 0xD1;
    public const byte ChannelDelay = 0xD2;
    public const byte PluginDelay = 0xD3;
    public const byte ChannelEnvelope = 0xD7;
    public const byte ChannelLevels = 0xD8;
    public const byte ChannelLevelOffsets = 0xD9;
    public const byte ChannelParameters = 0xDB;
    public const byte ChannelTracking = 0xDC;
    public const byte BasicChannelParams = 0xDF;
    public const byte PluginParams = 0xD5;
    public const byte AutomationData = 0xE2;
    public const byte PatternNotes = 0xE0;
    public const byte PatternControllers = 0xE4;
    public const byte PluginParameters = 0xE6;
    public const byte NewPluginEvent = 0xEA;

    /// <summary>
    /// The ranges are checked in ascending order, so the first bound the id falls under wins. For
    /// example, 0x15 gives Byte, 0x42 gives Word, 0x9C gives DWord, and 0xC0 or 0xEA gives
    /// Variable. The whole byte range is covered, so every id gets a category. Moving a constant to
    /// another range would change how many bytes the reader consumes after it.
    /// </summary>
    public static FlpEventCategory CategoryOf(byte id) => id switch
    {
        < NewChannel => FlpEventCategory.Byte,
        < PluginColor => FlpEventCategory.Word,
        < 0xC0 => FlpEventCategory.DWord,
        _ => FlpEventCategory.Variable,
    };

    /// <summary>
    /// Every arm is a constant pattern, so giving two constants the same value makes this switch
    /// fail to compile. Ids with no constant fall to the last arm and are printed as two-digit
    /// upper-case hex; for example, 0x99 becomes "Unknown(0x99)".
    /// </summary>
    public static string FriendlyName(byte id) => id switch
    {
        ChannelIsEnabled => "ChannelIsEnabled",
        NoteOn => "NoteOn",
        ChannelType => "ChannelType",
        ChannelMixerRoute => "ChannelMixerRoute",
        LoopActive => "LoopActive",
        ShowInfo => "ShowInfo",
        Shuffle => "Shuffle",
        PanVolTab => "PanVolTab",
        TimeSigNum => "TimeSigNum",
        TimeSigBeat => "TimeSigBeat",
        PanningLaw => "PanningLaw",
        ApDc => "ApDc",
        PlayTruncatedNotes => "PlayTruncatedNotes",
        NewChannel => "NewChannel",
        NewPattern => "NewPattern",
        LegacyTempo => "LegacyTempo",
        CurrentPatternNum => "CurrentPatternNum",
        PatternColor => "PatternColor",
        PatternKey => "PatternKey",
        SwingMix => "SwingMix",
        CurrentSlotNum => "CurrentSlotNum",
        TextNotePpq => "TextNotePpq",
        PatternLength => "PatternLength",
        PluginColor => "PluginColor",
        PluginIcon => "PluginIcon",
        Tempo => "Tempo",
        ProjectTimePanel => "ProjectTimePanel",
        ProjectStart => "ProjectStart",
        ChannelName => "ChannelName",
        PatternName => "PatternName",
        ProjectTitle => "ProjectTitle",
        ProjectComment => "ProjectComment",
        SamplePath => "SamplePath",
        PluginUrl => "PluginUrl",
        ProjectCommentRtf => "ProjectCommentRtf",
        ProjectVersion => "ProjectVersion",
        RegName => "RegName",
        PluginDefaultName => "PluginDefaultName",
        ProjectFilePath => "ProjectFilePath",
        ProjectAuthor => "ProjectAuthor",
        ProjectGenre => "ProjectGenre",
        PluginNew => "PluginNew",
        ChannelDelay => "ChannelDelay",
        PluginDelay => "PluginDelay",
        ChannelEnvelope => "ChannelEnvelope",
        ChannelLevels => "ChannelLevels",
        ChannelLevelOffsets => "ChannelLevelOffsets",
        ChannelParameters => "ChannelParameters",
        ChannelTracking => "ChannelTracking",
        BasicChannelParams => "BasicChannelParams",
        PluginParams => "PluginParams",
        AutomationData => "AutomationData",
        PatternNotes => "PatternNotes",
        PatternControllers => "PatternControllers",
        PluginParameters => "PluginParameters",
        NewPluginEvent => "NewPluginEvent",
        _ => $"Unknown(0x{id:X2})",
    };
}
