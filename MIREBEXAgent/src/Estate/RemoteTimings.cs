using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MIREBEX.Agent.Estate;

/// The timed components of reading from an Estate, summed window by window:
/// the asks this side made (asked → first byte, first byte → done), the files
/// the engine fetched and how long it waited for their bytes, and — where the
/// far end reports it — how long the Talvevo there spent opening, reading,
/// pacing and sending.
internal sealed class RemoteTimings
{
    private readonly object gate = new();
    private Window now = new();
    private long started = Stopwatch.GetTimestamp();

    /// An ask, whole: from asking to its first byte (head), from the first byte
    /// to done (body), and the bytes it carried.
    public void Ask(long headTicks, long bodyTicks, long bytes)
    {
        lock (gate)
        {
            var w = now;
            w.Asks++;
            w.Bytes += bytes;
            w.HeadTicks += headTicks;
            w.BodyTicks += bodyTicks;
            // Capped at 100,000 samples to bound memory. Past the cap, counts and sums still cover
            // every ask, but the percentiles describe only the first 100,000.
            if (w.AskMs.Count < 100_000)
                w.AskMs.Add((int)Ms(headTicks + bodyTicks));
        }
    }

    public void Refused()
    {
        lock (gate) now.Refused++;
    }

    public void Retried()
    {
        lock (gate) now.Retried++;
    }

    /// An engine waiting for bytes of one kind, and how long it waited.
    public void Waited(For what, long ticks)
    {
        lock (gate)
        {
            now.WaitTicks[(int)what] += ticks;
            now.Waits[(int)what]++;
        }
    }

    public void File(bool photo, long ticks, long waitTicks, bool failed)
    {
        lock (gate)
        {
            var w = now;
            // A failed file is counted both here and as a photo or video, so its time still adds
            // to the per-file figures.
            if (failed) w.Failed++;
            if (photo)
            {
                w.Photos++;
                w.PhotoTicks += ticks;
                w.PhotoWait += waitTicks;
            }
            else
            {
                w.Videos++;
                w.VideoTicks += ticks;
                w.VideoWait += waitTicks;
            }
        }
    }

    /// <summary>
    /// Each value indexes WaitTicks, Waits and the labels in Summary, all sized 3. A new kind needs
    /// all of them widened.
    /// </summary>
    public enum For { Whole, Parts, Ends }

    /// A Talvevo's own reading of the asks it served, as the far end reports it.
    public sealed record Target(long Asks, long Bytes, double OpenMs, double ReadMs, double PaceMs,
                                double SendMs)
    {
        /// <summary>
        /// With no earlier reading, the whole total counts as this window.
        /// </summary>
        public Target Minus(Target before) => before is null ? this : new(
            Asks - before.Asks, Bytes - before.Bytes, OpenMs - before.OpenMs,
            ReadMs - before.ReadMs, PaceMs - before.PaceMs, SendMs - before.SendMs);

        public static Target Parse(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            // A missing or non-numeric key reads as 0. A non-object gives null, which the summary
            // reports as no reading from the far end.
            double D(string k) => e.TryGetProperty(k, out var n) && n.TryGetDouble(out var v) ? v : 0;
            return new((long)D("asks"), (long)D("bytes"),
                D("openMs"), D("readMs"), D("paceMs"), D("sendMs"));
        }
    }

