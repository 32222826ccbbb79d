namespace MIREBEX.Agent;

/// <summary>
/// The heartbeat's phase vocabulary, kept in one place.
/// </summary>
internal static class ScanPhase {
	/// <summary>
	/// These strings go out in heartbeats, so renaming one changes what is reported.
	/// </summary>
	public const string Listing = "listing";
	public const string Checking = "checking";
	public const string Comparing = "comparing";
	public const string Finishing = "finishing";
}
