/*
 * Installs the selected mods into a game folder. It validates the request, logs, and can back up
 * configs. Four reader tasks then feed file bytes through a bounded queue to one writer inside an
 * install transaction. Options are applied next, files the previous manifest listed but this
 * install did not write are removed, the new manifest is saved, and the uninstaller can be
 * deployed. The transaction commits only if all of these finish without cancellation or an
 * exception; otherwise it is rolled back. Cache cleanup runs only after commit, and the log sits
 * outside the transaction.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using ModPackUninstaller.Services;

namespace ModPackInstaller.Services;

public partial class InstallService
{
    /// <summary>
    /// Returns the copied and planned file counts, the log path, errors and warnings. Validation
    /// errors return before anything is written. A cancel rolls back and rethrows instead of
    /// returning. Any other exception rolls back and is reported as an error with zero copied.
    /// </summary>
    public async Task<InstallResult> InstallSelectedAsync(
        string gamePath,
        IEnumerable<ModItem> selectedMods,
        IProgress<string>? progress,
        CancellationToken ct = default,
        bool backupConfigs = false,
        bool deployUninstaller = false,
        bool clearGameCache = false,
        bool clearXvmCache = false,
        bool clearDownloads = false,
        bool saveLogsToGameFolder = false)
    {
        // Materialised once because the selection is enumerated by the plan builder, the name map,
        // the schema validator and ApplyModOptions.
        var selected = selectedMods.ToList();
        var (plan, planWarnings) = BuildCopyPlan(selected);
        // Plan warnings are counted as errors, so any of them blocks the whole install.
        var errors = new List<string>(planWarnings);
        var warnings = new List<string>();
        var copied = 0;
        // Holds the relative paths actually written, per mod key. It drives option application,
        // stale cleanup and the new manifest, and only the single writer thread fills it.
        var copiedByMod = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Ids that differ only in case collapse to one entry, and the last item's title wins, e.g.
        // ids "a" then "A" keep the second title.
        var modNames = selected
            .GroupBy(mod => mod.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Title, StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
            errors.Add("游戏目录不存在");

        if (!Directory.Exists(ModRepositoryPath))
            errors.Add($"Mod 仓库不存在: {ModRepositoryPath}");

        // Schema validation runs only when the path checks passed; otherwise an empty result with
        // zero actions is logged.
        var schemaValidation = errors.Count == 0
            ? ModOptionSchemaValidator.Validate(selected, ModRepositoryPath)
            : new ModOptionSchemaValidationResult(0, []);

        errors.AddRange(schemaValidation.Errors);

        // 初始化日志（提前写入，确保即使回滚也能看到日志）
        var logPath = CreateLogPath(gamePath, saveLogsToGameFolder);
        // The log is started even for an invalid game path, since CreateLogPath then falls back to
        // the temp folder.
        AppendLogLine(logPath, $"[INSTALL START] Repo: {ModRepositoryPath}");
        AppendLogLine(logPath, $"[PLAN] Files planned: {plan.Count}");
        AppendLogLine(logPath, $"[SCHEMA VALIDATION] actions={schemaValidation.ActionsChecked}, errors={schemaValidation.Errors.Count}");

        // 如果有错误，停止安装
        if (errors.Count > 0)
        {
            foreach (var error in errors) AppendLogLine(logPath, $"[ERROR] {error}");
            // Nothing has been copied or backed up at this point, so the count is zero.
            return new InstallResult(0, plan.Count, logPath, errors, warnings);
        }

        if (backupConfigs)
        {
            var configDir = Path.Combine(gamePath, "res_mods", AppStorage.ConfigRootName);
            if (Directory.Exists(configDir))
            {
                // The name has one-second resolution, so two installs in the same second share a
                // folder, and CopyFolderIfMissing keeps the first copy of each file.
                var backupPath = Path.Combine(gamePath, "res_mods", AppStorage.BackupRootName, $"BeforeInstall_{DateTime.Now:yyyyMMdd_HHmmss}");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    CopyFolderIfMissing(configDir, backupPath);
                    AppendLogLine(logPath, $"[BACKUP] Saved original configs to {backupPath}");
                }
                catch (Exception ex)
                {
                    // A failed backup is only a warning; the install goes on.
                    warnings.Add($"配置备份失败: {ex.Message}");
                    AppendLogLine(logPath, $"[BACKUP FAILED] {ex.Message}");
                }
            }
        }

        // 提前读取旧的清单，确保文件在安装过程中被覆盖后，仍能清理掉新清单里不存在但是旧清单里有的文件
        var previousManifest = ReadInstalledManifest(gamePath, warnings, logPath);

        // 使用事务包裹核心拷贝逻辑
        using var transaction = new InstallTransaction(gamePath, msg => AppendLogLine(logPath, msg));

        try
        {
            // If the token is already cancelled, Task.Run throws OperationCanceledException at
            // once, which takes the rollback path.
            await Task.Run(() =>
            {
                var totalFiles = plan.Count;
                // Streaming pipeline: 内存友好的并行读取与串行写入
                // 使用 BlockingCollection 做有界缓冲，避免把整包 mod 内容加载进 byte[]
                var boundedCapacity = 32; // 缓冲队列最大项数
                // Each entry holds a whole file's bytes, so memory is bounded by about 32 buffered
                // files plus the four being read.
                using var queue = new BlockingCollection<(ModFileEntry Plan, byte[]? Bytes, Exception? Error)>(boundedCapacity);

                // Producer: 并发读取文件字节
                const int readerThreads = 4;
                var producers = Enumerable.Range(0, readerThreads).Select(readerIndex => Task.Run(() =>
                {
                    // Reader k takes plan indexes k, k+4, k+8 and so on. The writer therefore sees
                    // files interleaved across readers, not in plan order.
                    foreach (var item in plan.Where((_, index) => index % readerThreads == readerIndex))
                    {
                        if (ct.IsCancellationRequested) break;
                        try
                        {
                            var bytes = File.ReadAllBytes(item.SourcePath);
                            // Add 会在队列满时阻塞生产者（自动流量控制）
                            queue.Add((item, bytes, null), ct);
                        }
                        catch (Exception e)
                        {
                            // A read failure travels as an error entry, so the writer turns it
                            // into a warning instead of the reader task faulting.
                            queue.Add((item, null, e), ct);
                        }
                    }
                }, ct)).ToArray();

                // 当所有生产者完成后，调用 CompleteAdding()
                var waiter = Task.Run(() =>
                {
                    // Reader exceptions are swallowed so CompleteAdding is still reached. Without
                    // that, the writer's enumeration would wait forever once the queue drained.
                    try { Task.WaitAll(producers); } catch { }
                    queue.CompleteAdding();
                }, ct);

                // Consumer: 单线程消费并写入磁盘
                try
                {
                    // Ends when adding is complete and the queue is empty. On cancellation it
                    // throws OperationCanceledException, which the empty catch absorbs.
                    foreach (var (item, bytes, error) in queue.GetConsumingEnumerable(ct))
                    {
                        if (ct.IsCancellationRequested) break;
                        if (error != null)
                        {
                            lock (warnings) warnings.Add($"读取失败 {item.RelativePath}: {error.Message}");
                            continue;
                        }

                        var target = Path.Combine(gamePath, item.RelativePath);
                        var targetDir = Path.GetDirectoryName(target);
                        // The directory and the path are handed to the transaction before the
                        // write, so they are recorded even if the write then fails.
                        if (!string.IsNullOrWhiteSpace(targetDir)) transaction.EnsureDirectory(targetDir);
                        transaction.RecordTouch(item.RelativePath);
                        try
                        {
                            File.WriteAllBytes(target, bytes!);
                            copied++;
                            // XVMCore and ModMgr files are grouped under one "_Configs" key rather
                            // than their own ids.
                            var dictKey = item.ModId is "XVMCore" or "ModMgr" ? "_Configs" : item.ModId;
                            if (!copiedByMod.TryGetValue(dictKey, out var paths))
                            {
                                paths = new(StringComparer.OrdinalIgnoreCase);
                                copiedByMod[dictKey] = paths;
                            }
                            paths.Add(item.RelativePath);
                        }
                        catch (Exception e)
                        {
                            lock (warnings) warnings.Add($"写入失败 {item.RelativePath}: {e.Message}");
                        }

                        // Progress counts successful writes only, e.g. 50 of 200 written shows
                        // 25%. Math.Max keeps an empty plan from dividing by zero.
                        progress?.Report($"[{copied * 100 / Math.Max(1, totalFiles)}%] {item.RelativePath}");
                    }
                }
                catch (OperationCanceledException)
                {
                }

            }, ct);

            // Per-file read and write failures become warnings and still commit. A cancel seen
            // inside the loop only stops copying, so it is raised here and rolls everything back.
            ct.ThrowIfCancellationRequested();
            EmitStage(InstallTransactionStage.PayloadCopied);
            ApplyModOptions(gamePath, selected, copiedByMod, logPath, transaction);
            EmitStage(InstallTransactionStage.OptionsApplied);
            RemoveStaleManagedFiles(gamePath, previousManifest, copiedByMod, logPath, transaction);
            EmitStage(InstallTransactionStage.StaleCleanupCompleted);
            WriteInstalledManifest(gamePath, copiedByMod, modNames, transaction);
            EmitStage(InstallTransactionStage.ManifestSaved);
            if (deployUninstaller)
            {
                DeployUninstaller(gamePath, warnings, logPath, transaction);
                EmitStage(InstallTransactionStage.UninstallerDeployed);
            }

            // A second check catches a cancel that arrives during the post-copy steps, before
            // anything is committed.
            ct.ThrowIfCancellationRequested();
            transaction.Commit();
        }
        catch (OperationCanceledException)
        {
            AppendLogLine(logPath, "[INSTALL INTERRUPTED] User cancelled.");
            transaction.Rollback();
            // Rethrown, so the caller sees the cancellation and gets no InstallResult.
            throw;
        }
        catch (Exception ex)
        {
            AppendLogLine(logPath, $"[INSTALL FAILED] Critical error: {ex}");
            transaction.Rollback();
            errors.Add($"安装过程崩溃: {ex.Message}");
            copied = 0; // 失败则复原，防止显示错误成功数
            // Cleared together with the count, so the result reports zero files for a rolled-back
            // install.
            copiedByMod.Clear();
        }

        // Errors at this point can only come from the catch above, because earlier errors already
        // returned.
        if (errors.Count > 0)
        {
            AppendLogLine(logPath, $"[INSTALL FAILED] Errors: {errors.Count}");
            return new InstallResult(0, plan.Count, logPath, errors, warnings);
        }

        // Cache cleanup runs after commit and outside the transaction, so a later failure cannot
        // restore deleted caches.
        if (clearGameCache)
        {
            var cacheDir = Path.Combine(gamePath, "cache");
            ClearCacheDirectory(cacheDir, logPath, "[CACHE CLEANUP] Clearing local game cache...");
        }

        if (clearXvmCache)
        {
            var xvmCacheDir = Path.Combine(gamePath, "res_mods", "mods", "xvm", "cache");
            ClearCacheDirectory(xvmCacheDir, logPath, "[CACHE CLEANUP] Clearing XVM local statistical cache...");
            var xvmConfigCacheDir = Path.Combine(gamePath, "res_mods", "configs", "xvm", "cache");
            ClearCacheDirectory(xvmConfigCacheDir, logPath, "[CACHE CLEANUP] Clearing XVM config cache...");
            var xvmRootCacheDir = Path.Combine(gamePath, "xvm", "cache");
            ClearCacheDirectory(xvmRootCacheDir, logPath, "[CACHE CLEANUP] Clearing XVM root cache...");
        }

        if (clearDownloads)
        {
            var archives = Path.Combine(gamePath, "mods", "archives");
            ClearCacheDirectory(archives, logPath, "[CACHE CLEANUP] Clearing temp archives...");
            var downloadsDir = Path.Combine(gamePath, "mods", "downloads");
            ClearCacheDirectory(downloadsDir, logPath, "[CACHE CLEANUP] Clearing temp downloads...");
        }

        AppendLogLine(logPath, $"[COMPLETED] Successfully copied {copied} files, errors: {errors.Count}");
        return new InstallResult(copied, plan.Count, logPath, errors, warnings);
    }

    /// <summary>
    /// The log goes to the game's installer folder when asked and the game folder exists, else to
    /// the temporary folder; either way it lies outside the transaction and survives a rollback.
    /// </summary>
    private static string CreateLogPath(string gamePath, bool toGameFolder)
    {
        // The game folder is used only when it exists; otherwise the log goes under the temp path.
        var folder = toGameFolder && Directory.Exists(gamePath)
            ? Path.Combine(gamePath, InstallerPaths.MetadataFolderName, "Logs")
            : Path.Combine(Path.GetTempPath(), "SLModpackInstaller", "Logs");
        Directory.CreateDirectory(folder);
        // The GUID suffix keeps two logs started in the same second from colliding.
        return Path.Combine(folder, $"install_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.log");
    }

    private static void CopyFolderIfMissing(string source, string destination)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            // Existing destination files are never overwritten, so a repeated backup into the same
            // folder keeps the older copies.
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Reads the manifest of the previous install; a missing or unreadable one gives null, so no
    /// stale file is removed.
    /// </summary>
    private InstallManifest? ReadInstalledManifest(string gameRoot, ICollection<string> warnings, string logPath)
    {
        var manifestPath = CombineUnderRoot(gameRoot, Path.Combine(InstallerPaths.MetadataFolderName, InstallerPaths.InstalledModsManifestFileName), "installed mods manifest");
        // No manifest means a first install, so nothing is treated as stale.
        if (!File.Exists(manifestPath)) return null;
        try { return JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(manifestPath)); }
        catch (Exception ex)
        {
            var error = "Failed to read the installed mods manifest: " + ex.Message;
            // A corrupt manifest is only a warning; the install continues without stale cleanup.
            warnings.Add(error);
            AppendLogLine(logPath, error);
            return null;
        }
    }

    private void ClearCacheDirectory(string directory, string logPath, string message)
    {
        // A missing folder is skipped silently, with no log line.
        if (!Directory.Exists(directory)) return;
        AppendLogLine(logPath, message);
        TryDeleteDirectory(directory, logPath, directory);
    }

    /// <summary>
    /// Copies Tools/ to &lt;game&gt;\ModUninstaller\Uninstaller\, where the uninstaller finds the
    /// game two levels up. The folder is captured first, so a rollback restores it.
    /// </summary>
    private void DeployUninstaller(string gamePath, ICollection<string> warnings, string logPath, InstallTransaction transaction)
    {
        if (!Directory.Exists(_toolsRoot))
        {
            // A missing tools folder is only a warning and does not fail or roll back the install.
            warnings.Add("Uninstaller not deployed, tools folder not found: " + _toolsRoot);
            AppendLogLine(logPath, "[UNINSTALLER] Tools folder not found: " + _toolsRoot);
            return;
        }

        var destination = CombineUnderRoot(gamePath, Path.Combine(InstallerPaths.UninstallerRootFolderName, InstallerPaths.UninstallerFolderName), "uninstaller folder");
        // The destination is captured before the parent is created and the files are copied over
        // it.
        transaction.CaptureDirectory(destination);
        transaction.EnsureDirectory(Path.GetDirectoryName(destination)!);
        CopyDirectoryRecursive(_toolsRoot, destination);
        AppendLogLine(logPath, "[UNINSTALLER] Deployed to " + destination);
    }
}
