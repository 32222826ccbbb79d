namespace MIREBEX.Agent.Estate;

// What the Duplicates page paints: this PC's own groups plus the ones another PC found
internal static class PageSets
{
    public static List<ReportGroup> Groups() =>
        With(Report.Load()?.Groups);

    // Our own groups first, the duplicates not already among them after - a hint never
    // steps in between two things the user can decide
    public static List<ReportGroup> With(List<ReportGroup>? own)
    {
        own ??= new();
        var found = ForeignFindings.Load();

        // With nothing found elsewhere, the caller's own list is handed back unchanged.
        if (found is not { Groups.Count: > 0 })
            return own;

        var ours = own.Select(static g => g.Key).ToHashSet();

        var merged = new List<ReportGroup>();
        merged.AddRange(own);
        // A group whose key matches one of ours is dropped, so the same set never shows twice.
        merged.AddRange(found.Groups.Where(g => !ours.Contains(g.Key)));

        return merged;
    }
}
