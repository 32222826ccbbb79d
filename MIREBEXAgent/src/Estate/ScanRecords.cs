using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace MIREBEX.Agent.Estate;

internal static partial class ScanRecords
{
    public const int Version = 1;

    public const string Log = "talvevo.log";

    public const string Coming = "records.part";
    private const string Taken = "taken.json";

    /* scanned-by/<who> is the lender's PC */
    public static string StoreFor(string lender)
    {
        return Path.Combine(AgentPaths.Home, "scanned-by", lender);
    }

    /* a whole set is one with a listing or a db */
    internal static bool Whole(string folder)
    {
        return File.Exists(Path.Combine(folder, "listing.tsv")) ||
               Directory.Exists(Path.Combine(folder, "db"));
    }

    /* a producer's own state files, which don't travel with its records */
    private static readonly HashSet<string> NotRecords = new(StringComparer.OrdinalIgnoreCase)
    {
        "settings.json", "remote-status.json",
        "stop", "scan.lock", "target.json", "taken.json", Coming, "lent"
    };

    /* One file of a set, named from the folder down with '/', whatever the OS separator is. */
    internal sealed record Entry(string Name, long Size, long Ticks);

    internal sealed record Manifest(bool Whole, string Stamp, bool Holds, List<Entry> Files)
    {
        /* the offer's tag */
        public string Tag
        {
            get
            {
                var sb = new StringBuilder(Whole ? "whole" : "log");
                foreach (var f in Files) sb.Append('\n').Append(f.Name).Append('|').Append(f.Size).Append('|').Append(f.Ticks);
                // Only the first 32 hex characters (128 bits) are kept. Any change to a name, size
                // or time, or a switch between whole set and log only, gives a new tag, which is
                // what TakeAsync compares with taken.json.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..32].ToLowerInvariant();
            }
        }
    }

    /* Reparse points are skipped, never followed: a junction loops.
       DirectoryNotFoundException is caught, not pre-checked: between an Exists and the enumeration
       the folder may go. */
    internal static Manifest Of(string folder)
    {
        var files = new List<Entry>();
        void Walk(DirectoryInfo dir, string under)
        {
            foreach (var child in dir.EnumerateFileSystemInfos())
            {
                if (child.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                var name = under.Length == 0 ? child.Name : under + "/" + child.Name;

                // Exclusions apply only at the top level, so a nested file called settings.json
                // still travels.
                if (under.Length == 0 && (NotRecords.Contains(child.Name) ||
                    child.Name.StartsWith("mirror", StringComparison.OrdinalIgnoreCase))) continue;
                if (child is DirectoryInfo sub)
                {
                    // A subfolder gone during the walk takes only its own files; a root gone too ends the walk.
                    try { Walk(sub, name); }
                    catch (DirectoryNotFoundException) when (Directory.Exists(folder)) { }
                }
                else if (!child.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) &&
                         !child.Name.EndsWith(".piece", StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(new Entry(name, ((FileInfo)child).Length, child.LastWriteTimeUtc.Ticks));
                }
            }
        }
        try { if (Directory.Exists(folder)) Walk(new DirectoryInfo(folder), ""); }
        /* A root that vanished during the walk means the set is gone, not that the folder is empty. */
        catch (DirectoryNotFoundException) { files.Clear(); }
        // Ordinal sort keeps the tag's input order independent of enumeration order and culture,
        // so two walks of an unchanged folder give the same tag.
        files.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));

