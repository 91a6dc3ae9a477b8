using System;
using System.IO;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Tries candidate locations in a fixed order and returns the first one found, paired with
        /// a label for where it came from; later checks run only when earlier ones miss.
        /// </summary>
        private static PathCandidate ResolveFile(string rootPath, string primaryHint, string secondaryHint, string fileName)
        {
            string directPath; PathCandidate resolved; string alternatePath;
            // A file at this direct location wins over every other candidate, so any copy
            // reachable through the hints is ignored when this one exists.
            directPath = Path.Combine(new string[] { rootPath, "<segment-1>", "<segment-2>", "<segment-3>", "<segment-4>", fileName });
            if (File.Exists(directPath))
            {
                return new PathCandidate(directPath, "<source-1>");
            }
            // The file name is matched without regard to case.
            if (string.Equals(fileName, "<file-name-1>", StringComparison.OrdinalIgnoreCase))
            {
                alternatePath = Path.Combine(new string[] { rootPath, "l10n", "<segment-5>", "<segment-6>", "<segment-7>", "<segment-8>" });
                if (File.Exists(alternatePath))
                {
                    return new PathCandidate(alternatePath, "<source-2>");
                }
            }
            resolved = ResolveGuiFile(rootPath, primaryHint, secondaryHint, fileName);
            if (resolved != null)
            {
                return resolved;
            }
            // For one name, a miss retries the hint lookup under a substitute name and returns
            // that result unchanged, even null.
            if (string.Equals(fileName, "<file-name-2>", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveGuiFile(rootPath, primaryHint, secondaryHint, "<file-name-3>");
            }
            // Null means no candidate existed, and callers must handle it.
            return null;
        }
    }
}
