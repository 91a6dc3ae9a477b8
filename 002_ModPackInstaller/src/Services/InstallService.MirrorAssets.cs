using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ModPackInstaller.Models;

namespace ModPackInstaller.Services;

public partial class InstallService
{
	private void CopyTreeToOppositeSideAndMirror(
		string bepInExRoot,
		IEnumerable<ModFileEntry> files,
		string logPath,
		InstallTransaction transaction)
	{
		// Materialise once so the list can be walked twice without re-running a lazy source.
		var fileList = files as IList<ModFileEntry> ?? files.ToList();
		// Paths the pack itself ships; candidates found here are owned by the pack and are left in
		// place.
		var destinationPaths = new HashSet<string>(
			fileList.Select(x => NormalizePath(x.RelativePath)),
			StringComparer.OrdinalIgnoreCase);

		var movedCopiedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var skippedAssetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var file in fileList)
		{
			var normalized = NormalizePath(file.RelativePath);
			// Group 1 is plugins or patchers and group 2 the rest of the path; case is ignored, as
			// in the sets.
			var match = Regex.Match(normalized, @"(?:^|[\\/])BepInEx[\\/](plugins|patchers)[\\/](.+)$", RegexOptions.IgnoreCase);
			if (!match.Success)
				continue;

			movedCopiedPaths.Add(match.Groups[1].Value + "|" + match.Groups[2].Value);
			skippedAssetPaths.Add(Path.Combine(match.Groups[1].Value, match.Groups[2].Value));
		}

		// One stamp per call, so every move and copy below lands under the same backup folder; the
		// six GUID hex characters keep two runs in the same second apart.
		var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);

		foreach (var movedCopy in movedCopiedPaths)
		{
			var parts = movedCopy.Split('|');
			var folderName = parts[0];
			var relativePath = parts[1];

			var mirrorRoot = CombineUnderRoot(
				bepInExRoot,
				Path.Combine("BepInEx", folderName, relativePath, "test_u", "somlwb", "gui", "test_folder"),
				"mirror root");
			var oppositeManaged = Path.Combine(mirrorRoot, "VehicleManager");
			var mirroredManaged = Path.Combine(mirrorRoot, "test_assets");

			// Assets move only when both sibling folders exist under the mirror root.
			if (Directory.Exists(oppositeManaged) && Directory.Exists(mirroredManaged))
			{
				var relativeTarget = Path.Combine("BepInEx", "patchers", stamp, folderName, relativePath, "test_folder");
				var assetTarget = CombineUnderRoot(bepInExRoot, relativeTarget, "asset target");

				transaction.MoveDirectory(mirroredManaged, assetTarget);
				AppendLogLine(logPath, $"Moved mirrored assets from {folderName}\\{relativePath} to {assetTarget}");
			}
		}

		foreach (var assetPath in skippedAssetPaths)
		{
			if (!Directory.Exists(Path.Combine(bepInExRoot, "BepInEx", assetPath, "test_u", "somlwb", "gui", "test_folder")))
				continue;

			var candidatePaths = new List<string>();
			foreach (var assetName in SecondaryNameList)
			{
				candidatePaths.Add(Path.Combine("BepInEx", assetPath, "test_u", "somlwb", "gui", "test_folder", assetName));
			}
			candidatePaths.Add(Path.Combine("BepInEx", assetPath, "VehicleManager"));

			foreach (var candidate in candidatePaths)
			{
				var relativeCopyPath = NormalizePath(candidate);
				if (destinationPaths.Contains(relativeCopyPath))
					continue;

				var mirroredMovesCopiesPath = CombineUnderRoot(bepInExRoot, relativeCopyPath, "mirrored file");
				if (!File.Exists(mirroredMovesCopiesPath))
					continue;

				var backupRelativePath = Path.Combine("BepInEx", "patchers", stamp, relativeCopyPath);
				var destinationPath = CombineUnderRoot(bepInExRoot, backupRelativePath, "backup target");

				// Both files are captured before copying and deleting, so rollback can restore the
				// source and any earlier file at the target.
				transaction.EnsureDirectory(Path.GetDirectoryName(destinationPath));
				transaction.CaptureFile(destinationPath);
				transaction.CaptureFile(mirroredMovesCopiesPath);
				// Overwrite, since the shared stamp folder may already hold this path; its earlier
				// content was captured above.
				File.Copy(mirroredMovesCopiesPath, destinationPath, overwrite: true);
				File.Delete(mirroredMovesCopiesPath);

				AppendLogLine(logPath, "Copied mirrored " + relativeCopyPath + " into " + destinationPath);
			}
		}
	}
}