        var list = Path.Combine(folder, "listing.tsv");
        var holds = File.Exists(list) && File.Exists(Path.Combine(folder, "report.json")) &&
                    BuildOf(Path.Combine(folder, "findings.json")) == AppBuild.Current;
        return new Manifest(Whole(folder), ListingPages.StampOf(list), holds, files);
    }

    /* Where one offered relative name is written, or null for a name that isn't a set's. */
    private static string PathIn(string folder, string name)
    {
        // The trailing separator stops a sibling such as "store2" from passing as inside "store";
        // the length check refuses a name that resolves to the root itself.
        var root = Path.GetFullPath(folder).TrimEnd('\\') + '\\';
        var full = Path.GetFullPath(Path.Combine(root, name.Replace('/', '\\')));
        // Any name that climbs out with ".." or is rooted elsewhere returns null, and Fetch
        // refuses the whole offer on the first such name.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length ? full : null;
    }

    internal sealed record Offered(int V, bool Whole, string Stamp, bool Holds, string Tag,
        List<OfferedFile> Files)
    {
        public long Bytes => Files.Sum(f => f.Size);
    }

    internal sealed record OfferedFile(string Name, string Path, long Size, long Ticks);

    internal static long Piece { get; set; } = 16 * 1024 * 1024;

    internal static async Task OfferAsync(HttpContext ctx, string folder, Manifest m, PeerFiles files)
    {
        var offer = new Offered(Version, m.Whole, m.Stamp, m.Holds, m.Tag,
            m.Files.Select(f => new OfferedFile(f.Name, PathIn(folder, f.Name), f.Size, f.Ticks)).ToList());

        /* Replace, not add: the new offer's names are its answer, and the old one's were not. */
        files.Replace(offer.Files.Select(f => f.Path));
        ctx.Response.Headers.CacheControl = "no-store";
        await NpuLoan.Json(200, offer).ExecuteAsync(ctx);
    }

    internal static async Task<Offered> AskAsync(string pc, string route, CancellationToken ct)
    {
        var (status, doc) = await EstateLink.GetJsonAsync(EstateLink.PeerPath(pc, route),
            TimeSpan.FromSeconds(60), ct, 16 * 1024 * 1024);
        using var done = doc;
        // 404, 409 and 410 mean there is nothing to take now, not a failure.
        if (status == 404 || status == 409 || status == 410) return null;
        if (status != 200 || doc == null) throw new HttpRequestException("its records' list came as " + status);

        var offered = JsonSerializer.Deserialize<Offered>(doc.RootElement, AgentConfig.Json);
        // Any other version, or a list without files or tag, is refused rather than read in part.
        if (offered == null || offered.V != Version || offered.Files == null || offered.Tag == null)
            throw new InvalidDataException("its records' list isn't one this Talvevo reads");
        return offered;
    }

    /* The transfer itself, on a worker. Each file lands whole or not at all (written to <path>.<size>
       -<ticks>.piece and moved), asked from however many bytes that piece already holds -- so a
       restart resumes rather than repeats, and anything that has no name this set carries is
       deleted. */
    internal static void Fetch(string pc, string bytesRoute, Offered offered, string into, CancellationToken ct,
        Action<long> came = null)
    {
        Directory.CreateDirectory(into);

        /* What the offer pledged each file, keyed by the full path it will write it to. */
        var keep = new Dictionary<string, (OfferedFile F, string Path)>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in offered.Files)
        {
            var path = PathIn(into, f.Name);
            if (path != null) keep[path] = (f, path);
            else throw new InvalidDataException("its records name a file outside their folder (" + f.Name + ")");
        }

        /* Erase whatever the offer doesn't name: a .piece that doesn't name a current file's size
           and time, and every path the offer no longer names at all. */
        foreach (var loose in Directory.EnumerateFiles(into, "*", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(loose);
            // For a .piece, this finds the dot before "<size>-<ticks>", so "a/b.txt.120-638.piece"
            // maps back to "a/b.txt"; the scan starts before ".piece" so it never lands on that
            // dot itself.
            var piece = full.EndsWith(".piece", StringComparison.OrdinalIgnoreCase) ? full.LastIndexOf('.', full.Length - 7) : -1;
            var named = piece > 0 ? full[..piece] : full;
            // A stray file survives only if its path is one the offer names, or it is the .piece
            // for a named file at exactly the offered size and time; any other piece belongs to an
            // older version of that file and is deleted.
            if (!(keep.TryGetValue(named, out var current) && (named == full || full == PieceOf(current.Path, current.F))))
                File.Delete(full);
        }

        var bytes = new EstateBytes(pc, null, null, bytesRoute);
        foreach (var (f, path) in keep.Values)
        {
            ct.ThrowIfCancellationRequested();

            /* a file held at the size AND time the offer names is already delivered */
            var on = new FileInfo(path);
            if (on.Exists && on.Length == f.Size && on.LastWriteTimeUtc.Ticks == f.Ticks) continue;

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var piece = PieceOf(path, f);
            using (var pieceFile = new FileStream(piece, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 65536))
            {
                // Resume from whatever bytes the piece already holds; a new piece starts at 0.
                var at = pieceFile.Seek(0, SeekOrigin.End);

                /* longer than the file means it changed since the piece began, and its bytes are not
                   this file's to keep */
                if (at > f.Size) { pieceFile.SetLength(0); at = 0; }

                var peer = new ListedFile(f.Path, f.Size, f.Ticks);
                while (at < f.Size)
                {
                    // Each request asks at most Piece bytes, 16 MiB by default, so a 40 MiB file
                    // takes three requests of 16, 16 and 8 MiB.
                    var got = bytes.Stream(peer, at, Math.Min(Piece, f.Size - at), (o, chunk) => pieceFile.Write(chunk), ct);
                    // A zero-byte answer before the pledged size would otherwise loop forever.
                    if (got <= 0) throw new RemoteReadFailed("it ended before its size", null, null);
                    at += got;
                    came?.Invoke(got);
                }
            }
            // The file gets its final name only after every pledged byte is written, so a file at
            // its final name is always complete.
            File.Move(piece, path, true);                         // same folder, one name, all-or-nothing
            // The offered time is stamped after the move, since the skip check above compares size
            // and time, not content.
            File.SetLastWriteTimeUtc(path, new DateTime(f.Ticks, DateTimeKind.Utc));
        }
    }

    private static string PieceOf(string path, OfferedFile f) => path + "." + f.Size + "-" + f.Ticks + ".piece";

    internal readonly record struct Took(bool Any, string Problem);

    internal static async Task<Took> TakeAsync(string lender, string store, CancellationToken ct)
    {
        try
        {
            Settle(store);
            var offered = await AskAsync(lender, "scan/kept", ct);
            if (offered == null) return new Took(false, null);

            // An unchanged tag means the set is already held; only the receipt below is still
            // sent.
            if (TakenTag(store) != offered.Tag)
            {
                var coming = store + ".part";
                await Task.Run(() => Fetch(lender, "scan/kept/bytes", offered, coming, ct), ct);
                // taken.json is written only after Apply, so a failure before it makes the next
                // take fetch again rather than skip.
                Apply(store, coming, offered.Whole);
                AgentPaths.WriteAtomic(Path.Combine(store, Taken),
                    JsonSerializer.Serialize(new { tag = offered.Tag }));
            }

            // The receipt's own answer is ignored; a lost receipt is sent again on the next take
            // because the tag still matches.
            var (_, done) = await EstateLink.GetJsonAsync(EstateLink.PeerPath(lender, "scan/kept?got=" +
                Uri.EscapeDataString(offered.Tag)), TimeSpan.FromSeconds(30), ct, 65536);
            done?.Dispose();
            return new Took(true, null);
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException or
            InvalidDataException or JsonException or EstateMissing or IOException or UnauthorizedAccessException) && !ct.IsCancellationRequested)
        {
            return new Took(false, ex is EstateMissing ? "Castellan isn't running on this PC" : ex.Message.TrimEnd('.'));
        }
    }

    private static string TakenTag(string store)
    {
        try
        {
            var path = Path.Combine(store, Taken);
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return EstateLink.Str(doc.RootElement, "tag");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static void Apply(string store, string coming, bool whole)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(store));
        if (whole)
        {
            var old = store + ".old";
            DeleteTree(old);
            // The old set is moved aside before the new one takes its name, and Settle restores it
            // if the process dies between the two moves.
            if (Directory.Exists(store)) Directory.Move(store, old);
            Directory.Move(coming, store);
            // Clears the previous set only once the new one is in place.
            DeleteTree(old);
        }
        else
        {
            // A log-only offer appends to the held log instead of replacing the set, so earlier
            // lines are kept.
            Directory.CreateDirectory(store);
            var log = Path.Combine(coming, Log);
            if (File.Exists(log))
                using (var dest = new FileStream(Path.Combine(store, Log), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var sent = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    sent.CopyTo(dest);
            DeleteTree(coming);
        }
    }

    /* A take killed between the two moves leaves <store> gone and <store>.old holding the last whole
       set; this puts it back. */
    internal static void Settle(string store)
    {
        var old = store + ".old";
        // Does nothing when the store exists, since .old is then only leftover from a finished
        // swap.
        if (Directory.Exists(store) || !Directory.Exists(old)) return;
        try { Directory.Move(old, store); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* try again on the next take */ }
    }

    private static void DeleteTree(string path)
    {
        if (!Directory.Exists(path)) return;

        /* Directory.Delete(recursive) fails on read-only files, so the attributes are cleared first. */
        foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(path, true);
    }
}
