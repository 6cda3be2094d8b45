using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ElteVo.Security;
using ElteVo.UI.Services;
using ElteVo.Utils;
using FenveMex;
using Xunit;

namespace ElteVo.Tests.Boot;

public class BootRulesTests
{
    [Fact]
    public void Update_is_offered_only_for_a_numerically_newer_server_version()
    {
        static UpdateManager.VersionInfo V(string v) => new() { VersionString = v };

        Assert.True(UpdateManager.IsUpdateAvailable("1.2.9.0", V("1.2.10.0")));   // numeric, not text order
        Assert.True(UpdateManager.IsUpdateAvailable("1.2", V("1.2.0.1")));        // missing parts count as 0
        Assert.False(UpdateManager.IsUpdateAvailable("1.2.0.0", V("1.2")));
        Assert.False(UpdateManager.IsUpdateAvailable("2.0.0.0", V("1.9.9.9")));   // server older: no downgrade
        Assert.False(UpdateManager.IsUpdateAvailable("1.0.0.0", null));           // server unreachable
        Assert.Equal(1, UpdateManager.CompareVersions("1.10", "1.9"));
    }

    [Fact]
    public void Hardware_id_is_stable_and_url_safe()
    {
        var first = HardwareIdProvider.GetHardwareId();
        Assert.Equal(first, HardwareIdProvider.GetHardwareId());
        Assert.Matches(new Regex("^[A-Za-z0-9_-]{43}$"), first);
        Assert.Equal(HardwareIdProvider.GetComponentTokens(), HardwareIdProvider.GetComponentTokens());
    }

    [Fact]
    public void Core_guard_accepts_only_the_host_key()
    {
        using var foreign = RSA.Create(2048);
        Assert.Throws<InvalidOperationException>(() =>
            CoreGuard.Activate(c => foreign.SignData(c, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        Assert.False(CoreGuard.IsAuthorized);

        CoreGuard.Activate(HostAuthorization.Sign);
        Assert.True(CoreGuard.IsAuthorized);
    }

    [Fact]
    public void Ban_push_reaches_the_shell_and_the_marker_clears_on_the_next_accepted_login()
    {
        string? shown = null;
        ClientBanDetector.BanUiHandler = r => shown = r;
        try
        {
            ClientBanDetector.OnBanned("Spamming invites");

            Assert.Equal("Spamming invites", shown);
            Assert.Equal("Spamming invites", SecurityManager.LocalBanReason);

            SecurityManager.CheckLocalBanAfterLogin();
            Assert.Null(SecurityManager.LocalBanReason);
        }
        finally { ClientBanDetector.BanUiHandler = null; }
    }
}
