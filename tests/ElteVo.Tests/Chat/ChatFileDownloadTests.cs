using System.IO;
using ElteVo.Tests.Session;
using Xunit;

namespace ElteVo.Tests.Chat;

/// <summary>ChatFileService's downloads, signed in against the stand-in.</summary>
[Collection(SignedInCollection.Name)]
public class ChatFileDownloadTests
{
    private readonly SignedInFixture _f;
    public ChatFileDownloadTests(SignedInFixture f) => _f = f;

    /// <summary>A file card's size fetch and a click on its download button ask for the same cache file at once.</summary>
    [Fact]
    public async Task Two_downloads_to_one_destination_both_succeed_with_the_whole_file()
    {
        var id = await _f.SignInAppAsync("dl-" + Guid.NewGuid().ToString("N")[..8]);
        var bytes = new byte[3 * 1024 * 1024];
        new Random(7).NextBytes(bytes);
        var src = Path.Combine(TestEnv.DataHome, "dl-src.wav");
        File.WriteAllBytes(src, bytes);
        var up = await ElteVo.Program.ChatFiles.UploadAsync(src);
        Assert.Null(up.Error);

        var dest = Path.Combine(TestEnv.DataHome, "dl-dest", up.FileId + "_dl-src.wav");
        var files = ElteVo.Program.ChatFiles;
        var both = await Task.WhenAll(files.DownloadAsync(id, up.FileId, dest), files.DownloadAsync(id, up.FileId, dest));
        Assert.Equal(new[] { true, true }, both);
        Assert.Equal(bytes, File.ReadAllBytes(dest));
    }
}
