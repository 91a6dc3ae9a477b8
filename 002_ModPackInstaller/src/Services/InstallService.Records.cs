/*
 * Declares three private positional records nested in InstallService, giving the partial class
 * immutable, value-equal carriers for paths, byte payloads with their source, and mod file
 * entries.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.TextFormatting;
using ModPackInstaller;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        private record PathCandidate(string Path, string Description);
        private record PayloadSource(byte[] Bytes, string SourceDescription);
        /// <summary>
        /// SizeBytes is a long, so file sizes above the int range still fit.
        /// </summary>
        private record ModFileEntry(string SourcePath, string RelativePath, string ModId, string ModTitle, long SizeBytes);
    }
}
