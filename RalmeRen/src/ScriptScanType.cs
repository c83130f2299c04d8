namespace RalmeRen;

/// <summary>
/// Which part of the scripts tree a scan covers, in the order of <see cref="ScriptScanner.TypeNames"/>.
/// </summary>
public enum ScriptScanType
{
	Weapons,
	Classes,
	Lib,
	/// <summary>Files directly under the scripts root.</summary>
	Scripts,
	/// <summary>The whole tree.</summary>
	All,
}
