/*
 * Builds a map from each selected operation's relative path to the content to install, made by
 * merging the operation's source file with the repository file resolved for it. Operations whose
 * path does not parse, or that have no repository file, are skipped without any message. If the
 * merge throws, the raw repository bytes are used instead, and if that read also fails the entry
 * is left out. Each event is added to errors and logged under errorPrefix.
 */
using System.IO;
using System.IO.Compression;
namespace ModPackInstaller.Services;

public partial class InstallService
{
    private Dictionary<string, PayloadSource> LoadSelectedFileContents(
        string tempDir,
        IEnumerable<ModFileEntry> selectedOperations,
        ICollection<string> errors,
        string errorPrefix)
    {
        // Keys ignore case, so paths that differ only in case share one entry, and the later
        // operation overwrites the earlier one.
        var fileContents = new Dictionary<string, PayloadSource>(StringComparer.OrdinalIgnoreCase);

        foreach (var op in selectedOperations)
        {
            if (!TryParsePackageFileName(op.RelativePath, out var setName, out var desc, out var subPath))
                continue;

            var repo = ResolveGuiFile(tempDir, setName, desc, subPath);
            if (repo is null)
                continue;

            try
            {
                var content = MergeJsonFiles(op.SourcePath, repo.Path, out var unzipped);
                fileContents[op.RelativePath] = new PayloadSource(content, repo.Description);

                // This note goes into errors even though the merge succeeded.
                if (unzipped)
                {
                    var msg = $"[UNZIPPED] {subPath}";
                    errors.Add(msg);
                    AppendLogLine(errorPrefix, msg);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The fallback keeps the repository file unmerged and marks its description so
                    // it can be told apart from merged content.
                    fileContents[op.RelativePath] = new PayloadSource(File.ReadAllBytes(repo.Path), repo.Description + "(read-fallback)");

                    var msg = $"[FALLBACK] {subPath} — {ex.Message}";
                    errors.Add(msg);
                    AppendLogLine(errorPrefix, msg);
                }
                catch (Exception fallbackEx)
                {
                    var msg = $"[ERROR] {subPath}: {fallbackEx.Message}";
                    errors.Add(msg);
                    AppendLogLine(errorPrefix, msg);
                }
            }
        }

        return fileContents;
    }
}
