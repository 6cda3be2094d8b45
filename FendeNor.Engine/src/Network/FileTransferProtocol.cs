using System.Buffers.Binary;

namespace FendeNor.Engine.Network;

/// <summary>
/// Viewer → host file drop over the message channel: an offer packet (id, size, name), the file in
/// fixed-size chunks, and an ACK back from the host. All integers little-endian; text UTF-8.
/// </summary>
public static class FileTransferProtocol
{
    internal const byte OfferPacket = 80;
    internal const byte ChunkPacket = 81;
    internal const byte AckPacket   = 82;

    /// <summary>Payload bytes per chunk packet (the last chunk may be shorter).</summary>
    public const int ChunkSize = 16 * 1024;
    /// <summary>Largest file a transfer may carry.</summary>
    public const int MaxFileBytes = 64 * 1024 * 1024;
    internal const int MaxFilenameBytes = 255;
    internal const int MaxMessageBytes = 1024;

    /// <summary>Offer header: type, 4-byte transfer id, 4-byte total size, 1-byte name length.</summary>
    internal const int OfferHeaderSize = 10;
    /// <summary>Chunk header: type, 4-byte transfer id, 4-byte chunk index.</summary>
    internal const int ChunkHeaderSize = 9;
    /// <summary>ACK header: type, 4-byte transfer id, status, 2-byte message length.</summary>
    internal const int AckHeaderSize = 8;

    public enum AckStatus : byte
    {
        Success = 0,
        RejectedDisabled = 1,
        RejectedFilenameInvalid = 2,
        RejectedBadFormat = 3,
        RejectedTooLarge = 4,
        FailedSaveError = 5,
    }

