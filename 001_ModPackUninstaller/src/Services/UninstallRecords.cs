using System.Collections.Generic;

namespace ModPackUninstaller.Services
{
    /// <summary>
    /// Files is a mutable list, so holders can change the record's contents.
    /// </summary>
    public record InstalledMod(string Id, string Title, List<string> Files)
    {
        // The name the list shows and the command line's --mods matches.
        public string Name => Id;
        public string DisplayName => Title;
    }

    public record UninstallResult(int FilesDeleted, string LogPath, List<string> Errors)
    {
        public bool Success => Errors.Count == 0;
    }
}
