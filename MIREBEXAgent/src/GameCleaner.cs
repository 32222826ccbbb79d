namespace MIREBEX.Agent;

// Clean actions for the games report.
// Every path that still exists is checked by GameSafety.Refuse; crash dump
// items only touch .dmp files. All removals go to the recycle bin.
internal static class GameCleaner
{
    /// <summary>
    /// Recheck runs first so a stale report item is refused before any path is looked at.
    /// </summary>
    public static CleanResult Remove(GameItem item, GamePlaces env)
    {
        string? why = GameScanner.Recheck(item, env);
        if (why is not null) return new CleanResult(0, 0, why);

        var found = GameLibraries.Find(env);
        var ok = new List<string>();
        string? reason = null; string? firstRefused = null; int refused = 0;
        foreach (string path in item.Paths)
        {
            if (!Path.Exists(path)) continue;                          // already gone
            if (item.Kind == "dump" && !path.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
                continue;                                              // never widen to siblings
            // Only these kinds may name a whole folder; other kinds get the stricter file check.
            bool safeDir = item.Kind is "orphan" or "workshop" or "crash";
            string? block = GameSafety.Refuse(path, found.Games, env, found.SteamRoot, safeDir);
            if (block is not null)
            {
                // One refused path does not stop the others; only the first reason and path are
                // reported.
                reason ??= block; firstRefused ??= path; refused++;   // count, report one, clean the rest
            }
            else ok.Add(path);
        }
        // Returns the refusal only when nothing was cleanable; a partial clean reports success.
        if (ok.Count == 0 && reason is not null)
            return new CleanResult(0, 0, reason);

        var result = Recycler.RecyclePaths(ok);
        // Refused paths count as failures beside those the recycler could not move.
        int failed = result.Failed.Count + refused;
        return new CleanResult(result.RecycledBytes, failed,
            null,
            result.Failed.FirstOrDefault()?.Path ?? firstRefused,
            result.Failed.FirstOrDefault()?.Reason ?? reason);
    }
}
