namespace RalmeRen;

/// <summary>Access a folder right grants: "r", "w" or "rw".</summary>
[Flags]
public enum FolderAccess
{
	None = 0,
	Read = 1,
	Write = 2,
	ReadWrite = Read | Write,
}
