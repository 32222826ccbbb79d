using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MIREBEX.Agent.Estate;

/// <summary>The listing as it's lent out to peers: the accepted roots' files, written once into
/// a temp file as one line per file (path, size and modified ticks, by tabs), root by root and
/// in ordinal path order within each. Clients are answered out of that file, a page at a time
/// or whole; nothing of the lines is held in memory but the sorted key hashes and where each
/// line starts. On dispose, the temp file goes with it.</summary>
internal sealed class LentListing : IDisposable
{
    /// <summary>Files to a page unless told otherwise.</summary>
    public const int PageFiles = 20000;
    /// <summary>Bytes of lines to a page unless told otherwise.</summary>
    public const int PageBytes = 2 * 1024 * 1024;

    private readonly string file;
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle handle;
    // The listed paths' key hashes, sorted, with the offset of each one's line beside it.
    private readonly ulong[] hashes;
    private readonly long[] lines;

    public string Build { get; }
    /// <summary>The hash over every root's path and stamp, in root order.</summary>
    public string Stamp { get; }
    public int Files { get; }
    /// <summary>The listed roots, in ordinal order.</summary>
    public IReadOnlyList<Root> Roots { get; }
    public IReadOnlyList<Page> Pages { get; }

    private LentListing(string file, string build, string stamp, int files, List<Root> roots,
        List<Page> pages, ulong[] hashes, long[] lines)
    {
        this.file = file;
        Build = build;
        Stamp = stamp;
        Files = files;
        Roots = roots;
        Pages = pages;
        this.hashes = hashes;
        this.lines = lines;
        // The handle lets Dispose delete the file while reads are still open elsewhere, since
        // FileShare.Delete is allowed.
        handle = File.OpenHandle(file, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, FileOptions.None);
    }

    public static string Folder => Path.Combine(AgentPaths.Home, "lent");

    /// <summary>Writes what's lent out into one new temp file. The roots must come in ordinal
    /// order; each one's files are taken once, in ordinal path order, and cut into pages of at
    /// most pageFiles files and pageBytes bytes that never span two roots. A file leaveOut
    /// returns true for is left out.</summary>
    public static LentListing Write(
        IEnumerable<(string Path, List<(string File, long Size, DateTime Modified)> Files)> kept,
        string build, int pageFiles = PageFiles, int pageBytes = PageBytes, Func<string, bool>? leaveOut = null)
    {
        Directory.CreateDirectory(Folder);
        string file = Path.Combine(Folder, $"listing-{Guid.NewGuid():N}.tsv");
        // One listing file at a time: every older one goes.
        foreach (string old in Directory.EnumerateFiles(Folder, "listing-*.tsv"))
            if (old != file) TryDelete(old);

        var roots = new List<Root>();
        var pages = new List<Page>();
        var pathHashes = new List<ulong>();
        var offsets = new List<long>();
        long at = 0;
        try
        {
            // CreateNew fails rather than overwrite if the name somehow exists.
            using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, bufferSize: 64 * 1024))
            {
            byte[] line = new byte[4096];
            foreach (var root in kept)
            {
                // Equal paths pass this check, so a root given twice is listed twice.
                if (roots.Count > 0 && string.CompareOrdinal(roots[^1].Path, root.Path) > 0)
                    throw new ArgumentException("The roots must come in ordinal order.", nameof(kept));
                // The root's files go through OnceInOrder before anything is written, so
                // duplicates and paths a line can't hold never reach the file.
                var lines = OnceInOrder(root.Path, root.Files, leaveOut);
                // This root's own stamp, and pages cut at the count and byte limits.
                using var own = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long begin = at;
                int batch = 0;
                long batchAt = at;
                foreach (var (path, size, modified) in lines)
                {
                    int written = ListingLine.Encode(path, size, modified, ref line);
                    // A page closes before the line that would take it past the count or byte
                    // limit, but never while empty, so one line longer than pageBytes still gets a
                    // page of its own.
                    if (batch > 0 && (batch >= pageFiles || at - batchAt + written > pageBytes))
                    {
                        // Page lengths are ints; checked makes a page too long for one throw here
                        // rather than wrap.
                        pages.Add(new Page(roots.Count, batch, batchAt, checked((int)(at - batchAt))));
                        batchAt = at;
                        batch = 0;
                    }
                    output.Write(line, 0, written);
                    own.AppendData(line, 0, written);
                    pathHashes.Add(ListedKeyHash(path));
                    offsets.Add(at);
                    at += written;
                    batch++;
                }
                // The last, partly filled page of each root is closed here, which is why pages
                // never span two roots.
                if (batch > 0)
                    pages.Add(new Page(roots.Count, batch, batchAt, checked((int)(at - batchAt))));
                // A root with no files still gets a Root entry, with the hash of nothing and a
                // length of zero.
                roots.Add(new Root(root.Path, RemoteListing.Hex(own.GetHashAndReset()),
                    lines.Count, begin, at - begin));
            }
            }
            // Page -1 has a length of zero, so WritePage reads nothing and writes an empty list
            // and no "of".
            if (pages.Count == 0)
                // Nothing listed: there's still one empty page to answer with.
                pages.Add(new Page(-1, 0, 0, 0));

