using System;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace Calrator.Helpers
{
    /// <summary>
    /// Central place to create BitmapImages.
    /// Handles null URLs gracefully — returns null instead of crashing.
    /// Uses BitmapCacheOption.OnLoad to avoid file-lock issues.
    /// </summary>
    public static class PhotoLoadHelper
    {
        /// <summary>
        /// Loads a BitmapImage from an eBay URL.
        /// Returns null if url is null/empty or if load fails.
        /// </summary>
        public static BitmapImage LoadFromEbayUrl(string url)
        {
            // A blank or whitespace URL returns null before any Uri is built, so callers must
            // handle a null image.
            if (string.IsNullOrWhiteSpace(url)) return null;
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                using (var client = new HttpClient())
                {
                    img.StreamSource = new MemoryStream(client.GetByteArrayAsync(new Uri(url, UriKind.Absolute)).GetAwaiter().GetResult());
                }
                // OnLoad decodes the whole image inside EndInit, so the stream is not held open
                // after this method returns.
                img.CacheOption      = BitmapCacheOption.OnLoad;
                img.CreateOptions    = BitmapCreateOptions.None;
                // Decoding to a width of 600 keeps memory low; the height scales to keep the
                // aspect ratio.
                img.DecodePixelWidth = 600;
                img.EndInit();
                // Freezing makes the bitmap read-only so it can be passed to the UI thread from a
                // worker thread.
                img.Freeze();
                return img;
            }
            catch
            {
                // A malformed URI or a decode failure yields null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Loads a BitmapImage from a local file path.
        /// Returns null if path is null/empty, file doesn't exist, or load fails.
        /// </summary>
        public static BitmapImage LoadFromPath(string path)
        {
            // A missing file is caught here, so a bad path costs no exception.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // UriKind.Absolute means a relative path throws and so returns null through the
                // catch.
                img.UriSource        = new Uri(path, UriKind.Absolute);
                img.CacheOption      = BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = 600;
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Smart load: prefers EbayUrl if available, falls back to LocalPath.
        /// </summary>
        public static BitmapImage Load(string ebayUrl, string localPath)
        {
            // A non-blank URL wins even if its load fails; the local path is not tried as a
            // fallback then.
            if (!string.IsNullOrWhiteSpace(ebayUrl))
                return LoadFromEbayUrl(ebayUrl);
            if (!string.IsNullOrWhiteSpace(localPath))
                return LoadFromPath(localPath);
            return null;
        }
    }
}
