namespace MIREBEX.Agent;

/// <summary>
/// How much of this receipt's pictures are on disk. A subset counts as unfinished, not found.
/// </summary>
internal enum MediaOnDisk {
	/// <summary>No pictures, or none of them. Nothing to mark.</summary>
	None,
	/// <summary>Every one the receipt names is in the pictures folder.</summary>
	Found,
	/// <summary>Some, but not all: a gap to fetch.</summary>
	Unfinished,
}
