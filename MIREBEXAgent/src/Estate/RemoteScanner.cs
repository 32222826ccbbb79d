using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using MIREBEX.Core;
using MIREBEX.Core.AI;
using MIREBEX.Core.FFTools;
using MIREBEX.Core.Utils;

namespace MIREBEX.Agent.Estate;

/// <summary>The connected-scan medium from this PC's side: one scan of ANOTHER PC's files, run right on
/// THIS PC, the other PC only ever sending its file lists and handing over the bytes this one asks for.</summary>
internal static partial class RemoteScanner
{
    /// <summary>How many cores' worth of CPU this scan may use on this PC.</summary>
    public const int MostCores = 8;

    /// <summary>Where everything a scan of <paramref name="pc"/> keeps on THIS PC lives.</summary>
    public static string HomeFor(string pc) => Path.Combine(AgentPaths.Home, "remote", pc);

    /// <summary>The fetched bytes, kept between scans: the same files seen again need no fetch at all.</summary>
    private static string MirrorIn(string home) => Path.Combine(home, "mirror");

    /// <summary>Asks the scan to stop and keep what it has.</summary>
    public static string StopFile(string home) => Path.Combine(home, "stop");

    /// <summary>The last scan's listing, stamp with it: kept on disk, so the next scan can compare against it.</summary>
    private static string ListingIn(string home) => Path.Combine(home, "listing.tsv");

    /// <summary>What the scan knew of each file's date: the answer is the same until the file changes.</summary>
    private static string DatesIn(string home) => Path.Combine(home, "dates.json");

    /// <summary>Whether a file had a date taken, with the size and modification time it had when that was read.</summary>
    internal sealed record DateKept(long Size, long ModifiedTicks, bool Has);

    /// <summary>How long to wait for the engine to notice it has to stop before going on without it.</summary>
    private static readonly TimeSpan EngineStopWait = TimeSpan.FromSeconds(20);

    /// <summary>The share of the processor <see cref="MostCores"/> comes to: clamped to all of it on a machine
    /// with fewer cores.</summary>
    public static double CpuCap(int processors) => Math.Min(100, MostCores * 100.0 / Math.Max(1, processors));

