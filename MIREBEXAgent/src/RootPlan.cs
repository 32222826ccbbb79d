namespace MIREBEX.Agent;

/// <summary>
/// Everything the scan pass decided about one watch root before it touched the catalog.
/// </summary>
internal sealed class RootPlan
{
    /// <summary>
    /// Required, so every plan must be created with its watch root set; the other members are
    /// filled in while the scan pass decides.
    /// </summary>
    public required string Root { get; init; }
    public ListingMode Mode { get; set; }
    /// <summary>
    /// Nullable, so a plan can exist with no journal identity recorded.
    /// </summary>
    public ulong? JournalId { get; set; }
    public long Usn { get; set; }
    /// <summary>
    /// Kept as UTC.
    /// </summary>
    public DateTime FullWalkUtc { get; set; }
    /// <summary>Folders under the root whose index might exist.</summary>
    public List<string> Only { get; } = new();
    /// <summary>
    /// The catalog's copy of those folders, bulk-loaded up front.
    /// </summary>
    public MIREBEX.Core.ScanEngine.RootListing? Listing { get; set; }
    public int ChangedFolders { get; set; }
    public int Changes { get; set; }
    /// <summary>How the mode was chosen, for the log.</summary>
    public string Why { get; set; } = "";
}
