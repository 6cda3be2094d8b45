using FendeNor.Engine.Network;
using FendeNor.Engine.Services;
using Xunit;
using Ack = FendeNor.Engine.Network.FileTransferProtocol.AckStatus;

namespace ElteVo.Tests.Engine;

public class FileDropTests
{
    [Fact]
    public void File_survives_offer_chunks_and_ack_even_out_of_order_with_duplicates()
    {
        var file = new byte[FileTransferProtocol.ChunkSize * 2 + 123];
        new Random(7).NextBytes(file);

        var offer = FileTransferProtocol.BuildOfferPacket(42, "Kick 01.wav", file.Length);
        Assert.True(FileTransferProtocol.TryReadOffer(offer, offer.Length, out var id, out var name, out var total));
        var assembler = new FileTransferProtocol.Assembler();
        Assert.True(assembler.TryBegin(id, name, total, out _));

        var chunks = FileTransferProtocol.BuildChunkPackets(42, file).Reverse().ToList();
        chunks.Insert(1, chunks[0]); // duplicate of the last chunk
        string doneName = "";
        byte[]? done = null;
        foreach (var c in chunks)
        {
            Assert.True(FileTransferProtocol.TryReadChunk(c, c.Length, out var tid, out var idx, out var data));
            Assert.Null(done);
            if (assembler.TryAddChunk(tid, idx, data, out var n, out var bytes)) { doneName = n; done = bytes; }
        }
        Assert.Equal("Kick 01.wav", doneName);
        Assert.Equal(file, done);

        var ack = FileTransferProtocol.BuildAckPacket(42, Ack.RejectedBadFormat, "Magic-byte mismatch for .wav.");
        Assert.True(FileTransferProtocol.TryReadAck(ack, ack.Length, out var ackId, out var status, out var msg));
        Assert.Equal((42, Ack.RejectedBadFormat, "Magic-byte mismatch for .wav."), (ackId, status, msg));

        Assert.False(assembler.TryBegin(43, "huge.wav", FileTransferProtocol.MaxFileBytes + 1, out var why));
        Assert.Equal(Ack.RejectedTooLarge, why);
    }

    [Theory]
    [InlineData("../../etc/Kick: 01?.wav", "Kick 01.wav")]
    [InlineData(@"C:\Users\me\Snare.WAV", "Snare.WAV")]
    [InlineData("  loop.mid. ", "loop.mid")]
    [InlineData("CON.wav", null)]
    [InlineData("..", null)]
    [InlineData("dir/", null)]
    public void Filenames_are_sanitised(string raw, string? expected)
        => Assert.Equal(expected, FileTransferProtocol.SanitiseFilename(raw));

    [Fact]
    public void Drop_service_checks_switch_name_type_and_magic_before_writing()
    {
        var folder = Path.Combine(TestEnv.DataHome, "drops-" + Guid.NewGuid().ToString("N"));
        var svc = new AudioFileDropService { DropFolder = folder, AutoDropToFlStudio = _ => true };
        var acks = new List<(int Id, Ack Status)>();
        svc.DropCompleted += (_, id, status, _) => acks.Add((id, status));

        var wav = "RIFF\0\0\0\0WAVE"u8.ToArray();
        svc.HandleIncoming("v1", 1, "beat.exe", wav);
        svc.HandleIncoming("v1", 2, "kick.wav", "MZ\x90\0 not audio"u8.ToArray());
        svc.HandleIncoming("v1", 3, "NUL.mp3", new byte[] { 0xFF, 0xFB, 0, 0 });
        svc.HandleIncoming("v1", 4, "mp3.mp3", new byte[] { 0xFF, 0x1B, 0, 0 });
        svc.HandleIncoming("v1", 5, "sub/Kick.WAV", wav);
        svc.Enabled = false;
        svc.HandleIncoming("v1", 6, "kick.wav", wav);

        Assert.Equal(new[]
        {
            (1, Ack.RejectedBadFormat), (2, Ack.RejectedBadFormat), (3, Ack.RejectedFilenameInvalid),
            (4, Ack.RejectedBadFormat), (5, Ack.Success), (6, Ack.RejectedDisabled),
        }, acks);
        var written = Assert.Single(Directory.GetFiles(folder));
        Assert.Matches(@"Kick_\d{6}\.WAV$", written);
        Assert.Equal(wav, File.ReadAllBytes(written));
    }
}
