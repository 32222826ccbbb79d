using System.Text;
using System.Text.Json;

namespace MIREBEX.Agent.Estate;

/// <summary>The audit listing, fetched as pages and kept as the agent's own file.</summary>
internal static class ListingPages
{
    public const int Version = 2;

    /// <summary>
    /// 32 * 1024 * 1024 = 33,554,432 bytes per answer.
    /// </summary>
    public const int PageLimit = 32 * 1024 * 1024;

    /// <summary>
    /// Listing is null whenever Same is true or Problem is set. LeftOut is set only on a successful
    /// fetch.
    /// </summary>
    internal sealed record Fetched(RemoteListing? Listing, bool Same, string? Problem, int LeftOut = 0);

    // A listing that keeps changing as it comes is asked for again, but only so many times.
    private const int Rounds = 3;
    /// <summary>
    /// Each page request gets its own two minutes.
    /// </summary>
    private static readonly TimeSpan PageTimeout = TimeSpan.FromMinutes(2);

    internal static async Task<Fetched> FetchAsync(string pc, string name, string? have,
        Action<int, int> progress, CancellationToken ct, int limit = PageLimit)
    {
        for (int round = 0; round < Rounds; round++)
        {
            // This line is written only before a retry, never on the first round.
            if (round > 0) AgentPaths.AppendLog(
                "scan for " + name + ": its list of files changed as it came, so it's asked for again");

            // "have" carries the stamp this PC already holds, so the other PC can answer "same"
            // instead of sending pages.
            string url = "scan/pages?n=0" + (have != null ? "&have=" + Uri.EscapeDataString(have) : "");
            (int status, JsonDocument? doc) = await EstateLink.GetJsonAsync(
                EstateLink.PeerPath(pc, url), PageTimeout, ct, limit);
            PageRead page;
            using (doc)
            {
                JsonElement? root = doc?.RootElement;
                // A Talvevo that does not speak pages answers 404 with no code; one that does
                // always says which scan was not found.
                if (status == 404 && Code(root) is null) return Problem(
                    "Talvevo on this PC is older than on " + Me + ": update Talvevo here");
                if (status != 200 || root is not { ValueKind: JsonValueKind.Object })
                    return Problem(Refused(status));

                // The answer "same" carries no listing: the one already held stays current.
                if (root.Value.TryGetProperty("same", out JsonElement same) && same.ValueKind == JsonValueKind.True)
                    return new Fetched(null, Same: true, null);

                PageRead? first = Read(root.Value);
                if (first is null || first.Page != 0) return Problem(Unreadable);
                page = first;
            }
            string stamp = page.Stamp;
            int pages = page.Pages;
            int total = page.Files;

            // The counted roots each get their own list, in the order the pages name them.
            List<ListedRoot> roots = page.Roots.Select(r => new ListedRoot(r.Root, r.Stamp,
                new List<ListedFile>(Math.Min(r.Files, 1_000_000)))).ToList();
            var leftOutOf = new int[roots.Count];
            int got = 0;
            int leftOut = 0;
            bool changed = false;
            for (int n = 0; ; n++)
            {
                if (n > 0)
                {
                    string pageUrl = "scan/pages?n=" + n + "&stamp=" + Uri.EscapeDataString(stamp);
                    (status, doc) = await EstateLink.GetJsonAsync(
                        EstateLink.PeerPath(pc, pageUrl), PageTimeout, ct, limit);
                    using (doc)
                    {
                        JsonElement? root = doc?.RootElement;
                        // "changed" means the other scan did redo itself and there is a new
                        // listing to fetch; any other refusal is not something asking again changes.
                        if (status == 409 && Code(root) == "changed") { changed = true; break; }
                        if (status != 200 || root is not { ValueKind: JsonValueKind.Object })
                            return Problem(Refused(status));
                        // The answer is taken against the stamp the fetch started with.
                        PageRead? next = Read(root.Value);
                        if (next is null) return Problem(Unreadable);
                        // A page from a different scan cannot be mixed into this one, so the round
                        // is dropped and the listing is fetched again from page 0.
                        if (next.Stamp != stamp) { changed = true; break; }
                        if (next.Page != n || next.Pages != pages || next.Files != total
                            || !SameRoots(next.Roots, page.Roots))
                            return Problem(Unreadable);
                        page = next;
                    }
                }

                // A page's files and its left-out count go to the root it names.
                if (page.List.Count + page.LeftOut > 0)
                {
                    // The index is checked against the roots of page 0. Read only checked it
                    // against the page's own roots, and a page with no root name never reaches
                    // this point with files.
                    if (page.Of < 0 || page.Of >= roots.Count) return Problem(Unreadable);
                    roots[page.Of].Files.AddRange(page.List);
                    leftOutOf[page.Of] += page.LeftOut;
                }
                // Left-out files count toward got, so got can reach total even when some paths are
                // dropped.
                got += page.List.Count + page.LeftOut;
                leftOut += page.LeftOut;
                progress(got, total);
                // When pages is 1, page 0 is also the last page and no second request is made.
                if (n == pages - 1) break;
            }
            // The next round asks for page 0 again without a stamp, so it takes whatever scan the
            // other PC holds now.
            if (changed) continue;

            // A fetch that came apart is not a listing: every root must have all the files it counted.
            for (int i = 0; i < roots.Count; i++)
            {
                // Left-out files count toward their root here. Page 0's counts are the ones the
                // fetch checked every later page against.
                if (roots[i].Files.Count + leftOutOf[i] != page.Roots[i].Files)
                    return Problem(Unreadable);
            }
            if (got != total) return Problem(Unreadable);

            if (leftOut > 0)
                AgentPaths.AppendLog($"scan for {name}: {leftOut:N0} of its files were left out: their paths can't stand in this PC's mirror");

            return new Fetched(new RemoteListing(Version, page.Build, stamp, roots), Same: false, null, leftOut);
        }

        // Three changes in a row: the other PC's scan is redoing faster than this ends.
        return Problem("The files on this PC kept changing while " + Me + " listed them. Try again in a while");
    }

