using Xunit;
using ElteVo.Services.FlpReader;

namespace ElteVo.Tests.Projects;

public class FlpReaderTests
{
    [Fact]
    public void Parse_reads_project_fields_and_each_channel_sample_path_once()
    {
        // Long enough that its UTF-16 length needs a two-byte varint.
        var kick = @"C:\Users\producer\Documents\Image-Line\FL Studio\Packs\Drums\Kicks\Kick 01.wav";
        // Event ids as FL Studio writes them: 0xC2 title, 0xC3 comments, 0x9C tempo in 1/1000 BPM,
        // 0x40 new channel, 0xC4 the channel's sample file.
        var bytes = new FlpBytes()
            .Text(0xC2, "Night Drive")
            .Text(0xC3, "first draft")
            .DWord(0x9C, 142_500)
            .Word(0x40, 0)
            .Text(0xC4, kick)
            .Word(0x40, 1)
            .Text(0xC4, kick.ToUpperInvariant())
            .Word(0x40, 2)
            .Word(0x40, 3)
            .Text(0xC4, "/samples/snare.wav")
            .ToArray();

        var project = FlpReader.Parse(bytes);

        Assert.Equal("Night Drive", project.Title);
        Assert.Equal("first draft", project.Comment);
        Assert.Equal(142.5, project.TempoBpm);
        Assert.Equal(96, project.Ppq);
        Assert.Equal(4, project.Channels.Count);
        Assert.Equal(new[] { kick, "/samples/snare.wav" }, project.SampleFiles.ToArray());
    }

    [Fact]
    public void Parse_rejects_an_FLdt_chunk_longer_than_the_file()
    {
        var bytes = new FlpBytes().Word(0x40, 0).ToArray(declaredDataLength: 64);

        Assert.Throws<InvalidDataException>(() => FlpReader.Parse(bytes));
    }
}
