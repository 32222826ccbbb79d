#nullable enable annotations

namespace MIREBEX.Agent.Estate;

using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

/// <summary>
/// What you do when this PC borrows <b>another PC's</b> NPU, over the encrypted link (the
/// cross-machine half of <c>mirebex cockpit nanda</c>).
/// </summary>
/// <remarks>
/// The asker is in charge: it opens the call and says how it's paying, the lender stamps
/// the box's leaving time and holds the rest. So an asker that quits doesn't strand the
/// lender working away, and an asker left grinding a PC that was pulled off the Estate
/// comes back to "nothing's answering" instead of forever.
/// </remarks>
internal sealed record LoanTiming(
    TimeSpan Beat,
    TimeSpan Dead,
    TimeSpan Retry,
    TimeSpan Grace,
    int Keep)
{
    public static readonly LoanTiming Default = new(
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(20), 200);
}

/// <summary>One borrowed PC's NPU rate, taken over a few seconds.</summary>
internal readonly record struct LoanAnswers(long Answers, double Ms);

/// <summary>A lender asked for its NPU, kept or dropped.</summary>
internal sealed record LoanOffer(bool Can, string? Npu, string? Why);

internal static partial class NpuLoan
{
    /// <summary>Cap on ONE unread line each way: a line is a few hundred bytes, this is its slack.</summary>
    public const int LineMax = 1 << 20;

    /// <summary>
    /// Cap on a box's UNREAD bytes on this PC: a dozen lines unread, or one huge one. Past it
    /// the relay stops reading the link until the agent takes what's there and nothing drops.
    /// </summary>
    public const long UnreadMax = 4L << 20;

    /// <summary>Answers the rate keeps of.</summary>
    public const int DurationsKept = 10;

    /// <summary>The window the rate is a count over: an NPU's speed, not the average since the call began.</summary>
    public const long RateWindowMs = 5_000;

    /// <summary>What a borrowed PC says when another of ITS PCs holds the call: <em>its</em> NPU is serving one.</summary>
    public const string Busy = "its NPU is working for another PC";

    /// <summary>
    /// <c>nanda</c>'s own box routes, told apart from a caller's in <see cref="LoanPaths"/>: a
    /// caller's <c>/api/peer/work</c> is the spot a loan's peer endpoint lives at, and owning
    /// it here would 409 every borrow that named it.
    /// </summary>
    private static readonly string[] KitPeerRoutes = ["/api/peer/work", "/api/peer/result"];

    /// <summary>
    /// The refusal rung: on one PC it keeps a computer from standing one agent's NPU up, on the
    /// Estate from lending a PC's rate away without it ever seeing the call
    /// (<see cref="NpuLoanBox.OverLink"/>).
    /// </summary>
    public const string NotOverTheLink = "Only another of your PCs, through Castellan, can ask.";

    /// <summary>What the lender says once nobody reads its answer any more.</summary>
    public const string NotBorrowing = "This PC isn't borrowing that PC's NPU now.";

    /// <summary>Whether <paramref name="id"/> is what <see cref="NpuLoanBox.NextId"/> hands out.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-f-]{36}\\z")]
    internal static partial System.Text.RegularExpressions.Regex LoanId();

    /// <summary>What a caller may name a loan's routes: the shape the kit's own agents use.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9][a-z0-9-]{0,39}\\z")]
    private static partial System.Text.RegularExpressions.Regex RouteName();

