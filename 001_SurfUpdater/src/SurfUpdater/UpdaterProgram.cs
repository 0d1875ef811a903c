/*
 * Defines the update job and the source-generated JSON context that reads and writes it as
 * indented JSON, with each property's key fixed by its attribute.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SurfUpdater;

// Source-generated JSON context for the update job.
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(UpdaterJob))]
internal partial class UpdaterJsonContext : JsonSerializerContext;

/// <summary>
/// Unset strings default to empty and Delete to an empty array, so a job missing those keys
/// deserializes without nulls.
/// </summary>
internal class UpdaterJob
{
	/// <summary>
	/// Keys come from these attributes, so renaming a property keeps the JSON format unchanged.
	/// </summary>
	[JsonPropertyName("parentPid")]
	public int ParentPid { get; set; }
	[JsonPropertyName("appDir")]
	public string AppDir { get; set; } = "";
	[JsonPropertyName("appExe")]
	public string AppExe { get; set; } = "";
	[JsonPropertyName("stageDir")]
	public string StageDir { get; set; } = "";
	[JsonPropertyName("patchId")]
	public string PatchId { get; set; } = "";
	[JsonPropertyName("targetVersion")]
	public string TargetVersion { get; set; } = "";
	[JsonPropertyName("restart")]
	public bool Restart { get; set; }
	[JsonPropertyName("delete")]
	public string[] Delete { get; set; } = [];
	[JsonPropertyName("testFailAfter")]
	public int TestFailAfter { get; set; }
}
