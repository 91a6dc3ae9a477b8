/*
 * Records each change an install makes inside one game folder so that it can be undone. Callers
 * capture files and directories before changing them, and create or move folders through this
 * class. Every path is checked against the game root, and existing content is copied to a
 * temporary folder unique to this transaction. Commit keeps the changes and deletes the backups.
 * Rollback, which Dispose also runs if nothing was committed, restores captured directories,
 * reverses moves, restores or deletes captured files, then removes empty folders it created, in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ModPackInstaller.Services;

internal sealed class InstallTransaction : IDisposable
{
    /// <summary>
    /// Keys are full paths compared case-insensitively, so one file given with different casing is
    /// captured only once.
    /// </summary>
    private readonly Dictionary<string, BackupRecord> _fileBackups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps capture order. Its count names each backup file, and rollback walks it in reverse.
    /// </summary>
    private readonly List<string> _capturedFiles = [];
    private readonly Dictionary<string, DirectoryRecord> _directoryBackups = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _capturedDirectories = [];
    private readonly List<MoveRecord> _movedDirectories = [];
    /// <summary>
    /// Holds only folders that EnsureDirectory created itself. Rollback deletes those that are left
    /// empty.
    /// </summary>
    private readonly HashSet<string> _createdDirectoryTree = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _gameRoot;
    private readonly string _backupRoot;
    private readonly Action<string> _log;
    /// <summary>
    /// Set by Commit or Rollback. After that, Rollback and Dispose do nothing.
    /// </summary>
    private bool _completed;

    public InstallTransaction(string gameRoot, Action<string> log)
    {
        // Trailing separators are trimmed so EnsureInsideGameRoot can append exactly one separator
        // for its prefix check.
        _gameRoot = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A fresh GUID keeps each transaction's backups apart from any other run.
        _backupRoot = Path.Combine(Path.GetTempPath(), "SLModpackInstaller", Guid.NewGuid().ToString("N"));
        _log = log;
        Directory.CreateDirectory(_backupRoot);
    }

    public void EnsureDirectory(string path)
    {
        var fullPath = EnsureInsideGameRoot(path, "Directory path");
        if (Directory.Exists(fullPath))
        {
            return;
        }

        // Walks upward from the target, stopping at the first existing folder or at the game root.
        // For a target root\a\b\c where root\a exists, it pushes c then b, so popping creates b
        // before c.
        var missing = new Stack<string>();
        var cursor = fullPath;
        while (!Directory.Exists(cursor) && !string.Equals(cursor, _gameRoot, StringComparison.OrdinalIgnoreCase))
        {
            missing.Push(cursor);
            // GetDirectoryName returns null at a filesystem root, so the walk cannot go past the
            // top.
            var parent = Path.GetDirectoryName(cursor) ?? throw new InvalidDataException("A target path cannot use a filesystem root as its parent.");
            cursor = parent;
        }

        while (missing.Count > 0)
        {
            var directory = missing.Pop();
            Directory.CreateDirectory(directory);
            _ = _createdDirectoryTree.Add(directory);
        }
    }

    public void CaptureFile(string path)
    {
        var fullPath = EnsureInsideGameRoot(path, "File path");
        // Only the first capture counts, so the backup holds the state from before any change in
        // this transaction.
        if (_fileBackups.ContainsKey(fullPath))
        {
            return;
        }

        // A missing file is still recorded, so rollback deletes whatever the install later creates
        // there.
        var existed = File.Exists(fullPath);
        string? backup = null;
        if (existed)
        {
            var backupDirectory = Path.Combine(_backupRoot, "files");
            var entryIndex = _capturedFiles.Count;
            // Backups are named by position, so the fourth captured file becomes 00003.bak.
            // Same-named files from different folders cannot clash.
            backup = Path.Combine(backupDirectory, entryIndex.ToString("D5") + ".bak");
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(fullPath, backup, overwrite: true);
        }

        _fileBackups[fullPath] = new BackupRecord(existed, backup);
        _capturedFiles.Add(fullPath);
    }

    /// <summary>
    /// If relativePath is absolute, Path.Combine returns it unchanged, but CaptureFile's root check
    /// still applies.
    /// </summary>
    public void RecordTouch(string relativePath) => CaptureFile(Path.Combine(_gameRoot, relativePath));

    public void CaptureDirectory(string path)
    {
        var fullPath = EnsureInsideGameRoot(path, "Directory path");
        if (_directoryBackups.ContainsKey(fullPath))
        {
            return;
        }

        var existed = Directory.Exists(fullPath);
        string? backup = null;
        if (existed)
        {
            var backupDirectory = Path.Combine(_backupRoot, "directories");
            var entryIndex = _capturedDirectories.Count;
            backup = Path.Combine(backupDirectory, entryIndex.ToString("D5"));
            CopyDirectory(fullPath, backup);
        }

        _directoryBackups[fullPath] = new DirectoryRecord(existed, backup);
        _capturedDirectories.Add(fullPath);
    }

    public void MoveDirectory(string source, string destination)
    {
        var sourcePath = EnsureInsideGameRoot(source, "Move source");
        var destinationPath = EnsureInsideGameRoot(destination, "Move destination");
        if (!Directory.Exists(sourcePath))
        {
            throw new DirectoryNotFoundException("Cannot move missing directory: " + sourcePath);
        }

        // Refusing an existing destination means undoing the move never has to overwrite anything.
        if (Directory.Exists(destinationPath) || File.Exists(destinationPath))
        {
            throw new IOException("Move destination already exists: " + destinationPath);
        }

        // Parents are created through EnsureDirectory so rollback can remove them again.
        EnsureDirectory(Path.GetDirectoryName(destinationPath)!);
        Directory.Move(sourcePath, destinationPath);
        // The move is recorded only after Directory.Move succeeds, so rollback never reverses a
        // move that did not happen.
        _movedDirectories.Add(new MoveRecord(sourcePath, destinationPath));
    }

    public void Commit()
    {
        _completed = true;
        Cleanup();
    }

    public void Rollback()
    {
        if (_completed)
        {
            return;
        }

        _log("Rolling back all changes made after the original game files were backed up.");

        // Each directory is deleted as it is now and then, if it existed before, rebuilt from its
        // backup. Later captures are undone first.
        foreach (var directory in _capturedDirectories.AsEnumerable().Reverse())
        {
            try
            {
                var record = _directoryBackups[directory];
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }

                if (record.Existed)
                {
                    EnsureDirectory(Path.GetDirectoryName(directory)!);
                    CopyDirectory(record.BackupPath!, directory);
                }
            }
            catch (Exception exception)
            {
                _log("Rollback could not restore directory " + directory + ": " + exception.Message);
            }
        }

        // Moves are undone after directory restores. A move whose destination is gone is skipped,
        // and one whose source has reappeared is refused rather than merged.
        foreach (var move in _movedDirectories.AsEnumerable().Reverse())
        {
            try
            {
                if (!Directory.Exists(move.Destination))
                {
                    continue;
                }

                if (Directory.Exists(move.Source))
                {
                    throw new IOException("Cannot roll back a directory move because the original source already exists.");
                }

                EnsureDirectory(Path.GetDirectoryName(move.Source)!);
                Directory.Move(move.Destination, move.Source);
            }
            catch (Exception exception)
            {
                _log("Rollback could not move directory back to " + move.Destination + ": " + exception.Message);
            }
        }

        // Files that existed are copied back from their backup. Files that did not exist are
        // deleted.
        foreach (var file in _capturedFiles.AsEnumerable().Reverse())
        {
            try
            {
                var record = _fileBackups[file];
                if (record.Existed)
                {
                    EnsureDirectory(Path.GetDirectoryName(file)!);
                    File.Copy(record.BackupPath!, file, overwrite: true);
                }
                else if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception exception)
            {
                _log("Rollback could not restore file " + file + ": " + exception.Message);
            }
        }

        // Ordering by descending length removes children before their parents. Only empty folders
        // are deleted, so restored content stays.
        foreach (var directory in _createdDirectoryTree.OrderByDescending(path => path.Length))
        {
            try
            {
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception exception)
            {
                _log("Rollback could not remove empty directory " + directory + ": " + exception.Message);
            }
        }

        // The backups are deleted even when some restores failed. Those failures were only logged.
        _completed = true;
        Cleanup();
    }

    public void Dispose()
    {
        if (!_completed)
        {
            Rollback();
        }
    }

    private string EnsureInsideGameRoot(string path, string description)
    {
        var fullPath = Path.GetFullPath(path);
        // Appending a separator means a root of C:\Game accepts C:\Game\x but not C:\GameMods\x.
        if (!string.Equals(fullPath, _gameRoot, StringComparison.OrdinalIgnoreCase) &&
            !fullPath.StartsWith(_gameRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(description + " is outside the game folder.");
        }

        return fullPath;
    }

    private void Cleanup()
    {
        try
        {
            if (Directory.Exists(_backupRoot))
            {
                Directory.Delete(_backupRoot, recursive: true);
            }
        }
        catch (Exception exception)
        {
            _log("Could not remove temporary backup folder: " + exception.Message);
        }
    }

    /// <summary>
    /// Copies recursively and overwrites files of the same name. Entries in the destination that
    /// are absent from the source are left in place.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }

    /// <summary>
    /// BackupPath is null whenever Existed is false, so it is read only when Existed is true.
    /// </summary>
    private sealed record BackupRecord(bool Existed, string? BackupPath);
    private sealed record DirectoryRecord(bool Existed, string? BackupPath);
    private sealed record MoveRecord(string Source, string Destination);
}
