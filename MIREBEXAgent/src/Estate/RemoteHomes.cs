/*
 * Clears the folders kept for other PCs on one background thread of the lowest priority. Start
 * launches Run once. Run waits out the start delay or a kick, then calls Sweep in a loop and
 * sleeps until the next kick, or for RetryEvery while some homes are waiting. Sweep sets aside
 * each home's mirror, deletes old mirror copies, retires empty homes and stale homes of PCs that
 * left, and records the rest as waiting. Renames and the InUse check share Gate. All deletion goes
 * through one Sweeper per round, which counts what it removed or left and rests after every Batch.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace MIREBEX.Agent.Estate;

/// <summary>
/// <para>
/// Cleans up the homes in the agent's <c>remote</c> folder, which are the copies of what other
/// PCs scan that this PC keeps. It waits two minutes after the start and then goes over them.
/// It runs again when it is kicked, and every half hour while some homes are still waiting.
/// </para>
/// <para>
/// It works alone and slowly. It deletes a batch of files, then rests, and it waits longer
/// while a game is on. It goes bottom-up, deleting the files before the folders that hold them.
/// A home that a scan is in, or whose scan lock is held, is not touched. A home with nothing
/// recorded in it is renamed with <c>.gone-</c>. The home of a PC that left the Estate is renamed
/// the same way once its newest file is thirty days old. The next round deletes the renamed homes.
/// </para>
/// </summary>
internal static partial class RemoteHomes
{
    /// <summary>
    /// A home that is thrown out is renamed with <c>.gone-</c> in front of its name, and the next
    /// round deletes it.
    /// </summary>
    internal const string Gone = ".gone-";

    /// <summary>
    /// Stays 0 until the first Start and is 1 after it; Interlocked.Exchange lets only the first
    /// caller see 0, so only one thread is ever launched.
    /// </summary>
    private static int started;

    /// <summary>
    /// The folder the homes are kept in: <c>remote</c> under the agent's home.
    /// </summary>
    private static string RemoteRoot =>
        Path.Combine(AgentPaths.Home, "remote");

    /// <summary>
    /// The file in a home that names the PC the home is kept for.
    /// </summary>
    internal static string TargetFile(string home) => Path.Combine(home, "target.json");

    /// <summary>
    /// The homes that the last round left waiting, and why.
    /// </summary>
    internal static IReadOnlyList<Waits> Waiting => waiting;

    public static void Start(CancellationToken ct)
    {
        if (Interlocked.Exchange(ref started, 1) == 1)
        {
            // one only
        }
        else
        {
            // A background thread does not keep the process alive, so a shutdown never waits for a
            // sweep.
            new Thread(() => Run(ct))
            {
                IsBackground = true,
                // it is work for when the computer has nothing else, and nothing is waiting for it
                Priority = ThreadPriority.Lowest,
                Name = "Talvevo: the homes of scans for other PCs",
            }.Start();
        }
    }

    /// <summary>
    /// The homes of scans for other PCs are looked after now, rather than at the next round.
    /// </summary>
    public static void Kick() => again.Set();

    private static void Run(CancellationToken ct)
    {
        FolderListing.BackgroundMode();
        // WaitAny returns 0 only when the token is cancelled. A kick (index 1) or the end of
        // StartAfter (WaitTimeout) both start the first round.
        if (WaitHandle.WaitAny([ct.WaitHandle, again], StartAfter) == 0)
            return;

        while (!ct.IsCancellationRequested)
        {
            // Stays default when the round throws, so Waiting is 0 and the loop then sleeps until
            // a kick rather than retrying.
            Swept swept = default;
            try
            {
                swept = Sweep(
                    RemoteRoot,
                    ScanForOthers.ScansIn, ct,
                    () => ScanForOthers.GameNow() != null,
                    AgentPaths.AppendLog,
                    id => Offer(id, ct));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are caught and logged here; the next wait then follows
                // as usual.
                AgentPaths.AppendLog($"looking after the homes of scans for other PCs: {e.Message}");
            }

            // while homes are waiting it looks again now and then; otherwise only when it is kicked
            if (WaitHandle.WaitAny([ct.WaitHandle, again], swept.Waiting > 0 ? RetryEvery : Timeout.InfiniteTimeSpan) == 0)
                return;
        }
    }

    /// <summary>
    /// Scanning tells whether a scan is in a home. Hold pauses deletion while it returns true.
    /// Offer maps a home's folder name to an Offered, and Away is used when it is absent. NowUtc
    /// fixes the clock for the age test.
    /// </summary>
    internal static Swept Sweep(
        string remoteRoot,
        Func<string, bool> scanning,
        CancellationToken ct,
        Func<bool>? hold = null,
        Action<string>? log = null,
        Func<string, Offered>? offer = null,
        DateTime? nowUtc = null)
    {
        var root = new DirectoryInfo(remoteRoot);
        // Does not enter a missing root, or one that is a link, so deletion can't follow it
        // elsewhere. Waiting is still cleared.
        if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            waiting = Array.Empty<Waits>();
            return default;
        }

        var sweeper = new Sweeper(ct, hold);
        var busy = 0;
        var waits = new List<Waits>();

        foreach (var home in Listed(root))
        {
            if (ct.IsCancellationRequested)
                break;
            // Links are never entered. Homes already renamed with Gone are left for the closing
            // loop.
            if (home.Attributes.HasFlag(FileAttributes.ReparsePoint) || home.Name.StartsWith(Gone, StringComparison.Ordinal))
                continue;

            var mirror = Path.Combine(home.FullName, "mirror");
            // When the mirror can't be set aside because the home is in use, the whole home is
            // skipped this round and counted busy.
            if (Directory.Exists(mirror) || File.Exists(RemoteMirror.EmptyMark(mirror)))
            {
                if (!MoveAside(home.FullName, () => RemoteMirror.SetAside(mirror), scanning))
                {
                    busy++;
                    continue;
                }
            }

            // These folders match without regard to case, while Gone matches ordinally.
            foreach (var old in Listed(home).Where(d => d.Name.StartsWith("mirror.old-", StringComparison.OrdinalIgnoreCase)))
            {
                if (ct.IsCancellationRequested)
                    break;
                Delete(old, $"old files of the scans for another PC ({home.Name})", sweeper, log);
            }
            // A cancelled round still reaches the end and publishes the waits gathered so far.
            if (ct.IsCancellationRequested)
                break;

            var manifest = ScanRecords.Of(home.FullName);
            // A home with no recorded files is retired rather than kept.
            if (manifest.Files.Count == 0)
            {
                if (!MoveAside(home.FullName, () => Retire(home.FullName), scanning))
                    busy++;
                continue;
            }

            lock (Gate)
            {
                if (InUse(home.FullName, scanning))
                {
                    busy++;
                    continue;
                }
            }

            var offered = offer?.Invoke(home.Name) ?? Offered.Away;
            // Safe because Files has at least one entry here. Ticks are read as UTC, like
            // ListedFile.ModifiedUtc.
            var newest = manifest.Files.Max(f => new DateTime(f.Ticks, DateTimeKind.Utc));
            // The test is strict: with KeptFor of 30 days, a newest file 31 days old is retired,
            // and one exactly 30 days old is kept. Without an offer function nothing reaches this
            // branch.
            if (offered == Offered.Left && (nowUtc ?? DateTime.UtcNow) - newest > KeptFor)
            {
                log?.Invoke($"what scans here found for {NameOf(home.FullName)} goes: that PC left the Estate, and didn't take it back in {KeptFor.TotalDays:N0} days");
                if (!MoveAside(home.FullName, () => Retire(home.FullName), scanning))
                    busy++;
                continue;
            }

            // Taking homes are not recorded. Older becomes "older", and Away or a Left home still
            // inside KeptFor becomes "away".
            if (offered != Offered.Taking)
                waits.Add(new Waits(home.Name, NameOf(home.FullName), offered == Offered.Older ? "older" : "away"));
        }

        // The root is listed again here, so homes renamed earlier in this same call are deleted
        // now too.
        foreach (var gone in Listed(root).Where(d => d.Name.StartsWith(Gone, StringComparison.Ordinal)
                     && !d.Attributes.HasFlag(FileAttributes.ReparsePoint)))
        {
            if (ct.IsCancellationRequested)
                break;
            Delete(gone, "what was kept of a scan for another PC, once that PC had it", sweeper, log);
        }

        // The whole list is replaced through the volatile field, so a reader of Waiting always
        // gets one round's complete list.
        waiting = waits;
        return new Swept(sweeper.Files, sweeper.Folders, sweeper.Left, busy, waits.Count);
    }

    /// <summary>
    /// The name of the PC a home is kept for, as its target file gives it, or else the home's folder name.
    /// </summary>
    private static string NameOf(string home)
    {
        try
        {
            // A missing, unreadable or malformed target file, or an empty name, falls through to
            // the folder name.
            var target = TargetFile(home);
            if (File.Exists(target))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(target));
                var name = EstateLink.Str(doc.RootElement, "name");
                if (name is { Length: > 0 })
                    return name;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return Path.GetFileName(home);
    }

    /// <summary>
    /// Counts are taken as differences of the Sweeper's running totals. With Files at 100 before
    /// and 160 after, 60 files are logged. Nothing is logged when nothing was removed or left.
    /// </summary>
    private static void Delete(DirectoryInfo tree, string what, Sweeper sweeper, Action<string>? log)
    {
        var clock = Stopwatch.StartNew();
        var files = sweeper.Files;
        var folders = sweeper.Folders;
        var left = sweeper.Left;
        var done = sweeper.Tree(tree);
        files = sweeper.Files - files;
        folders = sweeper.Folders - folders;
        left = sweeper.Left - left;
        if (files + folders > 0 || left > 0)
        {
            // The suffix tells whether the tree was cut short by cancellation, or finished with
            // entries still in use.
            log?.Invoke($"cleared {what}: {files:N0} files and {folders:N0} folders in {clock.Elapsed.TotalSeconds:N0} s"
                + (!done ? ", the rest at its next round" : left > 0 ? $", {left:N0} in use left for its next round" : ""));
        }
    }

    private static List<DirectoryInfo> Listed(DirectoryInfo dir)
    {
        try
        {
            // ToList reads the whole listing inside the try, so errors surface here and the caller
            // gets an empty list.
            return dir.EnumerateDirectories().ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new List<DirectoryInfo>();
        }
    }

    private static bool MoveAside(string home, Func<bool> move, Func<string, bool> scanning)
    {
        // The check and the move happen under one hold of Gate, so other code that takes Gate
        // can't claim the home between them.
        lock (Gate)
        {
            if (InUse(home, scanning))
                return false;
            return move();
        }
    }

    /// <summary>
    /// Whether a scan is in the home, or holds its scan lock.
    /// </summary>
    internal static bool InUse(string home, Func<string, bool> scanning)
    {
        if (scanning(home))
            return true;
        // FileShare.None fails while another handle has the lock file open, which gives null.
        // OpenOrCreate may create the file, but DeleteOnClose removes it again when this handle is
        // disposed.
        using var held = TryLock(Path.Combine(home, Path.GetFileName(AgentPaths.ScanLock)));
        return held is null;
    }

    /// <summary>
    /// Renames a home with <see cref="Gone"/> in front of its name, for the next round to delete.
    /// </summary>
    internal static bool Retire(string home)
    {
        // Monitor locks are reentrant, so this works when called from MoveAside while Gate is
        // already held.
        lock (Gate)
        {
            // A home that no longer exists counts as retired.
            if (!Directory.Exists(home))
                return true;
            // A home named abc becomes .gone-abc- followed by the UTC time to the millisecond, so
            // retiring the same name again gives a different folder.
            var aside = Path.Combine(
                Path.GetDirectoryName(home)!,
                Gone + Path.GetFileName(home) + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
            try
            {
                Directory.Move(home, aside);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        // Sets the event outside Gate so a sleeping Run wakes for another round.
        Kick();
        return true;
    }

    private static FileStream? TryLock(string path)
    {
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>How many files and folders are deleted before a rest.</summary>
    internal static int Batch { get; set; } = 500;

    /// <summary>How long a rest between two batches is.</summary>
    internal static TimeSpan Rest { get; set; } = TimeSpan.FromMilliseconds(200);

    private static readonly TimeSpan StartAfter = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How long each check waits while hold reports a game.
    /// </summary>
    private static readonly TimeSpan GameWait = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan KeptFor = TimeSpan.FromDays(30);
    internal static readonly object Gate = new();
    /// <summary>
    /// An AutoResetEvent resets after waking one wait, so several kicks before Run waits again lead
    /// to a single round.
    /// </summary>
    private static readonly AutoResetEvent again = new(false);
    private static volatile IReadOnlyList<Waits> waiting = Array.Empty<Waits>();

    /// <summary>A home that a round left waiting: its folder, the PC's name, and why.</summary>
    internal readonly record struct Waits(string Id, string Name, string Why);

    /// <summary>What a round deleted, what it left, and how many homes were busy or waiting.</summary>
    internal readonly record struct Swept(int Files, int Folders, int Left, int Busy, int Waiting = 0);

    /// <summary>
    /// One Sweeper serves a whole Sweep call, so its counters and sinceRest run across every tree
    /// it deletes.
    /// </summary>
    private sealed class Sweeper
    {
        private readonly CancellationToken ct;
        private readonly Func<bool>? hold;
        public int Files;
        public int Folders;
        public int Left;
        private int sinceRest;

        public Sweeper(CancellationToken ct, Func<bool>? hold)
        {
            this.ct = ct;
            this.hold = hold;
        }

        /// <summary>
        /// Deletes a tree bottom-up; false when it was stopped before the end.
        /// </summary>
        public bool Tree(DirectoryInfo dir)
        {
            List<FileSystemInfo> entries;
            try
            {
                // The listing is taken in full before anything is deleted, so removing entries
                // doesn't disturb the iteration.
                entries = dir.EnumerateFileSystemInfos().ToList();
            }
            catch (DirectoryNotFoundException)
            {
                // A folder already gone counts as finished.
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is counted as left but reported as finished, so the round
                // goes on to the next tree.
                Left++;
                return true;
            }

            foreach (var entry in entries)
            {
                if (ct.IsCancellationRequested)
                    return false;
                // A linked folder is not descended into; it is removed as a single entry below.
                if (entry is DirectoryInfo sub && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    if (!Tree(sub))
                        return false;
                    continue;
                }

                if (Remove(entry))
                {
                    if (entry is DirectoryInfo)
                        Folders++;
                    else
                        Files++;
                }
                else
                {
                    Left++;
                }

                // With Batch at 500, the 500th removal triggers a rest. A false return means
                // cancellation, and it unwinds the whole recursion.
                if (++sinceRest >= Batch && !Rested())
                    return false;
            }

            // Runs only after the contents are handled. It fails while anything is still inside,
            // and then counts as left.
            if (Remove(dir))
                Folders++;
            else
                Left++;

            if (++sinceRest >= Batch)
                return Rested();
            return true;
        }

        private bool Rested()
        {
            sinceRest = 0;
            // WaitOne returns true when the token is signalled, so cancellation cuts the rest
            // short.
            if (ct.WaitHandle.WaitOne(Rest))
                return false;
            // Waits in 30-second steps for as long as hold says so, still leaving at once on
            // cancellation.
            while (hold?.Invoke() ?? false)
            {
                if (ct.WaitHandle.WaitOne(GameWait))
                    return false;
            }
            return true;
        }

        private static bool Remove(FileSystemInfo entry)
        {
            try
            {
                if (entry is DirectoryInfo dir)
                {
                    dir.Delete();
                }
                else
                {
                    // On Windows, deleting a read-only file throws, so the flag is cleared first.
                    if (entry.Attributes.HasFlag(FileAttributes.ReadOnly))
                        entry.Attributes &= ~FileAttributes.ReadOnly;
                    entry.Delete();
                }
                return true;
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                // An entry that vanished meanwhile counts as removed.
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>What the PC a home is kept for says of it.</summary>
    internal enum Offered
    {
        /// <summary>
        /// Sweep treats Taking as nothing to record, Older and Away as waiting, and Left as waiting
        /// until its newest file passes KeptFor.
        /// </summary>
        Taking = 0,
        Older = 1,
        Away = 2,
        Left = 3,
    }
}
