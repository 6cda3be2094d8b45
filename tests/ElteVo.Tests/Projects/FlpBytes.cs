using System.Text;

namespace ElteVo.Tests.Projects;

/// <summary>Writes a minimal .flp: an FLhd header chunk and an FLdt chunk of events.</summary>
internal sealed class FlpBytes
{
    private readonly MemoryStream _events = new();

    public FlpBytes Word(byte id, ushort value)
    {
        _events.WriteByte(id);
        _events.Write(BitConverter.GetBytes(value));
        return this;
    }

    public FlpBytes DWord(byte id, uint value)
    {
        _events.WriteByte(id);
        _events.Write(BitConverter.GetBytes(value));
        return this;
    }

    /// <summary>A text event: UTF-16LE with a trailing NUL, prefixed by its base-128 length.</summary>
    public FlpBytes Text(byte id, string text)
    {
        var data = Encoding.Unicode.GetBytes(text + "\0");
        _events.WriteByte(id);
        var len = data.Length;
        while (len >= 0x80) { _events.WriteByte((byte)(len | 0x80)); len >>= 7; }
        _events.WriteByte((byte)len);
        _events.Write(data);
        return this;
    }

    public byte[] ToArray(int? declaredDataLength = null)
    {
        var ms = new MemoryStream();
        ms.Write("FLhd"u8);
        ms.Write(BitConverter.GetBytes(6u));
        ms.Write(BitConverter.GetBytes((ushort)0));   // format
        ms.Write(BitConverter.GetBytes((ushort)4));   // channel count
        ms.Write(BitConverter.GetBytes((ushort)96));  // PPQ
        ms.Write("FLdt"u8);
        ms.Write(BitConverter.GetBytes((uint)(declaredDataLength ?? (int)_events.Length)));
        ms.Write(_events.ToArray());
        return ms.ToArray();
    }
}
