/*
 * Chooses between a command-line uninstall and the WPF window at startup. Main first hands the
 * arguments to TryRunCliMode; that method returns false only when there are no arguments or no
 * "--mods" token, and in that case the App is created and run. Otherwise the CLI path resolves the
 * game root from the program's own folder and matches the requested names against the installed
 * mods. It then uninstalls them and reports to the console, keeping an in-memory log that is saved
 * to the service's log path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using ModPackUninstaller.Services;

namespace ModPackUninstaller;

public static class Program
{
    [STAThread]
    public static void Main(string[] args = null)
    {
        if (TryRunCliMode(args))
            return;

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static bool TryRunCliMode(string[] args)
    {
        if (args == null || args.Length == 0)
            return false;

        // "--uninstall" may appear anywhere and in any letter case, but "--mods" must match
        // exactly.
        bool uninstallMods = args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
        int separatorIndex = Array.FindIndex(args, a => a == "--mods");
        if (separatorIndex < 0)
            return false;

        // Every argument after "--mods" is treated as a mod name. With "--uninstall --mods A.pak
        // B.pak" the index is 1 and the names are A.pak and B.pak; with "--mods A.pak
        // --uninstall", "--uninstall" also becomes a name, matches no mod and is dropped.
        var modNames = args[(separatorIndex + 1)..];

        var logBuilder = new StringBuilder();
        logBuilder.AppendLine($"=== ModPack Uninstaller CLI Log - {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
        logBuilder.AppendLine("Mode: Console (--mods)");
        logBuilder.AppendLine($"Requested mods: {string.Join(", ", modNames)}");

        // Stays null until the service supplies LogPath, so errors raised before that point reach
        // only stderr and are not written to a file.
        string logPath = null;

        void AppendLog(string message)
        {
            logBuilder.AppendLine(message);
        }

        void WriteError(string message)
        {
            logBuilder.AppendLine($"ERROR: {message}");
            // Each call rewrites the whole file from the builder, so two errors in a row leave one
            // file holding both lines.
            SaveLog();
            Console.Error.WriteLine("ERROR: " + message);
            Console.Error.WriteLine($"로그 파일: {logPath}");
        }

        void SaveLog()
        {
            if (string.IsNullOrWhiteSpace(logPath)) return;
            // Write failures are swallowed, so a failed log write never stops the uninstall or
            // hides the console report.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.WriteAllText(logPath, logBuilder.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        if (!uninstallMods)
        {
            WriteError("--uninstall 파라미터가 필요합니다. 예: --uninstall --mods ModName.pak");
            return true;
        }

        if (modNames.Length == 0)
        {
            WriteError("--mods 뒤에 제거할 모드 파일명을 지정하세요. 예: --uninstall --mods ModName.pak");
            return true;
        }

        try
        {
            AppendLog($"BaseDirectory: {AppContext.BaseDirectory}");

            var gamePath = UninstallerPathResolver.ResolveGameRoot(AppContext.BaseDirectory);
            AppendLog($"ResolvedGamePath: {gamePath}");

            var service = new ModUninstallService(gamePath, AppContext.BaseDirectory);
            logPath = service.LogPath;
            AppendLog($"LogPath: {logPath}");

            var installedMods = service.LoadInstalledMods();
            AppendLog($"InstalledMods: {string.Join(", ", installedMods.Select(m => m.DisplayName ?? m.Name))}");

            // Each requested name maps to the first installed mod whose Name matches ignoring
            // case, and names with no match are dropped. The result follows request order, and a
            // name given twice yields the same mod twice.
            var selectedMods = modNames
                .Select(name => installedMods.FirstOrDefault(m =>
                    string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                .Where(m => m != null)
                .ToList();

            if (selectedMods.Count == 0)
            {
                WriteError($"파라미터: {string.Join(", ", modNames)} 에 드어맞는 모드를 찾지 못했습니다.");
                WriteError($"사용 가능한 모드: {string.Join(", ", installedMods.Select(m => m.Name))}");
                return true;
            }

            var result = service.Uninstall(selectedMods);
            AppendLog($"UninstallResult: Success={result.Success}, FilesDeleted={result.FilesDeleted}, ErrorCount={result.Errors.Count}");
            if (result.Errors.Count > 0)
            {
                AppendLog("Errors:");
                foreach (var error in result.Errors)
                    AppendLog($" - {error}");
            }
            SaveLog();

            Console.WriteLine("=== ModPack Uninstaller CLI ===");
            Console.WriteLine($"게임 경로: {gamePath}");
            Console.WriteLine($"선택된 모드: {selectedMods.Count}개");
            Console.WriteLine($"결과: Success={result.Success}, FilesDeleted={result.FilesDeleted}, Errors={result.Errors.Count}");
            Console.WriteLine($"로그: {result.LogPath}");

            if (result.Errors.Count > 0)
            {
                foreach (var error in result.Errors.Take(20))
                    Console.WriteLine(" - " + error);
                // Every branch after "--mods" is found returns true, so the window never opens in
                // CLI mode, whatever the outcome.
                return true;
            }

            return true;
        }
        catch (System.Exception ex)
        {
            // ToString includes the stack trace, and the log is saved only if the service was
            // created before the failure.
            WriteError(ex.ToString());
            return true;
        }
    }
}