    /// <summary>
    /// The three paths a caller's agent serves on THIS PC, or <c>null</c> when
    /// <paramref name="route"/> isn't a name a caller owns under <c>/api/peer</c>
    /// (<see cref="Route"/> after the caller checks).
    /// </summary>
    internal static (string Whole, string Out, string In)? LoanPaths(string route)
    {
        if (!RouteName().IsMatch(route)) return null;
        var whole = "/api/peer/" + route;
        var paths = (whole, whole + "/out", whole + "/in");
        // The two checks together keep two borrows from meeting on one path. The pattern allows no
        // slash or dot, and the list holds nanda's own routes, so a caller's name can never land
        // on one of them.
        if (KitPeerRoutes.Contains(paths.whole) ||
            KitPeerRoutes.Contains(paths.Item2) ||
            KitPeerRoutes.Contains(paths.Item3)) return null;
        // Each path is checked whole, so a route that would produce one of the kit's own routes is
        // turned away. Under the name pattern only "work" or "result" produce a kit path, and only
        // as the whole path; the /out and /in forms can't match either entry.
        return paths;
    }

    /// <summary>Confirms <c>--route</c> names a caller's routes, or throws.</summary>
    internal static string Route(string route) => LoanPaths(route) is not null ? route :
        throw new ArgumentException(
            $"\"{route}\" can't name a loan's routes: a plain name under " +
            $"/api/peer (lower case, digits and dashes) that isn't one of the kit's " +
            $"({string.Join(", ", KitPeerRoutes)})", nameof(route));

    /// <summary>
    /// The Castellan path to an agent's route on the other PC. The CALLER's path, not this
    /// box's: this PC reaches it through the Estate API's
    /// <c>/api/peers/{pc}/agents/{agent}/...</c> proxy, the lender reads its.
    /// </summary>
    internal static string PeerPath(string agent, string route, string pc, string rest) =>
        $"/api/peers/{Uri.EscapeDataString(pc)}/agents/{agent}/{route}{rest}";

    /// <summary>The border path a loan's outbox rides: the loan names its NPU, <c>/in</c> names its box.</summary>
    internal static string OutPath(string agent, string route, string lender, string loan) =>
        NpuLoan.PeerPath(agent, route, lender, "/out") + "?loan=" + loan;

    /// <summary>What each end's path is about its own box: <c>box</c> is the loan's NPU on <c>/out</c> and its <em>inbox</em> on <c>/in</c>.</summary>
    internal static string InPath(string agent, string route, string borrower, string loan) =>
        NpuLoan.PeerPath(agent, route, borrower, "/in") + "?box=" + loan;

    // ---------------------------------------------------------- the wire, server side

    /// <summary>One GET on the door: the loan's own path (<c>box</c>, it rides its query) or another box's read (IS the path, <c>box</c> empty).</summary>
    internal static string PullPath(string path, string box, long after) =>
        path +
        (path.Contains('?') ? '&' : '?') +
        (string.IsNullOrEmpty(box) ? "" : "box=" + box + '&') +
        "after=" + after.ToString(CultureInfo.InvariantCulture);

    /// <summary>A query parameter's first value, or null when absent or empty.</summary>
    internal static string? First(IQueryCollection query, string key)
    {
        // The method's summary promises null for an empty value, but an empty string in the query
        // comes back here as "". Callers such as AfterOf do their own empty check.
        return query.TryGetValue(key, out var v) && v.Count > 0 ? v[0] : null;
    }

    /// <summary>
    /// <c>after</c>'s cursor: how far the reader has read. A missing, empty or unreadable
    /// value is the box's start, a negative one is clamped to it.
    /// </summary>
    /// <remarks>
    /// Parsed in the invariant culture, so a culture that reads <c>2,5</c> as 2500 can't
    /// move the cursor.
    /// </remarks>
    internal static double AfterOf(IQueryCollection query)
    {
        var s = First(query, "after");
        // A value made only of whitespace counts as absent and means the start of the box, the
        // same as a missing "after".
        if (s is null || s.AsSpan().Trim().IsEmpty) return 0;
        // NumberStyles.Float accepts "Infinity", and NaN would get through Math.Max as NaN, so it
        // is set to 0 here. Positive infinity stays as a cursor past every line, and negative
        // infinity is clamped to 0. For example "-3" gives 0 and "12.5" gives 12.5.
        return !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ||
            double.IsNaN(v)
                ? 0
                : Math.Max(0, v);
    }

