/*
 * Reads text from a picture in stages that ReadPicture runs in order. A detection session scores
 * overlapping 640px tiles into one per-pixel probability map, and flood fill turns each
 * above-threshold region into a padded box. Boxes largely covered by a larger box are dropped, and
 * the rest are grouped into rows. Each box is cropped and resized to height 48, batched by width
 * bucket through a recognition session, and greedily decoded into words with x positions in
 * picture pixels. The stopwatches and BoxCount are reset and refilled on each ReadPicture call;
 * Bench times the sessions separately on all-zero input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Ort;

namespace KitOcrNpu
{
    // Detection and recognition runners. Overlapping tiles keep each tile inside the 640px model
    // range; merging keeps the best probability in overlapping areas.
    public sealed class Reader : IDisposable
    {
        /// <summary>
        /// Consecutive tile starts are Tile - Overlap = 576 pixels apart, so neighbouring tiles
        /// share 64 pixels.
        /// </summary>
        public const int Tile = 640;
        public const int Overlap = 64;
        public const int Height = 48;
        // The widest recognition input; wider lines are squeezed to this width.
        public const int ModelWidth = 2048;
        /// <summary>
        /// Thresh is the probability a pixel must exceed to join a component, BoxThresh is the
        /// minimum mean probability of a kept component, and Unclip scales the margin grown around
        /// each kept box.
        /// </summary>
        private const float Thresh = 0.3f;
        private const float BoxThresh = 0.5f;
        private const float Unclip = 1.6f;
        // Recognition width buckets; a line is padded up to the smallest bucket that holds it.
        public static int[] Buckets = new[] { 128, 256, 384, 512, 768, 1024, 1536, ModelWidth };
        // Normalization stored as lookup tables: one lookup per channel replaces the arithmetic per pixel.
        // Detection uses mean/std per channel, recognition maps to -1..1.
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };
        /// <summary>
        /// DetValue[c][v] is applied to byte c of each pixel in Bgr order; for example c=0, v=255
        /// gives (1 - 0.485) / 0.229, about 2.25.
        /// </summary>
        private static readonly float[][] DetValue;
        private static readonly float[] RecValue;
        static Reader()
        {
            DetValue = new float[3][];
            for (int c = 0; c < 3; c++)
            {
                DetValue[c] = new float[256];
                for (int v = 0; v < 256; v++) DetValue[c][v] = (v / 255f - Mean[c]) / Std[c];
            }
            RecValue = new float[256];
            // Byte 0 maps to -1, 255 to 1 and 128 to about 0.004, so a float left at 0 reads as
            // mid grey to the recognizer.
            for (int v = 0; v < 256; v++) RecValue[v] = v / 127.5f - 1f;
        }

        public static int MaxWidth => Buckets[Buckets.Length - 1];

        private readonly Session det;
        /// <summary>
        /// Called with a bucket width and expected to return the session for input of that width.
        /// </summary>
        private readonly Func<int, Session> recFor;
        private readonly int[] batches;
        /// <summary>
        /// When true, every recognition batch holds batches[b] lines, and the unused slots are left
        /// zero; otherwise a batch holds only the lines present.
        /// </summary>
        private readonly bool fixedBatch;
        private readonly string charset;
        private readonly List<IDisposable> owned = new List<IDisposable>();

        public Reader(Session det, Func<int, Session> recFor, int[] batches, bool fixedBatch,
                      string charset, IEnumerable<IDisposable> owned)
        {
            this.det = det;
            this.recFor = recFor;
            this.batches = batches;
            this.fixedBatch = fixedBatch;
            this.charset = charset;
            this.owned.AddRange(owned);
        }

        /// <summary>
        /// Disposes only the objects passed as owned; det and the recognition sessions are released
        /// here only if they were included in that list.
        /// </summary>
        public void Dispose() { foreach (var d in owned) d.Dispose(); }

        // Tile start positions; the last tile is aligned to the far edge. Sizes <= Tile get one tile, zero-padded.
        private static int[] Starts(int size)
        {
            var starts = new List<int>();
            if (size <= Tile) { starts.Add(0); return starts.ToArray(); }
            for (int p = 0; ; p += Tile - Overlap)
            {
                // Example for size 1500: starts 0 and 576, then 1152 + 640 reaches past the edge,
                // so the last start is 1500 - 640 = 860. Size 641 gives starts 0 and 1.
                if (p + Tile >= size) { starts.Add(size - Tile); break; }
                starts.Add(p);
            }
            return starts.ToArray();
        }

        // Per-pixel text probabilities of the whole picture.
        public float[] Probabilities(Picture pic)
        {
            var prob = new float[pic.Width * pic.Height];
            // The tile buffer is reused for every tile in planar channel-by-row layout; full tiles
            // overwrite every element, and partial ones are cleared first so values from an
            // earlier tile cannot leak into the padding.
            var tile = new float[3 * Tile * Tile];
            var shape = new long[] { 1, 3, Tile, Tile };
            foreach (var y in Starts(pic.Height))
                foreach (var x in Starts(pic.Width))
                {
                    int tileH = Math.Min(Tile, pic.Height - y);
                    int tileW = Math.Min(Tile, pic.Width - x);
                    if (tileH < Tile || tileW < Tile)
                        Array.Clear(tile, 0, tile.Length);
                    for (int dy = 0; dy < tileH; dy++)
                    {
                        int row = ((y + dy) * pic.Width + x) * 3;
                        for (int dx = 0; dx < tileW; dx++)
                        {
                            int offset = row + dx * 3;
                            int o = dy * Tile + dx;
                            tile[o] = DetValue[0][pic.Bgr[offset]];
                            tile[Tile * Tile + o] = DetValue[1][pic.Bgr[offset + 1]];
                            tile[2 * Tile * Tile + o] = DetValue[2][pic.Bgr[offset + 2]];
                        }
                    }
                    DetTime.Start();
                    var result = det.Run(tile, shape, out var resultShape);
                    DetTime.Stop();
                    // Output rows are read with resultShape[3] as the stride, and only the
                    // top-left tileH by tileW region is copied back.
                    int width = (int)resultShape[3];
                    for (int dy = 0; dy < tileH; dy++)
                        for (int dx = 0; dx < tileW; dx++)
                        {
                            int gy = y + dy, gx = x + dx;
                            float p = result[dy * width + dx];
                            // In overlap areas the larger score wins, so a pixel keeps the highest
                            // probability any tile gave it.
                            if (p > prob[gy * pic.Width + gx]) prob[gy * pic.Width + gx] = p;
                        }
                }
            return prob;
        }

        /// <summary>
        /// Accumulates over every tile's Run call; ReadPicture resets it.
        /// </summary>
        public readonly Stopwatch DetTime = new Stopwatch();

        // Component rectangles as [x1,y1,x2,y2] (x2/y2 exclusive). 4-connectivity.
        public List<int[]> Boxes(Picture pic)
        {
            var prob = Probabilities(pic);
            int width = pic.Width, height = pic.Height;
            var visited = new int[width * height];
            var boxes = new List<int[]>();
            // Each pixel is marked when pushed, so it is pushed at most once and this stack of
            // width * height entries cannot overflow.
            var stack = new int[width * height];
            // Each component gets a new mark; any nonzero visited value means the pixel is already
            // claimed.
            int mark = 0;
            for (int start = 0; start < width * height; start++)
            {
                // Components are seeded in row-major order, so boxes come out ordered by their
                // first scanned pixel.
                if (prob[start] <= Thresh || visited[start] != 0) continue;
                mark++;
                int count = 0, left = width, top = height, right = -1, bottom = -1, pixels = 0;
                double sum = 0;
                stack[count++] = start;
                visited[start] = mark;
                while (count > 0)
                {
                    int p = stack[--count];
                    int x = p % width, y = p / width;
                    pixels++;
                    sum += prob[p];
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                    if (x > 0 && visited[p - 1] == 0 && prob[p - 1] > Thresh) { visited[p - 1] = mark; stack[count++] = p - 1; }
                    if (x < width - 1 && visited[p + 1] == 0 && prob[p + 1] > Thresh) { visited[p + 1] = mark; stack[count++] = p + 1; }
                    if (y > 0 && visited[p - width] == 0 && prob[p - width] > Thresh) { visited[p - width] = mark; stack[count++] = p - width; }
                    if (y < height - 1 && visited[p + width] == 0 && prob[p + width] > Thresh) { visited[p + width] = mark; stack[count++] = p + width; }
                }
                int w = right + 1 - left, h = bottom + 1 - top;
                // Components thinner than 3 pixels in either direction, or with a mean probability
                // below 0.5, are discarded.
                if (Math.Min(w, h) < 3 || sum / pixels < BoxThresh) continue;
                // Margin = area * Unclip / perimeter. For w=100 and h=20, d = 3200 / 240, about
                // 13.3; with left=50 and right=149 the box spans x 36 to 164 before clamping to
                // the picture.
                double d = (double)w * h * Unclip / (2 * (w + h));
                int x1 = Math.Max(0, (int)(left - d)), y1 = Math.Max(0, (int)(top - d));
                int x2 = Math.Min(width, (int)Math.Ceiling(right + 1 + d));
                int y2 = Math.Min(height, (int)Math.Ceiling(bottom + 1 + d));
                boxes.Add(new[] { x1, y1, x2, y2 });
            }
            return Distinct(boxes);
        }

        // Remove boxes mostly (60%) covered by one at least as large.
        public static List<int[]> Distinct(List<int[]> boxes)
        {
            var kept = new List<int[]>();
            for (int i = 0; i < boxes.Count; i++)
            {
                var a = boxes[i];
                long areaA = (long)(a[2] - a[0]) * (a[3] - a[1]);
                bool drop = false;
                // Every other box is checked, including boxes that are themselves dropped.
                for (int j = 0; j < boxes.Count && !drop; j++)
                {
                    if (i == j) continue;
                    var b = boxes[j];
                    long areaB = (long)(b[2] - b[0]) * (b[3] - b[1]);
                    // Only boxes at least as large can drop a box; between equal areas only the
                    // earlier index counts, so of two identical boxes the first is kept.
                    if (areaB < areaA || (areaB == areaA && j > i)) continue;
                    long ix = Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]);
                    long iy = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]);
                    drop = ix > 0 && iy > 0 && ix * iy >= 0.6 * areaA;
                }
                if (!drop) kept.Add(a);
            }
            return kept;
        }

        // Rows: boxes whose vertical centre falls inside a row's extent, top to bottom, left to right.
        public static List<List<int[]>> Rows(List<int[]> boxes)
        {
            // Sorting on y1 + y2 orders boxes by vertical centre without a division.
            var sorted = StableSort(boxes, (a, b) => (a[1] + a[3]).CompareTo(b[1] + b[3]));
            var rows = new List<List<int[]>>();
            foreach (var box in sorted)
            {
                double cy = (box[1] + box[3]) / 2.0;
                List<int[]> match = null;
                foreach (var row in rows)
                {
                    int top = int.MaxValue, bottom = int.MinValue;
                    // The row's span is recomputed from its current members, so it widens as boxes
                    // join.
                    foreach (var r in row) { top = Math.Min(top, r[1]); bottom = Math.Max(bottom, r[3]); }
                    // Example: a row spanning 100..140 and a box spanning 110..150 have centre 130
                    // inside and an overlap of 30, more than half of the smaller height of 40, so
                    // the box joins that row.
                    if (top <= cy && cy <= bottom &&
                        Math.Min(box[3], bottom) - Math.Max(box[1], top) > 0.5 * Math.Min(box[3] - box[1], bottom - top))
                    { match = row; break; }
                }
                if (match != null) match.Add(box);
                else rows.Add(new List<int[]> { box });
            }
            var result = new List<List<int[]>>();
            // Boxes within a row are ordered by x1, with y1, x2 and y2 breaking ties; rows are
            // then ordered by their topmost y1.
            foreach (var row in rows) result.Add(StableSort(row, Compare));
            return StableSort(result, (a, b) => Top(a).CompareTo(Top(b)));
        }

        // List.Sort and LINQ OrderBy are not stable; this sort preserves the array order for ties.
        private static List<T> StableSort<T>(List<T> items, Comparison<T> compare)
        {
            // Each item is paired with its index so that equal keys fall back to input order. A
            // new list is returned and items is left unchanged.
            var paired = new List<KeyValuePair<int, T>>();
            for (int i = 0; i < items.Count; i++)
                paired.Add(new KeyValuePair<int, T>(i, items[i]));
            paired.Sort((a, b) =>
            {
                int c = compare(a.Value, b.Value);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            var result = new List<T>();
            foreach (var pair in paired) result.Add(pair.Value);
            return result;
        }

        private static int Top(List<int[]> r) { int t = int.MaxValue; foreach (var b in r) t = Math.Min(t, b[1]); return t; }

        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < 4; i++) { int c = a[i].CompareTo(b[i]); if (c != 0) return c; }
            return 0;
        }

        public static int BucketFor(int width)
        {
            // Returns the smallest bucket at least as wide: 300 gives 384, and anything above 2048
            // gives MaxWidth.
            foreach (int bucket in Buckets) if (width <= bucket) return bucket;
            return MaxWidth;
        }

        /// <summary>
        /// One recognition job per box: Left, Top and the crop sizes are in picture pixels, Line is
        /// the resized crop, and Words is filled by Decode.
        /// </summary>
        private sealed class Job
        {
            public int Left, Top, CropWidth, CropHeight, Bucket;
            public Picture Line;
            public List<Word> Words = new List<Word>();
        }

        private static Job Prepare(Picture pic, int[] box)
        {
            var job = new Job { Left = box[0], Top = box[1], CropWidth = box[2] - box[0], CropHeight = box[3] - box[1] };
            // Keeps the aspect ratio at height 48, clamped to 8..2048, and Math.Max(1, ...) guards
            // a zero-height crop. Example: a 200x40 box gives ceil(48 * 200 / 40) = 240.
            int target = Math.Min(MaxWidth, Math.Max(8,
                (int)Math.Ceiling((double)Height * job.CropWidth / Math.Max(1, job.CropHeight))));
            job.Line = pic.Crop(box[0], box[1], box[2], box[3]).Resize(target, Height);
            // Rounding up to a multiple of 8 can never exceed 2048, so the chosen bucket is always
            // at least Line.Width and the line fits its row stride in ReadAll. For 240 the bucket
            // is 256.
            job.Bucket = BucketFor((target + 7) / 8 * 8);
            return job;
        }

        private void ReadAll(List<Job> jobs)
        {
            for (int b = 0; b < Buckets.Length; b++)
            {
                int width = Buckets[b];
                // Jobs are grouped by bucket and split into chunks of at most batches[b] lines,
                // with a minimum of 1.
                int max = Math.Max(1, batches[b]);
                var group = jobs.FindAll(j => j.Bucket == width);
                for (int start = 0; start < group.Count; start += max)
                {
                    int count = Math.Min(max, group.Count - start);
                    int size = fixedBatch ? max : count;
                    // Each line occupies three planes of Height * width; columns beyond line.Width
                    // stay 0.
                    int stride = Height * width;
                    var batch = new float[size * 3 * stride];
                    for (int k = 0; k < count; k++)
                    {
                        var line = group[start + k].Line;
                        int offset = k * 3 * stride;
                        for (int y = 0; y < Height; y++)
                            for (int x = 0; x < line.Width; x++)
                            {
                                int s = (y * line.Width + x) * 3;
                                int d = offset + y * width + x;
                                batch[d] = RecValue[line.Bgr[s]];
                                batch[d + Height * width] = RecValue[line.Bgr[s + 1]];
                                batch[d + 2 * Height * width] = RecValue[line.Bgr[s + 2]];
                            }
                    }
                    RecTime.Start();
                    var logits = recFor(width).Run(batch, new long[] { size, 3, Height, width }, out var shape);
                    RecTime.Stop();
                    // Logits are read as [batch, steps, classes], so line k starts at k * steps *
                    // classes; padded slots in a fixed batch are never decoded.
                    int steps = (int)shape[1], classes = (int)shape[2];
                    for (int k = 0; k < count; k++)
                        Decode(logits, k * steps * classes, steps, classes, width, group[start + k]);
                }
            }
        }

        private void Decode(float[] logits, int offset, int steps, int classes, int width, Job j)
        {
            // Each logit step covers width/steps input pixels, scaled back to crop pixels.
            double perStep = (double)width / steps * j.CropWidth / j.Line.Width;
            var sb = new StringBuilder();
            int previous = 0, first = -1, last = -1;
            for (int t = 0; t < steps; t++)
            {
                int s = offset + t * classes, best = 0;
                float bestValue = logits[s];
                // Greedy decoding: the highest-scoring class wins at each step.
                for (int i = 1; i < classes; i++) if (logits[s + i] > bestValue) { bestValue = logits[s + i]; best = i; }
                // Index 0 is the CTC blank: it ends a run of repeated characters but adds nothing to the text.
                if (best != previous && best != 0 && best <= charset.Length)
                {
                    char ch = charset[best - 1];
                    if (ch == ' ')
                    {
                        // A space ends the current word.
                        Flush(j, sb, first, last, perStep);
                        first = -1;
                    }
                    else
                    {
                        // first and last record the steps of the current word's first and last
                        // characters for Flush.
                        if (first < 0) first = t;
                        last = t;
                        sb.Append(ch);
                    }
                }
                previous = best;
            }
            // Emits the final word, since text need not end with a space.
            Flush(j, sb, first, last, perStep);
        }

        // One word per whitespace-separated run; x comes from the positions of its characters.
        private static void Flush(Job j, StringBuilder sb, int first, int last, double perStep)
        {
            if (sb.Length == 0) return;
            // With first = 2, last = 5 and perStep 3.33, X is Left + 6.67 and W is 13.33; Y and H
            // are those of the whole box.
            j.Words.Add(new Word
            {
                Text = sb.ToString(),
                X = j.Left + first * perStep,
                W = (last + 1 - first) * perStep,
                Y = j.Top,
                H = j.CropHeight
            });
            // Clearing sb keeps one word's characters out of the next; Decode resets first after
            // the space, and last is overwritten by the next character.
            sb.Length = 0;
        }

        /// <summary>
        /// FindTime covers Boxes, detection included, so it contains DetTime; PrepTime covers Rows
        /// and Prepare; RecTime adds up every batch run.
        /// </summary>
        public readonly Stopwatch FindTime = new Stopwatch();
        public readonly Stopwatch PrepTime = new Stopwatch();
        public readonly Stopwatch RecTime = new Stopwatch();
        public int BoxCount;

        public string Bench(int runs)
        {
            // One untimed warm-up call, then runs timed calls; the sorted entry at Count/2 is the
            // median. runs must be at least 1, or the empty list is indexed.
            Func<Session, long[], double> go = (s, shape) =>
            {
                var input = new float[shape[0] * shape[1] * shape[2] * shape[3]];
                s.Run(input, shape, out _);
                var results = new List<double>();
                for (int i = 0; i < runs; i++)
                {
                    var sw = Stopwatch.StartNew();
                    s.Run(input, shape, out _);
                    results.Add(sw.Elapsed.TotalMilliseconds);
                }
                results.Sort();
                return Math.Round(results[results.Count / 2], 2);
            };
            // Builds JSON such as {"det":12.3,"rec128":{"lines":4,"ms":5.1},...}; the invariant
            // culture keeps the decimal point a dot.
            var sb = new StringBuilder("{\"det\":");
            sb.Append(go(det, new long[] { 1, 3, Tile, Tile }).ToString(CultureInfo.InvariantCulture));
            for (int b = 0; b < Buckets.Length; b++)
            {
                int n = Math.Max(1, batches[b]);
                sb.Append(",\"rec").Append(Buckets[b]).Append("\":{\"lines\":").Append(n).Append(",\"ms\":")
                  .Append(go(recFor(Buckets[b]), new long[] { n, 3, Height, Buckets[b] }).ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            return sb.Append('}').ToString();
        }

        public List<Line> ReadPicture(Picture pic)
        {
            DetTime.Reset(); FindTime.Reset(); PrepTime.Reset(); RecTime.Reset();
            FindTime.Start();
            var boxes = Boxes(pic);
            FindTime.Stop();
            BoxCount = boxes.Count;
            PrepTime.Start();
            // Jobs are kept per row so that words can be regrouped into lines after ReadAll has
            // processed all jobs together in bucket order.
            var rows = new List<List<Job>>();
            var all = new List<Job>();
            foreach (var row in Rows(boxes))
            {
                var jobs = new List<Job>();
                foreach (var box in row) jobs.Add(Prepare(pic, box));
                rows.Add(jobs);
                all.AddRange(jobs);
            }
            PrepTime.Stop();
            ReadAll(all);
            var lines = new List<Line>();
            foreach (var jobs in rows)
            {
                var line = new Line();
                // Word order follows the row's left-to-right boxes, then decode order within each
                // box; rows that yield no words are dropped.
                foreach (var j in jobs) line.Words.AddRange(j.Words);
                if (line.Words.Count > 0) lines.Add(line);
            }
            return lines;
        }
    }
}
