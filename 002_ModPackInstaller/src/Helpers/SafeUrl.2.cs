using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ModPackInstaller.Helpers
{
    public static class SafeUrl
    {
        /// <summary>
        /// Opens a URL in the default browser. Only allows http/https URLs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return;

            // Other schemes, such as file, are dropped silently, because shell execute would start
            // whatever handler the scheme maps to.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return;

            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