    /// <summary>What one read of this PC's door means to the agent's handler.</summary>
    internal static PullAnswer PullAnswerOf(int status, bool hasBody)
    {
        // 410 is checked first, so a box that is gone ends the reading for good, even when a body
        // came with it.
        if (status is 410) return PullAnswer.Gone;
        // A 2xx with no body falls through to Retry rather than Read, so an empty answer is simply
        // tried again.
        if (status is >= 200 and <= 299 && hasBody) return PullAnswer.Read;
        // These codes mean the door turned the read away. Anything not listed, for example 500 or
        // 502, is treated as passing and gets retried.
        if (status is 403 or 404 or 409 or 503) return PullAnswer.Refused;
        return PullAnswer.Retry;
    }

    /// <summary>The lender's offer as this PC words it; null is the words of an offer made.</summary>
    internal static LoanOffer OfferFrom(string who, Pc pc, int? status, JsonElement? said)
    {
        // No status at all means nothing came back over the link, which is worded the same way as
        // a malformed answer below.
        if (status is not { } s) return new(false, null, $"{pc.Name} didn't answer.");
        var o = said is { ValueKind: JsonValueKind.Object } j ? (JsonElement?)j : null;
        // A 404 is told apart by the error text it carries: "Nobody called…" means the agent is
        // missing, "not found" means its route is missing, and anything else means the PC is gone.
        if (s is 404)
        {
            var error = o is { } e ? EstateLink.Str(e, "error") ?? "" : "";
            if (error.StartsWith("Nobody called", StringComparison.Ordinal))
                return new(false, null, $"{who} isn't on {pc.Name}.");
            if (error == "not found")
                return new(false, null,
                    $"{who} on {pc.Name} is too old to lend its NPU: it updates itself soon.");
            return new(false, null, $"{pc.Name} isn't on the Estate now.");
        }
        if (s is 502) return new(false, null, $"{pc.Name} is asleep or off.");
        // A 2xx whose body isn't a JSON object gets the same words as no answer at all.
        if (s is < 200 or > 299 || o is not { } ok)
            return new(false, null, $"{pc.Name} didn't answer.");
        // Only a literal JSON true counts as an offer. A string such as "true" or the number 1 is
        // read as a refusal.
        if (ok.TryGetProperty("can", out var can) && can.ValueKind is JsonValueKind.True)
        {
            var npu = EstateLink.Str(ok, "npu");
            // The NPU name is cut to 80 characters, so a long name from the lender can't swell
            // this PC's own text.
            return new(true, npu is { Length: > 80 } ? npu[..80] : npu, null);
        }
        return new(false, null, $"{pc.Name} can't now: " + (EstateLink.Str(ok, "why") ?? "it said no") + ".");
    }

    /// <summary>What a lender said, in this PC's own words (<paramref name="o"/>, see <see cref="NpuLoanBox.Summary"/>).</summary>
    internal static string OverWords(string who, Pc lender, LoanOver o)
    {
        // A box's own account of its loan ENDING beats any code it speaks: the status a
        // client reads might be long gone by the time the end is written down.
        if (o.End is { } end) return $"{lender.Name} stopped lending its NPU: {Sentence(end)}";
        // "busy" gets the fixed Busy words, so whatever error text the lender sent with it is
        // never shown.
        if (o.Code == "busy")
            return $"{lender.Name} can't now: {Busy}.";
        if (o.Code == "cant" && !string.IsNullOrEmpty(o.Error))
            return $"{lender.Name} can't now: {Sentence(o.Error)}";
        // Here a 404 whose error is null gets the "isn't on" wording, the same as any other 404
        // error text.
        if (o.Refused is 404)
            return o.Error == "not found"
                ? $"{who} on {lender.Name} is too old to lend its NPU: it updates itself soon."
                : $"{who} isn't on {lender.Name}.";
        // When there is no error text the status number is shown instead, for example "said no:
        // 403."
        return $"{lender.Name} said no: {Sentence(o.Error ?? o.Refused.ToString(CultureInfo.InvariantCulture))}";
    }

