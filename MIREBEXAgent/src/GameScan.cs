namespace MIREBEX.Agent;

// Runs the games check under a lock file so only one runs at a time, and
// saves the report unless the run was cancelled.
internal static class GameScan
{
    private static string LockPath => Path.Combine(AgentPaths.Home, "game-scan.lock");

    /// <summary>
    /// A check is due when there is no saved report or the last one is more than 20 hours old, so a
    /// daily run can drift a little earlier.
    /// </summary>
    public static bool Due(GameMode mode) =>
        mode.On && (GameReport.Load() is not { } r || DateTime.UtcNow - r.ScannedAtUtc > TimeSpan.FromHours(20));

    public static GameReport? RunAndSave(AgentConfig cfg, CancellationToken ct = default)
    {
        Directory.CreateDirectory(AgentPaths.Home);
        FileStream l;
        // FileShare.None makes a second open fail while a scan holds the file, and DeleteOnClose
        // removes it when the scan ends.
        try { l = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (IOException) { return null; }                           // another scan is running
        using (l)
        {
            var g = GameScanner.Run(GamePlaces.Current(cfg), ct);
            // The log line is written even for a cancelled run, whose counts may be partial.
            if (!ct.IsCancellationRequested) g.Save();                  // interrupted: keep the older page
            AgentPaths.AppendLog($"games check: {g.Games.Count} game(s), {g.Items.Count(i => !i.Info)} item(s), {Format.Bytes(g.Items.Where(i => i.Suggested).Sum(i => i.Bytes))} checked, in {g.DurationSec:N0} s");
            return g;
        }
    }

    public static bool IsRunning()
    {
        if (!File.Exists(LockPath)) return false;
        // Opening succeeds only when no scan holds the lock; this probe also deletes the leftover
        // file on close.
        try { using var l = new FileStream(LockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); return false; }
        catch (FileNotFoundException) { return false; }                // the scan ended after the check
        catch (IOException) { return true; }
    }
}
