/*
 * Nested types give the JSON shape of an install manifest: when the install happened and each
 * mod's id, title and file list. Fixed JSON property names keep the keys independent of any
 * serializer naming policy.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

#nullable enable

namespace ModPackInstaller.Services;

public partial class InstallService
{
	private class InstallManifest
	{
		[JsonPropertyName("ManifestVersion")]
		public int ManifestVersion { get; set; }

		[JsonPropertyName("InstalledAtUtc")]
		public DateTime InstalledAtUtc { get; set; }

		/// <summary>
		/// If the JSON has no "Mods" key, the initializer leaves an empty list instead of null.
		/// </summary>
		[JsonPropertyName("Mods")]
		public List<InstallManifestMod> Mods { get; set; } = new List<InstallManifestMod>();
	}

	private class InstallManifestMod
	{
		[JsonPropertyName("Id")]
		public string Id { get; set; } = "";

		[JsonPropertyName("Title")]
		public string Title { get; set; } = "";

		[JsonPropertyName("Files")]
		public List<string> Files { get; set; } = new List<string>();
	}
}
