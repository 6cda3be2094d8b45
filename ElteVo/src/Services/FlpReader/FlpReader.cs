/*
 * Parses a project file held wholly in memory into an FlpProject. The path and stream overloads
 * both hand their bytes to the span overload. That overload checks the FLhd header, then walks the
 * FLdt chunk one event at a time; the category of each id byte decides whether one, two or four
 * bytes or a length-prefixed run follows. Each event is appended to Events and then given to
 * ApplyEvent, which fills the model using the current channel and pattern carried across calls by
 * ref. Malformed input ends in InvalidDataException or an out-of-range exception from span access.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using ArmDot.Client;

namespace ElteVo.Services.FlpReader;

[VirtualizeCode, HideStrings, ObfuscateControlFlow]
public static class FlpReader
{
    public static FlpProject Parse(string path)
    {
        using var fs = File.OpenRead(path);
        return Parse(fs);
    }

    /// <summary>
    /// Copies from the stream's current position to its end and leaves the stream open for the
    /// caller. GetBuffer can be longer than the written data, so the span is cut to Length.
    /// </summary>
    public static FlpProject Parse(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return Parse(ms.GetBuffer().AsSpan(0, (int)ms.Length));
    }

    /// <summary>
    /// Expected layout: "FLhd", a 32-bit length that must be 6, three 16-bit values, then "FLdt", a
    /// 32-bit chunk length, and then the events. Any bytes after the declared chunk are never read.
    /// </summary>
    public static FlpProject Parse(ReadOnlySpan<byte> data)
    {
        var project = new FlpProject();
        var p = 0;

        Expect(data, ref p, "FLhd");
        var headerLen = ReadU32(data, ref p);
        if (headerLen != 6)
            throw new InvalidDataException($"Unexpected FLhd length {headerLen}");
        project.Format = ReadU16(data, ref p);
        project.ChannelCount = ReadU16(data, ref p);
        project.Ppq = ReadU16(data, ref p);

        Expect(data, ref p, "FLdt");
        var chunkLen = (int)ReadU32(data, ref p);
        var end = p + chunkLen;
        if (end > data.Length)
            throw new InvalidDataException("FLdt declares more bytes than the file contains.");

        // Events that follow a NewChannel or NewPattern describe that item, so these hold the most
        // recent one between iterations.
        FlpChannel? currentChannel = null;
        FlpPattern? currentPattern = null;

        while (p < end)
        {
            var id = data[p++];
            var cat = FlpEventId.CategoryOf(id);

            var ev = new FlpEvent { Id = id, Category = cat };
            switch (cat)
            {
                case FlpEventCategory.Byte:
                    ev = ev with { Value = data[p++] };
                    break;
                case FlpEventCategory.Word:
                    ev = ev with { Value = ReadU16(data, ref p) };
                    break;
                case FlpEventCategory.DWord:
                    ev = ev with { Value = ReadU32(data, ref p) };
                    break;
                case FlpEventCategory.Variable:
                {
                    // The byte run is checked against the chunk end rather than the file end, and
                    // it is copied so the event does not depend on the input buffer.
                    var len = ReadVarLen(data, ref p);
                    if (p + len > end)
                        throw new InvalidDataException($"Event 0x{id:X2} length {len} exceeds chunk.");
                    var bytes = data.Slice(p, len).ToArray();
                    p += len;
                    ev = ev with { Data = bytes };
                    break;
                }
            }

            // Recorded before it is applied, so Events also keeps ids that ApplyEvent does not
            // handle.
            project.Events.Add(ev);
            ApplyEvent(project, ev, ref currentChannel, ref currentPattern);
        }

        return project;
    }

    /// <summary>
    /// Channel and pattern properties are set only after a matching NewChannel or NewPattern;
    /// before that the guard fails and nothing is set. A later event with the same id overwrites
    /// the earlier value.
    /// </summary>
    private static void ApplyEvent(
        FlpProject project,
        FlpEvent ev,
        ref FlpChannel? curChannel,
        ref FlpPattern? curPattern)
    {
        switch (ev.Id)
        {
            case FlpEventId.NewChannel:
                curChannel = new FlpChannel { Index = (int)ev.Value };
                project.Channels.Add(curChannel);
                break;

            case FlpEventId.NewPattern:
                curPattern = new FlpPattern { Index = (int)ev.Value };
                project.Patterns.Add(curPattern);
                break;

            case FlpEventId.ChannelName when curChannel != null:
                curChannel.Name = ev.AsString();
                break;
            case FlpEventId.ChannelType when curChannel != null:
                curChannel.Type = (byte)ev.Value;
                break;
            case FlpEventId.PluginColor when curChannel != null:
                curChannel.Color = ev.Value;
                break;
            case FlpEventId.PluginDefaultName when curChannel != null:
                curChannel.PluginName = ev.AsString();
                break;

            case FlpEventId.PatternName when curPattern != null:
                curPattern.Name = ev.AsString();
                break;
            case FlpEventId.PatternColor when curPattern != null:
                curPattern.Color = ev.Value;
                break;

            case FlpEventId.PatternNotes when curPattern != null:
                // Data is present here because 0xE0 falls in the Variable range.
                curPattern.Notes.AddRange(DecodeNotes(ev.Data!));
                break;

            case FlpEventId.ProjectTitle:
                project.Title = ev.AsString();
                break;
            case FlpEventId.SamplePath when curChannel != null:
                curChannel.SamplePath = ev.AsString();
                break;
            case FlpEventId.ProjectComment:
                project.Comment = ev.AsString();
                break;
            case FlpEventId.ProjectAuthor:
                project.Author = ev.AsString();
                break;
            case FlpEventId.ProjectGenre:
                project.Genre = ev.AsString();
                break;
            case FlpEventId.PluginUrl:
                project.Url = ev.AsString();
                break;
            case FlpEventId.ProjectVersion:
                // Only the version string is decoded with ASCII explicitly; the other strings use
                // AsString's default.
                project.Version = ev.AsString(Encoding.ASCII);
                break;
            case FlpEventId.ProjectFilePath:
                project.FilePath = ev.AsString();
                break;
            case FlpEventId.RegName:
                project.RegisteredName = ev.AsString();
                break;

            case FlpEventId.Tempo:
                // The stored value is the tempo times 1000, so 140000 becomes 140.0.
                project.TempoBpm = ev.Value / 1000.0;
                break;
            // Applies only while no tempo is set. With Tempo 140000 read first, a later
            // LegacyTempo is ignored; if LegacyTempo comes first, a later Tempo still overwrites
            // it.
            case FlpEventId.LegacyTempo when project.TempoBpm == 0:
                project.TempoBpm = ev.Value;
                break;
            case FlpEventId.TimeSigNum:
                // Both time-signature ids are in the Byte range, so the cast loses nothing.
                project.TimeSigNumerator = (byte)ev.Value;
                break;
            case FlpEventId.TimeSigBeat:
                project.TimeSigDenominator = (byte)ev.Value;
                break;
        }
    }

    private static IEnumerable<FlpNote> DecodeNotes(byte[] data)
    {
        // Each note record is 24 bytes; a payload that is empty or not a multiple of 24 yields no
        // notes at all rather than a partial list.
        if (data.Length == 0 || data.Length % 24 != 0) yield break;
        for (var i = 0; i < data.Length; i += 24)
        {
            // The fields are read little-endian at fixed offsets; bytes 17 and 19 of each record
            // are not read. Fine reinterprets its byte as signed, so 0xFF becomes -1.
            var s = new ReadOnlySpan<byte>(data, i, 24);
            yield return new FlpNote(
                Position:           BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(0, 4)),
                Flags:              BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(4, 2)),
                Rack:               BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(6, 2)),
                Length:             BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(8, 4)),
                Key:                s[12],
                Group:              s[13],
                Fine:               unchecked((sbyte)s[14]),
                Release:            s[15],
                ChannelOrProcParam: s[16],
                Velocity:           s[18],
                Pan:                s[20],
                Mod_X:              s[21],
                Mod_Y:              s[22],
                Color:              s[23]);
        }
    }

    /// <summary>
    /// Compares each byte with the character code of magic, which assumes a single-byte ASCII tag
    /// such as "FLhd".
    /// </summary>
    private static void Expect(ReadOnlySpan<byte> data, ref int p, string magic)
    {
        if (p + magic.Length > data.Length)
            throw new InvalidDataException($"Truncated file at {magic}.");
        for (var i = 0; i < magic.Length; i++)
            if (data[p + i] != magic[i]) throw new InvalidDataException($"Expected '{magic}' at offset {p}.");
        p += magic.Length;
    }

    /// <summary>
    /// Slice throws if fewer than two bytes remain, and p is advanced only after a successful read.
    /// </summary>
    private static ushort ReadU16(ReadOnlySpan<byte> d, ref int p)
    {
        var v = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(p, 2));
        p += 2; return v;
    }

    private static uint ReadU32(ReadOnlySpan<byte> d, ref int p)
    {
        var v = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(p, 4));
        p += 4; return v;
    }

    /// <summary>
    /// Seven bits per byte, lowest group first, with the high bit meaning another byte follows. For
    /// example, 0x96 0x01 gives 0x16 | (1 &lt;&lt; 7) = 150. A fifth byte that still has the high
    /// bit set is rejected.
    /// </summary>
    private static int ReadVarLen(ReadOnlySpan<byte> d, ref int p)
    {
        var result = 0; var shift = 0;
        for (var i = 0; i < 5; i++)
        {
            if (p >= d.Length) throw new InvalidDataException("Truncated varlen.");
            var b = d[p++];
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return result;
            shift += 7;
        }
        throw new InvalidDataException("Varlen exceeds 5 bytes.");
    }
}
