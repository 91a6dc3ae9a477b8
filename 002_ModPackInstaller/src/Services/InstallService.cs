/*
 * Checks and starts installs of selected mods into a game folder, working from three root folders
 * fixed at construction. ValidateInstallPlan and CopySelectedModsAsync both check that the game
 * folder and the payload root exist. The validator gathers its findings into a result object
 * instead of throwing: it builds a conflict-checked copy plan with BuildCopyPlan, runs the option
 * schema check, sums the planned sizes and compares them with free disk space.
 * CopySelectedModsAsync throws on a missing folder and otherwise hands every option to
 * InstallSelectedAsync. An optional callback receives each transaction stage passed to EmitStage.
 */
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
        /// <summary>
        /// The constructor guarantees that all three roots are non-null, but whether they exist is
        /// checked on each call.
        /// </summary>
        private readonly string _payloadRoot;
        private readonly string _assetsRoot;
        private readonly string _toolsRoot;
        private static readonly string[] PrimaryNameList;
        private static readonly string[] SecondaryNameList;
        private readonly object _installLock = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InstallService(string payloadRoot, string assetsRoot, string toolsRoot, Action<InstallTransactionStage>? faultInjector = null)
        {
            // Null roots fail here at once, so the methods below can use the fields without null
            // checks.
            _payloadRoot = payloadRoot ?? throw new ArgumentNullException(nameof(payloadRoot));
            _assetsRoot = assetsRoot ?? throw new ArgumentNullException(nameof(assetsRoot));
            _toolsRoot = toolsRoot ?? throw new ArgumentNullException(nameof(toolsRoot));
            // The field is declared below with an initializer, but field initializers run before
            // the constructor body, so this assignment is the value that stays.
            _faultInjector = faultInjector;
        }

        private readonly Action<InstallTransactionStage>? _faultInjector = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPreviewFullPath(string relativeImagePath)
        {
            // Blank input means no preview and yields an empty string rather than an exception.
            if (string.IsNullOrWhiteSpace(relativeImagePath))
            {
                return "";
            }

            // Any exception thrown while combining or checking the path also yields an empty
            // string, so callers only ever test for "".
            try
            {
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
            // Materialized once, because the selection is enumerated both by BuildCopyPlan and by
            // the schema validator.
            var selected = selectedMods.ToList();
            var errors = new List<string>();
            var warnings = new List<string>();

            // Returns early with zero files and zero bytes, and no copy plan is built.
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

            // File-name conflicts count as errors, not warnings, so any overlap between selected
            // mods fails the precheck.
            var (selectedFiles, fileNameConflicts) = BuildCopyPlan(selected);
            errors.AddRange(fileNameConflicts);
            errors.AddRange(ModOptionSchemaValidator.Validate(selected, _payloadRoot).Errors);
            if (selectedFiles.Count == 0)
            {
                errors.Add("没有找到任何可安装的模组文件。");
            }

            // Only planned files are summed, so a file skipped as a duplicate in BuildCopyPlan is
            // not counted twice.
            var totalBytes = selectedFiles.Sum(f => f.SizeBytes);

            // The drive is taken from the full path, so a relative game path resolves against the
            // current directory, and "D:\Games\X" checks "D:\".
            var rootForSpace = Path.GetPathRoot(Path.GetFullPath(gamePath));
            if (!string.IsNullOrWhiteSpace(rootForSpace))
            {
                try
                {
                    var drive = new DriveInfo(rootForSpace);
                    // Adds 128 MiB of headroom (134,217,728 bytes); a 500 MiB plan therefore needs
                    // 628 MiB free.
                    var requiredBytes = totalBytes + 128L * 1024 * 1024;
                    if (drive.AvailableFreeSpace < requiredBytes)
                    {
                        errors.Add($"目标磁盘 {drive.Name} 可用空间可能不足（预计至少 {FormatSize(requiredBytes)}，当前 {FormatSize(drive.AvailableFreeSpace)}.");
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add("无法检查磁盘空间：" + ex.Message);
                }
            }

            // Success means no errors at all, and the file count and byte total are reported even
            // when the check fails.
            return new InstallPrecheckResult(
                errors.Count == 0,
                selectedFiles.Count,
                totalBytes,
                errors,
                warnings);
        }

        private void EmitStage(InstallTransactionStage stage)
        {
            // Does nothing without an injector, and an exception thrown by the injector propagates
            // to the caller of EmitStage.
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
            // Unlike ValidateInstallPlan, this method does not run the precheck itself and throws
            // rather than returning errors.
            var selected = selectedMods.ToList();
            if (!Directory.Exists(gamePath))
            {
                throw new DirectoryNotFoundException($"指定的游戏路径不存在：{gamePath}");
            }

            if (!Directory.Exists(_payloadRoot))
            {
                throw new DirectoryNotFoundException($"模组内容目录不存在：{_payloadRoot}");
            }

            // The flags are passed in a different order from this method's parameters:
            // backupConfigs moves forward and saveLogsToGameFolder goes last, so keep that order
            // when editing.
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
            // Keys are compared case-insensitively, so "Mods/A.dds" and "mods/a.dds" count as the
            // same target file.
            var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in selectedMods)
            {
                // One mod per call, so each collected task and warning can be attributed to that
                // mod's title.
                var (tasks, warnings) = CollectCopyTasks([mod]);
                conflicts.AddRange(warnings);
                foreach (var task in tasks)
                {
                    // If mod A already claimed a path, mod B's copy is reported and left out of
                    // the plan, and A's entry stays.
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
            // The source and the destination are the same path, and no format version is added.
            return (path, relativePath, path, false);
        }

        private static string NormalizePath(string path) => ExpandModRoot(path, "");
        /// <summary>
        /// Another name for the payload root.
        /// </summary>
        private string ModRepositoryPath => _payloadRoot;
        private const string PluginsFolder = "plugins";
        private const string PluginsFileDescription = "plugin file";
        private const string GameDirectoryDescription = "game directory";
        private const string GameFileDescription = "game file";
    }
}

