using System.Diagnostics;
using System.Text;
using MIREBEX.Core.Utils;
using Microsoft.ML.OnnxRuntime;

namespace MIREBEX.Core.AI;

/// <summary>Reads the words in a picture with the two models the text pack carries.
/// One finds the lines, the other reads a line at a time. The NPU is only taken
/// when it reads a self-check picture the same way the processor does.</summary>
internal sealed class OcrReader : IDisposable
{
    /// <summary>A line is read at one of these widths, so a line panel stays
    /// near its own width instead of growing with the longest line.</summary>
    private static readonly int[] Buckets = { 128, 256, 384, 512, 768, 1024, 1536, 2048 };
    /// <summary>
    /// The widest bucket; a line is never read wider than this.
    /// </summary>
    private static int MaxWidth => Buckets[^1];
    /// <summary>One 640×640 pass; <see cref="Starts"/> lays it over the whole picture.</summary>
    public const int Tile = 640;
    /// <summary>Words that touch an edge are cut off; this much cover is kept, so
    /// the cut-off word is read whole by the tile it falls in.</summary>
    public const int Overlap = 64;
    /// <summary>Every line is read at this height whatever its width, so the
    /// model graph it needs can be decided before the line is cut.</summary>
    public const int LineHeight = 48;
    /// <summary>
    /// Thresh marks a pixel as text, BoxThresh is the mean a component needs to be kept, and Unclip
    /// sets how far a box grows.
    /// </summary>
    private const float Thresh = 0.3f, BoxThresh = 0.5f, Unclip = 1.6f;
    private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f }, Std = { 0.229f, 0.224f, 0.225f };

    // Every pixel has one of 256 values, so the per-channel formula is worked out
    // 256 times here, instead of once for every pixel of every tile.
    private static readonly float[][] DetValue =
        Mean.Select((m, c) => Enumerable.Range(0, 256)
            .Select(v => (v / 255f - m) / Std[c]).ToArray()).ToArray();
    /// <summary>
    /// Maps 0..255 to −1..1 for the recognition model: 0 gives −1 and 255 gives 1.
    /// </summary>
    private static readonly float[] RecValue = Enumerable.Range(0, 256).Select(v => v / 127.5f - 1f).ToArray();

    static OcrReader() => AiComponents.EnsureResolverInstalled();

    private readonly Graph det;
    private readonly Dictionary<int, Graph> recs;
    private readonly string charset;
    private readonly bool npu;

    /// <summary>Where the pictures go: the NPU or the processor.</summary>
    public string DeviceName => npu ? "NPU" : "CPU";
    /// <summary>Why the reader is on the processor when the NPU was asked for — null
    /// when it is not.</summary>
    public string FallbackReason { get; private set; }
    /// <summary>How many pictures have been read.</summary>
    public int Pictures;
    /// <summary>How long is spent reading, kept apart from decoding the picture and
    /// putting it back.</summary>
    public readonly Stopwatch Time = new();

    private OcrReader(Graph det, Dictionary<int, Graph> recs, string charset, bool npu)
    { this.det = det; this.recs = recs; this.charset = charset; this.npu = npu; }

    public void Dispose()
    {
        det.Dispose();
        // The processor reader maps every bucket to one shared graph, so Distinct keeps that graph
        // from being disposed eight times.
        foreach (var line in recs.Values.Distinct()) line.Dispose();
    }

    /// <summary>Names the cache folder the compiled graphs are kept in.</summary>
    private const string Compiled = "c1";

    /// <summary>Null until the text pack is there, and when the models won't load.
    /// The NPU is taken only when it may be tried and reads the self-check picture
    /// the same as the processor; otherwise the processor's reader is returned.</summary>
    public static OcrReader Open(bool useNpu, bool fullSpeed)
    {
        // && binds tighter than ||, so this returns null when the text pack is missing, or when
        // the AI components aren't ready and no test model path is set.
        if (!TextComponents.IsInstalled || !AiComponents.IsReady && AiComponents.TestOverrideModelPath is null) return null;

        var folder = TextComponents.Folder;
        OcrReader fallback;
        try
        {
            var charset = File.ReadAllText(Path.Combine(folder, "charset.txt"), Encoding.UTF8);
            fallback = OpenCpu(folder, charset, fullSpeed ? 4 : 2);
        }
        catch (Exception e) { Logger.Instance.Info($"The text reader couldn't start: {e.Message}"); return null; }

        var refused = useNpu ? NpuRoute() : null;
        // When the NPU wasn't asked for, refused is null, so FallbackReason stays null.
        if (!useNpu || refused is not null) { fallback.FallbackReason = refused; return fallback; }

        OcrReader npu = null;
        try
        {
            npu = OpenNpu(folder, fallback.charset);
            // The processor reader reads the picture first and is taken as the reference. The NPU
            // must give exactly the same text, word for word and line for line.
            var expected = SelfCheck(fallback);
            var got = SelfCheck(npu);
            if (got != expected)
                throw new InvalidOperationException($"the NPU read the self-check picture differently from the processor ({got.Replace('\n', '|')})");
            // The processor reader is disposed only once the NPU reader has passed. On any failure
            // it is still whole and is returned.
            fallback.Dispose();
            return npu;
        }
        catch (Exception e)
        {
            // A half-opened NPU reader is disposed here, so its sessions don't hold the NPU.
            npu?.Dispose();
            fallback.FallbackReason = $"the {NpuComponents.NpuName} can't read with it: {Accelerators.OneLine(e.Message)}";
            Logger.Instance.Info($"The text reader reads on the processor: {fallback.FallbackReason}");
            return fallback;
        }
    }

    /// <summary>Why the processor is used instead of the NPU, or null when the NPU
    /// may be tried.</summary>
    private static string NpuRoute()
    {
        if (!NpuComponents.IsSupportedPlatform) return "this PC has no NPU it reads on";
        if (NpuComponents.Pack is OpenVinoPack && !NpuHardware.IsNpu3720)
            return "only Intel's NPU 3720 has been measured reading with it";
        if (NpuComponents.Pack is not (QnnPack or OpenVinoPack))
            return $"the {NpuComponents.NpuName} hasn't been measured reading with it";
        return NpuComponents.IsInstalled ? null : "the NPU pack isn't installed";
    }

    private static OcrReader OpenCpu(string folder, string charset, int threads)
    {
        var det = new Graph(Session("det.onnx"));
        Graph rec;
        // A recognition model that won't load leaves no detection session open behind it.
        try { rec = new Graph(Session("rec.onnx")); }
        catch { det.Dispose(); throw; }
        // The processor takes any width, so one recognition graph serves every bucket. Each key
        // still has to be present because Recognize looks the graph up by bucket.
        return new(det, Buckets.ToDictionary(w => w, _ => rec), charset, false);

        InferenceSession Session(string model)
        {
            using var options = new SessionOptions { IntraOpNumThreads = threads };
            return new(Path.Combine(folder, model), options);
        }
    }

    private static OcrReader OpenNpu(string folder, string charset)
    {
        if (NpuComponents.GetNpuDevices() is not { Count: > 0 } npus) throw new InvalidOperationException(NpuComponents.UnavailableReason ?? "the NPU pack offers no NPU");
        var cache = Path.Combine(AiComponents.AiFolder, NpuComponents.Pack.CacheFolderName, $"text-v2-{Compiled}");
        Directory.CreateDirectory(cache);
        var qnn = NpuComponents.Pack is QnnPack;
        // The lock is held through compiling, so no reader runs on the NPU while its graphs are
        // being built.
        using var _ = NpuLock.Acquire();
        var opened = new List<Graph>();
        try
        {
            var det = Card("det.onnx", "det", ("h", Tile), ("w", Tile));
            // The NPU needs fixed shapes, so each bucket gets its own graph with n and w pinned,
            // named after its width, e.g. rec512x1.
            var recs = Buckets.ToDictionary(w => w, w => Card("rec.onnx", $"rec{w}x1", ("n", 1L), ("w", w)));
            return new(det, recs, charset, true);

            Graph Card(string model, string name, params (string Name, long Value)[] dims)
            {
                var graph = new Graph(qnn
                    ? QnnSession(Path.Combine(folder, model), Path.Combine(cache, $"{name}_ctx.onnx"), npus, dims)
                    : OpenVinoSession(Path.Combine(folder, model), cache, npus, dims));
                opened.Add(graph);
                return graph;
            }
        }
        catch { foreach (var open in opened) open.Dispose(); throw; }
    }

    private static SessionOptions NpuOptions(IReadOnlyList<OrtEpDevice> npus,
        (string Name, long Value)[] dims, Dictionary<string, string> provider, string contextOut)
    {
        var options = new SessionOptions { IntraOpNumThreads = 1 };
        // Keeping the processor out stops an operation sliding onto it with no sign,
        // so the self-check measures the NPU alone.
        options.AddSessionConfigEntry("session.disable_cpu_ep_fallback", "1");
        // Pinning the free dimensions gives the NPU a fixed shape to compile for.
        foreach (var (name, value) in dims) options.AddFreeDimensionOverrideByName(name, value);
        if (contextOut is not null)
        {
            options.AddSessionConfigEntry("ep.context_enable", "1");
            options.AddSessionConfigEntry("ep.context_file_path", contextOut);
            options.AddSessionConfigEntry("ep.context_embed_mode", "1");
        }
        options.AppendExecutionProvider(OrtEnv.Instance(), npus, provider);
        return options;
    }

    /// <remarks>The compiled graph is kept as a context file, made once from the
    /// model and loaded from then on.</remarks>
    private static InferenceSession QnnSession(string model, string ctx, IReadOnlyList<OrtEpDevice> npus, (string Name, long Value)[] dims)
    {
        var provider = new Dictionary<string, string>
        {
            ["backend_path"] = Path.Combine(AiComponents.AiFolder, "qnn", "QnnHtp.dll"),
            ["htp_performance_mode"] = "power_saver",
            ["enable_htp_fp16_precision"] = "1",
            ["htp_graph_finalization_optimization_mode"] = "3"
        };
        // This first session exists only to write the context file. It is disposed at once, and
        // the file is then loaded as the model.
        if (!File.Exists(ctx))
            using (var options = NpuOptions(npus, dims, provider, ctx))
                new InferenceSession(model, options).Dispose();

        using var body = NpuOptions(npus, dims, provider, null);
        // The context file already carries the compiled graph, so it is opened with options that
        // don't write a context.
        try { return new(ctx, body); }
        catch (OnnxRuntimeException)
        {
            // A context file that no longer loads is made again from the model.
            File.Delete(ctx);
            using var again = NpuOptions(npus, dims, provider, ctx);
            new InferenceSession(model, again).Dispose();
            return new(ctx, body);
        }
    }

    private static InferenceSession OpenVinoSession(string model, string cache, IReadOnlyList<OrtEpDevice> npus, (string Name, long Value)[] dims)
    {
        using var options = NpuOptions(npus, dims, NpuComponents.Pack.ProviderOptions(cache), null);
        return new(model, options);
    }

    /// <summary>The words read off the self-check picture, a line to a row, which
    /// the NPU must read the same as the processor.</summary>
    private static string SelfCheck(OcrReader reader)
    {
        using var stream = typeof(OcrReader).Assembly.GetManifestResourceStream(
            "MIREBEX.Core.Assets.text-selfcheck.png") ?? throw new InvalidOperationException("the self-check picture is missing");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        var pic = TextPicture.Load(bytes.ToArray()) ?? throw new InvalidOperationException("the self-check picture can't be decoded");
        var lines = reader.Read(pic);
        // Words are joined by spaces and lines by newlines, so a difference in line grouping also
        // fails the check.
        return string.Join("\n", lines.Select(l => string.Join(" ", l.SelectMany(b => b).Select(w => w.Text))));
    }

    /// <summary>The tiles one edge is read in, each one <see cref="Tile"/> long
    /// and together enough to cover it. The last one is pulled in so it ends flush
    /// with the edge instead of being padded out.</summary>
    private static int[] Starts(int size)
    {
        // A side no longer than a tile is read in one tile at 0. For example, size 1500 gives
        // starts 0, 576 and 860, the last pulled back so that 860 + 640 = 1500.
        if (size <= Tile) return new int[1];
        var starts = new List<int>();
        for (var s = 0; ; s += Tile - Overlap)
        {
            if (s + Tile >= size) { starts.Add(size - Tile); break; }
            starts.Add(s);
        }
        return starts.ToArray();
    }

    /// <summary>The detection picture, tile by tile; where tiles overlap, a pixel
    /// keeps the highest probability any of them gave it.</summary>
    private float[] Probabilities(TextPicture pic)
    {
        var maps = new float[pic.Width * pic.Height];
        var t = new float[3 * Tile * Tile];
        foreach (var y in Starts(pic.Height))
        foreach (var x in Starts(pic.Width))
        {
            // h or w falls short of Tile only when the picture itself is smaller than the tile on
            // that side. Stale values from an earlier tile would otherwise sit in the unused part.
            var h = Math.Min(Tile, pic.Height - y); var w = Math.Min(Tile, pic.Width - x);
            // Only a picture smaller than the tile needs it cleared first.
            if (h < Tile || w < Tile) Array.Clear(t);
            for (var i = 0; i < h; i++)
            {
                var src = ((y + i) * pic.Width + x) * 3;
                for (var j = 0; j < w; j++)
                {
                    var s = src + j * 3; var k = i * Tile + j;
                    t[k] = DetValue[0][pic.Bgr[s]];
                    t[Tile * Tile + k] = DetValue[1][pic.Bgr[s + 1]];
                    t[2 * Tile * Tile + k] = DetValue[2][pic.Bgr[s + 2]];
                }
            }
            var o = det.Run(t, new[] { 1L, 3, Tile, Tile }, out var shape);
            // Output rows are indexed by the width the model reports, not by w, since only the
            // top-left h × w of the result is copied.
            var cols = (int)shape[3];
            for (var i = 0; i < h; i++)
                for (var j = 0; j < w; j++)
                {
                    var at = (y + i) * pic.Width + x + j; var v = o[i * cols + j];
                    // maps starts at zero, so keeping the maximum is the same as taking the best
                    // score any tile gave.
                    if (v > maps[at]) maps[at] = v;
                }
        }
        return maps;
    }

    /// <summary>The text lines, as the rectangles DBNet said they were: a component
    /// of pixels above the threshold, kept only where its mean probability is high
    /// enough, and grown by DBNet's unclip.</summary>
    private List<int[]> Boxes(TextPicture pic)
    {
        var maps = Probabilities(pic);
        var W = pic.Width; var H = pic.Height;
        var seen = new int[W * H]; var boxes = new List<int[]>();
        // A pixel is marked seen when it is pushed, so it is pushed at most once and W × H slots
        // are always enough for the stack.
        var stack = new int[W * H]; var label = 0;

        for (var start = 0; start < W * H; start++)
        {
            // A pixel already given a label belongs to an earlier component and is skipped.
            if (maps[start] <= Thresh || seen[start] != 0) continue;
            label++;
            var top = 0; int l = W, t = H, r = -1, b = -1; var count = 0; var sum = 0d;

            void Push(int at)
            {
                stack[top++] = at; seen[at] = label;
            }

            Push(start);
            while (top > 0)
            {
                var at = stack[--top]; var x = at % W; var y = at / W;
                count++; sum += maps[at];
                if (x < l) l = x;
                if (x > r) r = x;
                if (y < t) t = y;
                if (y > b) b = y;
                if (x > 0 && seen[at - 1] == 0 && maps[at - 1] > Thresh) Push(at - 1);
                if (x < W - 1 && seen[at + 1] == 0 && maps[at + 1] > Thresh) Push(at + 1);
                if (y > 0 && seen[at - W] == 0 && maps[at - W] > Thresh) Push(at - W);
                if (y < H - 1 && seen[at + W] == 0 && maps[at + W] > Thresh) Push(at + W);
            }

            var cw = r + 1 - l; var ch = b + 1 - t;
            // Components thinner than 3 pixels, or with a mean probability of 0.5 or less, are
            // dropped.
            if (Math.Min(cw, ch) < 3 || sum / count < BoxThresh) continue;
            // DBNet's unclip: the box grows by its area times Unclip over its
            // perimeter, which is how this model was trained.
            var grow = cw * (double)ch * Unclip / (2 * (cw + ch));
            boxes.Add(new[]
            {
                Math.Max(0, (int)(l - grow)), Math.Max(0, (int)(t - grow)),
                Math.Min(W, (int)Math.Ceiling(r + 1 + grow)), Math.Min(H, (int)Math.Ceiling(b + 1 + grow))
            });
        }
        return Distinct(boxes);
    }

    /// <summary>A box covered for at least <c>Cut</c> of its own area by a box no
    /// smaller than itself is dropped; of two boxes with equal areas, the later one
    /// gives way to the earlier.</summary>
    private static List<int[]> Distinct(List<int[]> boxes)
    {
        const double Cut = 0.6;
        var kept = new List<int[]>();
        for (var i = 0; i < boxes.Count; i++)
        {
            var a = boxes[i]; var aa = (long)(a[2] - a[0]) * (a[3] - a[1]);
            var contained = false;
            for (var j = 0; j < boxes.Count && !contained; j++)
            {
                if (j == i) continue;
                var b = boxes[j]; var ab = (long)(b[2] - b[0]) * (b[3] - b[1]);
                // Only a box at least as large can swallow this one. With equal areas only an
                // earlier box can, so exactly one of two identical boxes is kept.
                if (ab < aa || (ab == aa && j > i)) continue;
                long shared = Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]);
                long drop = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]);
                // Both overlaps must be positive, so boxes that only touch never count.
                contained = shared > 0 && drop > 0 && shared * drop >= Cut * aa;
            }
            if (!contained) kept.Add(a);
        }
        return kept;
    }

    /// <summary>Groups the boxes into bands of text. A box joins a band when its
    /// middle lies within the band's height and the two overlap vertically for more
    /// than half the smaller height. Each band is read left to right, and the bands
    /// top to bottom.</summary>
    private static List<List<int[]>> Rows(List<int[]> boxes)
    {
        var bands = new List<List<int[]>>();
        // Boxes are taken by their vertical middle; top + bottom orders the same as the middle
        // without dividing.
        foreach (var b in boxes.OrderBy(b => b[1] + b[3]))
        {
            var c = (b[1] + b[3]) / 2.0;
            List<int[]> band = null;
            foreach (var row in bands)
            {
                var top = row.Min(x => x[1]); var bottom = row.Max(x => x[3]);
                if (top <= c && c <= bottom &&
                    Math.Min(b[3], bottom) - Math.Max(b[1], top) > 0.5 * Math.Min(b[3] - b[1], bottom - top)) { band = row; break; }
            }
            if (band is not null) band.Add(b);
            else bands.Add(new List<int[]> { b });
        }
        // The extra keys make the order fixed for boxes with the same left edge. The self-check
        // compares text exactly, so a stable order matters.
        return bands.Select(r => r.OrderBy(b => b[0]).ThenBy(b => b[1]).ThenBy(b => b[2]).ThenBy(b => b[3])
                .ToList()).OrderBy(r => r.Min(b => b[1])).ToList();
    }


    /// <summary>The width this crop is read at — the bucket that fits it, so a line
    /// is read whole rather than cut.</summary>
    private static int BucketFor(int width) => Buckets.FirstOrDefault(b => width <= b, MaxWidth);

    private static Job Prepare(TextPicture pic, int[] b)
    {
        var w = b[2] - b[0]; var h = b[3] - b[1];
        // The crop is scaled to a height of 48 and kept at its aspect ratio, held between 8 and
        // MaxWidth. For example, a 200 × 40 box becomes 240 wide.
        var width = Math.Min(MaxWidth, Math.Max(8, (int)Math.Ceiling(LineHeight * w / (double)Math.Max(1, h))));
        // The width is rounded up to a multiple of 8 before the bucket is chosen, so 240 stays 240
        // and is read in the 256 bucket.
        return new() { Line = pic.Crop(b[0], b[1], b[2], b[3]).Resize(width, LineHeight), Bucket = BucketFor((width + 7) / 8 * 8) };
    }

    /// <summary>The words in a picture and how sure the reader is of each. Lines
    /// come back in reading order, and a picture with nothing in it says so with none.</summary>
    public List<List<List<TextWord>>> Read(TextPicture pic)
    {
        // The NPU is used by one reader at a time.
        using var _ = npu ? NpuLock.Acquire() : null;
        Time.Start();
        try
        {
            // Every box is cut and sized before any is read, so rows and their jobs keep reading
            // order.
            var rows = Rows(Boxes(pic)).Select(r => r.Select(b => Prepare(pic, b)).ToList()).ToList();
            foreach (var j in rows.SelectMany(r => r)) Recognize(j);
            // Only a picture read through to the end is counted.
            Pictures++;
            // Boxes that read as nothing are dropped, and then rows left empty, so a blank picture
            // gives an empty list.
            return rows.Select(r => r.Where(j => j.Words.Count > 0).Select(j => j.Words).ToList())
                .Where(l => l.Count > 0).ToList();
        }
        finally { Time.Stop(); }
    }

    private sealed class Job
    {
        public required TextPicture Line;
        public int Bucket;
        public readonly List<TextWord> Words = [];
    }

    private void Recognize(Job j)
    {
        var width = j.Bucket;
        var n = LineHeight * width;
        var t = new float[3 * n];
        // Columns past the line's width stay 0, the value a mid grey maps to, which fills the rest
        // of the bucket.
        for (var y = 0; y < LineHeight; y++)
            for (var x = 0; x < j.Line.Width; x++)
            {
                var s = (y * j.Line.Width + x) * 3; var i = y * width + x;
                t[i] = RecValue[j.Line.Bgr[s]];
                t[n + i] = RecValue[j.Line.Bgr[s + 1]];
                t[2 * n + i] = RecValue[j.Line.Bgr[s + 2]];
            }
        var logits = recs[width].Run(t, new[] { 1L, 3, LineHeight, width }, out var shape);
        Decode(logits, (int)shape[1], (int)shape[2], j);
    }

    /// <summary>CTC decoding: each step's best character, the repeats and the
    /// blanks dropped — which is how the same letter twice in a row stays two
    /// letters. A space ends the word rather than being written, and each word is
    /// as sure as its letters are on average.</summary>
    private void Decode(float[] logits, int steps, int classes, Job j)
    {
        var sb = new StringBuilder(); double sure = 0; var prev = 0;
        // A model that ends in a softmax already gives probabilities, so its first
        // step sums to 1 with nothing negative; only raw scores need the softmax
        // worked out here.
        var total = 0f;
        // Only the first step is used to tell probabilities from raw scores.
        for (var c = 0; c < classes; c++) total += logits[c];
        // The test allows a small tolerance, so half-precision output that sums to nearly 1 still
        // counts as probabilities.
        var sums = Math.Abs(total - 1) < 1e-2f && logits.Take(classes).All(v => v >= 0);

        void Flush()
        {
            if (sb.Length == 0) return;
            j.Words.Add(new(sb.ToString(), (float)(sure / sb.Length)));
            sb.Clear(); sure = 0;
        }

        for (var s = 0; s < steps; s++)
        {
            // Class 0 is the CTC blank. Character c sits at charset[c − 1].
            var at = s * classes; var best = 0; var sureness = logits[at];
            for (var c = 1; c < classes; c++)
                if (logits[at + c] > sureness) { sureness = logits[at + c]; best = c; }

            // A class past the end of the charset is skipped rather than read out of range.
            if (best != prev && best != 0 && best <= charset.Length)
            {
                var chance = sums ? sureness : Softmax(logits, at, classes, best);
                var ch = charset[best - 1];
                if (ch == ' ') Flush(); else { sb.Append(ch); sure += chance; }
            }
            // prev also takes the blank, so a letter, a blank and the same letter again count as
            // two letters.
            prev = best;
        }
        Flush();
    }

    private static float Softmax(float[] logits, int at, int classes, int best)
    {
        double denom = 0;
        // Subtracting the best score keeps every exponent at 0 or below, so Exp can't overflow.
        // The best class adds exactly 1, so denom is at least 1 and the result is at most 1.
        for (var c = 0; c < classes; c++) denom += Math.Exp(logits[at + c] - logits[at + best]);
        return (float)(1 / denom);
    }

    private sealed class Graph : IDisposable
    {
        private InferenceSession session;
        private readonly string input, output;
        private readonly RunOptions run = new();

        public Graph(InferenceSession session)
        {
            this.session = session;
            input = session.InputMetadata.Keys.First();
            output = session.OutputMetadata.Keys.First();
        }

        public float[] Run(float[] x, long[] shape, out long[] outShape)
        {
            // The tensor is built over x and shape, and is released once the run is done.
            using var tensor = OrtValue.CreateTensorValueFromMemory(x, shape);
            using var result = session.Run(run, new[] { input }, new[] { tensor }, new[] { output });
            outShape = result[0].GetTensorTypeAndShape().Shape;
            // The output is copied out before result is disposed, since the span points into
            // memory the result owns.
            return result[0].GetTensorDataAsSpan<float>().ToArray();
        }

        public void Dispose() { session.Dispose(); run.Dispose(); }
    }
}