    /// <summary>
    /// A problem never carries a listing.
    /// </summary>
    private static Fetched Problem(string why) => new(null, false, why);

    private static string? Code(JsonElement? root) =>
        root is { ValueKind: JsonValueKind.Object } e ? EstateLink.Str(e, "code") : null;

    private static string Me => Environment.MachineName;

    /// <summary>
    /// This message is returned for any page that does not match the shape or the numbers of page
    /// 0.
    /// </summary>
    private static string Unreadable => Me + " can't read this PC's list of files: update Talvevo on both PCs";

    private static string Refused(int status) => status switch
    {
        // 404 reaches here with a code (the page's not-found); only an answer that speaks no
        // pages at all is the arm above's.
        410 => "This PC isn't asking " + Me + " to scan it any more",
        _ => "This PC's list of files didn't reach " + Me + ". Try again; Castellan must be running on both PCs"
    };

    /// <summary>
    /// The roots must match in order, name, stamp and count, so every page belongs to the same set
    /// of roots.
    /// </summary>
    private static bool SameRoots(List<(string Root, string Stamp, int Files)> a, List<(string Root, string Stamp, int Files)> b) =>
        a.SequenceEqual(b);

    // One page, whoever sent it: null when it is not a page at all.
    internal static PageRead? Read(JsonElement page)
    {
        if (!page.TryGetProperty("v", out JsonElement v) || !v.TryGetInt32(out int version) || version != Version)
            return null;
        string? stamp = EstateLink.Str(page, "stamp");
        if (stamp is null || !Int(page, "files", out int files) || !Int(page, "pages", out int pages)
            || pages < 1 || !Int(page, "page", out int n) || n >= pages)
            return null;
        if (!page.TryGetProperty("roots", out JsonElement rs) || rs.ValueKind != JsonValueKind.Array)
            return null;
        var roots = new List<(string Root, string Stamp, int Files)>();
        foreach (JsonElement r in rs.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object || EstateLink.Str(r, "root") is not { } root
                || EstateLink.Str(r, "stamp") is not { } rootStamp || !Int(r, "files", out int rootFiles))
                return null;
            roots.Add((root, rootStamp, rootFiles));
        }
        // "-1" means the page names no root its files belong to.
        int of = page.TryGetProperty("of", out JsonElement ofE) && ofE.TryGetInt32(out int o) ? o : -1;
        if (!page.TryGetProperty("list", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            return null;
        var listed = new List<ListedFile>(list.GetArrayLength());
        int leftOut = 0;
        // When "of" names no root, name is null. A page with any entry in its list is then
        // rejected, while an empty list is still read.
        string? name = of >= 0 && of < roots.Count ? roots[of].Root : null;
        foreach (JsonElement f in list.EnumerateArray())
        {
            if (f.ValueKind != JsonValueKind.Array || f.GetArrayLength() != 3
                || f[0].ValueKind != JsonValueKind.String || !f[1].TryGetInt64(out long size)
                || !f[2].TryGetInt64(out long ticks))
                return null;
            string path = f[0].GetString()!;
            if (name is null) return null;
            // A name the root cannot hold, a negative size or a time outside DateTime's range is
            // dropped and counted as left out.
            if (size < 0 || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks
                || !ListingLine.Holds(path) || !RemotePath.Valid(path, name))
                leftOut++;
            else listed.Add(new ListedFile(path, size, ticks));
        }
        // A missing build reads as "".
        return new PageRead(EstateLink.Str(page, "build") ?? "", stamp, files, pages, n, roots, of, listed, leftOut);
    }

    private static bool Int(JsonElement o, string name, out int value)
    {
        value = 0;
        // Negative numbers are refused as well as missing ones, so counts, pages and page indexes
        // are never below zero.
        return o.TryGetProperty(name, out JsonElement e) && e.TryGetInt32(out value) && value >= 0;
    }

    internal sealed record PageRead(string Build, string Stamp, int Files, int Pages, int Page,
        List<(string Root, string Stamp, int Files)> Roots, int Of, List<ListedFile> List, int LeftOut);

    // ---- the file ---------------------------------------------------------------------

    internal static void Save(RemoteListing listing, string path)
    {
        // A temporary name per process, so two writers never share one .tmp.
        string tmp = path + "." + Environment.ProcessId + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
        {
            using (var w = new Utf8JsonWriter(fs))
            {
                w.WriteStartObject();
                w.WriteNumber("v", Version);
                w.WriteString("build", listing.Build);
                w.WriteString("stamp", listing.Stamp);
                w.WriteStartArray("roots");
                foreach (ListedRoot r in listing.Roots)
                {
                    w.WriteStartObject();
                    w.WriteString("root", r.Root);
                    w.WriteString("stamp", r.Stamp);
                    w.WriteNumber("files", r.Files.Count);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            // The writer is disposed first, which flushes the head to the stream. The newline then
            // ends the head as line one, and the file lines follow it.
            fs.WriteByte((byte)'\n');
            var line = new byte[4096];
            foreach (ListedRoot root in listing.Roots)
                foreach (ListedFile f in root.Files)
                    if (ListingLine.Holds(f.Path)) fs.Write(line, 0, ListingLine.Encode(f.Path, f.Size, f.ModifiedTicks, ref line));
        }
        // The move happens only after the stream is closed. A reader therefore sees the old file
        // or the whole new one, never a partly written file.
        File.Move(tmp, path, overwrite: true);
    }

    // A file that's gone, torn or unreadable is no listing.
    internal static RemoteListing? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            bool whole = true;
            List<ListedRoot>? roots = null;
            List<int>? counts = null;
            string? build = null;
            string? stamp = null;
            int root = 0;
            ListingLine.ForEach(fs, line =>
            {
                // Once the body is found torn, every remaining line is ignored, and Load returns
                // null.
                if (!whole) return;
                if (roots is null)
                {
                    // The head: the roots and the count of files each one holds.
                    try
                    {
                        // Any JSON error in the head falls through to the torn case below.
                        using var h = JsonDocument.Parse(line.ToArray());
                        JsonElement e = h.RootElement;
                        if (e.TryGetProperty("v", out JsonElement v) && v.TryGetInt32(out int ver) && ver == Version
                            && EstateLink.Str(e, "stamp") is { } head && e.TryGetProperty("roots", out JsonElement hs)
                            && hs.ValueKind == JsonValueKind.Array)
                        {
                            build = EstateLink.Str(e, "build") ?? "";
                            stamp = head;
                            roots = new List<ListedRoot>(); counts = new List<int>();
                            foreach (JsonElement o in hs.EnumerateArray())
                            {
                                if (EstateLink.Str(o, "root") is not { } rootPath)
                                { whole = false; return; }
                                if (EstateLink.Str(o, "stamp") is not { } rootStamp)
                                { whole = false; return; }
                                if (!o.TryGetProperty("files", out JsonElement c) || !c.TryGetInt32(out int n) || n < 0)
                                { whole = false; return; }
                                // The capacity is capped at 1,000,000, just as in the fetch. A
                                // count above that still has to be met exactly.
                                roots.Add(new ListedRoot(rootPath, rootStamp, new List<ListedFile>(n <= 1_000_000 ? n : 1_000_000)));
                                counts.Add(n);
                            }
                            return;
                        }
                    }
                    catch (JsonException) { }
                    whole = false; return;
                }
                while (root < roots.Count && roots[root].Files.Count == counts[root]) root++;
                // A line the head cannot answer for is a torn or mislaid body.
                ListedFile? f = root == roots.Count ? null : ListingLine.Parse(line);
                if (f is null) { whole = false; return; }
                roots[root].Files.Add(f);
            });
            // A body with lines the head never named, or a root never all there, is no listing.
            if (!whole || roots is null || stamp is null) return null;
            for (int i = 0; i < roots.Count; i++)
                if (roots[i].Files.Count != counts[i]) return null;
            return new RemoteListing(Version, build!, stamp, roots);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // The stamp a listing was cut from: the head's one field, read from the first line only.
    internal static string? StampOf(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var sr = new StreamReader(path, Encoding.UTF8, false, 4096);
            string? head = sr.ReadLine();
            // A file whose first line is empty has no stamp.
            if (head is not { Length: > 0 }) return null;
            using var doc = JsonDocument.Parse(head);
            return doc.RootElement is { ValueKind: JsonValueKind.Object } e
                && e.TryGetProperty("v", out JsonElement v) && v.TryGetInt32(out int ver) && ver == Version
                ? EstateLink.Str(doc.RootElement, "stamp")
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    // The listed files whose paths are wanted, read line by line without holding the rest of the file.
    internal static Dictionary<string, ListedFile> Find(string path, IReadOnlySet<string> wanted)
    {
        // Paths are matched ignoring case. If one path appears on more than one line, the last
        // line wins.
        var found = new Dictionary<string, ListedFile>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // When nothing is wanted, the file is not opened at all.
            if (wanted.Count == 0 || !File.Exists(path)) return found;
            // The first line is the head; the file lines follow it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            bool head = true;
            ListingLine.ForEach(fs, line =>
            {
                // The head is skipped without parsing, so Find reads the file lines of any
                // listing, whatever its version.
                if (head) { head = false; return; }
                if (ListingLine.Parse(line) is { } f && wanted.Contains(f.Path)) found[f.Path] = f;
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found;
    }

}
