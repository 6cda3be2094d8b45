using System.Text;
using ElteVo.Storage;
using Xunit;

namespace ElteVo.Tests.Storage;

public class SecureStoreTests
{
    [Fact]
    public void Text_is_encrypted_at_rest_and_a_tampered_file_reads_as_null()
    {
        var path = AppPaths.Combine("secure-test.dat");
        SecureStore.WriteAllText(path, "refresh-token-123");

        Assert.StartsWith(TestEnv.DataHome, path);
        Assert.DoesNotContain("refresh-token-123", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal("refresh-token-123", SecureStore.ReadAllText(path));

        var bytes = File.ReadAllBytes(path);
        bytes[^1] ^= 0x5A;
        File.WriteAllBytes(path, bytes);
        Assert.Null(SecureStore.ReadAllText(path));
        Assert.Null(SecureStore.ReadAllText(AppPaths.Combine("missing.dat")));
    }
}
