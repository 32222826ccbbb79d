namespace MIREBEX.Agent;

/// <summary>What one folder holds: allocated bytes, files, the subfolders that couldn't be read,
/// and whether the folder itself was denied or is a link.</summary>
readonly record struct FolderTotals(long Bytes, long Files, int Unreadable, bool Denied, bool Link)
{
    /// <summary>A folder that couldn't be listed.</summary>
    public static readonly FolderTotals DeniedTotals = new(0, 0, 0, true, false);

    /// <summary>A link to a folder, which isn't followed and adds nothing.</summary>
    public static readonly FolderTotals LinkTotals = new(0, 0, 0, false, true);

    /// <summary>These totals with a subfolder's added: a denied subfolder counts as one unreadable.</summary>
    public FolderTotals With(FolderTotals child) => this with
    {
        Bytes = Bytes + child.Bytes,
        Files = Files + child.Files,
        Unreadable = Unreadable + child.Unreadable + (child.Denied ? 1 : 0),
    };
}

/// <summary>One folder's size as the page shows it; no bytes while it hasn't been measured.</summary>
internal sealed record FolderSizeView(string Folder, long? Bytes, long? Files, int Unreadable, bool Denied, bool Link, DateTime? MeasuredUtc);

/// <summary>A folder asked about, its subfolders, and whether more is still being measured.</summary>
internal sealed record FolderSizesView(string Folder, FolderSizeView? Total, List<FolderSizeView> Subfolders, bool Pending);

internal static class ListingPlan
{
    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or lies beneath it, ignoring case.</summary>
    public static bool IsUnder(string path, string folder)
    {
        var f = folder.TrimEnd('\\', '/');
        return path.StartsWith(f, StringComparison.OrdinalIgnoreCase)
            && (path.Length == f.Length || path[f.Length] is '\\' or '/');
    }
}

/// <summary>What a scan of one drive counted.</summary>
internal sealed record DriveScan(long Files, long Bytes);
