using System.Buffers.Binary;

namespace FendeNor.Engine.Network;

/// <summary>
/// Message-channel payloads between viewer and host (first byte = type; little-endian integers).
/// Annotation (78, 79) and file-transfer (80-82) packets share the channel with their own layouts.
/// </summary>
internal static class StreamMessages
{
    // viewer → host
    public const byte ViewerHello = 1;        // flags (bit 0 = no video), utf8 username
    public const byte Voice = 2;              // frameMs, seq, u16 len, opus, u16 len, previous opus
    public const byte CursorColor = 3;        // colour index
    public const byte ControllerLayout = 4;   // utf8 json
    public const byte IntraRefresh = 5;       // 0/1
    public const byte PointerMove = 10;       // f32 nx, f32 ny
    public const byte PointerButton = 11;     // button, down, f32 nx, f32 ny
    public const byte PointerWheel = 12;      // i16 delta, f32 nx, f32 ny
    public const byte Key = 13;               // u16 key code, down
    public const byte Midi = 14;              // status, data1, data2
    // host → viewer
    public const byte HostStats = 30;         // i16 capture ms, i16 encode ms, i16 buffer ms
    public const byte CursorColorRoster = 31; // u16 mask of taken colours
    public const byte CursorColorAssigned = 32; // colour index given to this viewer
    public const byte DawState = 33;          // 1 = a DAW window is open on the host
    public const byte HostCooldown = 34;      // u16 hold ms, u16 countdown ms: viewer input stays paused for both (host is using the mouse)
    public const byte SpeakerVoice = 35;      // u8 id length, utf8 speaker id, frameMs, seq, u16 len, opus
    public const byte Chat = 36;              // u8 name length, utf8 sender name, utf8 text (session quick chat)

    public static byte[] Text(byte type, string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
        var m = new byte[1 + bytes.Length];
        m[0] = type;
        bytes.CopyTo(m, 1);
        return m;
    }

    public static string ReadText(byte[] m) => System.Text.Encoding.UTF8.GetString(m, 1, m.Length - 1);

