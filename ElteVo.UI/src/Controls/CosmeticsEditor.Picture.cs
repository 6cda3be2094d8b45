using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ElteVo.UI.Controls;

// The picture change goes through PfpCropEditor (crop, then ProfilePicture upload).
public static partial class CosmeticsEditor
{
    /// <summary>Lets the user pick an image and opens the crop editor on it (uploads on save).</summary>
    private static void ChangePicture(Control anchor)
    {
        var sp = TopLevel.GetTopLevel(anchor)?.StorageProvider;
        if (sp == null || PfpCropEditor.IsOpen) return;
        _ = PickAndCropAsync(sp);
    }

    private static async Task PickAndCropAsync(IStorageProvider sp)
    {
        var res = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a profile picture",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp" } },
            },
        });
        var file = res.FirstOrDefault();
        // A cancelled picker changes nothing.
        if (file != null) PfpCropEditor.Show(file);
    }
}
