using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        private readonly string _payloadRoot;
        private readonly string _assetsRoot;
        private readonly string _toolsRoot;
        private static readonly string[] PrimaryNameList;
        private static readonly string[] SecondaryNameList;
        private readonly object _installLock = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InstallService(string payloadRoot, string assetsRoot, string toolsRoot, Action<InstallTransactionStage>? faultInjector = null)
        {
            _payloadRoot = payloadRoot ?? throw new ArgumentNullException(nameof(payloadRoot));
            _assetsRoot = assetsRoot ?? throw new ArgumentNullException(nameof(assetsRoot));
            _toolsRoot = toolsRoot ?? throw new ArgumentNullException(nameof(toolsRoot));
            _faultInjector = faultInjector;
        }

        private readonly Action<InstallTransactionStage>? _faultInjector = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPreviewFullPath(string relativeImagePath)
        {
            if (string.IsNullOrWhiteSpace(relativeImagePath))
            {
                return "";
            }

            try
            {
                // CombineUnderRoot can throw for a path that leaves the assets root; the catch
                // turns that into "", so callers only ever get an existing file path or an empty
                // string.
                var candidate = CombineUnderRoot(_assetsRoot, relativeImagePath, nameof(relativeImagePath));
                return File.Exists(candidate) ? candidate : "";
            }
            catch
            {
                return "";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InstallPrecheckResult ValidateInstallPlan(string gamePath, IEnumerable<ModItem> selectedMods)
        {
            var selected = selectedMods.ToList();
            var errors = new List<string>();
            var warnings = new List<string>();

            // Fails fast with zero counts: without an existing game folder, the copy plan and the
            // disk check mean nothing.
            if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
            {
                errors.Add("游戏目录不存在。");
                return new InstallPrecheckResult(false, 0, 0L, errors, warnings);
            }

            if (!Directory.Exists(_payloadRoot))
            {
                errors.Add("模组内容目录不存在：" + _payloadRoot);
                return new InstallPrecheckResult(false, 0, 0L, errors, warnings);
            }

            var (selectedFiles, fileNameConflicts) = BuildCopyPlan(selected);
            // File name conflicts between selected mods count as errors, so any overlap makes the
            // plan invalid.
            errors.AddRange(fileNameConflicts);
            errors.AddRange(ModOptionSchemaValidator.Validate(selected, _payloadRoot).Errors);
            if (selectedFiles.Count == 0)
            {
                errors.Add("没有找到任何可安装的模组文件。");
            }

            var totalBytes = selectedFiles.Sum(f => f.SizeBytes);

            // Resolves the full path first so a relative game path still yields a drive root for
            // the space check.
            var rootForSpace = Path.GetPathRoot(Path.GetFullPath(gamePath));
            if (!string.IsNullOrWhiteSpace(rootForSpace))
            {
                try
                {
                    var drive = new DriveInfo(rootForSpace);
                    // Adds a fixed 128 MiB margin on top of the payload size, e.g. 500 MiB of mod
                    // files needs at least 628 MiB free on the target drive.
                    var requiredBytes = totalBytes + 128L * 1024 * 1024;
                    if (drive.AvailableFreeSpace < requiredBytes)
                    {
                        errors.Add($"目标磁盘 {drive.Name} 可用空间可能不足（预计至少 {FormatBytes(requiredBytes)}，当前 {FormatBytes(drive.AvailableFreeSpace)}.");
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add("无法检查磁盘空间：" + ex.Message);
                }
            }

            // The plan is valid only when no errors were collected; warnings never block it.
            return new InstallPrecheckResult(
                errors.Count == 0,
                selectedFiles.Count,
                totalBytes,
                errors,
                warnings);
        }

        /// <summary>
        /// Hands each transaction stage to the optional injector; with none supplied, this does
        /// nothing.
        /// </summary>
        private void EmitStage(InstallTransactionStage stage)
        {
            _faultInjector?.Invoke(stage);
        }

        public async Task<InstallResult> CopySelectedModsAsync(
            string gamePath,
            IEnumerable<ModItem> selectedMods,
            IProgress<string>? progress,
            CancellationToken ct = default,
            bool deployUninstaller = true,
            bool saveLogsToGameFolder = false,
            bool backupConfigs = false,
            bool clearGameCache = false,
            bool clearXvmCache = false,
            bool clearDownloads = false)
        {
            // Materialises the selection once so the sequence is not enumerated again during the
            // transaction.
            var selected = selectedMods.ToList();
            // Unlike ValidateInstallPlan, a missing folder here throws instead of returning a
            // result.
            if (!Directory.Exists(gamePath))
            {
                throw new DirectoryNotFoundException($"指定的游戏路径不存在：{gamePath}");
            }

            if (!Directory.Exists(_payloadRoot))
            {
                throw new DirectoryNotFoundException($"模组内容目录不存在：{_payloadRoot}");
            }

            return await InstallSelectedAsync(gamePath, selected, progress, ct, backupConfigs, deployUninstaller, clearGameCache, clearXvmCache, clearDownloads, saveLogsToGameFolder).ConfigureAwait(false);
        }

        /// <summary>
        /// Collects each selected mod's files in selection order. Missing entries and a file that
        /// two mods would both write are returned as conflicts; the first mod keeps the file.
        /// </summary>
        private (List<ModFileEntry> Plan, List<string> Conflicts) BuildCopyPlan(IEnumerable<ModItem> selectedMods)
        {
            var plan = new List<ModFileEntry>();
            var conflicts = new List<string>();
            var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in selectedMods)
            {
                var (tasks, warnings) = CollectCopyTasks([mod]);
                conflicts.AddRange(warnings);
                foreach (var task in tasks)
                {
                    if (owners.TryGetValue(task.RelativePath, out var owner))
                    {
                        conflicts.Add($"File conflict: '{task.RelativePath}' is provided by '{owner}' and '{mod.Title}'.");
                        continue;
                    }

                    owners[task.RelativePath] = mod.Title;
                    plan.Add(task);
                }
            }

            return (plan, conflicts);
        }

        private static string CombineUnderRoot(string root, string relativePath, string description) => ModOptionSchemaValidator.ResolveUnderRoot(root, relativePath);

        /// <summary>
        /// A manifest entry may be deleted only when it is a plain relative path that cannot climb
        /// out of the game folder.
        /// </summary>
        private static bool IsSafeRelativePath(string relativePath)
            => !string.IsNullOrWhiteSpace(relativePath)
               && !Path.IsPathRooted(relativePath)
               && !relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("..");

        /// <summary>
        /// Substitutes "{version}" in an option target and turns either slash into the platform
        /// separator; the result stays relative to the game folder.
        /// </summary>
        private static string ResolveActionTarget(string target, string? version)
            => (string.IsNullOrEmpty(version) ? target : target.Replace("{version}", version, StringComparison.OrdinalIgnoreCase))
                .Replace('\\', '/')
                .Replace('/', Path.DirectorySeparatorChar);

        /// <summary>
        /// Option values are applied to the game's own copy of the file: it is read and written in
        /// place under root.
        /// </summary>
        private static (string SourcePath, string TargetRel, string DestPath, bool AddFormatVersion) ResolveOptionFilePaths(string root, string relativePath)
        {
            var path = CombineUnderRoot(root, relativePath, "option target");
            return (path, relativePath, path, false);
        }

        private static string FindPath(string root, string relativePath, string description) => CombineUnderRoot(root, relativePath, description);
        private static string ResolveTargetPath(string root, string relativePath, string description) => CombineUnderRoot(root, relativePath, description);
        private static string ResolvePackPath(string root, string relativePath, string description) => CombineUnderRoot(root, relativePath, description);
        private static string ResolvePathUnderRoot(string root, string relativePath, string description) => CombineUnderRoot(root, relativePath, description);
        private static string ResolveInsideRoot(string root, string relativePath, string description) => CombineUnderRoot(root, relativePath, description);
        private static string FormatBytes(long bytes) => FormatSize(bytes);
        private static string? ResolveLayoutKey(string root) => ModConfigLoader.DetectGameVersion(root);
        private static string NormalizePath(string path) => ExpandModRoot(path, "");
        private void Log(string logPath, string message) => AppendLogLine(logPath, message);
        private void AppendLog(string logPath, string message) => AppendLogLine(logPath, message);
        private void WriteLog(string logPath, string message) => AppendLogLine(logPath, message);
        private void AppendToLog(string logPath, string message) => AppendLogLine(logPath, message);
        private static PathCandidate FindFile(string root, string primaryHint, string secondaryHint, string fileName) => ResolveGuiFile(root, primaryHint, secondaryHint, fileName);
        private static PathCandidate ResolveRepositoryForSet(string root, string setName, string description, string subPath) => ResolveGuiFile(root, setName, description, subPath);
        private static PathCandidate FindZoneTarget(string root, string group, string kind, string name) => ResolveGuiFile(root, group, kind, name);
        private static bool TrySplitRelativePath(string path, out string setName, out string description, out string subPath) => TryParsePackageFileName(path, out setName, out description, out subPath);
        private static bool TryParseZonePath(string path, out string group, out string kind, out string name) => TryParsePackageFileName(path, out group, out kind, out name);
        private static byte[] ReadFileContent(string sourcePath, string repositoryPath, out bool unzipped) => MergeJsonFiles(sourcePath, repositoryPath, out unzipped);
        private static byte[] MergeZoneFile(string sourcePath, string targetPath, out bool conflict, bool replace) => MergeConfigFiles(targetPath, sourcePath, out conflict, replace);
        private static string CombineWithinRoot(string root, string relativePath, string description) => CombineUnderRoot(root, relativePath, description);
        private static string? oXCgffIO_F(string root) => FindNewestVersionForMod(root);
        private static string bWYxMLKd(string installPath, string fileName) => ExpandModRoot(fileName, installPath);
        private static string[] APn8F3a => PrimaryNameList;
        private string LYii3Qg => _payloadRoot;
        private string ModRepositoryPath => _payloadRoot;
        private static string[] GuiAssetNames => SecondaryNameList;
        private const string PluginsFolder = "plugins";
        private const string PluginsFileAnchor = "plugin file";
        private const string GameDirectoryPattern = "game directory";
        private const string GameFileAnchor = "game file";
    }
}

namespace ModPackInstaller.Dialogs { }
namespace ModPackInstaller.Services.Internal { }
