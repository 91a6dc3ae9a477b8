/*
 * Checks that installed files inside CacheStorage server folders match their source files byte for
 * byte. VerifyCacheStorageFiles uses the regex in ExtractServerInfo only as a filter. For each
 * matching entry it resolves the target path under the game root and throws InvalidDataException
 * at the first file that is missing or differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// 开始验证
        /// </summary>
        private static void VerifyCacheStorageFiles(string gameRoot, IEnumerable<ModFileEntry> entries)
        {
            foreach (var entry in entries)
            {
                if (ExtractServerInfo(entry.RelativePath, out _, out _, out _))
                {
                    var targetPath = CombineUnderRoot(gameRoot, entry.RelativePath, "placeholder");
                    // A missing target short-circuits before any read. Otherwise both files are
                    // read fully into memory and compared.
                    if (!File.Exists(targetPath) || !((ReadOnlySpan<byte>)File.ReadAllBytes(entry.SourcePath)).SequenceEqual(File.ReadAllBytes(targetPath)))
                        throw new InvalidDataException("验证失败: " + Path.GetFileName(targetPath));
                }
            }
        }
        
        /// <summary>
        /// 解析服务器路径信息
        /// </summary>
        private static bool ExtractServerInfo(string relativePath, out string ip, out string port, out string key)
        {
            // Backslashes are turned into forward slashes so Windows-style paths match. For a host
            // name, the text goes to the host group, so ip comes back empty.
            var match = Regex.Match(relativePath.Replace('\\', '/'), @"CacheStorage/((?<ip>[\d\.]+)|(?:exampleservers)|(?<host>[a-zA-Z0-9\.\-]+))_(?<port>\d{5})_(?<key>.+)/Storage/", RegexOptions.IgnoreCase);
            // When there is no match, all three outputs are empty strings.
            ip = match.Success ? match.Groups["ip"].Value : "";
            port = match.Success ? match.Groups["port"].Value : "";
            key = match.Success ? match.Groups["key"].Value : "";
            return match.Success;
        }
    }
}
