using MIREBEX.Core;
using MIREBEX.Core.AI;
using MIREBEX.Core.FFTools.FFmpegNative;
using MIREBEX.Core.Utils;
namespace MIREBEX.Agent;

/// <summary>
/// The fingerprints a scan compares pairs of files by: audio fingerprints, stored gray
/// cells, close-up detail, colors, alignment, AI embeddings and read text. Entries come
/// from the database, keyed by path. Audio fingerprints extracted on request are kept on
/// their entries; everything else computed on request is kept only for the pairs at hand.
/// </summary>
/// <param name="embeddingCacheKey">Where the embedding store is loaded from.</param>
/// <param name="withAi">False: build no embedding store, so there is no AI comparison.</param>
/// <param name="ct">Cancels audio extraction and the picture comparisons and reads.</param>
internal sealed class ScanFingerprints(string embeddingCacheKey, bool withAi,
    CancellationToken ct = default) : IFingerprints
{
    /// <summary>
    /// Entries are loaded once when the object is built. Paths match regardless of case.
    /// </summary>
    readonly Dictionary<string, FileEntry> entries = LoadEntries();
    /// <summary>
    /// With no store, AiPercent always returns null.
    /// </summary>
    readonly UnionEmbeddingStore? embeddings = withAi ? UnionEmbeddingStore.Load(embeddingCacheKey) : null;
    readonly Dictionary<string, double?> details = new(StringComparer.OrdinalIgnoreCase);
    // The colors of the last two files asked for: one pair at a time.
    readonly (string Path, byte[]? Colors)[] colors = new (string, byte[]?)[2];
    int colorsUsed;
    // A picture's placed view, shared across the picture pairs it appears in; only the
    // most recently used ones are kept.
    const int PlacedKept = 64;
    readonly List<(string Path, Lazy<AlignedLook.Picture?> Picture)> placed = [];
    // Decoded pictures, two wide — the pair is the decode unit.
    readonly List<(string Path, TextPicture Frame)> decoded = [];
    readonly CancellationToken ct = ct;
    // The text reader is opened once per run.
    bool ocrOpened;
    // Set after the first failed read, so the reader is reopened at most once.
    bool ocrFailed;
    public bool AudioAdded { get; private set; }

    // The device the text reader is asked to run on.
    public required AiDevice TextDevice { get; init; }
    public required Func<string, bool>? MayRead { get; init; }

    static Dictionary<string, FileEntry> LoadEntries()
    {
        Dictionary<string, FileEntry> loaded = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry entry in DatabaseUtils.Database)
            loaded[entry.Path] = entry;
        return loaded;
    }

    public DateTime? ModifiedUtc(string path)
        => entries.TryGetValue(path, out FileEntry? entry) ? entry.DateModified : null;

    public float? AudioPercent(string pathA, string pathB)
    {
        uint[]? fa = Audio(pathA);
        uint[]? fb = Audio(pathB);
        if (fa is null || fb is null) return null;
        (uint[] shorter, uint[] longer) = fa.Length > fb.Length
            ? (fb, fa) : (fa, fb);
        // The shorter fingerprint always goes first, so the result does not depend on argument
        // order. The first item of the result is a fraction, so 0.87 is reported as 87.
        return 100 * ScanEngine.SlidingWindowCompare(shorter, longer, 0f).Item1;
    }

    uint[]? Audio(string path)
    {
        if (!entries.TryGetValue(path, out FileEntry? entry) || entry.IsImage) return null;
        // Extraction runs only when there is no fingerprint yet and the file may be read. A null
        // MayRead counts as allowed. Remote media and entries flagged with sample errors, zero
        // duration or too short a length are skipped.
        if (entry.AudioFingerprint is null && (MayRead?.Invoke(path) ?? true)
            && !RemoteMedia.Handles(path)
            && !entry.Flags.Any(EntryFlags.SampleError | EntryFlags.Duration0
                | EntryFlags.TooShort))
        {
            ScanEngine.ExtractAudioFingerprint(entry, ct, null);
            // The extraction stores the fingerprint on the entry itself, so this records that
            // entries have gained data since loading.
            AudioAdded |= entry.AudioFingerprint is not null;
        }
        // An empty fingerprint is treated the same as none.
        return entry.AudioFingerprint is { Length: > 0 } fp ? fp : null;
    }

    public float? GrayPercent(string pathA, string pathB)
        => Average(pathA, pathB, e => e.grayBytes, (x, y) =>
            x.Length == y.Length // cells of different sizes aren't compared
                ? 100 * (1 - GrayBytesUtils.PercentageDifference(x, y)) : (float?)null);

    // The largest cell difference over the gray frames both entries have at the same key.
    public int? MaxCellDifference(string pathA, string pathB)
    {
        if (!entries.TryGetValue(pathA, out FileEntry? a)
            || !entries.TryGetValue(pathB, out FileEntry? b)) return null;
        int? worst = null;
        foreach ((double quality, byte[]? cellsA) in a.grayBytes)
        {
            if (cellsA is null || !b.grayBytes.TryGetValue(quality, out byte[]? cellsB)
                || cellsB is null || cellsA.Length != cellsB.Length) continue;
            // Null stays null when no key has comparable cells on both sides. Otherwise the result
            // is at least 0.
            worst = Math.Max(worst ?? 0, GrayBytesUtils.MaxCellDifference(cellsA, cellsB));
        }
        return worst;
    }

    public bool? SameUpClose(string pathA, string pathB)
    {
        // Only an explicit false from MayRead refuses. A null MayRead allows every path.
        if (MayRead?.Invoke(pathA) == false || MayRead?.Invoke(pathB) == false) return null;
        if (CloseLook.Look(pathA, pathB) is not { } result) return null;
        // A side of 0 or less carries no detail to remember.
        if (result.Side > 0)
        {
            // Remembered so the detail query doesn't compute the same side's detail again.
            details[DetailKey(pathA, result.Side)] = result.DetailA;
            details[DetailKey(pathB, result.Side)] = result.DetailB;
        }
        // Differences up to 5 count as the same.
        return result.Difference <= 5;
    }

    public bool? SameDetail(string pathA, string pathB)
    {
        if (MayRead?.Invoke(pathA) == false || MayRead?.Invoke(pathB) == false) return null;
        if (CloseLook.SideFor(pathA, pathB) is not { } side) return null;
        // Side 0 counts as the same detail without measuring anything.
        if (side == 0) return true;
        if (Detail(pathA, side) is not { } a || Detail(pathB, side) is not { } b) return null;
        // At least 0.7 of the detail must be kept.
        return CloseLook.DetailKept(a, b) >= 0.7;
    }

    static string DetailKey(string path, int side) => $"{side}\n{path}";

    double? Detail(string path, int side)
    {
        string key = DetailKey(path, side);
        // A null detail is cached too, so a picture that can't be measured isn't retried until
        // Forget.
        return details.TryGetValue(key, out double? d) ? d : details[key] = CloseLook.Detail(path, side);
    }

    public bool? SameColors(string pathA, string pathB)
    {
        if (MayRead?.Invoke(pathA) == false || MayRead?.Invoke(pathB) == false) return null;
        byte[]? a = Colors(pathA);
        byte[]? b = Colors(pathB);
        return a is null || b is null ? null : ColorLook.Difference(a, b, PlacedKept) <= 6;
    }

    byte[]? Colors(string path)
    {
        for (int i = 0; i < colors.Length; i++)
            if (string.Equals(colors[i].Path, path, StringComparison.OrdinalIgnoreCase))
            {
                colorsUsed = i;
                return colors[i].Colors;
            }
        // A hit marks its slot as last used, so a miss overwrites the other slot. If A was just
        // asked for, a new path C replaces B and leaves A in place.
        colorsUsed = 1 - colorsUsed;
        colors[colorsUsed] = (path, ColorLook.Frame(path));
        return colors[colorsUsed].Colors;
    }

    // Whether the two pictures' content sits in the same place in the frame.
    public bool? LinesUp(string keep, string other)
    {
        if (MayRead?.Invoke(keep) == false || MayRead?.Invoke(other) == false) return null;
        // Cancellation is checked before a picture may be loaded.
        ct.ThrowIfCancellationRequested();
        AlignedLook.Picture? a = Placed(keep);
        AlignedLook.Picture? b = Placed(other);
        return a is null || b is null ? null : AlignedLook.SamePicture(a, b);
    }

    AlignedLook.Picture? Placed(string path)
    {
        Lazy<AlignedLook.Picture?> look;
        lock (placed) // two pairs of one picture, on two threads, open it once while it's kept
        {
            int i = placed.FindIndex(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
            // The hit is moved to the end, so the front of the list always holds the least
            // recently used picture, the one evicted at PlacedKept.
            if (i >= 0) { look = placed[i].Picture; placed.RemoveAt(i); } // freshest
            else
            {
                look = new Lazy<AlignedLook.Picture?>(() => AlignedLook.Picture.Load(path));
                if (placed.Count == PlacedKept) placed.RemoveAt(0);
            }
            placed.Add((path, look));
        }
        // A Lazy with default settings runs its loader once, and any other thread reading Value
        // waits for that result. A failed or null load stays cached while the entry is kept.
        return look.Value; // opened outside the lock
    }

    // The average embedding similarity over the gray frame keys both entries share.
    public float? AiPercent(string pathA, string pathB)
    {
        if (embeddings is null) return null;
        if (!entries.TryGetValue(pathA, out FileEntry? a)
            || !entries.TryGetValue(pathB, out FileEntry? b)) return null;
        IEnumerable<double> sides = a.grayBytes.Keys.Intersect(b.grayBytes.Keys)
            .DefaultIfEmpty(0); // no common key at all: compared at 0
        List<float> percentages = sides.Select(k =>
            (embeddings.GetEmbedding(a, k), embeddings.GetEmbedding(b, k)))
            .Where(p => p.Item1 is not null && p.Item2 is not null)
            .Select(p => 100 * EmbeddingMath.CosineSimilarity(p.Item1!, p.Item2!)).ToList();
        // Null when no shared key had an embedding on both sides.
        return percentages.Count > 0 ? percentages.Average() : null;
    }

    // A picture's size for the text check; null when it can't be read or no reader is open.
    public (int, int)? PictureSize(string path)
    {
        if (MayRead?.Invoke(path) == false || Ocr() is null) return null;
        TextPicture? picture = Picture(path);
        return picture is { } p ? (p.Width, p.Height) : null;
    }

    // Whether a text reader is open.
    public bool ReadsWords => ocr is not null;

    public void Forget()
    {
        // The placed list is shared across threads, so it is cleared under the same lock Placed
        // uses.
        lock (placed) placed.Clear();
        details.Clear();
        colors[0] = colors[1] = default;
        decoded.Clear();
    }

    OcrReader? ocr;

    public string? ReadWords(string path, (int Width, int Height) size)
    {
        // Cancellation is checked before any picture is decoded or read.
        ct.ThrowIfCancellationRequested();
        if (MayRead?.Invoke(path) == false || Ocr() is not { } reader
            || Picture(path) is not { } picture) return null;
        try { return TextCheck.ReadAt(reader, picture, size); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AgentPaths.AppendLog($"text check: reading {Path.GetFileName(path)} on the"
                + $" {reader.DeviceName} failed: {Accelerators.OneLine(e.Message)}");
            reader.Dispose(); // a lost model or context is lost for the rest of the run
            // After a first failure the reader is reopened on the processor (no NPU).
            ocr = ocrFailed || reader.DeviceName == "CPU"
                ? null : OcrReader.Open(false, Pace.FullSpeed); // reopened once, unless it already ran on the CPU
            // Set even when the reopen returns null, so a second failure always leaves no reader.
            ocrFailed = true;
            return null;
        }
    }

    public string? FinishReading()
    {
        // Decoded pictures are dropped here because reading is over for this run.
        decoded.Clear();
        if (ocr is null) return null;
        // The report is given only when at least one picture was read. The reader is closed either
        // way.
        string? report = ocr.Pictures != 0
            ? $"text check: {ocr.Pictures} pictures read on the {ocr.DeviceName} in {ocr.Time.Elapsed.TotalSeconds:F1} s"
            : null;
        ocr.Dispose();
        ocr = null;
        return report;
    }

    OcrReader? Ocr()
    {
        // Only the first call tries to open a reader. A null result stays null for the whole run,
        // so later calls don't retry.
        if (ocrOpened) return ocr;
        ocrOpened = true;
        if (TextDevice == AiDevice.IntelNpu) GpuComponents.TrySelectRuntime();
        // Zero and IntelGpu ask for the CPU. Other devices ask for the default.
        bool cpu = TextDevice is AiDevice.Zero or AiDevice.IntelGpu;
        ocr = OcrReader.Open(!cpu, Pace.FullSpeed);
        AgentPaths.AppendLog(ocr is not null
            ? $"text check: reading on the {ocr.DeviceName}"
            + (ocr.FallbackReason is { } why ? $" ({why})" : "")
            : "text check: the text-reading model isn't downloaded, so pictures are judged by their look alone");
        return ocr;
    }

    // The last two decoded pictures are kept, so both sides of a pair decode once.
    TextPicture? Picture(string path)
    {
        foreach ((string Path, TextPicture Frame) item in decoded)
            if (string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))
                return item.Frame;
        TextPicture? picture = TextPicture.Load(path);
        // A failed decode is not cached, so asking again retries the decode.
        if (picture is null) return null;
        // Only two pictures are kept, the size of one pair.
        if (decoded.Count == 2) decoded.RemoveAt(0); // the oldest goes
        decoded.Add((path, picture));
        return picture;
    }

    // The average of compare over the frames both entries have at the same key.
    float? Average(string pathA, string pathB,
        Func<FileEntry, Dictionary<double, byte[]>> frames,
        Func<byte[], byte[], float?> compare)
    {
        if (!entries.TryGetValue(pathA, out FileEntry? a)
            || !entries.TryGetValue(pathB, out FileEntry? b)) return null;
        Dictionary<double, byte[]> bFrames = frames(b);
        double total = 0; int overlaps = 0;
        foreach ((double quality, byte[]? cells) in frames(a))
        {
            if (cells is null || !bFrames.TryGetValue(quality, out byte[]? bCells)
                || bCells is null) continue;
            // A comparison that returns null is left out of both the total and the count.
            if (compare(cells, bCells) is not { } value) continue;
            total += value;
            overlaps++;
        }
        // Two matching keys scoring 90 and 80 give 85. With no comparable key the result is null,
        // not 0.
        return overlaps > 0 ? (float)(total / overlaps) : null;
    }
}