    /// <summary>Asks <paramref name="pc"/> for its file lists, runs one scan over them, and saves the same report
    /// and scan state the scans run on this PC save. The status the page reads is rewritten every two seconds,
    /// only when it changes.</summary>
    public static async Task<int> RunAsync(string pc, string name, CancellationToken ct)
    {
        var home = AgentPaths.Home;
        Directory.CreateDirectory(home);
        // Only one scan may run at a time on this PC. A second run exits with 1 and leaves the
        // running scan's status file untouched.
        using var scanLock = AgentScanner.TryLock();
        if (scanLock is null)
        {
            Console.Error.WriteLine("A scan for that PC is already running.");
            return 1;
        }

        var cfg = AgentConfig.Load();
        var started = DateTime.UtcNow;
        var timer = Stopwatch.StartNew();

        // Read by the page: which stage it's at, how far along, and how much it has fetched.
        string stage = "Asking for its list of files";
        int done = 0, total = 0;
        string? waiting = null;
        EstateBytes? bytes = null;
        object gate = new();
        bool ended = false;
        string? last = null;
        void SaveStatus(bool finished = false, int? code = null, string? error = null)
        {
            lock (gate)
            {
                // Once a finished status has been written, later ticks of the two-second timer
                // return here, so they can't overwrite the final stage, code or error.
                if (ended) return;
                ended = finished;
                string json = JsonSerializer.Serialize(new RemoteStatus(Environment.ProcessId, started, stage, done, total,
                    bytes?.Fetched ?? 0, waiting, finished, code, error), AgentConfig.Json);
                // An unchanged status is not rewritten. `last` only moves after a successful
                // write, so a write that failed is tried again on the next tick.
                if (json == last) return;
                try
                {
                    AgentPaths.WriteAtomic(RemoteStatus.FilePath(home), json);
                    // Only set after the atomic write succeeds, so the comparison above is always
                    // against what is on disk.
                    last = json;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        SaveStatus();
        // The first tick comes two seconds after the initial save above, so the page sees "Asking
        // for its list of files" at once.
        using var ticker = new Timer(_ => SaveStatus(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        using var told = new StopWhenAsked(StopFile(home), ct, () => AgentPaths.AppendLog($"scan for {name}: this PC's page asked it to stop"));
        // From here on, every await must take this token: only it carries the stop file's request
        // as well as the caller's cancellation.
        ct = told.Token;
        try
        {
            var code = await ScanAsync(pc, name, home, cfg, started, timer, ct,
                s => stage = s,
                (d, t) => { done = d; total = t; },
                w => waiting = w,
                b => bytes = b);
            // On a non-zero code, the stage keeps what ScanAsync last said, such as the listing's
            // problem, so the page shows why it ended.
            stage = code == 0 ? "Done" : stage;
            SaveStatus(true, code);
            return code;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            AgentPaths.AppendLog($"scan for {name} stopped");
            SaveStatus(true, 130, "stopped");
            return 130;
        }
        catch (Exception ex)
        {
            AgentPaths.AppendLog($"scan for {name} failed: {ex}");
            // The page gets the wording from Plain, and the log keeps the full exception.
            SaveStatus(true, 1, Plain(ex));
            return 1;
        }
    }

    /// <summary>What went wrong, in words the page can show.</summary>
    internal static string Plain(Exception e)
    {
        string pc = Environment.MachineName;
        return e switch
        {
            EstateMissing => "Castellan isn't running on " + pc,
            HttpRequestException or OperationCanceledException
                or IOException { InnerException: SocketException } or HttpIOException
                => "The link between " + pc + " and this PC broke off. Try again; Castellan must be running on both PCs",
            InvalidDataException or JsonException
                => "This PC sent something Talvevo on " + pc + " doesn't read: update Talvevo on both PCs",
            IOException or UnauthorizedAccessException
                => pc + " couldn't use its own disk for the scan: " + e.Message.TrimEnd('.'),
            _ => "Something went wrong on " + pc + ": Talvevo's log there says what",
        };
    }

    /// <summary>Watches for the request to stop, from the moment it's constructed. The caller must then use
    /// <see cref="Token"/>, because the stop is delivered by THIS token, not the one it holds.</summary>
    internal sealed class StopWhenAsked : IDisposable
    {
        private readonly CancellationTokenSource told;
        private readonly Timer look;

        public StopWhenAsked(string stopFile, CancellationToken ct, Action? said = null,
            TimeSpan? every = null)
        {
            // Linked, so cancelling the caller's token also cancels this one. The stop file can
            // cancel only this one.
            told = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var gap = every ?? TimeSpan.FromSeconds(1);
            look = new Timer(_ =>
            {
                try
                {
                    // Once cancelled, the callback does nothing more, so the stop file is not
                    // looked at again.
                    if (told.IsCancellationRequested || !File.Exists(stopFile)) return;
                    said?.Invoke();
                    told.Cancel();
                }
                // A callback already queued can race the disposal.
                catch (ObjectDisposedException) { }
            }, null, gap, gap);
        }

        public CancellationToken Token => told.Token;
        /// <summary>
        /// The timer goes first, so a callback that still runs meets a disposed source and lands in
        /// the catch above.
        /// </summary>
        public void Dispose() { look.Dispose(); told.Dispose(); }
    }

    /// <summary>Lets the sorting ask for the files it needs to look at again, fetched just ahead of it.</summary>
    private sealed class SortFetch : ISortFetch
    {
        private readonly RemoteMirror mirror;
        private readonly string name;
        public SortFetch(RemoteMirror mirror, string name) { this.mirror = mirror; this.name = name; }

        public SortNeeds Refuse() => mirror.Refuse();

        public void Ahead(SortNeeds needs)
        {
            // Zero asks means the sorting found everything it needed in what was kept, so the
            // mirror is not asked for anything.
            if (needs.Asks == 0)
            {
                AgentPaths.AppendLog($"scan for {name}: its sets sorted in {needs.Took.TotalSeconds:N0} s from what was kept of its files: nothing fetched again for them");
                return;
            }
            var (fetched, bytes) = mirror.SortAhead(needs.Paths);
            AgentPaths.AppendLog($"scan for {name}: its sets look at {fetched:N0} photos again ({Format.Bytes(bytes)}), found in {needs.Took.TotalSeconds:N0} s " +
                $"without fetching: fetched just ahead of the sorting, {mirror.AheadAsks} asks at once");
        }
    }

    /// <summary>The other PC's own timings, or null when it can't say.</summary>
    private static async Task<RemoteTimings.Target?> TargetTimingAsync(string pc, CancellationToken ct)
    {
        try
        {
            var (status, doc) = await EstateLink.GetJsonAsync(EstateLink.PeerPath(pc, "scan/timing"), TimeSpan.FromSeconds(10), ct, 65536);
            using (doc)
            {
                return status == 200 && doc is not null ? RemoteTimings.Target.Parse(doc.RootElement) : null;
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException or EstateMissing)
                                   && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>What each kind of read cost on average, or null when there were none.</summary>
    internal static string? Steps(ScanEngine.ReadCost c)
    {
        var parts = new List<string>();
        void One(string what, int n, double sec)
        {
            if (n > 0)
                parts.Add($"{what} {n:N0} × {(sec / n >= 1 ? $"{sec / n:N1} s" : $"{sec * 1000 / n:N0} ms")}");
        }
        One("fingerprints", c.Hashes, c.HashSec);
        One("videos probed", c.Probes, c.ProbeSec);
        One("photos decoded", c.Photos, c.PhotoSec);
        One("videos sampled", c.Videos, c.VideoSec);
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>The report's sets with the other PC's own paths in place of the stand-ins; a set with any file
    /// that can't be mapped back is left out.</summary>
    internal static List<ReportGroup> Mapped(IEnumerable<ReportGroup> groups, string mirrorDir)
    {
        var mapped = new List<ReportGroup>();
        foreach (var group in groups)
        {
            var items = new List<ReportItem>(group.Items.Count);
            foreach (var item in group.Items)
            {
                string? path = RemotePath.Original(mirrorDir, item.Path);
                // Stopping here leaves `items` shorter than the group, which the count check below
                // uses to drop the whole set.
                if (path is null) break;
                items.Add(item with { Path = path, Folder = Path.GetDirectoryName(path) ?? "", Synced = false });
            }
            if (items.Count != group.Items.Count) continue;
            string? keep = RemotePath.Original(mirrorDir, group.KeepPath);
            if (keep is null) continue;
            mapped.Add(group with { Key = ReportBuilder.GroupKey(items.Select(i => i.Path)), KeepPath = keep, Items = items });
        }
        return mapped;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>What's known of each one's date: no item at all is what "this PC never had one" looks like.</summary>
    internal static Dictionary<string, DateKept> ReadDates(string path)
    {
        try
        {
            // A missing or unreadable file, or bad JSON, yields an empty map, so every date is
            // read again rather than the scan failing.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, DateKept>>(
                           File.ReadAllText(path), AgentConfig.Json)
                       ?? new(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    private static async Task<int> ScanAsync(string pc, string name, string home, AgentConfig cfg,
        DateTime started, Stopwatch timer, CancellationToken ct, Action<string> stage,
        Action<int, int> progress, Action<string?> waiting, Action<EstateBytes> fetcher)
    {
        TryDelete(Path.Combine(home, "listing.json"));  // a PC scanned before listing.tsv: kept as text
        // Records this PC already holds win over the other PC's. The other PC is only asked when
        // they are absent.
        bool kept = ScanRecords.Whole(home);
        // The records the other PC kept of its last scan: only asked for when this PC has none of its own.
        ScanRecords.Offered? theirs = kept ? null : await ScanRecords.AskAsync(pc, "scan/records", ct);
        var before = kept ? ListingPages.Load(ListingIn(home)) : null;

        // A listing the other PC can't match against the stamp just comes in full.
        bool resume = kept
            ? before is not null && Report.Load() is not null && File.Exists(RemoteFindings.FilePath)
            : theirs?.Holds == true && theirs.Stamp?.Length > 0;
        var runSw = Stopwatch.StartNew();
        // A null stamp asks for the full listing. A stamp lets the other PC answer "same" when
        // nothing has changed.
        ListingPages.Fetched list = await ListingPages.FetchAsync(pc, name, !resume ? null : kept ? before!.Stamp : theirs!.Stamp, progress, ct);
        if (list.Problem is { } problem)
        {
            // No listing: nothing fetched, nothing changed; what the last scan found still stands.
            AgentPaths.AppendLog($"scan for {name}: {problem}");
            stage(problem);
            // Code 3 leaves the listing, report and findings from the last scan exactly as they
            // were.
            return 3;
        }
        if (list.Same)
        {
            // The stamp covers the whole listing, so nothing in it has changed since the last scan.
            AgentPaths.AppendLog($"scan for {name}: nothing new there since the last scan, nothing read");
            // Returns before anything is fetched, and the report and findings on disk stay those
            // of the last scan.
            return 0;
        }
        var listing = list.Listing!;
        int found = listing.Roots.Sum(r => r.Files.Count);
        AgentPaths.AppendLog($"scan for {name}: its list of {found:N0} files came in {runSw.Elapsed.TotalSeconds:N1} s");
        // What the other PC kept of its last scan is brought over and kept here, for the next scan to use
        // without asking again.
        if (theirs is { Files: { Count: > 0 } })
        {
            stage("Fetching what was kept of its last scan");
            var keptSw = Stopwatch.StartNew();
            var coming = Path.Combine(home, "records.part");
            // A failed fetch is rethrown as HttpRequestException, so Plain reports it as a broken
            // link.
            try { await Task.Run(() => ScanRecords.Fetch(pc, "scan/records/bytes", theirs, coming, ct), ct); }
            catch (RemoteReadFailed miss) { throw new HttpRequestException($"its records didn't come: {miss.Message}", miss); }
            var keepsLog = Path.Combine(home, "talvevo.log");
            var comingLog = Path.Combine(coming, "talvevo.log");
            // This PC's own log is appended to the incoming one first, because the move below
            // overwrites the log here with it.
            if (File.Exists(comingLog) && File.Exists(keepsLog))
                File.AppendAllText(comingLog, File.ReadAllText(keepsLog));
            foreach (var folder in Directory.EnumerateDirectories(coming))
                Directory.Move(folder, Path.Combine(home, Path.GetFileName(folder)));
            foreach (var file in Directory.EnumerateFiles(coming))
                File.Move(file, Path.Combine(home, Path.GetFileName(file)), overwrite: true);
            Directory.Delete(coming, recursive: true);
            before = ListingPages.Load(ListingIn(home));
            // Resuming is decided again against the records just brought over. The listing itself
            // has already been fetched by this point.
            resume = before is not null && Report.Load() is not null
                     && File.Exists(RemoteFindings.FilePath);
            AgentPaths.AppendLog($"scan for {name}: what was kept of its last scan came from it, {Format.Bytes(theirs.Bytes)} in {keptSw.Elapsed.TotalSeconds:N1} s");
        }
        string mirrorDir = MirrorIn(home);
        // Refused as the scan starts, before anything is fetched.
        if (!RemoteMirror.CanHold(mirrorDir))
        {
            AgentPaths.AppendLog($"scan for {name}: Talvevo's folder is on a drive that can't hold the stand-ins (not NTFS)");
            stage($"Talvevo's folder on {Environment.MachineName} is on a drive that can't hold this PC's files");
            // Code 4 is returned before the mirror or the database is touched.
            return 4;
        }
        // What the scan is waiting on, for the page: the link, or the NPU lent to something else.
        object waits = new();
        string? onLink = null;
        bool givingWay = false;
        // Waiting on the NPU is shown ahead of waiting on the link while both hold.
        void SayWaiting() => waiting(givingWay ? "npu" : onLink);
        void Waiting(string? w) { lock (waits) { onLink = w; SayWaiting(); } }
        void Served(bool giving)
        {
            lock (waits) { givingWay = giving; SayWaiting(); }
            AgentPaths.AppendLog(giving
                ? $"scan for {name}: this PC's NPU is lent to something more urgent, so the scan waits for it"
                : $"scan for {name}: the NPU is free of it again");
        }

        var timings = new RemoteTimings();
        var bytes = new EstateBytes(pc, Waiting, timings);
        fetcher(bytes);
        // A separate linked source lets the other PC's end-of-scan, the activity timer below,
        // cancel this scan's work without cancelling `ct`.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Held for the whole scan.
        using var npu = NpuLending.Join(2, "talvevo", name,
            $"scanning {name}'s photos and videos for it",
            stopping.Token, Served);
        // The stand-ins stay put between scans: one found in the mirror is the same bytes already here.
        using var mirror = new RemoteMirror(mirrorDir, bytes)
        {
            Stopping = stopping.Token,
            Timings = timings,
        };
        mirror.Sync(listing);  // before the engine could look at a stand-in
        var notices = new List<string>();
        var settings = new Settings
        {
            IncludeImages = true,
            IncludeSubDirectories = true,
            UseAiMatching = AiComponents.IsReady,
            AiDevice = Enum.TryParse<AiDevice>(cfg.AiDevice, true, out var aiDevice) ? aiDevice : AiDevice.Auto,
            Gpu = cfg.Gpu,
            // The listing the other PC handed over already speaks for each file being there.
            ListingProvesExistence = true,
            // What the other PC doesn't list is gone, not kept from before.
            ForgetUnlisted = true,
            UseWindowsImageDecoder = true,
            MaxDegreeOfParallelism = Math.Min(MostCores, cfg.ParallelismFor(true)),
            CustomDatabaseFolder = AgentPaths.Database,
            UseNativeFfmpegBinding = ScanEngine.NativeFFmpegExists,
            // Partial clip detection would read whole clips over the link: off.
            EnablePartialClipDetection = false,
            EnableAiPartialDetection = false,
        };
        string? drive = Path.GetPathRoot(mirrorDir);
        // The mirror's drive is declared an SSD to the engine, whatever the drive really is.
        if (!string.IsNullOrEmpty(drive)) settings.DriveTypeOverrides[drive] = "SSD";
        Directory.CreateDirectory(AgentPaths.Database);
        // Keyed by how the engine will spell a root's path in the mirror, case-insensitive.
        var roots = new Dictionary<string, ListedRoot>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in listing.Roots)
        {
            // Trimmed the same way as the lookup in ListRoot, so the engine's spelling of a root
            // finds its entry.
            string where = Path.TrimEndingDirectorySeparator(RemotePath.Mirrored(mirrorDir, root.Root));
            roots[where] = root;
            settings.IncludeList.Add(where);
        }
        if (!settings.UseNativeFfmpegBinding)
        {
            foreach (var extension in FileUtils.VideoExtensions)
                settings.ExcludedExtensions.Add(extension);
            notices.Add("Videos were left out: FFmpeg's libraries don't load on this PC.");
        }
        if (!settings.UseAiMatching)
            notices.Add("AI matching is off on this PC: run 'mirebex setup' there.");

        // The last scan's files, to tell what's new, changed or gone since.
        var listedBefore = resume ? before!.Roots.SelectMany(r => r.Files).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase) : null;
        // Past here only `listedBefore` is used, so the parsed listing is let go.
        before = null;
        int unchanged = 0;
        int nowOnly = 0, changed = 0;
        foreach (var file in listing.Roots.SelectMany(r => r.Files))
        {
            // A record compares by value, so "unchanged" means every listed field matches the last
            // listing.
            if (listedBefore?.TryGetValue(file.Path, out var old) != true) { nowOnly++; continue; }
            if (old == file) unchanged++;
            else changed++;
        }
        // Whatever the last listing had that is neither unchanged nor changed now is gone. For
        // example, 100 before, 80 unchanged and 10 changed gives 10 gone.
        int goneSince = listedBefore is null ? 0 : listedBefore.Count - unchanged - changed;

        int cores = Power.MachineProcessors;
        // CpuCap on a 16-core machine gives 8 × 100 / 16 = 50%. On 4 cores it is clamped to 100%.
        Power.SetPace(false, CpuCap(cores));
        AgentPaths.AppendLog($"scan for {name} started: {found:N0} files listed there ({nowOnly:N0} new, {changed:N0} changed, {goneSince:N0} gone since the last scan), " +
                             $"{settings.MaxDegreeOfParallelism} at once, at most {CpuCap(cores):0.#}% of the processor ({Math.Min(MostCores, cores)} of its {cores} cores' worth), " +
                             "16 asks under way at once for the files just ahead");
        if (settings.UseAiMatching)
            await NpuCheck.EnsureAsync(settings.AiDevice, AgentPaths.AppendLog, ct);
        var hashes = ReportBuilder.ContentHashes.Load();
        // Each listed file by its stand-in's path: that's the path the engine asks about.
        var byStandIn = listing.Roots.SelectMany(r => r.Files).ToDictionary(f => RemotePath.Mirrored(mirrorDir, f.Path), StringComparer.OrdinalIgnoreCase);
        // Concurrent: the mirror fills this in while the sorting reads it.
        var dates = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // A kept date only counts while the file's size and modification ticks still match. Any
        // change means the date is read again from the fetched bytes.
        foreach (var keptDate in ReadDates(DatesIn(home)))
            if (byStandIn.TryGetValue(keptDate.Key, out var fileDated)
                && fileDated.Size == keptDate.Value.Size && fileDated.ModifiedTicks == keptDate.Value.ModifiedTicks)
                dates[keptDate.Key] = keptDate.Value.Has;
        // While a fetched file is held here: its date taken and its content hash, read once.
        mirror.WhileHeld = path =>
        {
            if (!byStandIn.TryGetValue(path, out var f)) return;
            dates[path] = ExifReader.TryGetDateTaken(path, out _);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
            hashes.Keep(path, f.Size, f.ModifiedUtc, Convert.ToHexString(SHA256.HashData(stream)));
        };
        mirror.Serve();
        FfmpegEngine.VideoLeftOut = (path, why) => AgentPaths.AppendLog($"scan for {name}: left out {mirror.Original(path)}: {why}");

        var engine = new ScanEngine
        {
            Settings = settings,
            ListRoot = dir => roots.TryGetValue(Path.TrimEndingDirectorySeparator(dir), out var listed)
                ? new ScanEngine.RootListing(Array.Empty<System.IO.FileInfo>(),
                    // Unchanged since the last scan: passed by path alone; the rest come with size and date.
                    listed.Files.Where(f => listedBefore?.TryGetValue(f.Path, out var got) == true && got == f)
                        .Select(f => RemotePath.Mirrored(mirrorDir, f.Path)).ToArray(),
                    listed.Files.Where(f => !(listedBefore?.TryGetValue(f.Path, out var got) == true && got == f))
                        .Select(f => new FileEntry(RemotePath.Mirrored(mirrorDir, f.Path), f.Size, f.ModifiedUtc, f.ModifiedUtc)).ToArray())
                : null,
            BeforeRead = mirror.Before,
            AfterRead = mirror.After,
            Planned = mirror.Plan,
        };
        // Set after the engine exists, since the mirror asks the engine which photos want an
        // embedding.
        mirror.WantsEmbedding = engine.WantsPhotoEmbedding;

        // How far the checking got, counted against the first total the engine gave.
        int checkedNow = 0, checkedOf = -1;
        bool checking = true;
        engine.Progress += (_, s) =>
        {
            // Only progress against the first total counts as checking. Later stages report other
            // totals and would otherwise reset the count the summaries use.
            if (checking && (checkedOf < 0 || s.MaxPosition == checkedOf))
            {
                checkedOf = s.MaxPosition;
                checkedNow = s.CurrentPosition;
            }
            progress(s.CurrentPosition, s.MaxPosition);
        };

        // A summary of where the time went, every 1,000 files or five minutes.
        int summarizedAt = 0, summarizing = 0;
        long summarizedTicks = Stopwatch.GetTimestamp();
        ScanEngine.ReadCost costsBefore = default;
        RemoteTimings.Target? targetBefore = await TargetTimingAsync(pc, ct);
        async Task summarize()
        {
            // Returns at once if a summary is still running, since the timing request below can
            // take up to ten seconds.
            if (Interlocked.Exchange(ref summarizing, 1) == 1) return;
            try
            {
                int now = checkedNow, then = summarizedAt;
                summarizedAt = now;
                summarizedTicks = Stopwatch.GetTimestamp();
                var costs = engine.ReadCosts;
                var step = costs.Minus(costsBefore);
                costsBefore = costs;
                var target = await TargetTimingAsync(pc, stopping.Token);
                var between = target?.Minus(targetBefore);
                // If the other PC can't answer, the last good reading stays, so the next
                // difference spans both intervals.
                targetBefore = target ?? targetBefore;
                AgentPaths.AppendLog(timings.Summary(name, then, now, Math.Max(checkedOf, now), Steps(step), between));
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or HttpRequestException or JsonException) { }
            finally { Volatile.Write(ref summarizing, 0); }
        }
        using var summaries = new Timer(_ =>
        {
            int now = checkedNow;
            // For example, 1,200 checked against 150 at the last summary triggers a summary now.
            // 160 against 150 waits until five minutes have passed.
            if (now - summarizedAt >= 1000
                || (now > summarizedAt && Stopwatch.GetElapsedTime(summarizedTicks).TotalMinutes >= 5))
                _ = summarize();
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

        // Stopped: waits a while for the engine, keeps what was checked, and leaves the report as it was.
        int WindDown()
        {
            var waited = Stopwatch.StartNew();
            // The wait is at most 20 s, in 100 ms steps. After that the scan goes on winding down
            // even if the engine is still busy.
            while (engine.IsScanning && waited.Elapsed < EngineStopWait)
                Thread.Sleep(100);
            if (!mirror.Failed.IsEmpty)
                DatabaseUtils.Database.RemoveWhere(e => mirror.Failed.ContainsKey(e.Path));
            DatabaseUtils.SaveDatabase();
            // False: what was read is kept, but it is saved as an unfinished scan.
            SaveKept(home, byStandIn, dates, hashes, false);
            stage("Stopped");
            AgentPaths.AppendLog($"scan for {name} stopped{(mirror.Over ? " by that PC" : "")}, {Format.Bytes(bytes.Fetched)} fetched: what was read goes back to that PC, for its next scan");
            return 130;
        }

        progress(0, found);
        stage("Checking its files");
        var checkTimer = Stopwatch.StartNew();
        // The other PC can end the scan from its side.
        using var activity = new Timer(_ => { if (mirror.Over) stopping.Cancel(); }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        // A game running on this PC pauses the scan, after two looks in a row.
        using var games = new ThreeDWatch();
        int free = 0, busy = 0;
        bool paused = false;
        using var gamePause = new Timer(_ =>
        {
            try
            {
                if (games.Busy() is not null)
                {
                    free = 0;
                    // Two looks five seconds apart: a game must be seen twice in a row before
                    // pausing, and gone twice in a row before resuming.
                    if (++busy >= 2 && !paused)
                    {
                        paused = true;
                        engine.Pause();
                        stage($"Paused while a game runs on {Environment.MachineName}");
                    }
                }
                else
                {
                    busy = 0;
                    if (paused && ++free >= 2)
                    {
                        paused = false;
                        engine.Resume();
                        stage("Checking its files");
                    }
                }
            }
            catch (InvalidOperationException) { }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

        List<ReportGroup> groups;
        string ai;
        int mediaCount;
        try
        {
            await AgentScanner.RunEngineAsync(engine, () =>
            {
                checking = false;
                // When the checking is over, the count is raised to the full total, so the last
                // summary covers every file.
                checkedNow = Math.Max(checkedNow, checkedOf);
                // The periodic summaries stop here. The one below is the last of the checking
                // stage.
                summaries.Change(Timeout.Infinite, Timeout.Infinite);
                AgentPaths.AppendLog($"scan for {name}: its {checkedNow:N0} files checked in {checkTimer.Elapsed.TotalSeconds:N0} s, " +
                    $"{Format.Bytes(bytes.Fetched)} fetched in {bytes.Asks:N0} asks");
                _ = summarize();
                stage("Comparing");
            }, stopping.Token);
            mediaCount = engine.FoundMedia().Count;
            ai = settings.UseAiMatching ? engine.AiDeviceUsed ?? NpuComponents.DeviceFor(settings.AiDevice) : "off";
            // Without a device reported by the engine, the cache key comes from the configured
            // device, matching the device name chosen above.
            string cacheKey = engine.AiDeviceUsed is not null ? engine.AiCacheKeyUsed! : NpuComponents.CacheKeyFor(settings.AiDevice);
            var fingerprints = new ScanFingerprints(cacheKey, settings.UseAiMatching, stopping.Token) { TextDevice = settings.AiDevice };
            stage("Making the report: sorting each set into the file to keep, its copies and look-alikes");
            var fetchedAt = bytes.Fetched;
            int askedAt = bytes.Asks;
            var sw = Stopwatch.StartNew();
            hashes.Threads = settings.MaxDegreeOfParallelism;
            // The hashes leave out files that were never fetched.
            hashes.NotFetched = mirror.Failed.ContainsKey;
            try
            {
                groups = ReportBuilder.Build(engine.Duplicates, fingerprints, hashes,
                    progress: progress, ct: stopping.Token, dates: dates, sortFiles: new SortFetch(mirror, name));
            }
            finally
            {
                if (fingerprints.FinishReading() is { } noticed) AgentPaths.AppendLog(noticed);
                var fetchedNow = bytes.Fetched - fetchedAt;
                var asksNow = bytes.Asks - askedAt;
                // The elapsed time is kept at 1 ms or more, so the rate below never divides by
                // zero.
                double seconds = Math.Max(0.001, sw.Elapsed.TotalSeconds);
                AgentPaths.AppendLog($"scan for {name}: its sets sorted in {seconds:N0} s, {Format.Bytes(fetchedNow)} fetched again for it " +
                    $"in {asksNow:N0} asks{(fetchedNow > 0 ? ", " + Format.Bytes((long)(fetchedNow / seconds)) + "/s" : "")} " +
                    "(photos alike looked at up close, and their words read)");
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            return WindDown();
        }
        finally
        {
            // Runs on success, stop and failure alike, so serving and the video callback never
            // outlive the scan.
            RemoteMirror.StopServing();
            FfmpegEngine.VideoLeftOut = null;
            mirror.EmptyAll();     // what a set kept is no longer fetched: off this PC entirely
        }
        // The other PC ending the scan after the engine finished still winds down, and no report
        // is saved.
        if (stopping.IsCancellationRequested || mirror.Over)
            return WindDown();

        stage("Saving what it found");
        // True: the dates and hashes are saved for a completed scan, before the report is written.
        SaveKept(home, byStandIn, dates, hashes, true);
        var report = new Report(1, started, timer.Elapsed.TotalSeconds, ai, mediaCount,
            settings.IncludeList.ToList(), new List<string>(), notices, groups, AppBuild.Current);
        report.Save();
        // Done after the report is saved, so the report is written whether or not some files
        // failed.
        if (!mirror.Failed.IsEmpty)
        {
            // A file that couldn't be fetched is asked for again next scan.
            DatabaseUtils.Database.RemoveWhere(e => mirror.Failed.ContainsKey(e.Path));
            DatabaseUtils.SaveDatabase();
        }
        // The listing kept for the next scan, without the files that couldn't be fetched; its stamp only
        // stands when nothing was left out.
        var remote = listing with
        {
            Roots = listing.Roots.Select(r => r with { Files = r.Files
                .Where(f => !mirror.Failed.ContainsKey(RemotePath.Mirrored(mirrorDir, f.Path))).ToList() }).ToList(),
            Stamp = mirror.Failed.IsEmpty ? listing.Stamp : "",
        };
        ListingPages.Save(remote, ListingIn(home));
        var cost = new RemoteCost(bytes.Fetched, bytes.Asks, mirror.MostHeld, timer.Elapsed.TotalSeconds, mirror.Failed.Count);
        var findings = new RemoteFindings(RemoteFindings.Version, AppBuild.Current, listing.Stamp, started, timer.Elapsed.TotalSeconds,
            mediaCount, ai, Mapped(groups, mirrorDir), cost, DateTime.UtcNow);
        AgentPaths.WriteAtomic(RemoteFindings.FilePath, JsonSerializer.Serialize(findings, AgentConfig.Json));

        AgentPaths.AppendLog($"scan for {name} done: {mediaCount:N0} files ({unchanged:N0} as at the last scan), " +
            $"{groups.Count} set(s); {Format.Bytes(bytes.Fetched)} fetched in {bytes.Asks:N0} asks, at most {Format.Bytes(mirror.MostHeld)} held here at once, " +
            $"{mirror.Failed.Count:N0} not fetched; {timer.Elapsed.TotalSeconds:N0} s, AI on {ai}");
        // Only the first 20 failures are named in the log. The total is in the line above.
        foreach (var (path, why) in mirror.Failed.Take(20))
            AgentPaths.AppendLog($"  not fetched: {mirror.Original(path)} ({why})");
        return 0;
    }
}