    public static byte[] BuildHostCooldown(TimeSpan hold, TimeSpan countdown)
    {
        var m = new byte[5];
        m[0] = HostCooldown;
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(1), (ushort)Math.Min(ushort.MaxValue, hold.TotalMilliseconds));
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(3), (ushort)Math.Min(ushort.MaxValue, countdown.TotalMilliseconds));
        return m;
    }

    public static byte[] BuildVoice(byte[] opus, int frameMs, byte seq, byte[]? previous)
    {
        previous ??= Array.Empty<byte>();
        var m = new byte[3 + 2 + opus.Length + 2 + previous.Length];
        m[0] = Voice;
        m[1] = (byte)Math.Clamp(frameMs, 0, 255);
        m[2] = seq;
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(3), (ushort)opus.Length);
        opus.CopyTo(m, 5);
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(5 + opus.Length), (ushort)previous.Length);
        previous.CopyTo(m, 7 + opus.Length);
        return m;
    }

    public static bool TryReadVoice(byte[] m, out byte[] opus, out int frameMs, out byte seq, out byte[]? previous)
    {
        opus = Array.Empty<byte>(); frameMs = 0; seq = 0; previous = null;
        if (m.Length < 7 || m[0] != Voice) return false;
        int len = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(3));
        if (m.Length < 7 + len) return false;
        int prevLen = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(5 + len));
        if (m.Length < 7 + len + prevLen) return false;
        frameMs = m[1];
        seq = m[2];
        opus = m.AsSpan(5, len).ToArray();
        previous = prevLen > 0 ? m.AsSpan(7 + len, prevLen).ToArray() : null;
        return true;
    }

    public static byte[] BuildSpeakerVoice(string speakerId, byte[] opus, int frameMs, byte seq)
    {
        var id = System.Text.Encoding.UTF8.GetBytes(speakerId ?? "");
        if (id.Length > 255) id = id[..255];
        var m = new byte[2 + id.Length + 4 + opus.Length];
        m[0] = SpeakerVoice;
        m[1] = (byte)id.Length;
        id.CopyTo(m, 2);
        int at = 2 + id.Length;
        m[at] = (byte)Math.Clamp(frameMs, 0, 255);
        m[at + 1] = seq;
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(at + 2), (ushort)opus.Length);
        opus.CopyTo(m, at + 4);
        return m;
    }

    public static bool TryReadSpeakerVoice(byte[] m, out string speakerId, out byte[] opus, out int frameMs, out byte seq)
    {
        speakerId = ""; opus = Array.Empty<byte>(); frameMs = 0; seq = 0;
        if (m.Length < 2 || m[0] != SpeakerVoice) return false;
        int idLen = m[1];
        int at = 2 + idLen;
        if (m.Length < at + 4) return false;
        int len = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(at + 2));
        if (m.Length < at + 4 + len) return false;
        speakerId = System.Text.Encoding.UTF8.GetString(m, 2, idLen);
        frameMs = m[at];
        seq = m[at + 1];
        opus = m.AsSpan(at + 4, len).ToArray();
        return true;
    }

    public static byte[] BuildChat(string from, string text)
    {
        var name = System.Text.Encoding.UTF8.GetBytes(from ?? "");
        if (name.Length > 255) name = name[..255];
        var body = System.Text.Encoding.UTF8.GetBytes(text ?? "");
        var m = new byte[2 + name.Length + body.Length];
        m[0] = Chat;
        m[1] = (byte)name.Length;
        name.CopyTo(m, 2);
        body.CopyTo(m, 2 + name.Length);
        return m;
    }

    public static bool TryReadChat(byte[] m, out string from, out string text)
    {
        from = ""; text = "";
        if (m.Length < 2 || m[0] != Chat || m.Length < 2 + m[1]) return false;
        from = System.Text.Encoding.UTF8.GetString(m, 2, m[1]);
        text = System.Text.Encoding.UTF8.GetString(m, 2 + m[1], m.Length - 2 - m[1]);
        return true;
    }

    public static byte[] BuildPointer(byte type, float nx, float ny, byte a = 0, byte b = 0, short delta = 0)
    {
        switch (type)
        {
            case PointerMove:
            {
                var m = new byte[9];
                m[0] = type;
                BinaryPrimitives.WriteSingleLittleEndian(m.AsSpan(1), nx);
                BinaryPrimitives.WriteSingleLittleEndian(m.AsSpan(5), ny);
                return m;
            }
            case PointerButton:
            {
                var m = new byte[11];
                m[0] = type; m[1] = a; m[2] = b;
                BinaryPrimitives.WriteSingleLittleEndian(m.AsSpan(3), nx);
                BinaryPrimitives.WriteSingleLittleEndian(m.AsSpan(7), ny);
                return m;
            }
            default:
            {
                var m = new byte[11];
                m[0] = PointerWheel;
                BinaryPrimitives.WriteInt16LittleEndian(m.AsSpan(1), delta);
                BinaryPrimitives.WriteSingleLittleEndian(m.AsSpan(3), nx);
                BinaryPrimitives.WriteSingleLittleEndian(m.AsSpan(7), ny);
                return m;
            }
        }
    }

    public static byte[] BuildHostStats(int captureMs, int encodeMs, int bufferMs)
    {
        var m = new byte[7];
        m[0] = HostStats;
        BinaryPrimitives.WriteInt16LittleEndian(m.AsSpan(1), (short)Math.Clamp(captureMs, -1, short.MaxValue));
        BinaryPrimitives.WriteInt16LittleEndian(m.AsSpan(3), (short)Math.Clamp(encodeMs, -1, short.MaxValue));
        BinaryPrimitives.WriteInt16LittleEndian(m.AsSpan(5), (short)Math.Clamp(bufferMs, -1, short.MaxValue));
        return m;
    }
}
