/*
 * Loads WPF bitmaps from disk paths or from application pack resources and assigns them to Image
 * controls. Every bitmap that is built is kept in one process-wide dictionary, so repeated
 * requests reuse the same frozen instance. Disk entries are keyed by full path, and embedded
 * entries by a prefixed resource name. Failures are swallowed, so callers get null or an unchanged
 * control.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace ModPackInstaller.Helpers
{
    public static class ImageHelper
    {
        /// <summary>
        /// Keys compare case-insensitively, so "C:\A.png" and "c:\a.png" share one entry. Nothing
        /// is ever removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads an image file into the control. Leaves the control unchanged if the file doesn't exist or fails to decode.
        /// </summary>
        public static void TryLoadImage(System.Windows.Controls.Image img, string path)
        {
            var bmp = TryLoad(path);
            if (bmp != null)
                img.Source = bmp;
        }

        /// <summary>
        /// Loads an embedded resource image from the Assets folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadEmbeddedImage(System.Windows.Controls.Image img, string resourceName)
        {
            try
            {
                var cacheKey = "embedded:" + resourceName;
                // Two threads can both miss here and each build a bitmap; the indexer keeps
                // whichever is stored last.
                if (!Cache.TryGetValue(cacheKey, out var cached))
                {
                    cached = new BitmapImage(new Uri("pack://application:,,,/Assets/" + resourceName, UriKind.Absolute));
                    // The cached instance is shared by every control that asks for it, so it is
                    // frozen to make it read-only and usable from any thread.
                    cached.Freeze();
                    Cache[cacheKey] = cached;
                }
                img.Source = cached;
            }
            catch { }
        }

        /// <summary>
        /// Tries disk override first, falls back to embedded resource.
        /// </summary>
        public static void TryLoadImageWithFallback(System.Windows.Controls.Image img, string filePath, string embeddedResource)
        {
            // If the file vanishes after this check, TryLoad returns null and the control stays
            // unchanged; the embedded image is not tried.
            if (File.Exists(filePath))
                TryLoadImage(img, filePath);
            else
                LoadEmbeddedImage(img, embeddedResource);
        }

        public static BitmapImage? TryLoad(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            try
            {
                // Normalising the path lets relative and absolute forms hit one entry; for
                // example, with working directory C:\app, "img\a.png" and "C:\app\img\a.png" both
                // become the second form.
                var fullPath = Path.GetFullPath(path);

                if (Cache.TryGetValue(fullPath, out var cached))
                    return cached;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole file inside EndInit and releases the file, so decode
                // errors surface inside this try.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(fullPath, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                Cache[fullPath] = bmp;
                return bmp;
            }
            catch
            {
                // Nothing is cached on failure, so a later call tries the file again.
                return null;
            }
        }
    }
}
