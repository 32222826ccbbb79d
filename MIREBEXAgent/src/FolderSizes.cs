/*
 * Callers pass a list of folders to Look, which returns the cached totals for each folder and its
 * immediate subfolders, flags the ones that are still pending, and queues the incomplete ones. A
 * single background thread (or Drain, for an instance built without one) takes queued folders in
 * the order of their position in the latest request and measures each through FolderListing,
 * recording every total with a timestamp. One lock guards all the dictionaries, the queue and the
 * measuring field. Measurement runs outside that lock and reaches back in through Record, FreshNow
 * and a check callback, which cancels work not requested within Wanted or yields to a
 * better-ranked folder. FolderListing reads raw directory records through Win32 calls without
 * following reparse points.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace MIREBEX.Agent;

/// <summary>
/// Measures folder sizes in the background and caches the totals; the folders asked for most recently go first.
/// </summary>
sealed class FolderSizes
{
    /// <summary>
    /// When sizes grows past this, Record evicts the 4000 oldest entries, so 20001 entries drop to
    /// 16001.
    /// </summary>
    internal const int MaxEntries = 20000;
    public const int MaxAsked = 32;

    /// <summary>
    /// Uses the real UTC clock and a worker thread; other instances can take a different clock and,
    /// with background false, start no thread and are driven by Drain.
    /// </summary>
    public static readonly FolderSizes Shared = new(() => DateTime.UtcNow, true);
    /// <summary>
    /// A recorded total counts as fresh for this long after it was stamped.
    /// </summary>
    internal static readonly TimeSpan Keep = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A folder stays wanted this long after it last appeared in a Look; after that, queued work
    /// for it is dropped and a running measurement is cancelled.
    /// </summary>
    internal static readonly TimeSpan Wanted = TimeSpan.FromSeconds(60);

    private readonly Func<DateTime> clock;
    private readonly bool background;
    /// <summary>
    /// Key of the folder the worker is measuring now; Look reports it as busy instead of queueing
    /// it again.
    /// </summary>
    private string? measuring;
    private Thread? worker;
    private readonly object gate = new();
    private readonly Dictionary<string, (FolderTotals Totals, DateTime At)> sizes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sorted full paths of each measured folder's immediate subfolders; an unreadable folder gets
    /// an empty list.
    /// </summary>
    private readonly Dictionary<string, List<string>> subfolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> queue = [];
    /// <summary>
    /// Time each key was last requested; StillWanted compares it against Wanted.
    /// </summary>
    private readonly Dictionary<string, DateTime> asked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Index of each key in the most recent Look that named it; a lower rank is measured first.
    /// </summary>
    private readonly Dictionary<string, int> rank = new(StringComparer.OrdinalIgnoreCase);
    private readonly AutoResetEvent signal = new(false);

    internal FolderSizes(Func<DateTime> clock, bool background = false)
    {
        this.clock = clock;
        this.background = background;
    }

    /// <summary>
    /// Returns one view per input folder, in input order, each carrying any total on record, even a
    /// stale one, plus views of its known subfolders.
    /// </summary>
    public List<FolderSizesView> Look(IReadOnlyList<string> folders)
    {
        DateTime now = clock();
        var views = new List<FolderSizesView>();
        lock (gate)
        {
            var missing = new List<string>();
            foreach (string folder in folders)
            {
                string key = Key(folder);
                bool fresh = Fresh(key, now).HasValue;
                List<string>? children = subfolders.GetValueOrDefault(key);
                List<FolderSizeView> childViews = children?.Select(s => View(s)).ToList() ?? [];
                // Complete means the folder's own total and every child's total are fresh; a
                // folder never measured has no child list, so it stays incomplete.
                bool complete = fresh && children != null && children.All(s => Fresh(s, now).HasValue);
                bool busy = measuring?.Equals(key, StringComparison.OrdinalIgnoreCase) ?? false;
                if (!complete && !busy)
                {
                    missing.Add(key);
                }
                // The last argument marks the view as pending while the folder is incomplete or
                // being measured.
                views.Add(new FolderSizesView(folder, sizes.ContainsKey(key) ? View(key) : null, childViews, !complete || busy));
            }

            // Ranks are reassigned for every folder in this call, complete ones included; for [A,
            // B, C] they become 0, 1, 2. Keys from earlier calls keep their old ranks, so ties are
            // possible.
            int position = 0;
            foreach (string key in folders.Select(Key))
            {
                asked[key] = now;
                rank[key] = position++;
            }

            foreach (string key in missing)
            {
                // Keeps the queue free of duplicates; a folder that is already queued only has its
                // rank updated.
                if (!queue.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    queue.Add(key);
                }
            }
            Order();

            // Pruning runs only once more than 256 keys are tracked; it drops keys not asked
            // within Wanted, which then rank as int.MaxValue.
            if (asked.Count > 256)
            {
                foreach (string stale in asked.Where(a => now - a.Value >= Wanted).Select(a => a.Key).ToList())
                {
                    asked.Remove(stale);
                    rank.Remove(stale);
                }
            }

            // The worker is started lazily, by the first call that finds something missing, and
            // only once.
            if (missing.Count > 0 && background && worker == null)
            {
                worker = new Thread(Work)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal,
                    Name = "Talvevo folder sizes",
                };
                worker.Start();
            }
        }

        if (background)
        {
            // Set outside the lock; AutoResetEvent wakes the worker, or lets its next wait return
            // at once if it is busy.
            signal.Set();
        }
        return views;
    }

    /// <summary>
    /// Synchronous counterpart of Work: measures queued folders on the calling thread until Next
    /// finds none that are still wanted.
    /// </summary>
    internal void Drain()
    {
        while (Next() is string folder)
        {
            MeasureAsked(folder);
        }
    }

    public void Forget(IEnumerable<string> paths)
    {
        List<string> gone = paths.Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (gone.Count == 0)
        {
            return;
        }
        lock (gate)
        {
            // Drops every cached total whose folder ListingPlan.IsUnder places under one of the
            // given paths, so the next Look treats those folders as incomplete.
            foreach (string folder in sizes.Keys.Where(f => gone.Any(p => ListingPlan.IsUnder(p, f))).ToList())
            {
                sizes.Remove(folder);
            }
        }
    }

    internal FolderTotals Measure(string folder, CancellationToken ct = default)
    {
        // Depth 1 records child lists for the folder and its immediate subfolders; only the token
        // can stop it, not the asked or rank state.
        return Measure(Key(folder), 1, () => ct.ThrowIfCancellationRequested());
    }

    private static string Key(string folder)
    {
        string full = Path.GetFullPath(folder);
        string? root = Path.GetPathRoot(full);
        // Trims a trailing separator but leaves a bare root whole; "C:\data\" becomes "C:\data",
        // while "C:\" stays "C:\".
        return root == null || root.Length < full.Length ? Path.TrimEndingDirectorySeparator(full) : root;
    }

    private FolderSizeView View(string folder)
    {
        if (!sizes.TryGetValue(folder, out var entry))
        {
            // A folder with nothing recorded has null bytes and files, zero unreadable and no
            // timestamp.
            return new FolderSizeView(folder, null, null, 0, false, false, null);
        }
        return new FolderSizeView(folder, entry.Totals.Bytes, entry.Totals.Files, entry.Totals.Unreadable, entry.Totals.Denied, entry.Totals.Link, entry.At);
    }

    private FolderTotals? Fresh(string folder, DateTime now)
    {
        // Fresh means stamped less than Keep ago and at most one minute ahead of now; stamped at
        // 10:00, an entry is fresh at 10:14:59 and stale at 10:15, and a clock set back by more
        // than a minute makes entries stale.
        if (!sizes.TryGetValue(folder, out var entry) || !(now - entry.At < Keep) || !(entry.At <= now.AddMinutes(1)))
        {
            return null;
        }
        return entry.Totals;
    }

    /// <summary>
    /// Takes the lock itself because the measurement code that calls it runs outside the lock.
    /// </summary>
    private FolderTotals? FreshNow(string folder)
    {
        DateTime now = clock();
        lock (gate)
        {
            return Fresh(folder, now);
        }
    }

    private void Record(string folder, FolderTotals totals)
    {
        lock (gate)
        {
            sizes[folder] = (totals, clock());
            if (sizes.Count <= MaxEntries)
            {
                return;
            }
            // Eviction is by timestamp and removes the matching child lists too.
            foreach (string oldest in sizes.OrderBy(s => s.Value.At).Take(4000).Select(s => s.Key).ToList())
            {
                sizes.Remove(oldest);
                subfolders.Remove(oldest);
            }
        }
    }

    private string? Next()
    {
        DateTime now = clock();
        lock (gate)
        {
            // Drops folders no longer wanted, then pops the head and sets measuring under the same
            // lock, so a concurrent Look already sees it as busy.
            queue.RemoveAll(q => !StillWanted(q, now));
            measuring = queue.Count > 0 ? queue[0] : null;
            if (measuring != null)
            {
                queue.RemoveAt(0);
            }
            return measuring;
        }
    }

    private bool StillWanted(string folder, DateTime now)
    {
        return asked.TryGetValue(folder, out DateTime at) && now - at < Wanted;
    }

    private void Order()
    {
        // LINQ OrderBy is stable, so folders with equal ranks keep their queue order and unranked
        // ones go last.
        List<string> ordered = queue.OrderBy(Rank).ToList();
        queue.Clear();
        queue.AddRange(ordered);
    }

    private int Rank(string folder) => rank.GetValueOrDefault(folder, int.MaxValue);

    /// <summary>
    /// The check callback runs before each listing. Cancellation is swallowed, and totals already
    /// recorded for finished subfolders stay cached. GiveWay puts the folder back in the queue;
    /// when it resumes, fresh subfolder totals are reused. Any other failure records the folder as
    /// denied.
    /// </summary>
    private void MeasureAsked(string folder)
    {
        try
        {
            Measure(folder, 1, () =>
            {
                DateTime now = clock();
                bool wanted, overtaken;
                lock (gate)
                {
                    wanted = StillWanted(folder, now);
                    // For example, if the folder being measured has rank 3 and a new Look puts
                    // another folder at rank 0 at the head of the queue, this one yields.
                    overtaken = queue.Count > 0 && Rank(queue[0]) < Rank(folder);
                }
                if (!wanted)
                {
                    throw new OperationCanceledException();
                }
                if (overtaken)
                {
                    throw new GiveWay();
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (GiveWay)
        {
            lock (gate)
            {
                if (!queue.Contains(folder, StringComparer.OrdinalIgnoreCase))
                {
                    queue.Add(folder);
                }
                Order();
            }
        }
        catch (Exception)
        {
            Record(folder, FolderTotals.DeniedTotals);
        }
        finally
        {
            lock (gate)
            {
                measuring = null;
            }
        }
    }

    /// <summary>
    /// The loop never exits. When the queue is empty it sleeps until signalled, or for at most five
    /// minutes.
    /// </summary>
    private void Work()
    {
        // Lowers the worker's I/O and CPU priority for its whole life.
        FolderListing.BackgroundMode();
        while (true)
        {
            if (Next() is string folder)
            {
                MeasureAsked(folder);
            }
            else
            {
                signal.WaitOne(TimeSpan.FromMinutes(5));
            }
        }
    }

    /// <summary>
    /// Depth counts down from 1: the top folder and its direct children are listed with child lists
    /// recorded, and deeper subtrees are totalled by Sum.
    /// </summary>
    private FolderTotals Measure(string folder, int depth, Action check)
    {
        check();
        List<DirEntry>? entries = FolderListing.List(folder);
        if (entries == null)
        {
            // The empty child list lets Look treat a denied folder as complete once its total is
            // fresh.
            Record(folder, FolderTotals.DeniedTotals);
            lock (gate)
            {
                subfolders[folder] = [];
            }
            return FolderTotals.DeniedTotals;
        }

        var totals = new FolderTotals(0, 0, 0, false, false);
        var children = new List<(string Path, bool Link)>();
        foreach (DirEntry entry in entries)
        {
            if (entry.IsFolder)
            {
                children.Add((Path.Join(folder, entry.Name), entry.IsLink));
            }
            else
            {
                // File links add to the file count but contribute zero bytes; sizes use allocated
                // space, not length.
                totals = totals with { Bytes = totals.Bytes + (entry.IsLink ? 0 : entry.Allocated), Files = totals.Files + 1 };
            }
        }
        // Sorting keeps the order of the stored child list, and of the subfolder views, stable.
        children.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path));
        lock (gate)
        {
            subfolders[folder] = children.Select(s => s.Path).ToList();
        }

        foreach ((string path, bool link) in children)
        {
            FolderTotals child;
            if (link)
            {
                // Folder links are recorded as LinkTotals and are never followed, which avoids
                // cycles and double counting.
                Record(path, child = FolderTotals.LinkTotals);
            }
            else if (FreshNow(path) is FolderTotals fresh)
            {
                child = fresh;
            }
            else if (depth > 0)
            {
                child = Measure(path, depth - 1, check);
            }
            else
            {
                Record(path, child = Sum(path, check));
            }
            // Folds each child's totals into the parent through FolderTotals.With.
            totals = totals.With(child);
        }
        Record(folder, totals);
        return totals;
    }

    /// <summary>
    /// Walks the subtree with an explicit stack instead of recursion and records nothing for
    /// intermediate folders. An unreadable root gives DeniedTotals; an unreadable folder deeper
    /// down adds 1 to Unreadable and is skipped.
    /// </summary>
    private FolderTotals Sum(string folder, Action check)
    {
        var totals = new FolderTotals(0, 0, 0, false, false);
        var pending = new Stack<string>();
        pending.Push(folder);
        bool first = true;
        while (pending.Count > 0)
        {
            check();
            string current = pending.Pop();
            List<DirEntry>? entries = FolderListing.List(current);
            if (entries == null)
            {
                if (first)
                {
                    return FolderTotals.DeniedTotals;
                }
                totals = totals with { Unreadable = totals.Unreadable + 1 };
                continue;
            }
            first = false;
            foreach (DirEntry entry in entries)
            {
                if (!entry.IsFolder)
                {
                    totals = totals with { Bytes = totals.Bytes + (entry.IsLink ? 0 : entry.Allocated), Files = totals.Files + 1 };
                }
                else if (!entry.IsLink)
                {
                    string child = Path.Join(current, entry.Name);
                    // A fresh cached subtree is added whole instead of being pushed and listed
                    // again.
                    if (FreshNow(child) is FolderTotals fresh)
                    {
                        totals = totals.With(fresh);
                    }
                    else
                    {
                        pending.Push(child);
                    }
                }
            }
        }
        return totals;
    }

    /// <summary>
    /// Carries no data; it only unwinds a measurement out of the check callback so that
    /// MeasureAsked can requeue the folder.
    /// </summary>
    private sealed class GiveWay : Exception
    {
    }
}

/// <summary>
/// ReparseTag is zero unless the entry has the reparse-point attribute.
/// </summary>
readonly record struct DirEntry(string Name, long Allocated, long Length, FileAttributes Attributes, uint ReparseTag)
{
    const uint NameSurrogate = 0x20000000;

    public bool IsFolder => Attributes.HasFlag(FileAttributes.Directory);
    /// <summary>
    /// Only reparse points whose tag has the name-surrogate bit, such as symbolic links and mount
    /// points, count as links; other reparse points are measured like ordinary entries.
    /// </summary>
    public bool IsLink => Attributes.HasFlag(FileAttributes.ReparsePoint) && (ReparseTag & NameSurrogate) != 0;
}

/// <summary>
/// Lists folder contents together with each entry's allocated size.
/// </summary>
static class FolderListing
{
    const uint ListDirectory = 0x1;
    const uint Synchronize = 0x100000;
    const uint BackupSemantics = 0x02000000;
    const uint OpenReparsePoint = 0x00200000;
    const int FileFullDirectoryInfo = 14;
    const int NoMoreFiles = 18;
    const int FileNotFound = 2;
    const int PathNotFound = 3;
    const int BackgroundBegin = 0x10000;

    /// <summary>
    /// A 64 KB buffer reused across calls; ThreadStatic gives each thread its own.
    /// </summary>
    [ThreadStatic] static byte[]? buffer;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string fileName, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(Microsoft.Win32.SafeHandles.SafeFileHandle file, int infoClass, [Out] byte[] info, uint size);

    /// <summary>
    /// Lists a folder's immediate children without following reparse points.
    /// Returns an empty list for a missing folder and null for one that cannot be read.
    /// </summary>
    public static List<DirEntry>? List(string folder)
    {

        using Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFileW(Long(folder), ListDirectory | Synchronize, FileShare.ReadWrite | FileShare.Delete, nint.Zero, FileMode.Open, BackupSemantics | OpenReparsePoint, nint.Zero);
        // A folder that has vanished lists as empty, so it counts as zero; any other open failure
        // gives null, which callers treat as denied.
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            return error is FileNotFound or PathNotFound ? [] : null;
        }
        var entries = new List<DirEntry>();

        byte[] info = buffer ??= new byte[64 * 1024];
        // Each call fills the buffer with as many records as fit; the loop continues until the
        // call fails, normally because there are no more files.
        while (GetFileInformationByHandleEx(handle, FileFullDirectoryInfo, info, (uint)info.Length))
        {
            int offset = 0;
            while (true)
            {
                // Records are chained by the offset in their first field, and an offset of 0 marks
                // the last record in the batch.
                Span<byte> record = info.AsSpan(offset);
                uint next = BinaryPrimitives.ReadUInt32LittleEndian(record);
                long length = BinaryPrimitives.ReadInt64LittleEndian(record[40..]);
                long allocated = BinaryPrimitives.ReadInt64LittleEndian(record[48..]);
                var attributes = (FileAttributes)BinaryPrimitives.ReadUInt32LittleEndian(record[56..]);
                int nameLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[60..]);
                uint reparseTag = BinaryPrimitives.ReadUInt32LittleEndian(record[64..]);
                // The name length is in bytes of UTF-16, so it is sliced as bytes and then
                // reinterpreted as chars.
                string name = new(MemoryMarshal.Cast<byte, char>(record.Slice(68, nameLength)));
                if (name is not "." and not "..")
                {
                    entries.Add(new DirEntry(name, allocated, length, attributes, attributes.HasFlag(FileAttributes.ReparsePoint) ? reparseTag : 0));
                }
                if (next == 0)
                {

                    break;
                }
                offset += (int)next;
            }
        }
        // NoMoreFiles is the normal end of a listing.
        int last = Marshal.GetLastPInvokeError();

        // Another error gives null only when nothing was read; if a later batch fails, the entries
        // already gathered are returned.
        return last != NoMoreFiles && entries.Count == 0 && last is not FileNotFound and not PathNotFound ? null : entries;
    }

    /// <summary>
    /// Turns C:\folder into \\?\C:\folder and \\server\share into \\?\UNC\server\share.
    /// </summary>
    internal static string Long(string path) => path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path : path.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + path[2..] : @"\\?\" + path;

    [DllImport("kernel32.dll")]
    static extern nint GetCurrentThread();

    [DllImport("kernel32.dll")]
    static extern bool SetThreadPriority(nint thread, int priority);

    /// <summary>
    /// Puts the calling thread into background processing mode, so its disk reads
    /// give way to other work.
    /// </summary>
    public static void BackgroundMode()
    {

        // Catches only missing-library or missing-entry-point errors, so the call is a no-op where
        // kernel32 is unavailable.
        try
        {
            // Affects only the calling thread; the return value is ignored.
            SetThreadPriority(GetCurrentThread(), BackgroundBegin);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
        }
    }
}
readonly record struct WorkingFolder(int Pid, string Name, string Folder);