    /// Close the window and say what it carried.
    /// `target` is the same window on the far end: how long the Talvevo spent
    /// opening and reading, apart from how long the network did.
    public string Summary(string name, int doneBefore, int done, int total, string steps,
        Target target = null)
    {
        Window w;
        long now = Stopwatch.GetTimestamp(), since;
        // Swap in a fresh window under the lock, so asks and files recorded from now on fall into
        // the next report while this one is built outside the lock from a window nothing else
        // touches.
        lock (gate) { w = this.now; this.now = new Window(); since = started; started = now; }

        // Floored at a millisecond so the per-second rates never divide by zero when two summaries
        // follow each other at once.
        double seconds = Math.Max(0.001, Stopwatch.GetElapsedTime(since, now).TotalSeconds);
        int files = done - doneBefore;
        StringBuilder s = new();
        s.Append($"scan for {name}, timings: files {doneBefore:N0}–{done:N0} of {total:N0} "
            + $"in {seconds:N0} s ({files / seconds:N1}/s); ");
        // Clamped at zero because the caller's done count and the photos and videos recorded here
        // come from separate paths and need not agree.
        int empty = Math.Max(0, files - w.Photos - w.Videos);
        s.Append($"{w.Photos:N0} photos fetched whole, {w.Videos:N0} videos read in parts, "
            + $"{empty:N0} with nothing to fetch (known, or left out), {w.Failed:N0} not fetched. ");

        if (w.Photos > 0)
            s.Append($"Per photo: {Each(w.PhotoTicks, w.Photos)} in the engine, "
                + $"{Each(w.PhotoWait, w.Photos)} of it waiting for its bytes. ");
        if (w.Videos > 0)
            s.Append($"Per video: {Each(w.VideoTicks, w.Videos)} in the engine, "
                + $"{Each(w.VideoWait, w.Videos)} of it waiting for its bytes. ");
        if (steps is not null)
            s.Append($"Engine steps: {steps}. ");

        string[] labels = ["files whole", "videos' parts", "files' ends"];
        List<string> waits = [];
        for (int i = 0; i < 3; i++)
            if (w.Waits[i] > 0)
                waits.Add($"{labels[i]} {w.Waits[i]:N0} × {Each(w.WaitTicks[i], w.Waits[i])}");
        if (waits.Count > 0)
            s.Append($"Waits for bytes: {string.Join(", ", waits)}. ");

        if (w.Asks > 0)
        {
            // Sorting in place is fine here because the window is already detached from the
            // recorders.
            w.AskMs.Sort();
            s.Append($"Asks: {w.Asks:N0} ({w.Asks / seconds:N1}/s), "
                + $"{Format.Bytes(w.Bytes / w.Asks)} on average, "
                + $"{Format.Bytes((long)(w.Bytes / seconds))}/s; "
                + $"asked → first byte {Ms(w.HeadTicks) / w.Asks:N0} ms, "
                + $"first byte → done {Ms(w.BodyTicks) / w.Asks:N0} ms "
                + $"(whole ask p50 {Pct(w.AskMs, 0.5):N0} ms, p90 {Pct(w.AskMs, 0.9):N0} ms, "
                + $"most {w.AskMs[^1]:N0} ms)");
            if (w.Refused > 0 || w.Retried > 0)
                s.Append($"; {w.Refused:N0} refused, {w.Retried:N0} asked again");
            s.Append(". ");
        }
        else
            s.Append("No asks. ");

        if (target is { Asks: > 0 } asked)
        {
            s.Append($"On {name}: {asked.Asks:N0} asks served, per ask opening "
                + $"{asked.OpenMs / asked.Asks:N0} ms, reading "
                + $"{asked.ReadMs / asked.Asks:N0} ms, "
                + $"pacing {asked.PaceMs / asked.Asks:N0} ms, sending "
                + $"{asked.SendMs / asked.Asks:N0} ms.");
        }
        else if (target is not null)
            s.Append($"On {name}: no asks served.");
        else
            s.Append($"On {name}: its reading isn't reported (an older Talvevo there).");

        return s.ToString().TrimEnd();
    }

    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// "3 ms" or "1.4 s" — what one of something is.
    private static string Each(long ticks, int n)
    {
        // Max guards against a zero count, though callers only pass counts above zero.
        double ms = Ms(ticks) / Math.Max(1, n);
        return ms < 1000 ? $"{ms:N0} ms" : $"{ms / 1000:N1} s";
    }

    /// <summary>
    /// Index is p × count, truncated. For example, with 10 samples, p = 0.9 gives index 9, the
    /// largest, and p = 0.5 gives index 5. Min keeps p = 1 inside the list.
    /// </summary>
    private static int Pct(List<int> sorted, double p)
        => sorted.Count == 0 ? 0 : sorted[Math.Min(sorted.Count - 1, (int)(p * sorted.Count))];

    private sealed class Window
    {
        public int Asks, Refused, Retried;
        public long Bytes, HeadTicks, BodyTicks;
        public int Photos, Videos, Failed;
        public long PhotoTicks, VideoTicks, PhotoWait, VideoWait;
        public readonly List<int> AskMs = [];
        public readonly long[] WaitTicks = new long[3];
        public readonly int[] Waits = new int[3];
    }
}
