using System.Collections.Generic;

namespace ModPackUninstaller.Services
{
    /// <summary>
    /// Files is a mutable list, so holders can change the record's contents.
    /// </summary>
    public record InstalledMod(string Id, string Title, List<string> Files);

    public record UninstallResult(int FilesDeleted, string LogPath, List<string> Errors);
}
