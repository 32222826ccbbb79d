namespace MIREBEX.Agent;

/// <summary>
/// What the listing is looking at.
/// </summary>
internal enum ListingMode {
	/// <summary>The first sweep, and any situation the agent has no session to compare against.</summary>
	Walk,
	/// <summary>The session's receipts changed since the last listing.</summary>
	Changed,
	/// <summary>The session's receipts did not change.</summary>
	Unchanged,
	/// <summary>The resting monitor's idle look.</summary>
	Resting,
	/// <summary>The folder watcher, noticing one folder's changed files.</summary>
	Folder,
}
