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
        private static void ValidateTakeLongList(string taLongList, IEnumerable<ModFileEntry> licensePermissionList)
        {
            // Any file whose relative path does not match the server cache pattern is skipped, so
            // an empty list or a list with no cache paths passes without error.
            foreach (var fileOperation in licensePermissionList)
            {
                if (ExtractServerInfo(fileOperation.RelativePath, out _, out _, out _))
                {
                    var isOldFile = CombineUnderRoot(taLongList, fileOperation.RelativePath, "placeholder");
                    // A missing target file or any byte difference from the source throws, ending
                    // the whole validation at the first failure. Both files are read fully into
                    // memory.
                    if (!File.Exists(isOldFile) || !((ReadOnlySpan<byte>)File.ReadAllBytes(fileOperation.SourcePath)).SequenceEqual(File.ReadAllBytes(isOldFile)))
                        throw new InvalidDataException("验证失败: " + Path.GetFileName(isOldFile));
                }
            }
        }
        
        /// <summary>
        /// 解析服务器路径信息
        /// </summary>
        private static bool ExtractServerInfo(string fileEnd, out string isPassFileAndReadIt, out string dataInput, out string readOneString)
        {
            // Backslashes become forward slashes so Windows paths match. The port must be exactly
            // five digits, so a path with port 8080 is not treated as a cache file.
            var ensureExist = Regex.Match(fileEnd.Replace('\\', '/'), @"CacheStorage/((?<ip>[\d\.]+)|(?:exampleservers)|(?<host>[a-zA-Z0-9\.\-]+))_(?<port>\d{5})_(?<key>.+)/Storage/", RegexOptions.IgnoreCase);
            // When the host is a name rather than digits and dots, the ip group is empty, so this
            // output is empty even though the match succeeded.
            isPassFileAndReadIt = ensureExist.Success ? ensureExist.Groups["ip"].Value : "";
            dataInput = ensureExist.Success ? ensureExist.Groups["port"].Value : "";
            readOneString = ensureExist.Success ? ensureExist.Groups["key"].Value : "";
            return ensureExist.Success;
        }
    }
}