    /// <summary>Audio and MIDI extensions a host accepts (case-insensitive).</summary>
    public static readonly IReadOnlySet<string> AcceptedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".aif", ".aiff", ".mp3", ".flac", ".ogg", ".m4a", ".wma", ".mid", ".midi",
    };

    private static readonly HashSet<string> ReservedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };

    private const int MaxFilenameChars = 120;

    /// <summary>
    /// Makes a sender's file name safe to write on any OS: keeps only the last path segment (either
    /// slash), drops control and reserved characters, trims spaces and dots, shortens the stem so the
    /// name fits 120 characters. Null when nothing usable is left or the stem is a device name.
    /// Example: "../../x/Kick: 01?.wav" → "Kick 01.wav".
    /// </summary>
    public static string? SanitiseFilename(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        int cut = raw.LastIndexOfAny(new[] { '/', '\\' });
        var name = cut >= 0 ? raw[(cut + 1)..] : raw;

        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
        {
            if (char.IsControl(c) || c is '<' or '>' or ':' or '"' or '|' or '?' or '*') continue;
            sb.Append(c);
        }
        name = sb.ToString().Trim().Trim('.').Trim();
        if (name.Length == 0) return null;

        var ext = Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name).TrimEnd('.', ' ');
        if (stem.Length == 0 || ReservedNames.Contains(stem)) return null;
        if (ext.Length > 16) return null;
        if (stem.Length + ext.Length > MaxFilenameChars) stem = stem[..(MaxFilenameChars - ext.Length)].TrimEnd('.', ' ');
        return stem + ext;
    }

    internal static int ChunkCount(int totalBytes) => (totalBytes + ChunkSize - 1) / ChunkSize;

    internal static byte[] BuildOfferPacket(int transferId, string filename, int totalBytes)
    {
        var name = System.Text.Encoding.UTF8.GetBytes(filename ?? "");
        if (name.Length > MaxFilenameBytes) name = name[..MaxFilenameBytes];
        var packet = new byte[OfferHeaderSize + name.Length];
        packet[0] = OfferPacket;
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(1, 4), transferId);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5, 4), totalBytes);
        packet[9] = (byte)name.Length;
        name.CopyTo(packet, OfferHeaderSize);
        return packet;
    }

    internal static bool TryReadOffer(byte[] buffer, int length, out int transferId, out string filename, out int totalBytes)
    {
        transferId = 0; filename = ""; totalBytes = 0;
        if (buffer == null || length < OfferHeaderSize || buffer[0] != OfferPacket) return false;
        int nameLen = buffer[9];
        if (length < OfferHeaderSize + nameLen) return false;
        transferId = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(1, 4));
        totalBytes = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(5, 4));
        filename = System.Text.Encoding.UTF8.GetString(buffer, OfferHeaderSize, nameLen);
        return true;
    }

    /// <summary>The chunk packets of a whole file, in order.</summary>
    internal static IEnumerable<byte[]> BuildChunkPackets(int transferId, byte[] file)
    {
        int count = ChunkCount(file.Length);
        for (int i = 0; i < count; i++)
        {
            int offset = i * ChunkSize;
            yield return BuildChunkPacket(transferId, i, file, offset, Math.Min(ChunkSize, file.Length - offset));
        }
    }

    internal static byte[] BuildChunkPacket(int transferId, int chunkIndex, byte[] data, int offset, int count)
    {
        var packet = new byte[ChunkHeaderSize + count];
        packet[0] = ChunkPacket;
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(1, 4), transferId);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5, 4), chunkIndex);
        Buffer.BlockCopy(data, offset, packet, ChunkHeaderSize, count);
        return packet;
    }

    internal static bool TryReadChunk(byte[] buffer, int length, out int transferId, out int chunkIndex, out ArraySegment<byte> data)
    {
        transferId = 0; chunkIndex = 0; data = default;
        if (buffer == null || length < ChunkHeaderSize || buffer[0] != ChunkPacket) return false;
        if (length - ChunkHeaderSize > ChunkSize) return false;
        transferId = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(1, 4));
        chunkIndex = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(5, 4));
        data = new ArraySegment<byte>(buffer, ChunkHeaderSize, length - ChunkHeaderSize);
        return true;
    }

    internal static byte[] BuildAckPacket(int transferId, AckStatus status, string message)
    {
        var text = System.Text.Encoding.UTF8.GetBytes(message ?? "");
        if (text.Length > MaxMessageBytes) text = text[..MaxMessageBytes];
        var packet = new byte[AckHeaderSize + text.Length];
        packet[0] = AckPacket;
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(1, 4), transferId);
        packet[5] = (byte)status;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6, 2), (ushort)text.Length);
        text.CopyTo(packet, AckHeaderSize);
        return packet;
    }

    internal static bool TryReadAck(byte[] buffer, int length, out int transferId, out AckStatus status, out string message)
    {
        transferId = 0; status = default; message = "";
        if (buffer == null || length < AckHeaderSize || buffer[0] != AckPacket) return false;
        if (buffer[5] > (byte)AckStatus.FailedSaveError) return false;
        int textLen = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(6, 2));
        if (length < AckHeaderSize + textLen) return false;
        transferId = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(1, 4));
        status = (AckStatus)buffer[5];
        message = System.Text.Encoding.UTF8.GetString(buffer, AckHeaderSize, textLen);
        return true;
    }

    /// <summary>
    /// Receiver side: collects the chunks of each offered transfer of one sender and hands back the
    /// whole file once every chunk arrived (duplicates are ignored).
    /// </summary>
    public sealed class Assembler
    {
        private sealed class Pending
        {
            public required string Filename;
            public required byte[] Data;
            public required bool[] Got;
            public int Remaining;
        }

        private readonly Dictionary<int, Pending> _pending = new();
        private readonly object _gate = new();

        /// <summary>Starts a transfer; false (with the ACK status to send) when the size is out of range.</summary>
        public bool TryBegin(int transferId, string filename, int totalBytes, out AckStatus rejection)
        {
            rejection = AckStatus.Success;
            if (totalBytes <= 0 || totalBytes > MaxFileBytes)
            {
                rejection = totalBytes > MaxFileBytes ? AckStatus.RejectedTooLarge : AckStatus.RejectedBadFormat;
                return false;
            }
            int chunks = ChunkCount(totalBytes);
            lock (_gate)
                _pending[transferId] = new Pending
                {
                    Filename = filename, Data = new byte[totalBytes], Got = new bool[chunks], Remaining = chunks,
                };
            return true;
        }

        /// <summary>
        /// Stores one chunk. Returns true when this chunk completed the file (then
        /// <paramref name="filename"/>/<paramref name="file"/> are set and the transfer is forgotten).
        /// Chunks of unknown transfers, out-of-range indexes and wrong lengths are ignored.
        /// </summary>
        public bool TryAddChunk(int transferId, int chunkIndex, ReadOnlySpan<byte> data, out string filename, out byte[] file)
        {
            filename = "";
            file = Array.Empty<byte>();
            lock (_gate)
            {
                if (!_pending.TryGetValue(transferId, out var p)) return false;
                if (chunkIndex < 0 || chunkIndex >= p.Got.Length || p.Got[chunkIndex]) return false;
                int offset = chunkIndex * ChunkSize;
                int expected = Math.Min(ChunkSize, p.Data.Length - offset);
                if (data.Length != expected) return false;
                data.CopyTo(p.Data.AsSpan(offset));
                p.Got[chunkIndex] = true;
                if (--p.Remaining > 0) return false;
                _pending.Remove(transferId);
                filename = p.Filename;
                file = p.Data;
                return true;
            }
        }

        /// <summary>Drops a transfer that will not finish (sender left).</summary>
        public void Cancel(int transferId)
        {
            lock (_gate) _pending.Remove(transferId);
        }
    }
}
