using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ElteVo.Storage;

namespace ElteVo.Services
{
    /// <summary>
    /// The dashboard's news banner: the latest item from GET {base}/api/news/latest (204 = no news)
    /// and its image, downloaded once into the app data folder and reused from there.
    /// </summary>
    public static class NewsService
    {
        public sealed class NewsItem
        {
            [JsonPropertyName("title")] public string Title { get; set; } = "";
            [JsonPropertyName("body")] public string? Body { get; set; }
            [JsonPropertyName("imageUrl")] public string? ImageUrl { get; set; }
        }

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        /// <summary>The latest item, or null when there is none. Network errors propagate to the caller.</summary>
        public static async Task<NewsItem?> GetLatestAsync()
        {
            using var response = await Http.GetAsync(ServerConfig.BaseUrl + "/api/news/latest").ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NoContent || !response.IsSuccessStatusCode)
                return null;
            var item = await response.Content.ReadFromJsonAsync<NewsItem>(Json).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(item?.Title) ? null : item;
        }

        /// <summary>
        /// Local path of the item's image, downloading it on first use; null when the item has no
        /// image or it cannot be fetched. A relative image URL is taken relative to the backend (a
        /// rooted one too: on Unix it parses as an absolute file URI).
        /// </summary>
        public static async Task<string?> GetImagePathAsync(NewsItem item)
        {
            if (string.IsNullOrWhiteSpace(item.ImageUrl)) return null;
            try
            {
                var uri = Uri.TryCreate(item.ImageUrl, UriKind.Absolute, out var absolute) && !absolute.IsFile
                    ? absolute
                    : new Uri(new Uri(ServerConfig.BaseUrl + "/"), item.ImageUrl.TrimStart('/'));
                var ext = Path.GetExtension(uri.AbsolutePath);
                if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".img";
                var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)), 0, 16).ToLowerInvariant() + ext;
                var path = Path.Combine(AppPaths.Sub("news-cache"), name);
                if (File.Exists(path) && new FileInfo(path).Length > 0) return path;

                var bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false);
                if (bytes.Length == 0) return null;
                var part = path + ".part";
                await File.WriteAllBytesAsync(part, bytes).ConfigureAwait(false);
                File.Move(part, path, overwrite: true);
                return path;
            }
            catch
            {
                return null;
            }
        }
    }
}
