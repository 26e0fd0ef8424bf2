using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenroRix.Services;

/// <summary>Downloads the account avatar (http/https) as a frozen image; null when it cannot be had.</summary>
internal static class UserAvatarLoader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<ImageSource?> LoadAsync(string? url, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return null;
        }

        try
        {
            var bytes = await Http.GetByteArrayAsync(uri, cancellationToken).ConfigureAwait(false);
            using var stream = new MemoryStream(bytes);
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or NotSupportedException or TaskCanceledException)
        {
            AppLog.Warn("UserAvatarLoader: avatar load failed: " + AppLog.MaskMessage(ex.Message));
            return null;
        }
    }
}
