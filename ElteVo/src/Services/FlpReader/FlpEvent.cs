using System.Text;

namespace ElteVo.Services.FlpReader;

/// <summary>One event of the FLdt chunk: fixed-size events carry Value, variable-size ones carry Data.</summary>
public sealed record FlpEvent
{
    public byte Id { get; init; }
    public FlpEventCategory Category { get; init; }
    public uint Value { get; init; }
    public byte[]? Data { get; init; }

    /// <summary>
    /// Decodes Data as text, UTF-16LE by default (FL 11.5 and later), with trailing NULs stripped.
    /// </summary>
    public string? AsString(Encoding? enc = null)
    {
        if (Data == null) return null;
        return (enc ?? Encoding.Unicode).GetString(Data).TrimEnd('\0');
    }
}

public sealed record FlpNote(
    uint Position,
    ushort Flags,
    ushort Rack,
    uint Length,
    byte Key,
    byte Group,
    sbyte Fine,
    byte Release,
    byte ChannelOrProcParam,
    byte Velocity,
    byte Pan,
    byte Mod_X,
    byte Mod_Y,
    byte Color);