            // The hashes are sorted with each line's offset beside it, so that a hash leads
            // to its line.
            var table = pathHashes.ToArray();
            var points = offsets.ToArray();
            // Sorting the keys with their items keeps each offset beside its hash; equal hashes
            // land next to each other, which FindKey relies on.
            Array.Sort(table, points);

            // The overall stamp changes if any root's path or lines change, or if roots are added,
            // removed or reordered.
            string stamp = RemoteListing.Hash(string.Join("\n", roots.Select(r => $"{r.Path}\t{r.Stamp}")));
            return new LentListing(file, build, stamp, points.Length, roots, pages, table, points);
        }
        catch
        {
            // On any failure the half-written file goes, and the exception is passed on unchanged.
            TryDelete(file);
            throw;
        }
    }

    /// <summary>A root's files to list: each path once whatever its case (the first spelling
    /// seen), only those a line can hold, that are valid under the root and that aren't left
    /// out, in ordinal path order.</summary>
    private static List<(string File, long Size, long ModifiedTicks)> OnceInOrder(string root,
        List<(string File, long Size, DateTime Modified)> files, Func<string, bool>? leaveOut)
    {
        var seen = new HashSet<string>(files.Count, StringComparer.OrdinalIgnoreCase);
        var lines = new List<(string File, long Size, long ModifiedTicks)>(files.Count);
        foreach (var f in files)
        {
            // The set ignores case, so of two paths differing only in case the first one given
            // stays, even if a later check drops it; the other spelling is then not listed at all.
            if (!seen.Add(f.File)
                || !ListingLine.Holds(f.File)
                || !RemotePath.Valid(f.File, root)
                || leaveOut?.Invoke(f.File) == true) continue;
            lines.Add((f.File, f.Size, f.Modified.Ticks));
        }
        // Ordinal order here matches the order pages and WriteWholeAsync read the lines back in.
        lines.Sort((a, b) => string.CompareOrdinal(a.File, b.File));
        return lines;
    }

    private static string KeyFor(string path)
        => PeerFiles.KeyOf(path) ?? path.ToLowerInvariant();

    /// <summary>The hash a listed path is filed by: FNV-1a over its lower-cased characters.
    /// A path over 1024 characters is hashed by its key instead.</summary>
    internal static ulong ListedKeyHash(string path)
    {
        // Over 1024 characters the stackalloc below would grow too large, so such paths are hashed
        // by their key instead; when KeyFor folds a path the same way, both routes give the same
        // hash.
        if (path.Length > 1024)
            return KeyHash(KeyFor(path));
        Span<char> folded = stackalloc char[path.Length];
        path.AsSpan().ToLowerInvariant(folded);
        // FNV-1a 64-bit offset basis and prime; KeyHash uses the same constants so a key and a
        // folded path hash alike.
        ulong hash = 14695981039346656037;
        foreach (char c in folded)
        {
            hash ^= c;
            hash *= 1099511628211;
        }
        return hash;
    }

    private static ulong KeyHash(string key)
    {
        ulong hash = 14695981039346656037;
        foreach (char c in key)
        {
            hash ^= c;
            hash *= 1099511628211;
        }
        return hash;
    }

    private static readonly JsonWriterOptions PageJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The listed file under the same key as this path, or null.</summary>
    public ListedFile? Find(string path) => FindKey(KeyFor(path));

    /// <summary>The listed path under this key, when that path's own key is exactly this one;
    /// null otherwise.</summary>
    public string? PathOf(string key)
    {
        var found = FindKey(key);
        // FindKey may match a path whose own key differs only through the lower-case fallback;
        // this returns a path only when its real key equals the one asked for.
        return found != null && PeerFiles.KeyOf(found.Path) == key ? found.Path : null;
    }

    // The key's hash is looked up in the sorted table, and the lines of equal hashes are read
    // until one of them has this key.
    private ListedFile? FindKey(string key)
    {
        // Hashes in the table were made by ListedKeyHash; a lookup only succeeds where KeyHash of
        // the key gives the same value.
        ulong target = KeyHash(key);
        int at = Array.BinarySearch(hashes, target);
        if (at < 0) return null;
        while (at > 0 && hashes[at - 1] == target) at--;
        for (; at < hashes.Length && hashes[at] == target; at++)
        {
            var line = LineAt(lines[at]);
            // Equal hashes can come from different paths, so each candidate's key is compared
            // before it is taken.
            if (line != null && KeyFor(line.Path) == key) return line;
        }
        return null;
    }

    private ListedFile? LineAt(long offset)
    {
        byte[] line = ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            // One read of up to 8192 bytes from the line's start; a line longer than what comes
            // back has no line break in it and is taken as no file, so a lookup simply misses it.
            int got = RandomAccess.Read(handle, line.AsSpan(0, 8192), offset);
            // Searching only the bytes that came back keeps stale pooled bytes from being taken
            // for the line's end.
            int end = Array.IndexOf(line, (byte)'\n', 0, got);
            return end < 0 ? null : ListingLine.Parse(line.AsSpan(0, end));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(line);
        }
    }

    private void ReadExactly(long offset, Span<byte> into)
    {
        while (into.Length > 0)
        {
            int got = RandomAccess.Read(handle, into, offset);
            if (got == 0) throw new EndOfStreamException("the lent listing ended early");
            into = into[got..];
            offset += got;
        }
    }

    /// <summary>One page as a response body (v2): the listing's build, stamp and counts, every
    /// root, and the page's files read out of the file at its offset into one buffer.</summary>
    public void WritePage(int n, IBufferWriter<byte> to)
    {
        var page = Pages[n];
        using var w = new Utf8JsonWriter(to, PageJson);
        w.WriteStartObject();
        w.WriteNumber("v", ListingPages.Version);
        w.WriteString("build", Build);
        w.WriteString("stamp", Stamp);
        w.WriteNumber("files", Files);
        w.WriteNumber("pages", Pages.Count);
        w.WriteNumber("page", n);
        w.WriteStartArray("roots");
        foreach (var root in Roots)
        {
            w.WriteStartObject();
            w.WriteString("root", root.Path);
            w.WriteString("stamp", root.Stamp);
            w.WriteNumber("files", root.Files);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        if (page.Root >= 0) w.WriteNumber("of", page.Root);
        w.WriteStartArray("list");
        // Renting at least one byte keeps an empty page valid.
        byte[] chunk = ArrayPool<byte>.Shared.Rent(Math.Max(1, page.Length));
        try
        {
            ReadExactly(page.Offset, chunk.AsSpan(0, page.Length));
            WriteFiles(w, chunk.AsSpan(0, page.Length));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>The whole of it in v1's document, one root at a time, read a megabyte of whole
    /// lines at a time and flushed to the stream after each.</summary>
    public async Task WriteWholeAsync(Stream to, CancellationToken ct)
    {
        var buffer = new ArrayBufferWriter<byte>(1024 * 1024);
        await using var w = new Utf8JsonWriter(buffer, default);
        w.WriteStartObject();
        w.WriteNumber("v", RemoteListing.Version);
        w.WriteString("build", Build);
        w.WriteString("stamp", Stamp);
        w.WriteStartArray("roots");
        byte[] chunk = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        try
        {
            foreach (var r in Roots)
            {
                w.WriteStartObject();
                w.WriteString("root", r.Path);
                w.WriteString("stamp", r.Stamp);
                w.WriteStartArray("files");
                for (long at = r.Offset, end = r.Offset + r.Length; at < end;)
                {
                    // A root's remaining length is a long; the cast is within range because it's
                    // capped at one megabyte first.
                    int n = (int)Math.Min(1024 * 1024, end - at);
                    ReadExactly(at, chunk.AsSpan(0, n));
                    // Only whole lines go out: the chunk is cut after its last line break, and the
                    // next read starts where that cut fell, so a line is never split between two
                    // reads.
                    int bounded = Array.LastIndexOf(chunk, (byte)'\n', n - 1) + 1;
                    // No line break in a full megabyte means one line is longer than the chunk and
                    // the loop could never move on.
                    if (bounded == 0) throw new InvalidDataException("a line of the lent listing is too long");
                    WriteFiles(w, chunk.AsSpan(0, bounded));
                    at += bounded;
                    // Each chunk is flushed as it goes, so the buffer holds about one megabyte of
                    // JSON at a time rather than the whole listing.
                    await Flush();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }
        w.WriteEndArray();
        w.WriteEndObject();
        await Flush();

        async Task Flush()
        {
            await w.FlushAsync(ct);
            await to.WriteAsync(buffer.WrittenMemory, ct);
            buffer.ResetWrittenCount();
        }
    }

    private static void WriteFiles(Utf8JsonWriter w, ReadOnlySpan<byte> lines)
    {
        while (lines.Length > 0)
        {
            int end = lines.IndexOf((byte)'\n');
            // A page or chunk always ends on a line break, so bytes left without one mean the file
            // was cut short.
            if (end < 0) throw new InvalidDataException("the lent listing ended within a line");
            var file = ListingLine.Parse(lines[..end]) ?? throw new InvalidDataException("a line of the lent listing isn't a file's");
            w.WriteStartArray();
            w.WriteStringValue(file.Path);
            w.WriteNumberValue(file.Size);
            w.WriteNumberValue(file.ModifiedTicks);
            w.WriteEndArray();
            lines = lines[(end + 1)..];
        }
    }

    public void Dispose()
    {
        // The handle is closed first so the file can be deleted on platforms that won't delete an
        // open file.
        handle.Dispose();
        TryDelete(file);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>One of the listed roots: its path, the hash over its lines, how many files it
    /// has and where its lines are in the file.</summary>
    public sealed record Root(string Path, string Stamp, int Files, long Offset, long Length);

    /// <summary>One page: its root's index into the roots (-1 when there are none), how many
    /// files are in it, and where its lines are in the file.</summary>
    public readonly record struct Page(int Root, int Files, long Offset, int Length);

    /// <summary>How the last listing went: how long it took, how it was done and what wasn't
    /// media, kept in <c>listed.json</c> beside the lent listing files.</summary>
    public sealed record Listed(double Seconds, string How, List<string> NotMedia)
    {
        private static string FilePath => Path.Combine(Folder, "listed.json");

        public static void Save(Listed listed)
        {
            Directory.CreateDirectory(Folder);
            AgentPaths.WriteAtomic(FilePath, JsonSerializer.Serialize(listed, AgentConfig.Json));
        }

        /// <summary>Takes the file away and returns what it says, or null when there was none
        /// or it couldn't be read.</summary>
        public static Listed? Take()
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Listed>(File.ReadAllText(FilePath), AgentConfig.Json)
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
            finally
            {
                // The record is removed whether or not it could be read, so one run's record is
                // only ever taken once.
                TryDelete(FilePath);
            }
        }
    }
}

/// <summary>The listing's lines: a file's path then its size and modification ticks, by tabs,
/// ended by a line break.</summary>
internal static class ListingLine
{
    /// <summary>Whether a line of a listing can hold this path: not empty, no control
    /// characters (so no tabs or line breaks), and no surrogate without its pair, which UTF-8
    /// couldn't write out and read back as it was.</summary>
    public static bool Holds(string path)
    {
        for (int i = 0; i < path.Length; i++)
        {
            char c = path[i];
            // Tabs and line breaks are below 0x20, so no path that passes can break the line's
            // fields.
            if (c < 0x20) return false;
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= path.Length || !char.IsLowSurrogate(path[i + 1])) return false;
                i++; // a whole pair
            }
            else if (char.IsSurrogate(c)) return false; // on its own
        }
        return path.Length > 0;
    }

    /// <summary>The line for one file, the buffer grown to fit it.</summary>
    public static int Encode(string path, long size, long ticks, ref byte[] buffer)
    {
        // 48 bytes is room for two tabs, a line break and two longs of up to 20 characters each,
        // 45 in all.
        int needed = Encoding.UTF8.GetMaxByteCount(path.Length) + 48;
        if (buffer.Length < needed) buffer = new byte[needed];
        int length = Encoding.UTF8.GetBytes(path, buffer);
        buffer[length++] = (byte)'\t';
        Utf8Formatter.TryFormat(size, buffer.AsSpan(length), out int written);
        length += written;
        buffer[length++] = (byte)'\t';
        Utf8Formatter.TryFormat(ticks, buffer.AsSpan(length), out written);
        length += written;
        buffer[length++] = (byte)'\n';
        return length;
    }

    /// <summary>One line's file, or null when the line doesn't hold one: a path, a size that
    /// isn't negative, and ticks that are a time. The fields are split from the end.</summary>
    public static ListedFile? Parse(ReadOnlySpan<byte> line)
    {
        // Splitting from the end lets the path itself hold anything before the last two tabs.
        int modified = line.LastIndexOf((byte)'\t');
        if (modified <= 0) return null;
        int size = line[..modified].LastIndexOf((byte)'\t');
        if (size <= 0) return null;
        if (!Utf8Parser.TryParse(line[(size + 1)..modified], out long bytes, out int read)
            || read != modified - size - 1 || bytes < 0) return null;
        if (!Utf8Parser.TryParse(line[(modified + 1)..], out long ticks, out read)
            || read != line.Length - modified - 1) return null;
        if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) return null;
        return new(Encoding.UTF8.GetString(line[..size]), bytes, ticks);
    }

    /// <summary>Each line of a stream, in order.</summary>
    public delegate void Each(ReadOnlySpan<byte> line);

    public static void ForEach(Stream input, Each each)
    {
        byte[] data = new byte[1 << 20];
        int filled = 0;
        while (true)
        {
            int got = input.Read(data, filled, data.Length - filled);
            // Bytes after the last line break are dropped at the end of the stream.
            if (got == 0) return;
            filled += got;
            int at = 0;
            for (int end; (end = Array.IndexOf(data, (byte)'\n', at, filled - at)) >= 0; at = end + 1)
                each(data.AsSpan(at, end - at));
            // A line that fills the whole buffer doubles it, so any line length can be read.
            if (at == 0 && filled == data.Length) Array.Resize(ref data, data.Length * 2);
            Buffer.BlockCopy(data, at, data, 0, filled - at);
            filled -= at;
        }
    }
}
