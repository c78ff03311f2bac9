/*
 * Holds apply.json's version, the files to copy, and the files to delete.
 */
namespace ValdeTra;

public sealed class UpdateApplyManifest
{
	public string Version { get; set; } = string.Empty;

	public List<string> Files { get; set; } = [];

	public List<string> Delete { get; set; } = [];
}
