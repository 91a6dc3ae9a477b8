/*
 * Picks a hero image path under an assets folder, returning null when high-contrast mode is on. It
 * tries two built-in file names, whose order depends on an integer flag in the current user's
 * registry, then the caller's names, and returns the first combined path that exists, or null if
 * none do.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace ModPackInstaller.Helpers
{
    internal static class ThemeArtwork
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string? FindPreferredHero(string? assetsRoot, params string[] fileNames)
        {
            if (System.Windows.SystemParameters.HighContrast)
                return null;

            var prefersDark = ShouldUseDarkArtwork();
            var ordered = prefersDark
                ? new[] { "Yb9xTfXyzJzP4Szw.png", "Wg6VcD8La2VwAsHd.png" }
                : new[] { "Wg6VcD8La2VwAsHd.png", "Yb9xTfXyzJzP4Szw.png" };

            // Distinct keeps the first occurrence, so a caller name matching a built-in name is
            // ignored rather than tried twice.
            return ordered
                .Concat(fileNames)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(fileName => Path.Combine(assetsRoot!, fileName))
                .FirstOrDefault(File.Exists);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ShouldUseDarkArtwork()
        {
            try
            {
                using var personalize = Registry.CurrentUser.OpenSubKey("u3f9tMvMwdJ1loePs47p2yhDq9b4jyb3g9IvZ7xUdcwLTME");
                // Only an integer value counts, and any nonzero value selects the dark-first
                // order. A missing key, a non-integer value or an exception falls through to
                // false.
                if (personalize?.GetValue("nY3gIVodk7FWurD1vniLQ0PY7WDch9Kny0vBHxcnsXB2lM8rOWR49sur3iOyHn6ab") is int value)
                    return value != 0;
            }
            catch { }

            return false;
        }
    }
}