    // ---------------------------------------------------------- the arithmetic, shared

    /// <summary>An unfinished sentence the client wouldn't type a <c>.</c> at.</summary>
    internal static string Sentence(string s)
    {
        // For an empty string, last is null, so it comes back as ".".
        char? last = s.Length > 0 ? s[^1] : null;
        return last is '.' or '!' or '?' ? s : s + ".";
    }

    /// <summary>The rounded mean of the last <see cref="DurationsKept"/> values, or null when there are none.</summary>
    internal static long? MeanOf(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return null;
        double sum = 0;
        // Only the newest DurationsKept values count. For example, with 13 values, indices 3 to 12
        // are averaged, 10 in all.
        var first = Math.Max(0, values.Count - DurationsKept);
        for (var j = first; j < values.Count; j++) sum += values[j];
        // Halves round away from zero, so a mean of 2.5 gives 3 and a mean of -2.5 gives -3.
        return (long)Math.Round(sum / (values.Count - first), MidpointRounding.AwayFromZero);
    }

    /// <summary>A count over <see cref="RateWindowMs"/>, tenths kept: a busy NPU has its own rate, an average over the whole call would hide it.</summary>
    internal static double RateOf(IEnumerable<long> at, long now)
    {
        // Times up to RateWindowMs old are counted, both ends included. Times later than now give
        // a negative age and are counted as well.
        var recent = at.Count(t => now - t <= RateWindowMs);
        // For example, 7 answers in the 5,000 ms window give 1.4 per second. The rounding below
        // then keeps one decimal place.
        var perSec = recent * 1000.0 / RateWindowMs;
        return Math.Round(perSec * 10, MidpointRounding.AwayFromZero) / 10;
    }

    /// <summary>The round trip less the lender's own time, never below zero.</summary>
    internal static double TripOf(double sentAt, double readAt, double lenderMs)
    {
        // Lender time longer than the measured trip would go negative, so it is clamped to 0.
        return Math.Max(0, readAt - sentAt - lenderMs);
    }

    /// <summary>The link's resumes: joins past each watching tab's first sitting down, never less than none.</summary>
    internal static int ResumesOf(int joins)
    {
        return Math.Max(0, joins - 1);
    }

    /// <summary>Milliseconds on this PC's monotonic clock, fractional.</summary>
    internal static double NowMs()
    {
        // Stopwatch ticks don't follow wall-clock changes, so differences between NowMs values
        // stay valid even when the clock is adjusted.
        return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>An object as the one line of NDJSON it is to the wire.</summary>
    internal static string Text(JsonObject o) => o.ToJsonString() + '\n';

    /// <summary>
    /// Writes the next lines of an outbox until the loan itself is gone, flushed each line,
    /// and closes it down on the way out (the gap <see cref="NpuLoanBox.Touch"/> sweeps until).
    /// </summary>
    internal static async Task WriteAsync(HttpContext ctx, Outbox.Sink sink)
    {
        // Both headers have to be set before the first write, because once the body starts the
        // headers are already sent.
        ctx.Response.ContentType = "application/x-ndjson";
        ctx.Response.Headers.CacheControl = "no-store";
        try
        {
            await foreach (var line in sink.ReadAllAsync(ctx.RequestAborted))
            {
                await ctx.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(line), ctx.RequestAborted);
                // Each line is flushed on its own so the reader sees it straight away instead of
                // once a buffer fills.
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException) { }
        finally
        {
            // The sink is closed on every way out, including other exceptions, which still pass on
            // to the caller after it.
            sink.Close();
        }
    }

    /// <summary>One answer of the agent's own API: a body and its status, nothing else rides either way.</summary>
    internal static IResult Json(int status, object body)
    {
        return Results.Json(body, statusCode: status);
    }
}
