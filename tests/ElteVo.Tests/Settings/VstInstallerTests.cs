using ElteVo.UI.Services;
using Xunit;

namespace ElteVo.Tests.Settings;

public class VstInstallerTests
{
    [Fact]
    public void Picked_folder_is_kept_and_the_bundled_plugins_are_copied_into_it()
    {
        // A plug-in bundle beside the program, as the installer ships it.
        var bundled = Path.Combine(AppContext.BaseDirectory, "VST3", "ElteVo Bridge.vst3", "Contents", "x86_64-linux");
        Directory.CreateDirectory(bundled);
        File.WriteAllText(Path.Combine(bundled, "ElteVo Bridge.so"), "plugin");
        var target = Path.Combine(TestEnv.DataHome, "vst3-" + Guid.NewGuid().ToString("N"));
        try
        {
            VstInstaller.SetPathAndResync(target);

            Assert.Equal(target, VstInstaller.CurrentPath);
            Assert.Equal("plugin", File.ReadAllText(Path.Combine(target, "ElteVo Bridge.vst3", "Contents", "x86_64-linux", "ElteVo Bridge.so")));
        }
        finally
        {
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "VST3"), recursive: true);
        }
    }
}
