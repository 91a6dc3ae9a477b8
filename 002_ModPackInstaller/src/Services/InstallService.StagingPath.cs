/*
 * Works out, by probing the disk under the pack root, which multimods file to read, which relative
 * path to write back to, and which staging directory to use. Rewritten candidates are tried first,
 * then the original path, then an alternate name in the original directory. When none of these
 * exists, the original path is returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services;

public partial class InstallService
{
    /// <summary>
    /// 解析 multiModPath 的实际 staging 文件、写回路径和 staging 目录。
    /// 依次检查：替换目录段后的路径（及其备用文件名）、原始路径、同目录下的备用文件名。
    /// </summary>
    /// <param name="packRoot">整合包根目录。</param>
    /// <param name="multiModPath">原始 multimods.txt 路径。</param>
    /// <returns>(实际 staging 文件路径, 写回路径, staging 目录, 是否需要创建目录)。</returns>
    private static (string stagingFile, string writeBackFile, string stagingDir, bool createDir) ResolveStagingPath(string packRoot, string multiModPath)
    {
        var defaultPath = CombineUnderRoot(packRoot, multiModPath, "");
        var defaultDir = Path.GetDirectoryName(multiModPath) ?? "";
        var fileName = Path.GetFileName(multiModPath);

        // Stays null when the file name matches neither known name, which turns off both the
        // alternate candidate and the adjacent fallback below.
        string? alternateName;
        if (string.Equals(fileName, @"StarRupture\multimods.txt", StringComparison.OrdinalIgnoreCase))
        {
            alternateName = "";
        }
        else if (string.Equals(fileName, "", StringComparison.OrdinalIgnoreCase))
        {
            alternateName = "";
        }
        else
        {
            alternateName = null;
        }

        var separator = Path.DirectorySeparatorChar.ToString();
        var sourceSegment = string.Concat(separator, "", separator, "", separator);
        var targetSegment = string.Concat(separator, "", separator, "", separator);

        // The segment replacement ignores case, and the path is left unchanged when the source
        // segment is absent.
        var normalizedPath = multiModPath.Contains(sourceSegment, StringComparison.OrdinalIgnoreCase)
            ? multiModPath.Replace(sourceSegment, targetSegment, StringComparison.OrdinalIgnoreCase)
            : multiModPath;

        var candidates = new List<string> { normalizedPath };
        if (alternateName != null)
        {
            var normalizedDir = Path.GetDirectoryName(normalizedPath) ?? "";
            candidates.Add(Path.Combine(normalizedDir, alternateName));
        }

        foreach (var candidate in candidates)
        {
            // Only candidates that contain the target segment can take the staging route; any
            // others fall through to the checks on the original path.
            if (!candidate.Contains(targetSegment, StringComparison.OrdinalIgnoreCase))
                continue;

            var candidateFile = CombineUnderRoot(packRoot, candidate, "");
            if (!File.Exists(candidateFile))
                continue;

            var stagingRelative = Path.Combine("", "", "", "", Path.GetFileName(candidate));
            var stagingFile = CombineUnderRoot(packRoot, stagingRelative, "");
            // An existing staging copy is read in preference to the candidate itself. createDir is
            // true only on this route.
            return (File.Exists(stagingFile) ? stagingFile : candidateFile, stagingRelative, stagingFile, true);
        }

        if (File.Exists(defaultPath))
        {
            return (defaultPath, multiModPath, defaultPath, false);
        }

        if (alternateName != null)
        {
            var adjacentPath = Path.Combine(defaultDir, alternateName);
            var adjacentFile = CombineUnderRoot(packRoot, adjacentPath, "");
            if (File.Exists(adjacentFile))
            {
                return (adjacentFile, adjacentPath, adjacentFile, false);
            }
        }

        // With no file found, the original path fills all three path slots and createDir is false.
        return (defaultPath, multiModPath, defaultPath, false);
    }
}
