/*
 * Lets a logged-in desktop user pick an image file and upload it, base64-encoded, as their profile
 * picture. Control runs from PickAndUploadAsync to UploadFromFileAsync to UploadBytesAsync, and
 * each can also be called on its own. Each method catches its own exceptions, logs the message and
 * returns false. After a successful upload, cached profiles are invalidated, the current user's
 * picture is replaced, any animated picture selection is cleared, and listeners are notified.
 */
using System.Threading.Tasks;

namespace ElteVo.UI.Services {
    using ArmDot.Client;
    using Avalonia.Controls.ApplicationLifetimes;
    using Avalonia.Platform.Storage;
    using ElteVo;
    using ElteVo.Services.Cosmetics;
    using ElteVo.Services.SignalRService;
    using System;
    using System.Linq;
    using System.IO;
    using System.Threading.Tasks;
    using Avalonia;
    using Avalonia.Media.Imaging;
    using Avalonia.Threading;
    using Avalonia.Media;
    using ElteVo.UI.Diagnostics;
    [HideStrings, ObfuscateControlFlow]
    internal static class ProfilePicture {
        /// <summary>
        /// Raised only after a successful upload, once the current user's picture has been updated.
        /// </summary>
        public static event Action? Changed;
        public static async Task<bool> PickAndUploadAsync() {
            try {
                var top = (Avalonia.Application.Current?.ApplicationLifetime
                             as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                var sp = top?.StorageProvider;
                // Without a desktop main window or a login, no picker is shown and the result is
                // false.
                if (sp == null || !CoreBootstrap.IsLoggedIn) return false;

                var res = await sp.OpenFilePickerAsync(new FilePickerOpenOptions {
                    Title         = "Choose a profile picture",
                    AllowMultiple = false,
                    FileTypeFilter = new[] {
                        new FilePickerFileType("Images") {
                            Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp" }
                        }
                    }
                });
                // A cancelled picker returns an empty list, so f is null and the method returns
                // false.
                var f = res.FirstOrDefault();
                if (f == null) return false;
                return await UploadFromFileAsync(f);
            } catch (Exception e) {
                UiLog.Add("Profile picture error: " + e.Message);
                return false;
            }
        }

        public static async Task<bool> UploadFromFileAsync(IStorageFile file) {
            try {
                await using var s = await file.OpenReadAsync();
                using var ms = new MemoryStream();
                await s.CopyToAsync(ms);
                return await UploadBytesAsync(ms.ToArray());
            } catch (Exception e) {
                UiLog.Add("Profile picture error: " + e.Message);
                return false;
            }
        }

        public static async Task<bool> UploadBytesAsync(byte[] bytes) {
            try {
                // The limit checks the raw bytes, not the base64 text: 10,485,760 bytes become 4 ×
                // ceil(10,485,760 / 3) = 13,981,016 characters.
                const int MaxUploadBytes = 10 * 1024 * 1024;
                if (bytes.Length > MaxUploadBytes) {
                    UiLog.Add("Profile picture too large (max 10 MB).");
                    return false;
                }

                var b64 = Convert.ToBase64String(bytes);
                var ok  = await SignalRService.Instance.UploadProfilePictureAsync(b64);
                if (ok) {
                    // Both the id and the username are invalidated, so cached entries under either
                    // key are dropped.
                    SignalRService.Instance.InvalidateProfileCache(Program.CurrentUser?.Id);
                    SignalRService.Instance.InvalidateProfileCache(Program.CurrentUser?.Username);
                    if (Program.CurrentUser != null)
                        Program.CurrentUser.ProfilePic = b64;

                    var mine = CosmeticsManager.MySelection;
                    // The selection is changed and pushed only when an animated URL is set, and
                    // push failures are swallowed, so the upload still returns true.
                    if (!string.IsNullOrEmpty(mine.AnimatedPfpUrl)) {
                        mine.AnimatedPfpUrl = null;
                        try {
                            await CosmeticsManager.PushMyToServerAsync(
                                json => SignalRService.Instance.SetCosmeticsAsync(json));
                        } catch { }
                    }
                    UiLog.Add("Profile picture updated.");
                    // A throwing subscriber is ignored, so the avatar event below still fires and
                    // the result stays true.
                    try { Changed?.Invoke(); } catch { }
                    Controls.Avatars.RaiseLocalCosmeticsChanged();
                } else {
                    // When the server reports failure, the service's last recorded error is
                    // logged, or "unknown reason" if it is null.
                    var reason = SignalRService.Instance.LastProfilePictureUploadError
                                 ?? "unknown reason";
                    UiLog.Add("Profile picture upload failed: " + reason);
                }
                return ok;
            } catch (Exception e) {
                UiLog.Add("Profile picture error: " + e.Message);
                return false;
            }
        }
    }
}
